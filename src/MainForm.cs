using System.Net;
using System.Net.Sockets;
using Microsoft.Web.WebView2.Core;

namespace MelraBex.WebView2;

internal sealed class MainForm : Form
{
    private readonly Microsoft.Web.WebView2.WinForms.WebView2 webView = new() { Dock = DockStyle.Fill };
    private LocalApiServer? server;

    public MainForm()
    {
        Text = "Say2Do";
        ClientSize = new Size(1280, 800);
        Controls.Add(webView);
        Load += async (_, _) => await StartAsync();
        FormClosed += (_, _) => server?.Dispose();
    }

    private async Task StartAsync()
    {
        // The runtime folder is found by the same rule as the log, so data and log sit together.
        var runtime = AppDiagnostics.FindRuntimeDirectory();
        var port = FindFreePort();
        server = new LocalApiServer(runtime, port, AppDiagnostics.Log);
        await server.StartAsync();
        var environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(runtime, "data", "webview2"));
        await webView.EnsureCoreWebView2Async(environment);
        webView.Source = new Uri($"http://127.0.0.1:{port}/");
    }

    internal static int FindFreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}
