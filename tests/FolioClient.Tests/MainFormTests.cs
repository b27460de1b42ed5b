using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FolioClient.Tests;

/// <summary>The client's jobs in this process, through MainForm as Program builds it.</summary>
public sealed class MainFormTests : IClassFixture<FixtureProcess>
{
    /// <summary>
    /// Static, so the thread starts once when the class is first used and every test shares it.
    /// </summary>
    private static readonly BlockingCollection<Action> UiWork = StartUiThread();
    private readonly FixtureProcess _fixture;
    private readonly string _tokenPath;

    public MainFormTests(FixtureProcess fixture)
    {
        _fixture = fixture;
        Environment.SetEnvironmentVariable("FOLIO_FIXTURE_URL", fixture.Url);
        // Setting a variable to null removes it, so a value left by another test cannot leak into
        // this form.
        Environment.SetEnvironmentVariable("FOLIO_FIXTURE_TOKEN", null);
        Environment.SetEnvironmentVariable("FOLIO_DRIVE_DIR", null);
        string dataHome = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        // A fresh data home means no saved token exists unless the test writes one; _tokenPath is
        // where the tests expect the client to save it.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
        _tokenPath = Path.Combine(dataHome, "MivaRia", "session.token");
    }

    [Fact]
    public void StartShowsTheHeaderAndTheConnectPanel() => OnUiThread(form =>
    {
        Assert.True(Find<Label>(form, label => label.Text.StartsWith("PELRANOR  FOLIO")).Visible);
        Assert.True(Find<Button>(form, button => button.Text == "About").Visible);
        Assert.True(Find<TextBox>(form).Visible);
        Assert.True(Find<Button>(form, button => button.Text == "Open the fixture").Visible);
    });

    [Fact]
    public void AboutShowsTheAboutDialog() => OnUiThread(form =>
    {
        string caption = null;
        using System.Windows.Forms.Timer timer = new() { Interval = 100 };
        timer.Tick += (_, _) =>
        {
            foreach (Form dialog in Application.OpenForms.Cast<Form>().Where(open => open != form).ToArray())
            {
                caption = dialog.Text;
                dialog.Close();
            }
        };
        timer.Start();
        Find<Button>(form, button => button.Text == "About").PerformClick();
        Assert.Equal("About MivaRia", caption);
    });

    [Fact]
    public void BlankTokenAsksForOneAndStartsNothing() => OnUiThread(form =>
    {
        Connect(form, "   ");
        // Find returns null until a matching label exists, which keeps the wait going.
        PumpUntil(() => Find<Label>(form, label => label.Text == "A fixture session token is required.") != null);
        Assert.False(File.Exists(_tokenPath));
        Assert.Null(Find<WebView2>(form).CoreWebView2);
        Assert.True(Find<TextBox>(form).Visible);
    });

    [Fact]
    public void TypedTokenIsSavedTrimmedAndOpensTheFixturePage() => OnUiThread(form =>
    {
        WebView2 web = Find<WebView2>(form);
        Connect(form, "  " + FixtureProcess.Token + "  ");
        // DocumentTitle is set only after the HTTP fetch completes, so the test must pump until it
        // changes.
        PumpUntil(() => web.CoreWebView2?.DocumentTitle == "Sample Library");
        Assert.True(web.Visible);
        Assert.False(Find<TextBox>(form).Visible);
        Assert.Equal(_fixture.Url, web.Source.AbsoluteUri);
        // The two spaces on each side are gone from the saved token.
        Assert.Equal(FixtureProcess.Token, File.ReadAllText(_tokenPath));
    });

