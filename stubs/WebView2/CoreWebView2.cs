// Stand-in for WebView2's core types: pages are fetched over HTTP with HttpClient, and only
// their title and text are kept. It is no browser engine and runs no script.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;

namespace Microsoft.Web.WebView2.Core;

public enum CoreWebView2WebResourceContext
{
    All,
}

public enum CoreWebView2CapturePreviewImageFormat
{
    Png,
}

public class CoreWebView2Environment
{
    private CoreWebView2Environment(string userDataFolder) => UserDataFolder = userDataFolder;

    public string UserDataFolder { get; }

    /// <summary>
    /// browserExecutableFolder is ignored here, while real WebView2 uses it to locate the runtime;
    /// the only work done is creating the user data folder.
    /// </summary>
    public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder)
    {
        Directory.CreateDirectory(userDataFolder);
        return Task.FromResult(new CoreWebView2Environment(userDataFolder));
    }
}

public class CoreWebView2HttpRequestHeaders
{
    private readonly HttpRequestHeaders _headers;

    internal CoreWebView2HttpRequestHeaders(HttpRequestHeaders headers) => _headers = headers;

    public void SetHeader(string name, string value)
    {
        _headers.Remove(name);
        _headers.TryAddWithoutValidation(name, value);
    }
}

public class CoreWebView2WebResourceRequest
{
    internal CoreWebView2WebResourceRequest(HttpRequestMessage message)
    {
        Uri = message.RequestUri.AbsoluteUri;
        Headers = new CoreWebView2HttpRequestHeaders(message.Headers);
    }

    public string Uri { get; }

    public CoreWebView2HttpRequestHeaders Headers { get; }
}

public class CoreWebView2WebResourceRequestedEventArgs : EventArgs
{
    internal CoreWebView2WebResourceRequestedEventArgs(CoreWebView2WebResourceRequest request) => Request = request;

    public CoreWebView2WebResourceRequest Request { get; }
}

public class CoreWebView2NavigationCompletedEventArgs : EventArgs
{
    internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess) => IsSuccess = isSuccess;

    public bool IsSuccess { get; }
}

public class CoreWebView2
{
    private static readonly HttpClient Http = new();
    private readonly WinForms.WebView2 _view;
    private readonly List<Regex> _filters = new();

    internal CoreWebView2(WinForms.WebView2 view) => _view = view;

    public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;

    public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

    public string DocumentTitle { get; private set; } = "";

    internal string BodyText { get; private set; } = "";

    /// <summary>
    /// The resource context is ignored, and filters are checked only against the page URL of each
    /// navigation, so the event fires at most once per Navigate; real WebView2 raises it for every
    /// matching resource the page loads.
    /// </summary>
    public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext resourceContext) =>
        _filters.Add(new Regex("^" + Regex.Escape(uri).Replace(@"\*", ".*") + "$", RegexOptions.IgnoreCase));

    /// <summary>Returns at once; the page loads in the background and completes on the caller's thread.</summary>
    public void Navigate(string uri) => _ = NavigateAsync(new Uri(uri));

    private async Task NavigateAsync(Uri uri)
    {
        bool ok = false;
        string html = "";
        try
        {
            using HttpRequestMessage request = new(HttpMethod.Get, uri);
            if (_filters.Exists(filter => filter.IsMatch(uri.AbsoluteUri)))
            {
                WebResourceRequested?.Invoke(this, new CoreWebView2WebResourceRequestedEventArgs(
                    new CoreWebView2WebResourceRequest(request)));
            }

            using HttpResponseMessage response = await Http.SendAsync(request);
            html = await response.Content.ReadAsStringAsync();
            ok = response.IsSuccessStatusCode;
        }
        catch (Exception exc) when (exc is HttpRequestException or TaskCanceledException)
        {
            // Unreachable or timed out: the navigation fails.
        }

        _view.Source = uri;
        DocumentTitle = WebUtility.HtmlDecode(Regex.Match(html, "<title[^>]*>(.*?)</title>",
            RegexOptions.IgnoreCase | RegexOptions.Singleline).Groups[1].Value).Trim();
        BodyText = TextOf(html);
        _view.Invalidate();
        NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(ok));
    }

    /// <summary>The text of the page's body: tags dropped, block tags as line breaks, entities decoded.</summary>
    private static string TextOf(string html)
    {
        Match body = Regex.Match(html, "<body[^>]*>(.*)</body>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        string text = Regex.Replace(body.Success ? body.Groups[1].Value : "",
            "<(script|style)[^>]*>.*?</\\1>", "", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        text = Regex.Replace(text, @"<(br|/?(p|div|h\d|li|ul|ol|tr|table|header|main|section))\b[^>]*>", "\n",
            RegexOptions.IgnoreCase);
        text = WebUtility.HtmlDecode(Regex.Replace(text, "<[^>]*>", ""));
        return Regex.Replace(Regex.Replace(text, @"[ \t\r]+", " "), @"\s*\n\s*", "\n").Trim();
    }

    /// <summary>The stand-in runs no script: any script answers with the body text, JSON-encoded.</summary>
    public Task<string> ExecuteScriptAsync(string javaScript) =>
        Task.FromResult(HttpUtility.JavaScriptStringEncode(BodyText, true));

    /// <summary>
    /// imageFormat is ignored and the output is always PNG, drawn by the control's own Render; real
    /// WebView2 also offers JPEG and captures the rendered page.
    /// </summary>
    public Task CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat imageFormat, Stream imageStream)
    {
        using Bitmap bitmap = new(Math.Max(1, _view.Width), Math.Max(1, _view.Height));
        using (Graphics graphics = Graphics.FromImage(bitmap))
        {
            _view.Render(graphics);
        }

        bitmap.Save(imageStream, ImageFormat.Png);
        return Task.CompletedTask;
    }
}
