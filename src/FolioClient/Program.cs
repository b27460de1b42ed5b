/*
 * Starts the form on a single-threaded apartment thread. Faults from the UI thread, other threads,
 * unobserved tasks or the message loop all reach one dialog, which is shown at most once per
 * process.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace FolioClient;

internal static class Program
{
    /// <summary>
    /// Set before the dialog opens, so any later fault returns early instead of stacking dialogs.
    /// </summary>
    private static bool _faultShown;

    private static void ShowFault()
    {
        try
        {
            if (_faultShown)
            {
                return;
            }

            _faultShown = true;
            MessageBox.Show(
                "Something went wrong in the Folio tester client and it has stopped. No documents were " +
                "changed by this fault — the fixture keeps its own receipted state. Reopen the app to continue.",
                Brand.ProductName,
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }
        catch
        {
            // Showing the fault must itself never crash the host.
        }
    }

    [STAThread]
    private static void Main()
    {
        // Sends UI-thread exceptions to ThreadException; this mode must be set before any window
        // is created.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException +=
            (_, _) =>
            {
                ShowFault();
                // The dialog says the app has stopped, so it stops.
                Application.Exit();
            };
        AppDomain.CurrentDomain.UnhandledException +=
            (_, _) => ShowFault();
        TaskScheduler.UnobservedTaskException +=
            (_, args) =>
            {
                args.SetObserved();
                ShowFault();
            };
        try
        {
            ApplicationConfiguration.Initialize();
            Application.Run(new MainForm());
        }
        catch
        {
            ShowFault();
        }
    }
}