    [Fact]
    public void SavedTokenConnectsOnItsOwnAndIsNotWrittenAgain()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_tokenPath));
        // The trailing newline makes any rewrite visible: a trimmed save would drop it and fail
        // the check below.
        File.WriteAllText(_tokenPath, FixtureProcess.Token + "\n");
        OnUiThread(form => PumpUntil(() => Find<WebView2>(form).CoreWebView2?.DocumentTitle == "Sample Library"));
        Assert.Equal(FixtureProcess.Token + "\n", File.ReadAllText(_tokenPath));
    }

    [Fact]
    public void UnreachableFixtureShowsTheErrorPanelAndRetryLoadsThePage() => OnUiThread(form =>
    {
        // Disposing kills the fixture process, so its port stops answering; the finally block
        // starts it again on the same port for the retry and for later tests.
        _fixture.Dispose();
        try
        {
            Connect(form, FixtureProcess.Token);
            // Find also matches hidden controls, so the error label can be looked up before it is
            // shown.
            Label error = Find<Label>(form, label => label.Text.StartsWith("FIXTURE_UNREACHABLE"));
            PumpUntil(() => error.Visible);
            Assert.False(Find<WebView2>(form).Visible);
        }
        finally
        {
            _fixture.Start();
        }

        Find<Button>(form, button => button.Text == "Retry").PerformClick();
        PumpUntil(() => Find<WebView2>(form).CoreWebView2.DocumentTitle == "Sample Library");
        Assert.False(Find<Label>(form, label => label.Text.StartsWith("FIXTURE_UNREACHABLE")).Visible);
    });

    [Fact]
    public void FailedBrowserSetupShowsTheErrorPanelAndRetrySetsItUp() => OnUiThread(form =>
    {
        string blocker = Path.Combine(Path.GetDirectoryName(_tokenPath), "WebView2");
        Directory.CreateDirectory(Path.GetDirectoryName(_tokenPath));
        File.WriteAllText(blocker, "");
        Connect(form, FixtureProcess.Token);
        PumpUntil(() => Find<Label>(form, label => label.Text.StartsWith("FIXTURE_UNREACHABLE")).Visible);
        File.Delete(blocker);
        Find<Button>(form, button => button.Text == "Retry").PerformClick();
        PumpUntil(() => Find<WebView2>(form).CoreWebView2?.DocumentTitle == "Sample Library");
    });

    [Fact]
    public void ChangeTokenAfterAWrongOneConnectsWithTheNewToken() => OnUiThread(form =>
    {
        WebView2 web = Find<WebView2>(form);
        Connect(form, "wrong-token");
        // A wrong token still loads a page: the fixture answers with its sign-in page.
        PumpUntil(() => web.CoreWebView2?.DocumentTitle == "Sign in");
        Find<Button>(form, button => button.Text == "Change token").PerformClick();
        Assert.True(Find<TextBox>(form).Visible);
        Connect(form, FixtureProcess.Token);
        PumpUntil(() => web.CoreWebView2.DocumentTitle == "Sample Library");
        Assert.Equal(FixtureProcess.Token, File.ReadAllText(_tokenPath));
    });

    private static void Connect(MainForm form, string token)
    {
        Find<TextBox>(form).Text = token;
        Find<Button>(form, button => button.Text == "Open the fixture").PerformClick();
    }

    /// <summary>
    /// Runs the body with the form shown, on the one thread that serves as the program's UI thread:
    /// Mono's WinForms posts async continuations to the thread that created its first control.
    /// </summary>
    private static void OnUiThread(Action<MainForm> body)
    {
        // Catching keeps the UI thread's loop alive for later tests and carries the failure back
        // to the xUnit thread.
        Exception failure = null;
        using ManualResetEventSlim done = new();
        UiWork.Add(() =>
        {
            try
            {
                using MainForm form = new();
                form.Show();
                body(form);
            }
            catch (Exception exc)
            {
                failure = exc;
            }

            // The form has already been disposed here, because its using scope ends with the try
            // block.
            done.Set();
        });
        done.Wait();
        if (failure != null)
        {
            // Rethrowing through ExceptionDispatchInfo keeps the original stack trace from the UI
            // thread.
            ExceptionDispatchInfo.Capture(failure).Throw();
        }
    }

    private static BlockingCollection<Action> StartUiThread()
    {
        BlockingCollection<Action> work = new();
        // The loop runs queued actions in order and blocks while the queue is empty; being a
        // background thread, it does not keep the test host alive.
        Thread thread = new(() =>
        {
            foreach (Action action in work.GetConsumingEnumerable())
            {
                action();
            }
        }) { IsBackground = true };
        // WinForms controls need a single-threaded apartment, which must be set before the thread
        // starts.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return work;
    }

    private static void PumpUntil(Func<bool> done)
    {
        Stopwatch clock = Stopwatch.StartNew();
        while (!done())
        {
            // After 20 seconds the wait fails the test with "timed out" instead of spinning
            // forever.
            Assert.True(clock.Elapsed < TimeSpan.FromSeconds(20), "timed out");
            // DoEvents runs pending messages, including continuations posted to this thread, which
            // is how navigations complete during the wait.
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    /// <summary>
    /// Depth-first search: each child that is a T and matches is returned, otherwise its own
    /// children are searched, and the first hit in control order wins; null when nothing matches
    /// anywhere.
    /// </summary>
    private static T Find<T>(Control root, Func<T, bool> match = null) where T : Control =>
        root.Controls.Cast<Control>()
            .Select(child => child is T found && (match == null || match(found)) ? found : Find(child, match))
            .FirstOrDefault(found => found != null);
}
