/*
 * A tray window that starts and stops one recording engine according to the saved sign-in and the
 * auto-detect setting, and rebuilds a readiness checklist from the engine's Status once a second.
 * Signing in posts the username and password to the server's login call, saves the returned token,
 * and restarts the engine so it runs with that token. Signing out, or turning auto-detect off,
 * stops the engine. StartEngine runs the engine on a background thread, and StopEngine cancels
 * that thread and waits for it. Log lines from the engine, the dump and the replayer can come from
 * other threads, so AppendLog moves them onto the window's thread. When the dump is enabled,
 * replay runs on its own thread and hands its result back with BeginInvoke.
 */
using System.Drawing;
using System.Net;
using System.Text;
using System.Text.Json;

namespace MsfsTelemetry;

/// <summary>
/// The system-tray window: sign in and out, the readiness checklist, auto-detect, the diagnostic
/// log switch and the engine's log; while the dump is on, its pending files, its archives and
/// their replay. Closing the window hides it to the tray; Quit in the tray menu stops the engine
/// (which sends the last batch) and exits.
/// </summary>
sealed class MainForm : Form
{
    /// <summary>
    /// The loaded settings. The same instance is passed to each new engine. The two check boxes
    /// write into it and save it back to the file.
    /// </summary>
    readonly Config _cfg;
    readonly NotifyIcon _tray;
    /// <summary>
    /// A WinForms timer, so it ticks on the window's thread and can touch controls directly. Its
    /// Tick handler is attached in the constructor, but the timer is only started in OnLoad.
    /// </summary>
    readonly System.Windows.Forms.Timer _refresh = new() { Interval = 1000 };

    readonly TextBox _username = new() { Name = "username", Width = 140 };
    readonly TextBox _password = new() { Name = "password", Width = 140, UseSystemPasswordChar = true };
    readonly Button _signIn = new() { Name = "signIn", Text = "Sign in", AutoSize = true };
    readonly Button _signOut = new() { Name = "signOut", Text = "Sign out", AutoSize = true };
    readonly Label _message = new() { Name = "message", AutoSize = true };
    readonly CheckBox _autoDetect = new() { Name = "autoDetect", Text = "Auto-detect flights", AutoSize = true };
    readonly CheckBox _diagnostics = new() { Name = "diagnostics", Text = "Diagnostic log", AutoSize = true };
    readonly TextBox _checklist = new() { Name = "checklist", Multiline = true, ReadOnly = true, Size = new Size(600, 190) };
    readonly TextBox _log = new() { Name = "log", Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Size = new Size(600, 170) };

    /// <summary>
    /// Null unless DumpEnabled was set when the window was built. The dump handlers below are only
    /// wired when it is set, which is why they use it with !.
    /// </summary>
    readonly SpoolDump? _dump;
    readonly Label _dumpPending = new() { Name = "dumpPending", AutoSize = true };
    readonly TextBox _archiveName = new() { Name = "archiveName", Width = 200 };
    readonly Button _saveArchive = new() { Name = "saveArchive", Text = "Save as archive", AutoSize = true };
    readonly Button _replay = new() { Name = "replay", Text = "Replay", AutoSize = true };
    readonly ListBox _archives = new() { Name = "archives", Size = new Size(600, 80) };
    readonly Label _dumpMessage = new() { Name = "dumpMessage", AutoSize = true };

    /// <summary>
    /// The current sign-in, or null after sign-out. StartEngine needs it to be signed in, and
    /// Replay passes its token, or null when there is none.
    /// </summary>
    Credentials? _creds;
    /// <summary>
    /// _engine, _engineCts and _engineThread are set together by StartEngine and cleared together
    /// by StopEngine. A null _engine is the test for no engine running.
    /// </summary>
    TelemetryEngine? _engine;
    CancellationTokenSource? _engineCts;
    Thread? _engineThread;
    /// <summary>
    /// Set only by Quit in the tray menu, so that OnFormClosing lets this close go through instead
    /// of hiding the window.
    /// </summary>
    bool _quitting;

