/*
 * Startup runs the Velopack install and update hooks first. It then sends UI-thread,
 * background-thread and unobserved-task exceptions to LogException, sets per-monitor DPI, calls
 * ApplicationConfiguration.Initialize() and runs MainForm. LogException appends each error to
 * crash.log under LocalApplicationData and shows a warning without ending the program.
 */
using System.Text;
using Velopack;
using GtaAssistant.Gui;

namespace Bridge;

internal static class DiagnosticLog
{
    private static string CrashLog => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "gta-assistant", "crash.log");

    // Mora biti TAKOJ na vrhu Main — Velopack obdela svoje install/update ukaze,
    // preden se naloži kar koli drugega.
    [STAThread]
    private static void Main(string[] args)
    {
        VelopackApp.Build().Run();

        // Globalni lovilec napak: brez tega .NET privzeto ZAPRE program ob UI-nitni napaki.
        // Zdaj napako zajamemo, zabeležimo in program teče naprej.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, e) => LogException(e.Exception, "UI thread");
        AppDomain.CurrentDomain.UnhandledException += (_, e) => LogException(e.ExceptionObject as Exception, "background thread");
        // SetObserved marks the task exception as handled, so it is not raised again after being
        // logged.
        TaskScheduler.UnobservedTaskException += (_, e) => { LogException(e.Exception, "unobserved task"); e.SetObserved(); };

        try { SetProcessDpiAwarenessContext(-4); } catch { } // per-monitor v2; ni ga pred Windows 10 ali izven Windows
        ApplicationConfiguration.Initialize();
        Application.Run(new MainForm());
    }

    internal static void LogException(Exception? exception, string where)
    {
        if (exception is null) return;
        // The counter is shared by all threads. For example, the 5th error is still written to the
        // log but gets no popup, and the 21st is dropped entirely.
        int n = Interlocked.Increment(ref _reported);
        if (n > 20) return; // ob zanki (npr. ista napaka v vsakem repaintu) beležimo samo prvih 20x

        string entry = $"--- {DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss} ({where}) ---\n{exception}\n";
        try
        {
            // The folder is created first because AppendAllText does not create missing
            // directories.
            Directory.CreateDirectory(Path.GetDirectoryName(CrashLog)!);
            File.AppendAllText(CrashLog, entry, Encoding.UTF8);
        }
        catch { /* brez kaosa če tudi pisanje v log pade */ }

        if (n > 3) return; // popup samo za prve 3 napake

        try
        {
            MessageBox.Show(
                "Prišlo je do napake, program pa teče naprej.\n\n" + exception.Message +
                "\n\nPodrobnosti: " + CrashLog,
                "gta-assistant", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        catch { /* popup je bonus, log je bistvo */ }
    }

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool SetProcessDpiAwarenessContext(nint value);

    private static int _reported; // Interlocked zaradi sočasnih niti (UI nit + task), brez race.
}
