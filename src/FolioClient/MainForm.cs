/*
 * Switches one window among three full-size layers below a fixed header: a token prompt, an error
 * screen with Retry, and the embedded browser. On load, a token from the environment or from the
 * per-user token file fills the text box and starts a connect without a click; otherwise the
 * tester types one. ConnectAsync builds the browser once, hooks the request handler and the
 * navigation handler, then navigates; later connects and retries only navigate again. Each
 * completed navigation lands in OnNavigatedAsync, which in drive mode writes result files once and
 * then closes the form.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace FolioClient;

/// <summary>
/// Folio tester client: a branded native WinForms host around a WebView2 view of the
/// hosted fixture. The tester pastes the session token the firm issued; the host
/// stores it in the current user's profile and attaches it as a header on fixture
/// requests only. The token is never written into any page and is sent nowhere else.
/// Driver mode (FOLIO_DRIVE_DIR set) navigates with a fixture token read from the
/// FOLIO_FIXTURE_TOKEN environment variable and captures proof; the token never
/// reaches any screenshot, log, or artifact of the app.
/// </summary>
internal sealed class MainForm : Form
{
    /// <summary>
    /// True only when FOLIO_DRIVE_DIR is non-empty at load. It decides whether a failure or the
    /// first successful page writes result files and closes the form.
    /// </summary>
    private bool _driveMode;
    /// <summary>
    /// Set by whichever of OnNavigatedAsync or FinishDriveAsync ends the drive first, so the result
    /// files are written and Close is called only once, even if more navigations complete.
    /// </summary>
    private bool _driveDone;

    private readonly Panel _header = new();
    private readonly Label _brandLabel = new();
    private readonly Button _aboutButton = new();
    private readonly Button _tokenButton = new();
    private readonly Panel _connectPanel = new();
    private readonly Label _connectTitle = new();
    private readonly Label _connectHelp = new();
    private readonly TextBox _tokenBox = new();
    private readonly Button _connectButton = new();
    private readonly Label _statusLabel = new();
    private readonly Panel _errorPanel = new();
    private readonly Label _errorLabel = new();
    private readonly Button _retryButton = new();
    private readonly WebView2 _web = new();
    /// <summary>
    /// Trimmed token from the latest connect. The request handler reads this field on each request,
    /// so connecting again with a new token changes the header without rebuilding the browser.
    /// </summary>
    private string _token = "";
    /// <summary>
    /// Folder for drive artifacts; empty outside drive mode.
    /// </summary>
    private string _driveDir = "";

    public MainForm()
    {
        Text = Brand.ProductName;
        Width = 1180;
        Height = 820;
        MinimumSize = new Size(760, 520);
        BackColor = Theme.Canvas;
        ForeColor = Theme.Ink;
        try
        {
            string iconPath = Path.Combine(AppContext.BaseDirectory, "assets", "folio.ico");
            if (File.Exists(iconPath))
            {
                Icon = new Icon(iconPath);
            }
        }
        catch
        {
            // Brand icon is cosmetic; never block startup.
        }

        _brandLabel.Text = $"PELRANOR  FOLIO  {Brand.Version}  —  {Brand.Qualifier}";
        _brandLabel.ForeColor = Color.FromArgb(15, 246, 247);
        _brandLabel.Font = new Font("Segoe UI", 10f, FontStyle.Bold);
        _brandLabel.Dock = DockStyle.Fill;
        _brandLabel.TextAlign = ContentAlignment.MiddleLeft;
        _brandLabel.Padding = new Padding(14, 0, 0, 0);
        _aboutButton.Text = "About";
        _aboutButton.Dock = DockStyle.Right;
        _aboutButton.Width = 96;
        _aboutButton.FlatStyle = FlatStyle.Flat;
        _aboutButton.ForeColor = Theme.Ink;
        _aboutButton.Click += (_, _) => ShowAbout();
        _tokenButton.Text = "Change token";
        _tokenButton.Dock = DockStyle.Right;
        _tokenButton.Width = 96;
        _tokenButton.FlatStyle = FlatStyle.Flat;
        _tokenButton.ForeColor = Theme.Ink;
        // Brings the connect panel back over the page, so a later connect can replace the token.
        _tokenButton.Click += (_, _) =>
        {
            // Hiding the browser is enough here: its core, handlers and current page stay alive
            // for the next connect.
            _web.Visible = false;
            _errorPanel.Visible = false;
            _connectPanel.Visible = true;
            _statusLabel.Text = "";
        };
        _header.Dock = DockStyle.Top;
        _header.Height = 46;
        _header.BackColor = Theme.PolishedDark;
        _header.Controls.Add(_brandLabel);
        // Both buttons dock right. About is added later, so it docks first and sits at the far
        // right, with the token button to its left; the fill label takes what remains.
        _header.Controls.Add(_tokenButton);
        _header.Controls.Add(_aboutButton);

        _connectTitle.Text = "Connect to the tester fixture";
        _connectTitle.Font = new Font("Segoe UI", 16f, FontStyle.Bold);
        _connectTitle.ForeColor = Theme.Ink;
        _connectTitle.Location = new Point(36, 30);
        _connectTitle.AutoSize = true;

        _connectHelp.Text =
            "Paste the fixture session token issued to you for this tester build.\r\n" +
            "The fixture holds sample data only. Your token is kept on this PC, in your own\r\n" +
            "user folder, and is sent only to the fixture.";
        _connectHelp.ForeColor = Theme.Muted;
        _connectHelp.Location = new Point(36, 74);
        _connectHelp.AutoSize = true;

        _tokenBox.Location = new Point(36, 150);
        _tokenBox.Width = 560;
        _tokenBox.UseSystemPasswordChar = true;
        _tokenBox.Font = new Font("Segoe UI", 11f);

        _connectButton.Text = "Open the fixture";
        _connectButton.Location = new Point(36, 196);
        _connectButton.Width = 180;
        _connectButton.Height = 38;
        _connectButton.FlatStyle = FlatStyle.Flat;
        _connectButton.BackColor = Theme.Cyan;
        _connectButton.ForeColor = Theme.OnCyan;
        _connectButton.Font = new Font("Segoe UI", 10f, FontStyle.Bold);
        // fromUser: true is the only path that writes the token to disk. The startup connects pass
        // false.
        _connectButton.Click += async (_, _) => await ConnectAsync(fromUser: true);

        _statusLabel.ForeColor = Theme.Muted;
        _statusLabel.Location = new Point(36, 252);
        _statusLabel.AutoSize = true;

        _connectPanel.Dock = DockStyle.Fill;
        _connectPanel.BackColor = Theme.Canvas;
        _connectPanel.Controls.Add(_connectTitle);
        _connectPanel.Controls.Add(_connectHelp);
        _connectPanel.Controls.Add(_tokenBox);
        _connectPanel.Controls.Add(_connectButton);
        _connectPanel.Controls.Add(_statusLabel);

        _errorLabel.Text =
            "FIXTURE_UNREACHABLE: The tester fixture could not be reached.\r\n" +
            "Check your connection, then choose Retry. If the fixture stays unreachable,\r\n" +
            "tell the sender of this tester build — no documents were changed.";
        _errorLabel.ForeColor = Color.FromArgb(0xff, 0xe9, 0xe9);
        _errorLabel.Font = new Font("Segoe UI", 12f);
        _errorLabel.Location = new Point(36, 40);
        _errorLabel.AutoSize = true;

        _retryButton.Text = "Retry";
        _retryButton.Location = new Point(36, 150);
        _retryButton.Width = 160;
        _retryButton.Height = 38;
        _retryButton.FlatStyle = FlatStyle.Flat;
        _retryButton.BackColor = Theme.Cyan;
        _retryButton.ForeColor = Theme.OnCyan;
        _retryButton.Font = new Font("Segoe UI", 10f, FontStyle.Bold);
        _retryButton.Click += (_, _) =>
        {
            _errorPanel.Visible = false;
            _web.Visible = true;
            // A live core only needs the fixture address reloaded, and its header still comes from
            // _token.
            if (_web.CoreWebView2 is null)
            {
                // The browser setup failed on connect, so the whole connect runs again.
                _ = ConnectAsync(fromUser: false);
                return;
            }

            _web.CoreWebView2.Navigate(Brand.FixtureUrl);
        };

        _errorPanel.Dock = DockStyle.Fill;
        _errorPanel.BackColor = Color.FromArgb(92, 18, 18);
        _errorPanel.Controls.Add(_errorLabel);
        _errorPanel.Controls.Add(_retryButton);
        _errorPanel.Visible = false;

        _web.Dock = DockStyle.Fill;
        _web.Visible = false;

        // Docking works from the last-added control back, so the header takes the top strip first.
        // The three fill layers then share the rest, and visibility decides which one shows.
        Controls.Add(_web);
        Controls.Add(_errorPanel);
        Controls.Add(_connectPanel);
        Controls.Add(_header);

        // The async lambda lets Load return while the connect goes on from the UI thread.
        Load += async (_, _) => await OnLoadAsync();
    }

    /// <summary>
    /// Per-user local application data folder that holds both the token file and the browser
    /// profile, so neither is shared between Windows accounts.
    /// </summary>
    private static string DataDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "MivaRia");

    /// <summary>
    /// Plain text file with the last token entered by hand; it is trimmed when read on load.
    /// </summary>
    private static string TokenPath => Path.Combine(DataDir, "session.token");

    private async Task OnLoadAsync()
    {
        // An empty variable counts as unset, both for drive mode and for the token below.
        _driveDir = Environment.GetEnvironmentVariable("FOLIO_DRIVE_DIR") ?? "";
        _driveMode = _driveDir.Length > 0;
        string envToken = Environment.GetEnvironmentVariable("FOLIO_FIXTURE_TOKEN") ?? "";
        // An environment token wins over the stored file and, because fromUser is false, is never
        // written to that file.
        if (envToken.Length > 0)
        {
            _tokenBox.Text = envToken;   // never logged; drive results never echo it
            await ConnectAsync(fromUser: false);
            return;
        }

        try
        {
            // With no file or a blank file, nothing happens and the connect panel stays up for a
            // manual paste.
            if (File.Exists(TokenPath))
            {
                string stored = (await File.ReadAllTextAsync(TokenPath)).Trim();
                if (stored.Length > 0)
                {
                    _tokenBox.Text = stored;
                    await ConnectAsync(fromUser: false);
                }
            }
        }
        catch
        {
            // Unreadable token file: ask the tester again.
        }
    }

    private void ShowAbout()
    {
        MessageBox.Show(
            $"{Brand.ProductName} {Brand.Version}\r\n{Brand.Company}\r\n\r\n" +
            $"{Brand.Qualifier}.\r\n\r\n" +
            $"{Brand.UnsignedNote}\r\n\r\n" +
            "PROPRIETARY — PELRANOR TECHNOLOGIES LLC · COMPANY INTELLECTUAL PROPERTY",
            $"About {Brand.ProductName}",
            MessageBoxButtons.OK,
            MessageBoxIcon.Information);
    }

    private async Task ConnectAsync(bool fromUser)
    {
        // Trimming rejects a token made only of whitespace, and spaces pasted around a token never
        // reach the header.
        string token = _tokenBox.Text.Trim();
        if (token.Length == 0)
        {
            _statusLabel.Text = "A fixture session token is required.";
            return;
        }

        // Stored before the browser exists, so the request handler created below on the first
        // connect sees the value from its first request.
        _token = token;
        _statusLabel.Text = "Connecting to the fixture…";
        try
        {
            Directory.CreateDirectory(DataDir);
            // Environment and stored tokens are not rewritten; only a token submitted through the
            // button replaces the file.
            if (fromUser)
            {
                await File.WriteAllTextAsync(TokenPath, token);
            }
        }
        catch
        {
            // Failing to persist must not stop the session; it simply asks next time.
        }

        try
        {
            // The core is built once per form. Later connects skip straight to navigation, so the
            // handlers below are attached only once.
            if (_web.CoreWebView2 is null)
            {
                string userData = Path.Combine(DataDir, "WebView2");
                Directory.CreateDirectory(userData);
                // The user data folder sits under the per-user directory. The null browser folder
                // means the installed WebView2 runtime is used. ConfigureAwait(true) keeps the
                // continuations on the UI thread, which the control changes below need.
                CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(
                    browserExecutableFolder: null,
                    userDataFolder: userData).ConfigureAwait(true);
                await _web.EnsureCoreWebView2Async(env).ConfigureAwait(true);
                // The filter limits WebResourceRequested to addresses that begin with the fixture
                // root followed by any path or query. The handler repeats the prefix check,
                // case-insensitively, before adding the header.
                _web.CoreWebView2.AddWebResourceRequestedFilter(
                    Brand.FixtureUrl + "*", CoreWebView2WebResourceContext.All);
                _web.CoreWebView2.WebResourceRequested += (_, args) =>
                {
                    try
                    {
                        if (args.Request.Uri.StartsWith(
                                Brand.FixtureUrl,
                                StringComparison.OrdinalIgnoreCase))
                        {
                            // SetHeader replaces any Authorization value already on the request
                            // with the bearer form of the current token.
                            args.Request.Headers.SetHeader("Authorization", "Bearer " + _token);
                        }
                    }
                    catch
                    {
                        // Never let the header seam throw into the render loop.
                    }
                };
                // Every navigation reports here, including those from Retry and from later
                // connects.
                _web.CoreWebView2.NavigationCompleted += async (_, args) => await OnNavigatedAsync(args);
            }

            // The layers switch before Navigate, so the browser is visible while the page loads. A
            // page that fails to load is reported through NavigationCompleted, not through the
            // catch below.
            _connectPanel.Visible = false;
            _errorPanel.Visible = false;
            _web.Visible = true;
            _web.CoreWebView2.Navigate(Brand.FixtureUrl);
        }
        catch
        {
            // Reached when browser creation or Navigate throws, for example with no WebView2
            // runtime installed. If creation itself failed, Retry finds a null core and repeats
            // the whole connect.
            _web.Visible = false;
            _connectPanel.Visible = false;
            _errorPanel.Visible = true;
            if (_driveMode)
            {
                await FinishDriveAsync(false, "connect-failed");
            }
        }
    }

    private async Task OnNavigatedAsync(CoreWebView2NavigationCompletedEventArgs args)
    {
        // A failed navigation puts the error layer over the browser; in drive mode it also ends
        // the run as navigation-failed.
        if (!args.IsSuccess)
        {
            _web.Visible = false;
            _errorPanel.Visible = true;
            if (_driveMode)
            {
                await FinishDriveAsync(false, "navigation-failed");
            }
            return;
        }

        // Outside drive mode a successful page needs nothing more; in drive mode only the first
        // successful page is captured.
        if (!_driveMode || _driveDone)
        {
            return;
        }

        // Set before the first await, so a navigation that completes during the delay below
        // returns early at the check above.
        _driveDone = true;
        try
        {
            // A fixed 2.5 second pause gives the page time to render before the screenshot;
            // nothing here waits for a specific element.
            await Task.Delay(2500);
            Directory.CreateDirectory(_driveDir);
            string shotPath = Path.Combine(_driveDir, "01-folio-fixture-home.png");
            // FileMode.Create overwrites a screenshot left by an earlier run. The using block
            // closes the file before the text files are written.
            using (FileStream stream = new(shotPath, FileMode.Create, FileAccess.Write))
            {
                await _web.CoreWebView2.CapturePreviewAsync(
                    CoreWebView2CapturePreviewImageFormat.Png, stream);
            }

            // ExecuteScriptAsync returns the result JSON-encoded, so text is a quoted string;
            // plain phrases inside it still match the Contains checks below.
            string text = await _web.CoreWebView2.ExecuteScriptAsync("document.body ? document.body.innerText : ''");
            // Records only the title, the address and two true/false phrase checks, not the page
            // text itself.
            await File.WriteAllTextAsync(
                Path.Combine(_driveDir, "drive-result.txt"),
                $"title={_web.CoreWebView2.DocumentTitle}\n" +
                $"url={_web.Source}\n" +
                $"sample_library_seen={text.Contains("Sample Library")}\n" +
                $"sign_in_seen={text.Contains("Sign in")}\n");
            // Written last, so finding exit:0 here means the screenshot and the result file are
            // already complete.
            await File.WriteAllTextAsync(Path.Combine(_driveDir, "drive-done.txt"), "exit:0\n");
        }
        catch (Exception exc)
        {
            // A capture failure leaves exit:1 with only the exception type name. A failure to
            // write even that marker is ignored, and the form still closes.
            try
            {
                Directory.CreateDirectory(_driveDir);
                await File.WriteAllTextAsync(Path.Combine(_driveDir, "drive-done.txt"),
                    $"exit:1 {exc.GetType().Name}\n");
            }
            catch
            {
            }
        }

        // Closing the main form ends Application.Run, so a drive run exits after one page.
        Close();
    }

    /// <summary>Drive result without a screenshot (e.g. navigation failure).</summary>
    private async Task FinishDriveAsync(bool ok, string why)
    {
        // Shares the guard with OnNavigatedAsync, so whichever end comes first wins and later
        // calls neither write nor close.
        if (_driveDone)
        {
            return;
        }

        _driveDone = true;
        try
        {
            Directory.CreateDirectory(_driveDir);
            // With ok false and why "navigation-failed", the file holds the single line exit:1
            // navigation-failed.
            await File.WriteAllTextAsync(Path.Combine(_driveDir, "drive-done.txt"), (ok ? "exit:0 " : "exit:1 ") + why + "\n");
        }
        catch
        {
        }

        Close();
    }
}
