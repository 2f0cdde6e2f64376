/*
 * Tests serial upload and the serial monitor against a Python board stub started once for the
 * class; it serves a fixed port name and writes what it is flashed with to a temporary file.
 * Uploads go both through the HTTP API, polled until the job is done, and directly through
 * NativeSerialService, whose remembered strategy must carry over to a new instance on the same
 * data folder. HexImage rebuilds the expected flash bytes from Intel HEX so they can be compared
 * with that file.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using MelraBex.WebView2;
using Xunit;

namespace Say2Do.Tests;

public sealed class BoardFixture : IDisposable
{
    public const string Port = "/dev/ttyUSB9";
    public readonly string FlashFile = Path.GetTempFileName();
    public readonly Process Board;

    public BoardFixture() => Board = TestHost.StartStub("board/board.py", Port, FlashFile);

    /// <summary>
    /// Stops the stub when the test class finishes; TestHost also kills it at process exit.
    /// </summary>
    public void Dispose() => Board.Kill();
}

public class SerialTests : IClassFixture<BoardFixture>
{
    private readonly BoardFixture board;

    public SerialTests(BoardFixture board) => this.board = board;

    /// <summary>
    /// Keeps only data records (type 00 at chars 7-8) longer than the 9-char header, reading the
    /// byte count from chars 1-2 and that many hex pairs from char 9; e.g. :0400000001020304F2
    /// yields 01 02 03 04, while :00000001FF, with type 01, is skipped. Addresses and checksums are
    /// ignored, so records are taken as contiguous.
    /// </summary>
    private static byte[] HexImage(string hex)
    {
        var image = new List<byte>();
        foreach (var line in hex.Split('\n').Select(line => line.Trim()).Where(line => line.Length > 9 && line.Substring(7, 2) == "00"))
            for (var index = 0; index < Convert.ToInt32(line.Substring(1, 2), 16); index++)
                image.Add(Convert.ToByte(line.Substring(9 + index * 2, 2), 16));
        return image.ToArray();
    }

    [Fact]
    public async Task CompiledSketchIsUploadedToTheListedPort()
    {
        using var api = new ApiSession();
        await api.SignInAsync();
        var (_, ports) = await api.SendAsync("GET", "/api/serial/ports");
        Assert.Contains(ports!["ports"]!.AsArray(), port => port!["portName"]!.GetValue<string>() == BoardFixture.Port);
        var (_, bootstrap) = await api.SendAsync("GET", "/api/bootstrap");
        var (_, compiled) = await api.SendAsync("POST", "/api/projects/" + bootstrap!["currentProject"]!["id"]!.GetValue<string>() + "/compile");
        var hex = compiled!["hex"]!.GetValue<string>();

        var (_, started) = await api.SendAsync("POST", "/api/serial/upload", new JsonObject
        {
            ["portName"] = BoardFixture.Port,
            ["hex"] = hex,
            ["boardLabel"] = "Arduino Uno",
            ["boardProfileId"] = "arduino-uno",
        });
        // Logs are gathered across polls every 200 ms until done is true; Contains works whether a
        // poll returns only new lines or repeats earlier ones.
        var logs = new List<string>();
        JsonNode? progress;
        do
        {
            await Task.Delay(200);
            (_, progress) = await api.SendAsync("GET", "/api/serial/upload/" + started!["jobId"]!.GetValue<string>());
            logs.AddRange(progress!["logs"]!.AsArray().Select(line => line!.GetValue<string>()));
        }
        while (!progress["done"]!.GetValue<bool>());

        Assert.True(progress["ok"]!.GetValue<bool>(), progress["message"]!.GetValue<string>());
        var image = HexImage(hex);
        Assert.Contains("bootloader 已连接。", logs);
        Assert.Contains($"已写入 {image.Length}/{image.Length} bytes", logs);
        // The flash file must equal the data bytes of the hex, so the whole image reached the
        // stub.
        Assert.Equal(image, File.ReadAllBytes(board.FlashFile));
    }

    [Fact]
    public void RememberedStrategyIsTriedFirstAfterARestart()
    {
        // A new data folder keeps strategies remembered by other tests out of this one.
        var data = Path.Combine(Path.GetTempPath(), "say2do-serial-" + Guid.NewGuid().ToString("N"));
        // The hex holds four data bytes, 01 02 03 04, and an end record; the first upload at 57600
        // must succeed so that this setting is remembered.
        var request = new SerialUploadRequest(BoardFixture.Port, ":0400000001020304F2\n:00000001FF\n", 57600, "Arduino Uno", "arduino-uno");
        using (var first = new NativeSerialService(data, _ => { }))
            Assert.True(first.Upload(request).Ok);

        using var restarted = new NativeSerialService(data, _ => { });
        // The restarted service is asked for 115200 but must try the remembered 57600 first, as
        // its first two log lines show.
        var result = restarted.Upload(request with { BaudRate = 115200 });
        Assert.True(result.Ok, result.Message);
        Assert.Equal("优先使用上次成功的上传参数：57600 baud / 打开串口自动复位。", result.Logs[0]);
        Assert.StartsWith("使用 57600 baud", result.Logs[1]);
        Assert.Equal(new byte[] { 1, 2, 3, 4 }, File.ReadAllBytes(board.FlashFile));
    }

    [Fact]
    public void UploadRefusalsCarryTheirMessages()
    {
        // Refusals are checked for a blank port name, a port that is not present, empty hex, and
        // hex lacking the leading colon, each with its own exception type and message.
        using var service = new NativeSerialService(Path.Combine(Path.GetTempPath(), "say2do-serial-" + Guid.NewGuid().ToString("N")), _ => { });
        var request = new SerialUploadRequest(BoardFixture.Port, ":00000001FF", 115200, "Arduino Uno", "arduino-uno");
        Assert.Equal("请选择串口。", Assert.Throws<InvalidOperationException>(() => service.Upload(request with { PortName = " " })).Message);
        Assert.StartsWith("/dev/ttyUSB77 当前不存在。", Assert.Throws<FileNotFoundException>(() => service.Upload(request with { PortName = "/dev/ttyUSB77" })).Message);
        Assert.Equal("没有可上传的 hex 数据，请先编译。", Assert.Throws<InvalidOperationException>(() => service.Upload(request with { Hex = "" })).Message);
        Assert.Equal("HEX 文件格式错误：缺少记录起始符。", Assert.Throws<InvalidOperationException>(() => service.Upload(request with { Hex = "0400000001020304F2" })).Message);
    }

    [Fact]
    public async Task MonitorOpensWritesToTheBoardAndCloses()
    {
        using var api = new ApiSession();
        await api.SignInAsync();
        // Opening at 9600 puts a connection notice into the read buffer, which comes back as the
        // first chunk.
        var (_, opened) = await api.SendAsync("POST", "/api/serial/monitor/open", new JsonObject { ["portName"] = BoardFixture.Port, ["baudRate"] = 9600 });
        Assert.True(opened!["ok"]!.GetValue<bool>());
        Assert.Equal("串口监视器已连接，波特率 9600。", (await api.SendAsync("GET", "/api/serial/monitor/read")).Json!["chunk"]!.GetValue<string>().Trim());

        Assert.Equal(200, (await api.SendAsync("POST", "/api/serial/monitor/write", new JsonObject { ["text"] = "hello board\n" })).Status);
        string? line;
        // The stub prints a received: line on stdout for data it gets; other lines are skipped,
        // and null means its output ended.
        do line = board.Board.StandardOutput.ReadLine();
        while (line is not null && !line.StartsWith("received:"));
        Assert.Equal("received: hello board", line);

        await api.SendAsync("POST", "/api/serial/monitor/close");
        // After close, writes fail with 500 and the not-connected message.
        var (status, refused) = await api.SendAsync("POST", "/api/serial/monitor/write", new JsonObject { ["text"] = "late\n" });
        Assert.Equal(500, status);
        Assert.Equal("串口监视器未连接。", refused!["message"]!.GetValue<string>());
    }
}
