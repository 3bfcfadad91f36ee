using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Windows.Forms;
using ServerStandIn;

/// <summary>
/// Starts the stand-in servers once for all tests, on free ports, and answers the dialogs a call opens.
/// </summary>
public static class StandIn
{
    private static readonly Lazy<string> engine = new Lazy<string>(() =>
    {
        int port = FreePort();
        EngineStandIn.Start(port);
        return "http://127.0.0.1:" + port + "/hlyy/engine";
    });

    public static string EngineUrl { get { return engine.Value; } }

    private static readonly Lazy<int> review = new Lazy<int>(() =>
    {
        int port = FreePort();
        ReviewServerStandIn.Start(port);
        return port;
    });

    public static int ReviewPort { get { return review.Value; } }

    public const string HlyyAddr = "http://localhost:1/hlyy";

    public static int FreePort()
    {
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public static string Request(string name)
    {
        return File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name), Encoding.UTF8);
    }

    /// <summary>
    /// Runs call; when it opens a dialog, answer gets it. Returns what call returned; opened tells
    /// which dialog was answered, null when none was.
    /// </summary>
    public static string Answering(Action<Form> answer, Func<string> call, out Form opened)
    {
        FinalizeOldBrowsers();
        Form dialog = null;
        Timer timer = new Timer { Interval = 200 };
        timer.Tick += (sender, e) =>
        {
            dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible);
            if (dialog != null)
            {
                timer.Stop();
                answer(dialog);
            }
        };
        timer.Start();
        try
        {
            return call();
        }
        finally
        {
            timer.Dispose();
            opened = dialog;
        }
    }

    /// <summary>
    /// Under Mono a WebBrowser finalized on the finalizer thread turns off the page engine of the
    /// whole process, so a dialog being built at that moment fails in Navigate. Finalizing the
    /// earlier tests' dialogs first keeps that from happening during a call.
    /// </summary>
    public static void FinalizeOldBrowsers()
    {
        GC.Collect();
        GC.WaitForPendingFinalizers();
    }

    /// <summary>
    /// The library's last log line that starts with prefix, and what the log holds after it.
    /// </summary>
    public static string LastLogged(string prefix)
    {
        string log = File.ReadAllText(Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "hisInfopost.log"));
        return log.Substring(log.LastIndexOf(prefix));
    }

    public static void Click(Form dialog, string button)
    {
        ((Button)dialog.Controls.Find(button, true)[0]).PerformClick();
    }
}