    public MainForm(Config cfg)
    {
        _cfg = cfg;
        Text = $"MTL {UpdateChecker.CurrentVersionText}";
        Icon = SystemIcons.Application;
        // The window is 180 pixels taller when the dump panel is added under the checklist.
        ClientSize = new Size(630, cfg.DumpEnabled ? 720 : 540);

        var menu = new ContextMenuStrip();
        menu.Items.Add("Open", null, (_, _) => { Show(); Activate(); });
        menu.Items.Add("Quit", null, (_, _) => { _quitting = true; Close(); });
        _tray = new NotifyIcon { Icon = SystemIcons.Application, Text = "MTL", ContextMenuStrip = menu, Visible = true };
        _tray.DoubleClick += (_, _) => { Show(); Activate(); };

        // Both check boxes get their state before their CheckedChanged handlers are attached
        // below. Otherwise loading the settings would run FlipAutoDetect and FlipDiagnostics,
        // saving the file and starting the engine.
        _autoDetect.Checked = cfg.AutoDetect;
        _diagnostics.Checked = cfg.DiagnosticLog;
        if (cfg.DiagnosticLog) DiagnosticLog.SetEnabled(true, "tray window, on in the settings");
        _signIn.Click += (_, _) => SignIn();
        _signOut.Click += (_, _) => SignOut();
        _autoDetect.CheckedChanged += (_, _) => FlipAutoDetect();
        _diagnostics.CheckedChanged += (_, _) => FlipDiagnostics();
        // Pressing Enter anywhere in the form clicks Sign in.
        AcceptButton = _signIn;

        var layout = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false,
            AutoScroll = true, Padding = new Padding(6),
        };
        layout.Controls.Add(Row(Caption("User"), _username, Caption("Password"), _password, _signIn, _signOut));
        layout.Controls.Add(_message);
        layout.Controls.Add(Row(_autoDetect, _diagnostics, Caption(DiagnosticLog.Path)));
        layout.Controls.Add(_checklist);
        if (cfg.DumpEnabled)
        {
            // DumpEnabled is read only here, so _dump and its controls exist for the whole life of
            // the window or not at all.
            _dump = new SpoolDump(cfg.ResolveDump(), cfg.DumpCapMb);
            _dump.Logged += AppendLog;
            _saveArchive.Click += (_, _) => SaveArchive();
            _replay.Click += (_, _) => Replay();
            layout.Controls.Add(_dumpPending);
            layout.Controls.Add(Row(Caption("Archive name"), _archiveName, _saveArchive, _replay));
            layout.Controls.Add(_archives);
            layout.Controls.Add(_dumpMessage);
            ListArchives();
        }
        layout.Controls.Add(_log);
        Controls.Add(layout);

