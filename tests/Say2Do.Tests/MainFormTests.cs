/*
 * Starts the main window on its own STA thread running a message loop, waits for the embedded
 * WebView to get a loopback source, then checks that this address serves a health check and the
 * HTML page for both the root and a client-side route, and that closing the window shuts that
 * server down.
 */
using System.Net.Http;
using MelraBex.WebView2;
using Xunit;
using WebViewControl = Microsoft.Web.WebView2.WinForms.WebView2;

namespace Say2Do.Tests;

public class MainFormTests
{
    [Fact]
    public async Task WindowStartsTheLocalApiAndPointsTheWebViewAtIt()
    {
        MainForm? form = null;
        var thread = new Thread(() =>
        {
            form = new MainForm();
            Application.Run(form);
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();

        Uri? source = null;
        // 300 polls of 100 ms give a 30-second limit; form is set on the other thread, so it may
        // still be null here.
        for (var wait = 0; wait < 300 && source is null; wait++)
        {
            await Task.Delay(100);
            source = form?.Controls.OfType<WebViewControl>().SingleOrDefault()?.Source;
        }
        Assert.Equal("Say2Do", form!.Text);
        Assert.Matches(@"^http://127\.0\.0\.1:\d+/$", source!.ToString());
        using var http = new HttpClient { BaseAddress = source };
        Assert.Equal("{\"ok\":true}", await http.GetStringAsync("health"));
        foreach (var page in new[] { "", "projects/some-client-route" })
        {
            using var response = await http.GetAsync(page);
            Assert.Equal("text/html", response.Content.Headers.ContentType!.MediaType);
            Assert.Contains("<title>Say2Do</title>", await response.Content.ReadAsStringAsync());
        }

        form.BeginInvoke(new Action(form.Close));
        Assert.True(thread.Join(10000));
        await Assert.ThrowsAsync<HttpRequestException>(() => http.GetStringAsync("health"));
    }
}
