// Stand-in for the hosted test fixture: FixtureServer PORT TOKEN serves /folio-fixture/ on
// 127.0.0.1. A request with "Authorization: Bearer TOKEN" gets the sample library page, any
// other gets the sign-in page, and other paths get 404. The token is never printed.
using System;
using System.Net;
using System.Text;

namespace FixtureServer;

internal static class Program
{
    private static readonly string[] SampleDocuments =
    {
        "Sample lease agreement (receipted)",
        "Sample board minutes, March",
        "Sample invoice bundle",
    };

    private static void Main(string[] args)
    {
        int port = int.Parse(args[0]);
        string expected = "Bearer " + args[1];
        using HttpListener listener = new();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        Console.WriteLine($"Fixture stand-in listening on http://127.0.0.1:{port}/folio-fixture/");
        while (true)
        {
            HttpListenerContext context = listener.GetContext();
            string page;
            if (!context.Request.Url.AbsolutePath.StartsWith("/folio-fixture/", StringComparison.Ordinal))
            {
                context.Response.StatusCode = 404;
                page = Page("Not found", "<p>Not found.</p>");
            }
            else if (context.Request.Headers["Authorization"] == expected)
            {
                StringBuilder items = new();
                foreach (string document in SampleDocuments)
                {
                    items.Append("<li>").Append(WebUtility.HtmlEncode(document)).Append("</li>");
                }

                page = Page("Sample Library", $"<ul>{items}</ul>");
            }
            else
            {
                page = Page("Sign in", "<p>Sign in with the fixture session token issued to you.</p>");
            }

            byte[] body = Encoding.UTF8.GetBytes(page);
            context.Response.ContentType = "text/html; charset=utf-8";
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
            Console.WriteLine($"{context.Request.HttpMethod} {context.Request.Url.AbsolutePath} {context.Response.StatusCode}");
        }
    }

    private static string Page(string title, string content) =>
        $"<!DOCTYPE html><html><head><title>{title}</title></head>" +
        $"<body><h1>{title}</h1>{content}</body></html>";
}
