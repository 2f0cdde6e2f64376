/*
 * Manages serial ports for a desktop client: it lists the ports with friendly names and a
 * preferred flag, uploads compiled Intel HEX firmware through Stk500Uploader, and runs a buffered
 * serial monitor. Each upload tries an ordered list of baud-rate and reset-mode strategies,
 * putting the last one that worked for the same board and port first, and saves the winning
 * strategy to a JSON file in the data directory. Background uploads run on the thread pool and
 * stay in uploadJobs until a finished snapshot is read. The monitor port and its text buffer are
 * shared across threads and touched only under monitorLock, and every upload closes the monitor
 * first.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.IO.Ports;

namespace MelraBex.WebView2;

public sealed partial class NativeSerialService : IDisposable
{
    private readonly string preferenceFile;
    private readonly Action<string> log;
    /// <summary>
    /// The single open monitor port, or null; it is replaced and disposed only while monitorLock is
    /// held.
    /// </summary>
    private SerialPort? monitorPort;
    private readonly object monitorLock = new();
    /// <summary>
    /// Holds received text until ReadMonitorChunk drains it; it is guarded by monitorLock because
    /// the DataReceived handler appends to it from another thread.
    /// </summary>
    private readonly StringBuilder monitorBuffer = new();
    /// <summary>
    /// Jobs started by StartUpload, keyed by id; an entry is removed once a done snapshot has been
    /// returned.
    /// </summary>
    private readonly ConcurrentDictionary<string, SerialUploadJob> uploadJobs = new();
    /// <summary>
    /// Remembered strategy per "boardProfileId:portName" key; LoadPreferences replaces the whole
    /// dictionary, so the field is not readonly.
    /// </summary>
    private ConcurrentDictionary<string, UploadPreference> uploadPreferences = [];

    public NativeSerialService(string dataDirectory, Action<string> log)
    {
        Directory.CreateDirectory(dataDirectory);
        preferenceFile = Path.Combine(dataDirectory, "serial-upload-preferences.json");
        this.log = log;
        // A missing or unreadable preference file leaves an empty dictionary rather than failing
        // construction.
        LoadPreferences();
    }

    public IReadOnlyList<NativeSerialPortInfo> ListPorts()
    {
        // The digit-based key sorts COM10 after COM9 instead of after COM1.
        var portNames = SerialPort.GetPortNames().OrderBy(NaturalPortSortKey, StringComparer.OrdinalIgnoreCase).ToArray();
        var friendlyNames = ReadFriendlyNames();
        return portNames
            .Select((portName, index) =>
            {
                friendlyNames.TryGetValue(portName, out var friendlyName);
                // With no friendly name the empty string matches nothing, giving null vendor and
                // product ids.
                var (vendorId, productId) = ExtractVidPid(friendlyName ?? "");
                var preferred = IsPreferredPort(portName, friendlyName, vendorId);
                return new NativeSerialPortInfo(portName,
                                                string.IsNullOrWhiteSpace(friendlyName) ? portName + " 串口设备" : friendlyName,
                                                vendorId,
                                                productId,
                                                preferred,
                                                index);
            })
            .ToArray();
    }

    public SerialUploadStarted StartUpload(SerialUploadRequest request)
    {
        // The "N" format gives 32 hex digits without hyphens.
        var job = new SerialUploadJob(Guid.NewGuid().ToString("N"));
        uploadJobs[job.Id] = job;
        // The task is not awaited, so callers poll ReadUploadProgress; every exception is recorded
        // into the job, so the outcome is reported through the job.
        _ = Task.Run(() =>
        {
            try
            {
                var result = UploadCore(request, job.Append);
                job.Complete(result.Ok, result.Message);
            }
            catch (Exception ex)
            {
                job.Append("上传失败。");
                job.Complete(false, ex.Message);
            }
        });
        return new(job.Id);
    }

    public SerialUploadProgress ReadUploadProgress(string jobId)
    {
        if (!uploadJobs.TryGetValue(jobId, out var job)) throw new InvalidOperationException("上传任务不存在或已结束。");
        var snapshot = job.Read();
        // A finished job is returned once and then dropped, so reading it again throws the
        // not-found error.
        if (snapshot.Done) uploadJobs.TryRemove(jobId, out _);
        return snapshot;
    }

    public SerialUploadResult Upload(SerialUploadRequest request)
    {
        var logs = new List<string>();
        // The with-expression swaps the empty log list that UploadCore returns for the lines
        // collected during the call.
        return UploadCore(request, logs.Add) with { Logs = logs };
    }

    private SerialUploadResult UploadCore(SerialUploadRequest request, Action<string> onLog)
    {
        // Closing the monitor releases the port if the monitor holds it, and the pause before
        // reopening gives the driver time to let go of the handle.
        CloseMonitor();
        Thread.Sleep(120);
        var baudRate = NormalizeBaudRate(request.BaudRate, 115200);
        if (string.IsNullOrWhiteSpace(request.PortName)) throw new InvalidOperationException("请选择串口。");
        EnsurePortExists(request.PortName);
        if (string.IsNullOrWhiteSpace(request.Hex)) throw new InvalidOperationException("没有可上传的 hex 数据，请先编译。");

        var board = StudioCatalog.GetBoardProfile(request.BoardProfileId);
        var tool = board["uploadTool"]?.GetValue<string>() ?? "native-stk500v1";
        if (!string.Equals(tool, "native-stk500v1", StringComparison.OrdinalIgnoreCase))
        {
            throw new NotSupportedException($"当前客户端还不支持 {request.BoardLabel} 的上传方式：{tool}。");
        }

        var preferenceKey = GetPreferenceKey(request.BoardProfileId, request.PortName);
        var strategies = GetUploadStrategies(baudRate, preferenceKey, board);
        Exception? lastSyncError = null;
        var currentBaudRate = baudRate;
        // Strategies run in order, and only a BootloaderSyncException moves on to the next one;
        // any other exception is rethrown and ends the upload.
        foreach (var strategy in strategies)
        {
            if (strategy.Remembered)
            {
                onLog($"优先使用上次成功的上传参数：{strategy.BaudRate} baud / {DescribeResetMode(strategy.ResetMode)}。");
            }
            else if (strategy.BaudRate != currentBaudRate)
            {
                // currentBaudRate only tracks non-remembered strategies: with a remembered 57600
                // and a primary of 115200 it stays 115200, so the following 115200 attempts log no
                // switch.
                onLog($"bootloader 未在 {currentBaudRate} baud 响应，改用 {strategy.BaudRate} baud 重试...");
                currentBaudRate = strategy.BaudRate;
                Thread.Sleep(250);
            }
            try
            {
                UploadWithStrategy(request, strategy, onLog);
                // Only the strategy that succeeded is saved, so it is tried first next time.
                SavePreference(preferenceKey, strategy);
                return new SerialUploadResult(true, "上传成功。", []);
            }
            catch (BootloaderSyncException ex)
            {
                lastSyncError = ex;
                if (strategy.Remembered)
                {
                    onLog("上次成功的上传参数本次未响应，回到完整重试流程...");
                }
                else
                {
                    onLog($"bootloader 未响应（{strategy.BaudRate} baud / {DescribeResetMode(strategy.ResetMode)}），继续尝试...");
                }
                Thread.Sleep(300);
            }
            catch (Exception ex)
            {
                lastSyncError = ex;
                throw;
            }
        }
        // When every strategy fails to sync, a failure result is returned instead of an exception,
        // and the last sync message is kept along with a hint.
        var message = lastSyncError is null
            ? "烧录失败。"
            : lastSyncError.Message + " 如果是 Nano 兼容板，请确认主控类型选择了 Nano Old Bootloader；也可以在点击“编译并上传”后立刻按一下主控 RST 键再试。";
        return new(false, message, []);
    }

    public SerialMonitorResult OpenMonitor(string portName, int baudRate)
    {
        // A baud rate of zero or less falls back to 9600 for the monitor.
        baudRate = NormalizeBaudRate(baudRate, 9600);
        if (string.IsNullOrWhiteSpace(portName)) throw new InvalidOperationException("请选择串口。");
        lock (monitorLock)
        {
            // Any previous monitor is closed and its unread text is discarded before the new port
            // opens.
            CloseMonitorLocked();
            monitorBuffer.Clear();
            var port = CreatePort(portName, baudRate);
            // The handler reads outside the lock and appends under it; read errors are logged, not
            // thrown.
            port.DataReceived += (_, _) =>
            {
                try
                {
                    var text = port.ReadExisting();
                    if (string.IsNullOrEmpty(text)) return;
                    lock (monitorLock) monitorBuffer.Append(text);
                }
                catch (Exception ex)
                {
                    log("Serial monitor read failed: " + ex.Message);
                }
            };
            OpenPort(port, portName);
            // Both control lines are raised only after Open has succeeded.
            port.DtrEnable = true;
            port.RtsEnable = true;
            monitorPort = port;
            // A status line is queued so that the first chunk read confirms the connection and the
            // baud rate.
            monitorBuffer.AppendLine($"串口监视器已连接，波特率 {baudRate}。");
            return new SerialMonitorResult(true, "串口监视器已连接。");
        }
    }

    public string ReadMonitorChunk()
    {
        lock (monitorLock)
        {
            // Returns an empty string, not null, when nothing has arrived; otherwise it drains the
            // whole buffer in one locked step.
            if (monitorBuffer.Length == 0) return "";
            var text = monitorBuffer.ToString();
            monitorBuffer.Clear();
            return text;
        }
    }

    public void WriteMonitor(string text)
    {
        lock (monitorLock)
        {
            // Throws if no monitor exists or its port has closed.
            if (monitorPort is not { IsOpen: true }) throw new InvalidOperationException("串口监视器未连接。");
            monitorPort.Write(text);
        }
    }

    public void CloseMonitor()
    {
        lock (monitorLock) CloseMonitorLocked();
    }

    public void Dispose() => CloseMonitor();

    private void UploadWithStrategy(SerialUploadRequest request, UploadStrategy strategy, Action<string> onLog)
    {
        // Each strategy gets a fresh port, disposed at the end of the attempt whether it succeeds
        // or throws.
        using var port = CreatePort(request.PortName, strategy.BaudRate);
        OpenPort(port, request.PortName);
        var uploader = new Stk500Uploader(port, onLog, request.BoardLabel, strategy.BaudRate, strategy.ResetMode);
        onLog($"使用 {strategy.BaudRate} baud 上传到 {request.BoardLabel}（{DescribeResetMode(strategy.ResetMode)}）...");
        // The steps must run in this order: reset, sync, enter programming mode, write the whole
        // flash image, then leave programming mode.
        uploader.Reset();
        uploader.Sync();
        uploader.EnterProgrammingMode();
        // The HEX text is parsed only after sync, so a malformed file surfaces as a non-sync error
        // and stops the strategy loop.
        uploader.WriteFlash(ParseIntelHex(request.Hex));
        uploader.LeaveProgrammingMode();
        onLog("烧录完成，" + request.BoardLabel + " 将自动运行新程序。");
    }

    private static SerialPort CreatePort(string portName, int baudRate)
    {
        baudRate = NormalizeBaudRate(baudRate, 115200);
        // 1200 ms timeouts bound each read and write, so a silent bootloader fails instead of
        // hanging.
        return new SerialPort(portName, baudRate)
        {
            ReadTimeout = 1200,
            WriteTimeout = 1200,
            Encoding = Encoding.UTF8,
            NewLine = "\n"
        };
    }

    private static void EnsurePortExists(string portName)
    {
        var ports = SerialPort.GetPortNames();
        // Checks the port name case-insensitively against the ports present right now.
        if (!ports.Any(item => string.Equals(item, portName, StringComparison.OrdinalIgnoreCase)))
        {
            throw new FileNotFoundException($"{portName} 当前不存在。请重新插拔主控板，并在“选择串口”里重新选择最新出现的串口。", portName);
        }
    }

    private static void OpenPort(SerialPort port, string portName)
    {
        try
        {
            // Open failures are rethrown with a user-facing message and the original kept as the
            // inner exception; IOExceptions are sorted by message text, and one matching neither
            // filter propagates unchanged.
            port.Open();
        }
        catch (UnauthorizedAccessException ex)
        {
            throw new UnauthorizedAccessException($"{portName} 被占用，无法打开。请关闭串口监视器、Arduino IDE、其他 Say2Do 窗口，或重新插拔主控后再试。", ex);
        }
        catch (FileNotFoundException ex)
        {
            throw new FileNotFoundException($"{portName} 当前不存在。请重新插拔主控板，并在“选择串口”里重新选择最新出现的串口。", portName, ex);
        }
        catch (IOException ex) when (ex.Message.Contains("Access", StringComparison.OrdinalIgnoreCase)
                                     || ex.Message.Contains("denied", StringComparison.OrdinalIgnoreCase))
        {
            throw new IOException($"{portName} 被系统拒绝访问。通常是串口被其他程序占用，或设备刚刚断开重连。请关闭占用串口的程序并重新选择串口。", ex);
        }
        catch (IOException ex) when (ex.Message.Contains("find", StringComparison.OrdinalIgnoreCase)
                                     || ex.Message.Contains("not exist", StringComparison.OrdinalIgnoreCase))
        {
            throw new IOException($"{portName} 当前不存在。请重新插拔主控板，并在“选择串口”里重新选择最新出现的串口。", ex);
        }
    }

    /// <summary>
    /// Callers must hold monitorLock. Close errors are swallowed, and finally always disposes and
    /// clears the field, so a second call returns early.
    /// </summary>
    private void CloseMonitorLocked()
    {
        if (monitorPort is null) return;
        try
        {
            if (monitorPort.IsOpen) monitorPort.Close();
        }
        catch
        {
            // Closing should be idempotent for the UI.
        }
        finally
        {
            monitorPort.Dispose();
            monitorPort = null;
        }
    }

    private static (string? VendorId, string? ProductId) ExtractVidPid(string text)
    {
        // VID must come before PID; for example "VID_ABCD&PID_12EF" gives ("abcd", "12ef").
        var match = Regex.Match(text, "VID_([0-9A-Fa-f]{4}).*PID_([0-9A-Fa-f]{4})");
        if (!match.Success) return (null, null);
        return (match.Groups[1].Value.ToLowerInvariant(), match.Groups[2].Value.ToLowerInvariant());
    }

    private static bool IsPreferredPort(string portName, string? friendlyName, string? vendorId)
    {
        var text = (portName + " " + friendlyName).ToLowerInvariant();
        // A port is preferred if its vendor id is in the fixed set or its lowercased port and
        // friendly name contain any listed substring; a null friendly name concatenates as empty.
        return vendorId is "2341" or "2a03" or "1a86" or "0403" or "10c4"
               || text.Contains("arduino") || text.Contains("ch340") || text.Contains("usb serial") || text.Contains("cp210") || text.Contains("ftdi");
    }

    private static string NaturalPortSortKey(string portName)
    {
        // All digits are joined and zero-padded: "COM3" gives "000003" and "COM12" gives "000012".
        // A name with no digits, or too many to fit an int, sorts by the name itself.
        var number = new string(portName.Where(char.IsDigit).ToArray());
        return int.TryParse(number, out var value) ? value.ToString("D6") : portName;
    }


    private IEnumerable<UploadStrategy> GetUploadStrategies(int primaryBaudRate, string preferenceKey, JsonObject board)
    {
        var resetModes = StudioCatalog.GetResetModes(board);
        // Every candidate baud is paired with every reset mode, grouped by baud in candidate
        // order.
        var normalStrategies = GetUploadBaudCandidates(primaryBaudRate, board)
            .SelectMany(baudRate => resetModes.Select(reset => new UploadStrategy(baudRate, reset, false)))
            .ToList();
        var strategies = new List<UploadStrategy>();
        if (uploadPreferences.TryGetValue(preferenceKey, out var preference))
        {
            // The remembered strategy is put first and flagged as remembered.
            strategies.Add(new UploadStrategy(preference.BaudRate, preference.ResetMode, true));
        }
        strategies.AddRange(normalStrategies);
        // Deduplication keeps the first entry per baud and reset pair, so the remembered copy
        // replaces its normal twin. For example, remembered 57600/open with bauds 115200 and 57600
        // and modes open and dtr-only gives 57600/open(remembered), 115200/open, 115200/dtr-only,
        // 57600/dtr-only.
        return strategies
            .GroupBy(item => $"{item.BaudRate}:{item.ResetMode}")
            .Select(group => group.First());
    }

    private static IEnumerable<int> GetUploadBaudCandidates(int primaryBaudRate, JsonObject board)
    {
        primaryBaudRate = NormalizeBaudRate(primaryBaudRate, 115200);
        // The primary rate comes first, and Distinct keeps the first occurrence of any board rate
        // that repeats it.
        return new[] { primaryBaudRate }.Concat(StudioCatalog.GetUploadBaudRates(board)).Distinct();
    }

    private static int NormalizeBaudRate(int baudRate, int fallback)
    {
        return baudRate <= 0 ? fallback : baudRate;
    }

    private string GetPreferenceKey(string boardProfileId, string portName) => boardProfileId + ":" + portName;

    private void LoadPreferences()
    {
        try
        {
            if (File.Exists(preferenceFile))
            {
                // A null deserialization result becomes empty, and any read or parse error also
                // resets to empty.
                uploadPreferences = JsonSerializer.Deserialize<ConcurrentDictionary<string, UploadPreference>>(File.ReadAllText(preferenceFile, Encoding.UTF8), JsonOptions.Read) ?? [];
            }
        }
        catch
        {
            uploadPreferences = [];
        }
    }

    private void SavePreference(string key, UploadStrategy strategy)
    {
        // The in-memory entry is updated even when writing the file fails; the failure is only
        // logged.
        uploadPreferences[key] = new UploadPreference(strategy.BaudRate, strategy.ResetMode, DateTimeOffset.Now);
        try
        {
            File.WriteAllText(preferenceFile, JsonSerializer.Serialize(uploadPreferences, JsonOptions.Write), Encoding.UTF8);
        }
        catch (Exception ex)
        {
            log("Failed to save serial upload preference: " + ex.Message);
        }
    }

    /// <summary>
    /// Any mode not matched above falls to the DTR/RTS description.
    /// </summary>
    private static string DescribeResetMode(string mode) => mode switch
    {
        "open" => "打开串口自动复位",
        "dtr-only" => "DTR 复位",
        _ => "DTR/RTS 复位"
    };

    private static byte[] ParseIntelHex(string hex)
    {
        // Bytes are keyed by absolute address, so records may arrive in any order, and a later
        // record overwrites an earlier byte at the same address.
        var data = new Dictionary<int, byte>();
        var upperAddress = 0;

        foreach (var rawLine in hex.Split(["\r\n", "\n"], StringSplitOptions.None))
        {
            var line = rawLine.Trim();
            if (line.Length == 0) continue;
            if (!line.StartsWith(':')) throw new InvalidOperationException("HEX 文件格式错误：缺少记录起始符。");

            var length = ParseHexByte(line, 1);
            // The 16-bit record offset is the four hex characters after the length byte.
            var offset = Convert.ToInt32(line.Substring(3, 4), 16);
            var recordType = ParseHexByte(line, 7);
            var cursor = 9;

            if (recordType == 0)
            {
                for (var index = 0; index < length; index++)
                {
                    // Example: upperAddress 0x10000, offset 0x0100, index 2 writes address
                    // 0x10102.
                    data[upperAddress + offset + index] = (byte)ParseHexByte(line, cursor + index * 2);
                }
            }
            else if (recordType == 1)
            {
                // Type 1 ends parsing, and any lines after it are ignored; record types other than
                // 0, 1 and 4 are skipped.
                break;
            }
            else if (recordType == 4)
            {
                // Type 4 sets the upper 16 address bits; data 0001 gives upperAddress 0x10000.
                upperAddress = Convert.ToInt32(line.Substring(cursor, 4), 16) << 16;
            }
        }

        if (data.Count == 0) throw new InvalidOperationException("HEX 文件里没有可烧录数据。");
        var max = data.Keys.Max();
        // The image starts at address 0, and gaps are filled with 0xFF; bytes only at 0x10 and
        // 0x12 give a 19-byte array.
        var bytes = Enumerable.Repeat((byte)0xFF, max + 1).ToArray();
        foreach (var item in data) bytes[item.Key] = item.Value;
        return bytes;
    }

    /// <summary>
    /// Reads two hex characters starting at start; a short or non-hex line throws from Substring or
    /// Convert.
    /// </summary>
    private static int ParseHexByte(string line, int start) => Convert.ToInt32(line.Substring(start, 2), 16);
}
