/*
 * Flashes a firmware image over a serial port using the STK500v1 protocol and tracks the upload's
 * progress. SerialUploadJob is a lock-guarded mailbox: a worker appends log lines and sets the
 * final result, while a poller drains pending lines with Read. Stk500Uploader issues the
 * bootloader commands, and the protocol needs a successful Sync before entering programming mode,
 * writing pages and leaving.
 */
using System.IO.Ports;
using System.Linq;
using System.Threading;

namespace MelraBex.WebView2;

internal sealed class SerialUploadJob
{
    private readonly object gate = new();
    private readonly Queue<string> logs = new();
    private bool done;
    private bool ok;
    private string message = "";

    public SerialUploadJob(string id)
    {
        Id = id;
    }

    public string Id { get; }

    public void Append(string line)
    {
        lock (gate) logs.Enqueue(line);
    }

    public void Complete(bool succeeded, string resultMessage)
    {
        lock (gate)
        {
            done = true;
            ok = succeeded;
            message = resultMessage;
        }
    }

    /// <summary>
    /// Dequeues every pending line, so each line reaches exactly one caller. The done, ok and
    /// message fields are copied under the same lock, giving a consistent snapshot.
    /// </summary>
    public SerialUploadProgress Read()
    {
        lock (gate)
        {
            var lines = new List<string>();
            while (logs.Count > 0) lines.Add(logs.Dequeue());
            return new SerialUploadProgress(Id, lines, done, ok, message);
        }
    }
}

internal sealed class Stk500Uploader
{
    private readonly SerialPort port;
    private readonly Action<string> onLog;
    private readonly string boardLabel;
    private readonly int baudRate;
    private readonly string resetMode;

    public Stk500Uploader(SerialPort port, Action<string> onLog, string boardLabel, int baudRate, string resetMode)
    {
        this.port = port;
        this.onLog = onLog;
        this.boardLabel = boardLabel;
        this.baudRate = baudRate;
        this.resetMode = resetMode;
    }

    public void Reset()
    {
        onLog("正在复位 " + boardLabel + " bootloader...");
        // "open" only asserts DTR and RTS and waits, "dtr-only" pulses DTR alone, and any other
        // value pulses both lines.
        if (resetMode == "open")
        {
            port.DtrEnable = true;
            port.RtsEnable = true;
            Thread.Sleep(650);
        }
        else if (resetMode == "dtr-only")
        {
            port.DtrEnable = false;
            Thread.Sleep(180);
            port.DtrEnable = true;
            Thread.Sleep(450);
        }
        else
        {
            port.DtrEnable = false;
            port.RtsEnable = false;
            Thread.Sleep(180);
            port.DtrEnable = true;
            port.RtsEnable = true;
            Thread.Sleep(450);
        }
    }

    public void Sync()
    {
        onLog("正在同步 STK500v1 bootloader...");
        // Makes up to 44 GET_SYNC attempts, each allowing 260 ms per reply byte plus a 55 ms pause
        // after a failure.
        for (var attempt = 0; attempt < 44; attempt++)
        {
            try
            {
                // Stale input is discarded first so leftover bytes cannot misalign the two-byte
                // reply.
                port.DiscardInBuffer();
                Command(new byte[] { 0x30, 0x20 }, 260);
                onLog("bootloader 已连接。");
                return;
            }
            catch
            {
                Thread.Sleep(55);
            }
        }

        throw new BootloaderSyncException($"无法同步 {boardLabel} bootloader（{baudRate} baud），请确认选中的是当前主控的 USB 串口，并在点击烧录后保持连接。");
    }

    public void EnterProgrammingMode()
    {
        Command(new byte[] { 0x50, 0x20 }, 1200);
    }

    public void LeaveProgrammingMode()
    {
        Command(new byte[] { 0x51, 0x20 }, 1200);
    }

    public void WriteFlash(byte[] image)
    {
        var written = 0;
        // Sends 128-byte pages. For example, offset 256 loads word address 128, because STK500
        // addresses flash in 16-bit words. PROG_PAGE then carries a big-endian length and memory
        // type 'F'.
        for (var offset = 0; offset < image.Length; offset += 128)
        {
            var chunk = image.Skip(offset).Take(Math.Min(128, image.Length - offset)).ToArray();
            var word = offset >> 1;
            Command(new byte[] { 0x55, (byte)(word & 0xff), (byte)((word >> 8) & 0xff), 0x20 }, 1200);
            var write = new byte[5 + chunk.Length];
            write[0] = 0x64;
            write[1] = (byte)((chunk.Length >> 8) & 0xff);
            write[2] = (byte)(chunk.Length & 0xff);
            write[3] = 0x46;
            Array.Copy(chunk, 0, write, 4, chunk.Length);
            write[^1] = 0x20;
            Command(write, 1200);
            written += chunk.Length;
            // Logs on the first page, the last page and each 1024-byte boundary; a 3000-byte image
            // logs 128, 1024, 2048 and 3000.
            if (offset == 0 || written == image.Length || written % 1024 == 0) onLog($"已写入 {written}/{image.Length} bytes");
        }
    }

    private void Command(byte[] bytes, int timeoutMs = 1200)
    {
        port.Write(bytes, 0, bytes.Length);
        var first = ReadByte(timeoutMs);
        var second = ReadByte(timeoutMs);
        // Every command must be answered with INSYNC 0x14 followed by OK 0x10. Anything else
        // throws, which Sync's catch turns into a retry.
        if (first != 0x14 || second != 0x10) throw new InvalidOperationException($"bootloader 返回异常：0x{first:x2} 0x{second:x2}");
    }

    private int ReadByte(int timeoutMs)
    {
        // The port's previous read timeout is restored afterwards, so the per-command timeout does
        // not persist on the port.
        var previous = port.ReadTimeout;
        port.ReadTimeout = timeoutMs;
        try
        {
            return port.ReadByte();
        }
        catch (TimeoutException)
        {
            throw new TimeoutException("等待 bootloader 响应超时。");
        }
        finally
        {
            port.ReadTimeout = previous;
        }
    }
}
