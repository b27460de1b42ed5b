// Stand-in for WebView2's WinForms control: it shows the title and text of the page that its
// CoreWebView2 loaded. It is no browser and runs no script.
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

public class WebView2 : Control
{
    public CoreWebView2 CoreWebView2 { get; private set; }

    public Uri Source { get; internal set; }

    public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
    {
        CoreWebView2 ??= new CoreWebView2(this);
        return Task.CompletedTask;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Render(e.Graphics);
        base.OnPaint(e);
    }

    internal void Render(Graphics graphics)
    {
        graphics.Clear(Color.White);
        using Font titleFont = new(Font.FontFamily, 16f, FontStyle.Bold);
        graphics.DrawString(CoreWebView2?.DocumentTitle ?? "", titleFont, Brushes.Black, 16, 16);
        graphics.DrawString(CoreWebView2?.BodyText ?? "", Font, Brushes.Black,
            new RectangleF(16, 56, Math.Max(1, Width - 32), Math.Max(1, Height - 72)));
    }
}
