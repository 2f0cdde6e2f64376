/*
 * Shared plumbing for the tests: TestHost finds the repository root by walking up to a stubs
 * folder, starts Python stub scripts and waits for their ready line, and lazily starts one
 * platform server stub whose address goes into the environment. ApiSession calls EnsurePlatform
 * before starting a LocalApiServer on a free loopback port over a runtime folder, then sends JSON
 * requests through a client that keeps cookies. Tests in the assembly run one at a time.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using MelraBex.WebView2;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Say2Do.Tests;

internal static class TestHost
{
    public static readonly string RepositoryRoot = FindRepositoryRoot();
    /// <summary>
    /// Lazy runs StartPlatform once per test process; later calls reuse that process.
    /// </summary>
    private static readonly Lazy<Process> Platform = new(StartPlatform);

    public static Process StartStub(string script, params string[] arguments)
    {
        // Arguments are joined with spaces, so none of them may contain a space.
        var process = Process.Start(new ProcessStartInfo("python3", string.Join(" ", new[] { Path.Combine(RepositoryRoot, "stubs", script) }.Concat(arguments)))
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
        })!;
        // Kills the stub when the test process exits, ignoring failures such as a process that has
        // already ended.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { process.Kill(); } catch { } };
        // Each stand-in prints one line once it is ready.
        process.StandardOutput.ReadLine();
        return process;
    }

    /// <summary>
    /// One platform stand-in serves the whole run; the client finds it through the same variable a
    /// user sets.
    /// </summary>
    public static void EnsurePlatform() => _ = Platform.Value;

    private static Process StartPlatform()
    {
        var port = MainForm.FindFreePort();
        var process = StartStub("platform_server.py", port.ToString());
        Environment.SetEnvironmentVariable("AI_PROGRAMMING_AUTH_SERVER_URL", $"http://127.0.0.1:{port}");
        return process;
    }

    private static string FindRepositoryRoot()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(directory.FullName, "stubs"))) directory = directory.Parent!;
        return directory.FullName;
    }
}

/// <summary>
/// A LocalApiServer on its own runtime folder, reached over HTTP by a client that keeps cookies.
/// </summary>
internal sealed class ApiSession : IDisposable
{
    private readonly LocalApiServer server;
    private readonly HttpClient http;

    public ApiSession(string? runtimeDirectory = null)
    {
        TestHost.EnsurePlatform();
        // Passing a folder reopens an existing runtime, as the restart test does; otherwise each
        // session gets a new one.
        Runtime = runtimeDirectory ?? Path.Combine(Path.GetTempPath(), "say2do-" + Guid.NewGuid().ToString("N"));
        var port = MainForm.FindFreePort();
        server = new LocalApiServer(Runtime, port, _ => { });
        server.StartAsync().Wait();
        http = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() })
        {
            BaseAddress = new Uri($"http://127.0.0.1:{port}/"),
            Timeout = TimeSpan.FromMinutes(3),
        };
    }

    public string Runtime { get; }

    public async Task<(int Status, JsonNode? Json)> SendAsync(string method, string path, JsonNode? body = null)
    {
        using var request = new HttpRequestMessage(new HttpMethod(method), path);
        if (body is not null) request.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
        using var response = await http.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        // Empty bodies, such as a 204, give a null Json; any other body must be JSON or Parse
        // throws.
        return ((int)response.StatusCode, text.Length == 0 ? null : JsonNode.Parse(text));
    }

    public async Task<JsonNode> SignInAsync(string account = "student01", string password = "pass1234")
    {
        var (status, json) = await SendAsync("POST", "/api/auth/login", new JsonObject { ["loginId"] = account, ["password"] = password });
        // A refused login fails the test at once; otherwise the user object is returned.
        Assert.Equal(200, status);
        return json!["user"]!;
    }

    public void Dispose()
    {
        server.Dispose();
        http.Dispose();
    }
}
