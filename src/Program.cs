using System.Runtime.InteropServices;
using System.Text;

namespace MsfsTelemetry;

/// <summary>
/// Entry point. The same exe wears two hats:
///  - default (no args): the system-tray GUI for players — sign in, read the readiness checklist,
///    flip auto-detect. This is the release build — it launches with no console window.
///  - --console: the same engine in a console window, for development / troubleshooting.
/// The WinExe output type has no console attached, so in --console mode one is attached to the
/// parent process, or allocated when there is none.
/// </summary>
static class Program
{
    const int ATTACH_PARENT_PROCESS = -1;

    [DllImport("kernel32.dll")]
    static extern bool AttachConsole(int processId);

    [DllImport("kernel32.dll")]
    static extern bool AllocConsole();

    [STAThread]
    static int Main(string[] args)
    {
        // Makes the legacy code pages (such as cp1251) available; .NET ships without them by default.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

        var consoleMode = args.Contains("--console");

        // Single instance for the GUI: a second copy would run a second engine and a second SimConnect
        // client. Console mode skips the check.
        Mutex? singleInstance = null;
        if (!consoleMode)
        {
            singleInstance = new Mutex(true, "Local\\MTL.SingleInstance", out var createdNew);
            if (!createdNew)
            {
                singleInstance.Dispose();
                MessageBox.Show(
                    "MTL is already running — look for its icon in the system tray.",
                    "MTL", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return 0;
            }
        }

        try
        {
            // The config is read before any window exists. GUI mode reports a broken config on a
            // MessageBox (there is no console in the released exe); both modes then exit with code 1.
            Config cfg;
            try
            {
                cfg = Config.Load();
            }
            catch (ConfigException)
            {
                if (!consoleMode)
                    MessageBox.Show(
                        "mtl.config.json is not valid JSON. Fix it, or delete it to start again from defaults.",
                        "MTL", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return 1;
            }
            cfg.ApplyOverrides(args);

            return consoleMode ? RunConsole(cfg) : RunGui(cfg);
        }
        finally
        {
            singleInstance?.ReleaseMutex();
            singleInstance?.Dispose();
        }
    }

    static int RunGui(Config cfg)
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        Application.Run(new MainForm(cfg));
        return 0;
    }

    static int RunConsole(Config cfg)
    {
        // Reuse the console of the launching process (cmd, an IDE terminal); open a new one when
        // there is no parent console.
        if (!AttachConsole(ATTACH_PARENT_PROCESS))
            AllocConsole();

        // Console mode logs whenever the config asks for the diagnostic log.
        if (cfg.DiagnosticLog)
            DiagnosticLog.SetEnabled(true, "console mode");

        var creds = Credentials.Load();
        if (creds is null || !creds.IsSignedIn)
        {
            Console.WriteLine("Not signed in. Start MTL normally (without --console), sign in once, then this mode will work.");
            return 1;
        }

        Console.WriteLine($"Signed in as {creds.Username} -> {cfg.Url}");
        using var cts = new CancellationTokenSource();
        // Ctrl+C cancels the token rather than killing the process, which lets the engine stop cleanly
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; cts.Cancel(); };

        var engine = new TelemetryEngine(cfg, creds.Token);
        engine.Logged += Console.WriteLine;
        engine.Run(cts.Token);
        Console.WriteLine("Stopped.");
        return 0;
    }
}
