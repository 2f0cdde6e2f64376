// Stand-in for the WebView2 control (Microsoft.Web.WebView2), compiled only when not building on
// Windows: the real control cannot run under Mono. It renders no page; it paints the address it
// was sent to.
using System.Drawing;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public sealed class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null, string? userDataFolder = null) =>
            Task.FromResult(new CoreWebView2Environment());
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : Control
    {
        private Uri? source;

        public Uri? Source
        {
            get => source;
            set
            {
                source = value;
                Invalidate();
            }
        }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null) => Task.CompletedTask;

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.DrawString(source?.ToString() ?? "", Font, Brushes.Black, new PointF(8, 8));
        }
    }
}