        _refresh.Tick += (_, _) => RefreshChecklist();
    }

    static Label Caption(string text) => new() { Text = text, AutoSize = true, Anchor = AnchorStyles.Left };

    /// <summary>
    /// A left-to-right strip that sizes itself to its controls and does not wrap, so each row stays
    /// on one line inside the top-down layout.
    /// </summary>
    static FlowLayoutPanel Row(params Control[] controls)
    {
        var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
        row.Controls.AddRange(controls);
        return row;
    }

    /// <summary>
    /// The engine is started here, not in the constructor, because the window handle now exists.
    /// AppendLog drops lines that arrive before the handle exists, so the engine's first lines are
    /// kept.
    /// </summary>
    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // A sign-in saved by an earlier start is used as it is.
        _creds = Credentials.Load();
        // Only the username is filled in. The password box stays empty, since the engine uses the
        // saved token, not the password.
        if (_creds is { IsSignedIn: true }) _username.Text = _creds.Username;
        StartEngine();
        RefreshChecklist();
        _refresh.Start();
    }

    // Closing the window only hides it; the engine goes on from the tray.
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Only a close by the user becomes a hide. Quit sets _quitting, and other reasons, such as
        // Windows shutting down, close the window normally.
        if (!_quitting && e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            Hide();
            return;
        }
        base.OnFormClosing(e);
    }

    // Quit: stop the engine, which sends the last batch, before the process ends.
    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // The engine thread is a background thread, so the process would kill it on exit. The Join
        // inside StopEngine lets it finish first.
        StopEngine();
        base.OnFormClosed(e);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _refresh.Dispose();
            // Disposing the icon takes it out of the notification area along with the window.
            _tray.Dispose();
        }
        base.Dispose(disposing);
    }

    // --- sign in ----------------------------------------------------------------------

    void SignIn()
    {
        // The username is trimmed, but the password is sent exactly as typed.
        var username = _username.Text.Trim();
        if (username.Length == 0 || _password.Text.Length == 0)
        {
            _message.Text = "Enter your username and password.";
            return;
        }
        if (string.IsNullOrWhiteSpace(_cfg.Url))
        {
            _message.Text = "No server address: set Url in mtl.config.json.";
            return;
        }

        string? token;
        try
        {
            // The request blocks the window's thread until the server answers or the 15-second
            // timeout passes. A timeout arrives as a TaskCanceledException and is caught below.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            var body = JsonSerializer.Serialize(new { username, password = _password.Text });
            using var response = http.PostAsync(_cfg.Url.TrimEnd('/') + "/api/v1/login",
                new StringContent(body, Encoding.UTF8, "application/json")).GetAwaiter().GetResult();
            if (!response.IsSuccessStatusCode)
            {
                _message.Text = response.StatusCode == HttpStatusCode.Unauthorized
                    ? "Wrong username or password."
                    : $"The server returned HTTP {(int)response.StatusCode}.";
                return;
            }
            using var doc = JsonDocument.Parse(response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
            // A body without "token" throws KeyNotFoundException, and a root that is not an object
            // throws InvalidOperationException; both are caught below. A JSON null token is saved
            // as empty text.
            token = doc.RootElement.GetProperty("token").GetString();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException
                                   or InvalidOperationException or KeyNotFoundException)
        {
            _message.Text = $"Can't sign in at {_cfg.Url}: {ex.Message}";
            return;
        }

        // The running engine was built with the old token, so it is stopped before the new
        // credentials are saved and started again after them.
        StopEngine();
        _creds = new Credentials { Username = username, Token = token ?? "", SignedInUtc = DateTime.UtcNow, ServerUrl = _cfg.Url };
        _creds.Save();
        // The password is cleared only on success. On every failure path above it stays, so the
        // user can correct it and retry.
        _password.Clear();
        _message.Text = $"Signed in as {username}.";
        StartEngine();
        RefreshChecklist();
    }

    void SignOut()
    {
        // The engine is stopped before the credentials are cleared, so nothing is sent with the
        // old token after sign-out.
        StopEngine();
        Credentials.Clear();
        _creds = null;
        _message.Text = "Signed out.";
        RefreshChecklist();
    }

    // --- the engine -------------------------------------------------------------------

    void StartEngine()
    {
        // At most one engine runs. A call made while one runs, while auto-detect is off, or while
        // not signed in does nothing; FlipAutoDetect and SignIn call this again later.
        if (_engine is not null || !_cfg.AutoDetect || _creds is not { IsSignedIn: true }) return;
        // The thread captures the locals engine and cts, not the fields, so StopEngine clearing
        // the fields does not change what the running thread uses.
        var engine = _engine = new TelemetryEngine(_cfg, _creds.Token);
        engine.Logged += AppendLog;
        var cts = _engineCts = new CancellationTokenSource();
        _engineThread = new Thread(() => engine.Run(cts.Token)) { IsBackground = true, Name = "telemetry" };
        _engineThread.Start();
    }

    // Waits for Run to return, which sends what is left in the spool first.
    void StopEngine()
    {
        if (_engine is null) return;
        // Join blocks the window's thread for as long as the engine takes to finish, so the wait
        // cursor shows this.
        Cursor = Cursors.WaitCursor;
        _engineCts!.Cancel();
        _engineThread!.Join();
        // The token source is disposed only after Join, so Run never reads a disposed token.
        _engineCts.Dispose();
        _engine = null;
        _engineCts = null;
        _engineThread = null;
        Cursor = Cursors.Default;
    }

    void FlipAutoDetect()
    {
        _cfg.AutoDetect = _autoDetect.Checked;
        SaveConfig();
        if (_cfg.AutoDetect) StartEngine();
        else StopEngine();
        RefreshChecklist();
    }

    void FlipDiagnostics()
    {
        _cfg.DiagnosticLog = _diagnostics.Checked;
        SaveConfig();
        DiagnosticLog.SetEnabled(_cfg.DiagnosticLog, "switched in the tray window");
    }

    void SaveConfig()
    {
        // A failed save is only logged. The changed setting still applies until the program exits.
        try { _cfg.Save(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AppendLog($"[config] couldn't save {Config.FileName}: {ex.Message}");
        }
    }

    // Engine lines arrive on its threads; they are appended on the window's own.
    void AppendLog(string line)
    {
        // BeginInvoke needs a window handle, so lines that arrive before the handle exists or
        // after disposal are dropped.
        if (IsDisposed || !IsHandleCreated) return;
        if (InvokeRequired)
        {
            // BeginInvoke queues the line and returns at once, so an engine thread is never held
            // up by the window. This matters while StopEngine's Join keeps the window's thread
            // busy: a waiting Invoke would never return. Lines queued during the Join appear after
            // it ends.
            BeginInvoke(new Action<string>(AppendLog), line);
            return;
        }
        _log.AppendText(line + Environment.NewLine);
    }

    // --- the readiness checklist --------------------------------------------------------

    static string Check(bool ok, string text) => (ok ? "[x] " : "[ ] ") + text;

    void RefreshChecklist()
    {
        // Further down, _creds! relies on signedIn having been checked first.
        var signedIn = _creds is { IsSignedIn: true };
        var lines = new List<string>
        {
            Check(signedIn, signedIn ? $"signed in as {_creds!.Username} to {_creds.ServerUrl}" : "not signed in"),
            Check(_cfg.Url.Length > 0, _cfg.Url.Length > 0 ? $"server address {_cfg.Url}" : "no server address (Url) — nothing is uploaded"),
        };
        // s is null whenever no engine runs. In that case a single line says why: auto-detect is
        // off, or it is on but no one is signed in.
        var s = _engine?.Status;
        if (s is null)
        {
            lines.Add(Check(false, _cfg.AutoDetect ? "not recording until you sign in" : "auto-detect is off — not recording"));
        }
        else
        {
            lines.Add(Check(s.SimConnected, s.SimConnected ? "simulator connected" : "simulator not connected"));
            lines.Add(Check(s.Recording, s.CameraDescription));
            lines.Add(Check(s.Recording, s.Recording ? $"recording, session {s.SessionId}, {s.Samples} samples" : "not recording"));
            if (s.AircraftTitle.Length > 0)
                lines.Add(Check(true, $"aircraft {s.AircraftTitle}, fuel {s.FuelGal:F1} of {s.FuelCapacityGal:F1} gal"));
            if (s.Recording)
                lines.Add($"    altitude {s.AltitudeFt:F0} ft, AGL {s.AglFt:F0} ft, IAS {s.IasKt:F0} kt, VS {s.VsFpm:F0} fpm, " +
                          $"heading {s.HdgMag:F0}, {(s.OnGround ? "on the ground" : "airborne")}");
            // Only the state "up to date" gets a tick. Any other upload state shows unticked, with
            // its counts.
            lines.Add(Check(s.UploadState == "up to date",
                $"upload {s.UploadState}: {s.UploadPending} pending, {s.UploadBatches} batches, {s.UploadRecords} records sent"));
            if (s.AuthFailed) lines.Add(Check(false, "the server rejected the sign-in, sign in again"));
        }
        var text = string.Join(Environment.NewLine, lines);
        // The text is assigned only when it changed, so the box does not reset its selection and
        // scroll position every second.
        if (_checklist.Text != text) _checklist.Text = text;

        if (_dump is not null)
        {
            var (count, bytes) = _dump.Pending();
            // Bytes are shown in MB of 1048576 bytes: 3145728 bytes shows as 3.0 MB.
            _dumpPending.Text = $"Dump folder: {count} file(s), {bytes / 1048576.0:F1} MB not archived";
        }
    }

    // --- the dump: archives and replay --------------------------------------------------

    void ListArchives()
    {
        _archives.Items.Clear();
        // The list holds the Archive objects themselves, which is what lets Replay cast
        // SelectedItem back to one.
        foreach (var archive in _dump!.Archives()) _archives.Items.Add(archive);
    }

    void SaveArchive()
    {
        try
        {
            // CreateArchive reports problems as an InvalidOperationException, whose message is
            // shown as it is. The name box is cleared only on success.
            var archive = _dump!.CreateArchive(_archiveName.Text);
            _dumpMessage.Text = $"Saved \"{archive.Name}\": {archive.Sessions.Count} flight(s).";
            _archiveName.Clear();
        }
        catch (InvalidOperationException ex)
        {
            _dumpMessage.Text = ex.Message;
        }
        // The archive list and the pending count are refreshed whether or not saving succeeded.
        ListArchives();
        RefreshChecklist();
    }

    void Replay()
    {
        if (_archives.SelectedItem is not SpoolDump.Archive archive)
        {
            _dumpMessage.Text = "Select an archive to replay.";
            return;
        }
        if (string.IsNullOrWhiteSpace(_cfg.Url))
        {
            _dumpMessage.Text = "No server address: set Url in mtl.config.json.";
            return;
        }

        // The replayer gets the current token, or null when no one is signed in.
        var replayer = new Replayer(_cfg.Url, _creds?.Token);
        replayer.Logged += AppendLog;
        // The button stays disabled until ReplayDone, so only one replay runs at a time.
        _replay.Enabled = false;
        _dumpMessage.Text = $"Replaying \"{archive.Name}\"...";
        new Thread(() =>
        {
            // The replay cannot be cancelled from the window. Its thread is a background thread,
            // so quitting ends it with the process.
            var result = replayer.Run(archive.Sessions, CancellationToken.None);
            // The result is handed to the window's thread. If the window has been disposed by
            // then, the result is dropped.
            if (!IsDisposed) BeginInvoke(new Action(() => ReplayDone(result)));
        }) { IsBackground = true, Name = "replay" }.Start();
    }

    void ReplayDone(Replayer.Result result)
    {
        _replay.Enabled = true;
        _dumpMessage.Text = result.Error is null
            ? $"Replay done: {result.BatchesSent} batches, {result.RecordsSent} records, {result.SessionsSent} flight(s) sent."
            : $"Replay stopped: {result.Error}";
    }
}
