/*
 * Connects to the simulator, turns its data into JSON sample rows and aircraft configuration rows,
 * and appends them to spool files that a separate uploader thread sends. Run owns the main loop.
 * It connects, retrying every two seconds, and registers two data definitions whose order must
 * match the TelemetryData and AircraftInfo structs. It then pumps SimConnect messages, so every
 * handler runs on Run's own thread. OnRecvSimobjectData uses the camera state and the position to
 * decide whether a session is open, starts or ends it, and after the settle delay writes samples
 * no faster than the configured rate. Aircraft rows go through WriteProperties, which writes only
 * on a change or when the telemetry spool rotates.
 */
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.FlightSimulator.SimConnect;

namespace MsfsTelemetry;

// Everything that talks to the simulator lives here.
//
// A flight is recorded only while the session is "in the world", which takes
// several things to be true:
//   - the camera state is one of the configured in-world states
//   - the position is not the all-zeros the sim reports before anything loads
//   - a settle delay has passed since the camera entered the world
// Telemetry is spooled in segments; each time a segment rotates, the current aircraft
// configuration is written again so every segment carries one.
//
// Run() is meant for a background thread; every call into the _sim instance happens
// on the thread that runs it.
sealed class TelemetryEngine
{
    /// <summary>
    /// Raised for every line passed to Log. That includes lines forwarded from the Uploader and
    /// SpoolDump Logged events, on whatever thread those raise them.
    /// </summary>
    public event Action<string> Logged;

    /// <summary>
    /// Every line goes to the Logged subscribers first, then also to the console in the cases
    /// below, whether or not anyone is subscribed.
    /// </summary>
    private void Log(string line)
    {
        Logged?.Invoke(line);
        // When the output is redirected or there is no interactive session, write the
        // line to the console as well so it ends up in the captured output.
        if (Console.IsOutputRedirected || Environment.UserInteractive == false)
        {
            Console.WriteLine(line);
        }
    }

    /// <summary>
    /// Holds connection, recording, sample and upload state. It is written from the thread running
    /// Run, including from inside the SimConnect handlers that ReceiveMessage dispatches.
    /// </summary>
    public EngineStatus Status { get; } = new EngineStatus();

    // --- your flying variables -------------------------------------------------------
    //
    // Pitch and bank, live and at touchdown, are recorded with the sign of the SimVar reversed.
    //
    // The order of SimVars, the order of the TelemetryData fields, and the order the
    // fields are pulled out of the struct further down have to match exactly. They are
    // positional — SimConnect offers no way to bind a variable to a field by name.
    // Run() checks the count before connecting.
    private const int WM_USER_SIMCONNECT = 0x0402;

    /// <summary>
    /// Each entry becomes one FLOAT64 member of DEFINITION.Telemetry in TryConnect. SimConnect
    /// therefore returns a block of 83 doubles, 664 bytes, that must map onto TelemetryData field
    /// by field. Units are passed to SimConnect as written, so each value arrives already
    /// converted, for example altitude in feet and vertical speed in feet per minute.
    /// </summary>
    internal static readonly (string Name, string Units)[] SimVars =
    {
        ("PLANE LATITUDE",                       "degrees"),
        ("PLANE LONGITUDE",                      "degrees"),
        ("PLANE ALTITUDE",                       "feet"),
        ("INDICATED ALTITUDE",                   "feet"),
        ("PLANE ALT ABOVE GROUND",               "feet"),
        ("PLANE PITCH DEGREES",                  "degrees"),
        ("PLANE BANK DEGREES",                   "degrees"),
        ("PLANE HEADING DEGREES TRUE",           "degrees"),
        ("PLANE HEADING DEGREES MAGNETIC",       "degrees"),
        ("AIRSPEED INDICATED",                   "knots"),
        ("AIRSPEED TRUE",                        "knots"),
        ("GROUND VELOCITY",                      "knots"),
        ("VERTICAL SPEED",                       "feet per minute"),
        ("G FORCE",                              "gforce"),
        ("SIM ON GROUND",                        "bool"),

        // controls
        ("GEAR TOTAL PCT EXTENDED",              "percent"),
        ("TRAILING EDGE FLAPS LEFT PERCENT",     "percent"),
        ("SPOILERS HANDLE POSITION",             "percent"),
        ("BRAKE PARKING POSITION",               "bool"),

        // the engine — RPM, throttle and combustion for engine 1, fuel flow for up to four
        ("GENERAL ENG RPM:1",                    "rpm"),
        ("GENERAL ENG THROTTLE LEVER POSITION:1","percent"),
        ("ENG COMBUSTION:1",                     "bool"),
        ("ENG FUEL FLOW GPH:1",                  "gallons per hour"),
        ("ENG FUEL FLOW GPH:2",                  "gallons per hour"),
        ("ENG FUEL FLOW GPH:3",                  "gallons per hour"),
        ("ENG FUEL FLOW GPH:4",                  "gallons per hour"),

        // fuel and mass
        ("FUEL TOTAL QUANTITY",                  "gallons"),
        ("FUEL TOTAL QUANTITY WEIGHT",           "pounds"),
        ("TOTAL WEIGHT",                         "pounds"),

        // the air and the surface
        ("AMBIENT WIND VELOCITY",                "knots"),
        ("AMBIENT WIND DIRECTION",               "degrees"),
        ("AMBIENT TEMPERATURE",                  "celsius"),
        ("AMBIENT PRESSURE",                     "inHg"),
        ("PLANE TOUCHDOWN NORMAL VELOCITY",      "feet per minute"),
        ("PLANE TOUCHDOWN LATITUDE",             "degrees"),
        ("PLANE TOUCHDOWN LONGITUDE",            "degrees"),
        ("PLANE TOUCHDOWN PITCH DEGREES",        "degrees"),
        ("PLANE TOUCHDOWN BANK DEGREES",         "degrees"),
        ("PLANE TOUCHDOWN HEADING DEGREES MAGNETIC","degrees"),
        ("PLANE TOUCHDOWN HEADING DEGREES TRUE", "degrees"),

        // the camera, which is what stops a menu being recorded as a flight
        ("CAMERA STATE",                         "number"),

        // time
        ("ABSOLUTE TIME",                        "seconds"),
        ("ZULU TIME",                            "seconds"),
        ("LOCAL TIME",                           "seconds"),
        ("TIME ZONE OFFSET",                     "seconds"),
        ("ZULU YEAR",                            "number"),
        ("ZULU MONTH OF YEAR",                   "number"),
        ("ZULU DAY OF MONTH",                    "number"),
        ("ZULU SUNRISE TIME",                    "seconds"),
        ("ZULU SUNSET TIME",                     "seconds"),
        ("TIME OF DAY",                          "enum"),
        ("SIMULATION RATE",                      "number"),

        // ground contact per gear position, packed into one bitmask in the sample
        ("GEAR IS ON GROUND:0",                  "bool"),
        ("GEAR IS ON GROUND:1",                  "bool"),
        ("GEAR IS ON GROUND:2",                  "bool"),
        ("GEAR IS ON GROUND:3",                  "bool"),
        ("GEAR IS ON GROUND:4",                  "bool"),
        ("GEAR IS ON GROUND:5",                  "bool"),
        ("GEAR IS ON GROUND:6",                  "bool"),
        ("GEAR IS ON GROUND:7",                  "bool"),
        ("GEAR IS ON GROUND:8",                  "bool"),
        ("GEAR IS ON GROUND:9",                  "bool"),
        ("GEAR IS ON GROUND:10",                 "bool"),
        ("GEAR IS ON GROUND:11",                 "bool"),
        ("GEAR IS ON GROUND:12",                 "bool"),
        ("GEAR IS ON GROUND:13",                 "bool"),
        ("GEAR IS ON GROUND:14",                 "bool"),
        ("GEAR IS ON GROUND:15",                 "bool"),

        // wheel speed, altimeter setting, the sim's own stall and overspeed warnings,
        // and the autopilot
        ("LEFT WHEEL RPM",                       "rpm"),
        ("RIGHT WHEEL RPM",                      "rpm"),
        ("CENTER WHEEL RPM",                     "rpm"),
        ("KOHLSMAN SETTING HG:1",                "inHg"),
        ("STALL WARNING",                        "bool"),
        ("OVERSPEED WARNING",                    "bool"),
        ("AUTOPILOT MASTER",                     "bool"),

        // control surfaces
        ("ELEVATOR POSITION",                    "position"),
        ("AILERON POSITION",                     "position"),
        ("RUDDER POSITION",                      "position"),

        // what the wheels are running on
        ("SURFACE TYPE",                          "enum"),
        ("SURFACE CONDITION",                       "enum"),

        // the wind component along each of the aircraft's axes
        ("AIRCRAFT WIND X",                      "knots"),
        ("AIRCRAFT WIND Y",                      "knots"),
        ("AIRCRAFT WIND Z",                      "knots"),
    };

    // --- the aircraft's configuration ---------------------------------------------------
    //
    // Read once a second on its own request. A row is stored only when the configuration
    // changes, and once more each time a telemetry segment rotates.
    internal static readonly (string Name, string Units, SIMCONNECT_DATATYPE Type)[] AircraftVars =
    {
        ("TITLE",                      null,         SIMCONNECT_DATATYPE.STRING256),
        ("ATC MODEL",                  null,         SIMCONNECT_DATATYPE.STRING256),
        ("ATC TYPE",                   null,         SIMCONNECT_DATATYPE.STRING256),
        ("ATC ID",                     null,         SIMCONNECT_DATATYPE.STRING256),
        ("CATEGORY",                   null,         SIMCONNECT_DATATYPE.STRING256),
        ("FUEL TOTAL CAPACITY",        "gallons",    SIMCONNECT_DATATYPE.FLOAT64),
        ("FUEL TOTAL QUANTITY",        "gallons",    SIMCONNECT_DATATYPE.FLOAT64),
        ("EMPTY WEIGHT",               "pounds",     SIMCONNECT_DATATYPE.FLOAT64),
        ("MAX GROSS WEIGHT",           "pounds",     SIMCONNECT_DATATYPE.FLOAT64),
        ("TOTAL WEIGHT",               "pounds",     SIMCONNECT_DATATYPE.FLOAT64),
        ("NUMBER OF ENGINES",          "number",     SIMCONNECT_DATATYPE.FLOAT64),
        ("ENGINE TYPE",                "number",     SIMCONNECT_DATATYPE.FLOAT64),
        ("WING SPAN",                  "feet",       SIMCONNECT_DATATYPE.FLOAT64),
        ("IS TAIL DRAGGER",            "bool",       SIMCONNECT_DATATYPE.FLOAT64),
        ("IS GEAR RETRACTABLE",        "bool",       SIMCONNECT_DATATYPE.FLOAT64),
        ("IS GEAR WHEELS",             "bool",       SIMCONNECT_DATATYPE.FLOAT64),
        ("IS GEAR SKIS",               "bool",       SIMCONNECT_DATATYPE.FLOAT64),
        ("IS GEAR FLOATS",             "bool",       SIMCONNECT_DATATYPE.FLOAT64),
        ("IS GEAR SKIDS",              "bool",       SIMCONNECT_DATATYPE.FLOAT64),
        ("ATC AIRLINE",                null,         SIMCONNECT_DATATYPE.STRING256),
        ("ATC FLIGHT NUMBER",          null,         SIMCONNECT_DATATYPE.STRING256),
    };


    private readonly Config _cfg;
    private readonly string _token;
    /// <summary>
    /// Resolved once in the constructor. The uploader is given this same directory that both spool
    /// writers write into.
    /// </summary>
    private readonly string _spoolDir;

    /// <summary>
    /// Null whenever there is no live connection. Run treats null as the signal to call TryConnect
    /// again, and Disconnect always sets it back to null.
    /// </summary>
    private SimConnect _sim;
    /// <summary>
    /// Both writers exist only while a session is open: they are created in StartSession and
    /// disposed and nulled in EndSession, so null means nothing is being recorded.
    /// </summary>
    private SpoolWriter _telemetrySpool;
    private SpoolWriter _propertiesSpool;
    /// <summary>
    /// Stays null when no server address is configured, and then the status mirroring and the final
    /// upload wait in Run are skipped.
    /// </summary>
    private Uploader _uploader;
    private string _sessionId = "";
    /// <summary>
    /// Started at construction and never reset. nowSec and each row's t are therefore seconds since
    /// the engine was created, not since the session began, and every interval check below measures
    /// against it.
    /// </summary>
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private readonly double _sampleInterval;
    /// <summary>
    /// Negative infinity makes nowSec minus it positive infinity, so the first frame after settling
    /// always passes the rate check.
    /// </summary>
    private double _lastSampleSec = double.NegativeInfinity;

    // --- session state ----------------------------------------------------------------
    private bool _inWorld;
    /// <summary>
    /// Clock reading when the camera entered the world; the settle delay is measured from it.
    /// </summary>
    private double _enteredWorldSec;
    /// <summary>
    /// Starts at -1, and goes back to -1 while waiting for the simulator, so that the first
    /// reported camera state counts as a change and fills in Status.CameraDescription, unless that
    /// state is itself -1.
    /// </summary>
    private int _lastCameraState = -1;
    // the serialized shared part of the last properties row, to tell a change from a repeat
    private string _lastPropertiesJson = "";
    /// <summary>
    /// Latest aircraft row with a non-empty title in this session. WritePropertiesSnapshot rewrites
    /// it on rotation and does nothing while it is null.
    /// </summary>
    private AircraftInfo? _lastAircraft;

    public TelemetryEngine(Config cfg, string token)
    {
        _cfg = cfg;
        _token = token;
        _spoolDir = cfg.ResolveSpool();
        // Hz is floored at 0.01 so the division never uses zero or a negative rate. For example,
        // 10 Hz gives 0.1 s between samples, and 0 or below gives 100 s.
        _sampleInterval = 1.0 / Math.Max(cfg.Hz, 0.01);
    }

    // Runs until ct is cancelled. Cancellation is noticed between the 200 ms waits for
    // a SimConnect message, and between the 2-second waits while the sim is not running.
    public void Run(CancellationToken ct)
    {
        // With 83 SimVars the struct must be 664 bytes. Adding one struct field without a SimVar
        // gives 672 / 8 = 84, and Run stops here before any connection or uploader is started.
        var fieldCount = Marshal.SizeOf<TelemetryData>() / 8; // every field is one double
        if (fieldCount != SimVars.Length)
        {
            Log($"[sim] FATAL: TelemetryData has {fieldCount} fields but SimVars has {SimVars.Length} entries. They are positional — fix before flying.");
            DiagnosticLog.Write("sim", $"struct/SimVars mismatch ({fieldCount} vs {SimVars.Length}) - not recording");
            return;
        }

        Log($"Sampling {_cfg.Hz:F0} Hz, {SimVars.Length} variables");
        Log($"Spool {_spoolDir}");

        // The uploader runs on its own thread so a stalled network call never delays
        // reading the simulator; it stops through its own token, cancelled after the final wait
        // below, so that it can still send what the shutdown spooled.
        var uploadCts = new CancellationTokenSource();
        // Stays null when upload is off, which keeps the final upload wait after the loop from
        // running.
        Thread uploadThread = null;
        if (string.IsNullOrWhiteSpace(_cfg.Url) == false)
        {
            SpoolDump dump = null;
            if (_cfg.DumpEnabled)
            {
                // The dump directory and its size cap come from the config. The dump is handed
                // only to the uploader, which decides what goes into it.
                dump = new SpoolDump(_cfg.ResolveDump(), _cfg.DumpCapMb);
                dump.Logged += Log;
                Log($"[dump] keeping a copy of everything sent in {dump.Directory}");
            }
            _uploader = new Uploader(_spoolDir, _cfg.Url, _token, _cfg.CapMb, dump);
            _uploader.Logged += Log;
            // The lambda captures this local rather than the field, so the thread always runs the
            // uploader created here.
            var uploader = _uploader;
            uploadThread = new Thread(() => uploader.Run(uploadCts.Token)) { IsBackground = true, Name = "uploader" };
            uploadThread.Start();
        }
        else
        {
            Log("Upload off — no server address configured");
        }

        // SimConnect signals this event when messages are waiting. The loop waits on it, because
        // the constructor is given no window handle to post messages to.
        var simEvent = new AutoResetEvent(false);

        try
        {
            // Each pass either waits to connect or makes at most one ReceiveMessage call, then
            // copies upload progress into Status.
            while (ct.IsCancellationRequested == false)
            {
                if (_sim == null)
                {
                    if (TryConnect(simEvent) == false)
                    {
                        Status.SimConnected = false;
                        Status.CameraDescription = "waiting for the simulator";
                        _lastCameraState = -1;
                        // WaitOne on the token's handle returns true as soon as ct is cancelled,
                        // so shutdown does not wait out the full two seconds.
                        if (ct.WaitHandle.WaitOne(2000))
                        {
                            break;
                        }
                    }
                }

                try
                {
                    // The 200 ms timeout bounds how long a cancellation goes unnoticed while the
                    // simulator sends nothing. ReceiveMessage dispatches the queued messages to
                    // the OnRecv handlers on this thread.
                    if (_sim != null && simEvent.WaitOne(200))
                    {
                        _sim.ReceiveMessage();
                    }
                }
                catch (Exception ex)
                {
                    Log($"[sim] receive failed: {ex.Message}");
                    // A failed receive drops the connection. _sim becomes null, and the next pass
                    // reconnects, which registers both definitions and requests again.
                    Disconnect();
                }

                // Mirror the uploader's progress into Status on every pass.
                if (_uploader != null)
                {
                    Status.AuthFailed = _uploader.AuthFailed;
                    Status.UploadPending = _uploader.PendingFiles;
                    Status.UploadBatches = _uploader.BatchesSent;
                    Status.UploadRecords = _uploader.RecordsSent;
                    // For example, 3 pending files with an empty LastError show "sending", the
                    // same with error text show "retrying", and 0 pending shows "up to date"
                    // whatever LastError holds.
                    Status.UploadState = Status.UploadPending > 0
                        ? (string.IsNullOrEmpty(_uploader.LastError) ? "sending" : "retrying")
                        : "up to date";
                }
            }

            // The connection is dropped first so that no more handlers run, then the open session,
            // if any, is closed. EndSession returns at once when no session is open.
            Disconnect();
            EndSession("shutting down");

            if (_uploader != null && uploadThread != null)
            {
                // A session that ended during the shutdown is still spooled; give the
                // uploader a chance to send it before the window disappears.
                Log("Sending the last batch...");
                // Polls every 250 ms for up to 15 s and leaves early once PendingFiles reaches
                // zero. The uploader is then cancelled and given 3 s to return, and Run carries on
                // whether it returned or not.
                var deadline = DateTime.UtcNow.AddSeconds(15);
                while (DateTime.UtcNow < deadline && _uploader.PendingFiles > 0)
                {
                    Thread.Sleep(250);
                }

                uploadCts.Cancel();
                uploadThread.Join(TimeSpan.FromSeconds(3));
                Log($"Sent {_uploader.BatchesSent} batches / {_uploader.RecordsSent} records");
            }

            uploadCts.Dispose();
            Status.SimConnected = false;
            Status.Recording = false;
            Status.UploadState = "stopped";
        }
        finally
        {
            simEvent?.Dispose();
        }
    }

    // --- session boundary -------------------------------------------------------------

    private bool TryConnect(AutoResetEvent simEvent)
    {
        try
        {
            // Throws COMException while the simulator isn't running, and the catch below turns
            // that into a false return. "MTL" is the client name given to SimConnect.
            _sim = new SimConnect("MTL", IntPtr.Zero, WM_USER_SIMCONNECT, simEvent, 0);

            // These handlers fire only from inside ReceiveMessage, so they always run on the
            // thread that runs Run.
            _sim.OnRecvOpen += OnRecvOpen;
            _sim.OnRecvQuit += OnRecvQuit;
            _sim.OnRecvException += OnRecvException;
            _sim.OnRecvSimobjectData += OnRecvSimobjectData;

            // Members are added in array order, each as FLOAT64, which fixes the byte layout
            // SimConnect sends. Member k sits at offset 8k, so the sixteen gear flags occupy
            // offsets 416 through 536.
            foreach (var (name, units) in SimVars)
            {
                _sim.AddToDataDefinition(DEFINITION.Telemetry, name, units, SIMCONNECT_DATATYPE.FLOAT64,
                    0.0f, SimConnect.SIMCONNECT_UNUSED);
            }
            // Tells the managed wrapper which struct to marshal each block into. This is what lets
            // OnRecvSimobjectData cast dwData[0] to TelemetryData.
            _sim.RegisterDataDefineStruct<TelemetryData>(DEFINITION.Telemetry);

            // Unlike telemetry, each aircraft member carries its own datatype. Strings arrive as
            // fixed 256-byte fields and numbers as doubles, and AircraftInfo must match that mix
            // in the same order.
            foreach (var (name, units, type) in AircraftVars)
            {
                _sim.AddToDataDefinition(DEFINITION.Aircraft, name, units, type,
                    0.0f, SimConnect.SIMCONNECT_UNUSED);
            }
            _sim.RegisterDataDefineStruct<AircraftInfo>(DEFINITION.Aircraft);

            // SIM_FRAME delivers the telemetry block once per simulator frame, and the rate limit
            // in OnRecvSimobjectData thins that to the configured Hz.
            _sim.RequestDataOnSimObject(REQUEST.Telemetry, DEFINITION.Telemetry,
                SimConnect.SIMCONNECT_OBJECT_ID_USER,
                SIMCONNECT_PERIOD.SIM_FRAME, SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT, 0, 0, 0);

            // Arrives once a second whether or not a session is open; HandleAircraftInfo drops
            // these rows while none is.
            _sim.RequestDataOnSimObject(REQUEST.Aircraft, DEFINITION.Aircraft,
                SimConnect.SIMCONNECT_OBJECT_ID_USER,
                SIMCONNECT_PERIOD.SECOND, SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT, 0, 0, 0);
            return true;
        }
        catch (COMException)
        {
            Disconnect();   // simulator not running yet, or a call after the constructor failed
            return false;
        }
    }

    private void StartSession()
    {
        // Takes the first 16 of the 32 hex digits of a new GUID. The same id is passed to both
        // spool writers.
        _sessionId = Guid.NewGuid().ToString("N")[..16];
        _telemetrySpool = new SpoolWriter(_spoolDir, "telemetry", _sessionId,
                                          20000, _cfg.SegmentSeconds);
        _propertiesSpool = new SpoolWriter(_spoolDir, "properties", _sessionId,
                                           20000, _cfg.SegmentSeconds);
        // Only the telemetry writer's Rotated event is handled. The properties writer is rotated
        // inside WriteProperties after a forced row.
        _telemetrySpool.Rotated += WritePropertiesSnapshot;
        // An empty string can never equal a serialized object, so the first titled aircraft row of
        // a new session always counts as a change and is logged. Clearing _lastAircraft stops a
        // rotation from repeating the previous session's aircraft before a new row arrives.
        _lastPropertiesJson = "";
        _lastAircraft = null;
        // Reset so that the first frame after this session's settle delay is sampled at once,
        // however recently the previous session wrote.
        _lastSampleSec = double.NegativeInfinity;

        Status.Recording = true;
        Status.SessionId = _sessionId;
        Status.Samples = 0;
        Status.AircraftTitle = "";
        DiagnosticLog.Write("flight", $"recording started, session {_sessionId}");
        Log($"[flight] in the world — recording, session {_sessionId}");
    }

    private void EndSession(string reason)
    {
        // Returns at once when no session is open. A second call, such as shutdown after the
        // simulator has already quit, therefore does nothing.
        if (_telemetrySpool == null && _propertiesSpool == null)
        {
            return;
        }

        // Seq is read before the writers are disposed and serves as the sample count in both log
        // lines.
        var samples = _telemetrySpool?.Seq ?? 0;
        _telemetrySpool?.Dispose();
        _propertiesSpool?.Dispose();
        _telemetrySpool = null;
        _propertiesSpool = null;
        Status.Recording = false;
        DiagnosticLog.Write("flight", $"recording stopped ({reason}), session {_sessionId}, {samples} samples");
        Log($"[flight] {reason} — stopped recording after {samples} samples");
    }

    // --- samples ----------------------------------------------------------------------

    private void OnRecvSimobjectData(SimConnect sender, SIMCONNECT_RECV_SIMOBJECT_DATA data)
    {
        if (data.dwData.Length == 0)
        {
            return;
        }

        // Both requests share this handler. dwRequestID separates the once-a-second aircraft block
        // from the per-frame telemetry block, and any other ID is ignored.
        if (data.dwRequestID == (uint)REQUEST.Aircraft)
        {
            HandleAircraftInfo((AircraftInfo)data.dwData[0]);
            return;
        }

        if (data.dwRequestID != (uint)REQUEST.Telemetry)
        {
            return;
        }

        var d = (TelemetryData)data.dwData[0];
        var nowSec = _clock.Elapsed.TotalSeconds;

        // --- what are we in? ---------------------------------------------------------
        var state = (int)Math.Round(d.CameraState);
        // A frame counts as in the world only if the rounded camera state is configured as
        // in-world and the position is not near 0,0. Latitude 0.00005 with longitude 0 fails;
        // latitude 0.00005 with longitude 12.3 passes. Rounding first means a reported 2.0000001
        // compares as 2.
        var cameraWorld = _cfg.CameraStatesInWorld.Contains(state)
                          && (Math.Abs(d.Latitude) >= 0.0001 || Math.Abs(d.Longitude) >= 0.0001);

        // The description and the optional log line change only when the camera state or the
        // in-world result changes, not on every frame.
        if (state != _lastCameraState || cameraWorld != _inWorld)
        {
            _lastCameraState = state;
            Status.CameraDescription = cameraWorld ? $"in the aircraft (camera {state})"
                                                   : $"in a menu (camera {state})";
            if (_cfg.LogCameraState)
            {
                Log($"[camera] state {state} ({(cameraWorld ? "in world" : "menu / loading")})");
            }
        }

        // --- the session boundary ----------------------------------------------------
        if (cameraWorld && _inWorld == false)
        {
            // Entering records the settle start and opens a fresh session, and leaving closes it.
            // A trip to a menu and back therefore yields two sessions with different ids.
            _inWorld = true;
            _enteredWorldSec = nowSec;
            StartSession();
        }
        else if (cameraWorld == false && _inWorld)
        {
            _inWorld = false;
            EndSession("left the flight");
        }

        if (_inWorld == false)
        {
            return;
        }

        // --- settling ----------------------------------------------------------------
        // The first seconds after the camera is reported as in the world are skipped,
        // while the sim is still settling.
        if ((nowSec - _enteredWorldSec) < _cfg.SettleSeconds)
        {
            // With SettleSeconds at 5 and entry at t = 100.0, frames before t = 105.0 return here,
            // even though the session and its spool writers already exist.
            return;
        }

        // The gap is measured from when the last sample was actually taken. At 10 Hz with a 60 fps
        // sim, frames arrive about 0.0167 s apart, so roughly every sixth frame is written.
        if ((nowSec - _lastSampleSec) < _sampleInterval)
        {
            return;
        }
        _lastSampleSec = nowSec;

        // gear positions on the ground, one bit each, in SimVar order 0..15
        var gearMask = 0;
        // Each flag above 0.5 sets its bit. Gears 0, 1 and 2 on the ground with the rest in the
        // air give 1 + 2 + 4 = 7, and all sixteen give 65535.
        if (d.GearOnGnd0  > 0.5) { gearMask |= 1 <<  0; }
        if (d.GearOnGnd1  > 0.5) { gearMask |= 1 <<  1; }
        if (d.GearOnGnd2  > 0.5) { gearMask |= 1 <<  2; }
        if (d.GearOnGnd3  > 0.5) { gearMask |= 1 <<  3; }
        if (d.GearOnGnd4  > 0.5) { gearMask |= 1 <<  4; }
        if (d.GearOnGnd5  > 0.5) { gearMask |= 1 <<  5; }
        if (d.GearOnGnd6  > 0.5) { gearMask |= 1 <<  6; }
        if (d.GearOnGnd7  > 0.5) { gearMask |= 1 <<  7; }
        if (d.GearOnGnd8  > 0.5) { gearMask |= 1 <<  8; }
        if (d.GearOnGnd9  > 0.5) { gearMask |= 1 <<  9; }
        if (d.GearOnGnd10 > 0.5) { gearMask |= 1 << 10; }
        if (d.GearOnGnd11 > 0.5) { gearMask |= 1 << 11; }
        if (d.GearOnGnd12 > 0.5) { gearMask |= 1 << 12; }
        if (d.GearOnGnd13 > 0.5) { gearMask |= 1 << 13; }
        if (d.GearOnGnd14 > 0.5) { gearMask |= 1 << 14; }
        if (d.GearOnGnd15 > 0.5) { gearMask |= 1 << 15; }

        // Property names become the JSON keys, and each value is rounded to a fixed number of
        // decimals, for example latitude to seven. Flags arrive as doubles and become booleans by
        // comparison with 0.5. seq is read before Write, and EndSession later reports Seq as the
        // sample count.
        var sample = new
        {
            seq = _telemetrySpool.Seq,
            timestamp = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
            t = Math.Round(nowSec, 3),
            latitude = Math.Round(d.Latitude, 7),
            longitude = Math.Round(d.Longitude, 7),
            altitude_ft = Math.Round(d.AltitudeFt, 1),
            indicated_altitude_ft = Math.Round(d.IndAltFt, 1),
            agl_ft = Math.Round(d.AglFt, 1),
            pitch_deg = Math.Round(-d.PitchDeg, 2),
            bank_deg = Math.Round(-d.BankDeg, 2),
            hdg_true = Math.Round(d.HdgTrue, 2),
            hdg_mag = Math.Round(d.HdgMag, 2),
            ias_kt = Math.Round(d.IasKt, 1),
            tas_kt = Math.Round(d.TasKt, 1),
            gs_kt = Math.Round(d.GsKt, 1),
            vs_fpm = Math.Round(d.VsFpm, 1),
            g_force = Math.Round(d.GForce, 3),
            on_ground = d.OnGround > 0.5,

            gear_pct = Math.Round(d.GearPct, 1),
            flaps_pct = Math.Round(d.FlapsPct, 1),
            spoilers_pct = Math.Round(d.SpoilersPct, 1),
            parking_brake = d.ParkBrake > 0.5,

            // --- engine
            eng1_rpm = Math.Round(d.Eng1Rpm, 1),
            throttle1_pct = Math.Round(d.Throttle1Pct, 1),
            eng1_combustion = d.Eng1Combustion > 0.5,
            eng1_fuel_flow_gph = Math.Round(d.Eng1FuelFlowGph, 2),
            eng2_fuel_flow_gph = Math.Round(d.Eng2FuelFlowGph, 2),
            eng3_fuel_flow_gph = Math.Round(d.Eng3FuelFlowGph, 2),
            eng4_fuel_flow_gph = Math.Round(d.Eng4FuelFlowGph, 2),

            fuel_gal = Math.Round(d.FuelGal, 2),
            fuel_lb = Math.Round(d.FuelLb, 1),
            weight_lb = Math.Round(d.WeightLb, 1),

            wind_kt = Math.Round(d.WindKt, 1),
            wind_dir = Math.Round(d.WindDir, 1),
            oat_c = Math.Round(d.OatC, 1),
            press_inhg = Math.Round(d.PressInhg, 2),

            td_vs_fpm = Math.Round(d.TdVsFpm, 1),
            td_lat = Math.Round(d.TdLat, 7),
            td_lon = Math.Round(d.TdLon, 7),
            td_pitch_deg = Math.Round(-d.TdPitch, 2),
            td_bank_deg = Math.Round(-d.TdBank, 2),
            td_hdg_mag = Math.Round(d.TdHdgMag, 2),
            td_hdg_true = Math.Round(d.TdHdgTrue, 2),

            camera_state = state,
            // --- time ---
            sim_abs_time_s = Math.Round(d.SimAbsTimeS, 0),
            sim_zulu_s = Math.Round(d.SimZuluS, 0),
            sim_local_s = Math.Round(d.SimLocalS, 0),
            sim_tz_offset_s = Math.Round(d.SimTzOffsetS, 0),
            sim_zulu_year = Math.Round(d.SimZuluYear, 0),
            sim_zulu_month = Math.Round(d.SimZuluMonth, 0),
            sim_zulu_day = Math.Round(d.SimZuluDay, 0),
            sim_sunrise_s = Math.Round(d.SimSunriseS, 0),
            sim_sunset_s = Math.Round(d.SimSunsetS, 0),

            // --- time of day, simulation rate and gear contact mask ---
            sim_time_of_day = Math.Round(d.SimTimeOfDay, 0),
            sim_rate = Math.Round(d.SimRate, 4),
            gear_on_ground_mask = gearMask,

            // --- wheel rpm ---
            wheel_rpm_left = Math.Round(d.WheelRpmLeft, 0),
            wheel_rpm_right = Math.Round(d.WheelRpmRight, 0),
            wheel_rpm_center = Math.Round(d.WheelRpmCenter, 0),

            // --- altimeter setting ---
            kohlsman_inhg = Math.Round(d.KohlsmanInHg, 2),

            // --- warnings: the sim's own stall/overspeed alarms ---
            stall_warn = d.StallWarn > 0.5,
            overspeed_warn = d.OverspeedWarn > 0.5,

            // --- autopilot engaged ---
            ap_master = d.ApMaster > 0.5,

            // --- control surfaces, and what the wheels are running on ---
            elev_pos = Math.Round(d.ElevPos, 3),
            ail_pos = Math.Round(d.AilPos, 3),
            rud_pos = Math.Round(d.RudPos, 3),
            surface_type = Math.Round(d.SurfaceType, 0),
            surface_condition = Math.Round(d.SurfaceCond, 0),

            wind_x_kt = Math.Round(d.WindXKt, 2),
            wind_y_kt = Math.Round(d.WindYKt, 2),
            wind_z_kt = Math.Round(d.WindZKt, 2),
        };

        try
        {
            // A failed write is logged and does not stop recording; Status below is updated from
            // this frame either way.
            _telemetrySpool.Write(JsonSerializer.Serialize(sample));
        }
        catch (Exception ex)
        {
            Log($"[spool] WRITE FAILED: {ex.Message}");
        }

        // Status takes the raw values from the struct, not the rounded ones in the JSON row.
        Status.Samples = _telemetrySpool.Seq;
        Status.AltitudeFt = d.AltitudeFt;
        Status.AglFt = d.AglFt;
        Status.IasKt = d.IasKt;
        Status.VsFpm = d.VsFpm;
        Status.HdgMag = d.HdgMag;
        Status.FuelGal = d.FuelGal;
        Status.OnGround = d.OnGround > 0.5;
    }

    // --- aircraft (configuration) -----------------------------------------------------

    private void HandleAircraftInfo(AircraftInfo a)
    {
        // Called once a second even outside a session, and rows are ignored until one is open.
        if (_inWorld == false || _propertiesSpool == null)
        {
            return;
        }

        // A row without a title is ignored.
        var title = (a.Title ?? "").Trim();
        if (title.Length == 0)
        {
            return;
        }

        // Status is updated for every titled row, even when WriteProperties then finds nothing
        // changed.
        Status.AircraftTitle = title;
        Status.FuelCapacityGal = a.FuelCapacityGal;
        _lastAircraft = a;
        WriteProperties(a, force: false);
    }

    // When the telemetry spool rotates, the current aircraft configuration is written
    // again, even if unchanged, so every telemetry segment has one.
    private void WritePropertiesSnapshot()
    {
        // _lastAircraft is null after StartSession until the first titled aircraft row arrives, so
        // a rotation before then writes nothing.
        if (_propertiesSpool == null || _lastAircraft == null)
        {
            return;
        }

        WriteProperties(_lastAircraft.Value, force: true);
    }

    private void WriteProperties(AircraftInfo a, bool force)
    {
        if (_propertiesSpool == null)
        {
            return;
        }

        var title = (a.Title ?? "").Trim();
        if (title.Length == 0)
        {
            return;
        }

        // The shared part decides whether the configuration changed; fuel quantity and
        // total weight move all the time and are left out of it.
        var shared = new
        {
            title,
            atc_model = (a.AtcModel ?? "").Trim(),
            atc_type = (a.AtcType ?? "").Trim(),
            atc_id = (a.AtcId ?? "").Trim(),
            category = (a.Category ?? "").Trim(),
            fuel_capacity_gal = Math.Round(a.FuelCapacityGal, 2),
            empty_weight_lb = Math.Round(a.EmptyWeightLb, 1),
            max_gross_weight_lb = Math.Round(a.MaxGrossWeightLb, 1),
            num_engines = (int)Math.Round(a.NumEngines),
            engine_type = (int)Math.Round(a.EngineType),
            wing_span_ft = Math.Round(a.WingSpanFt, 2),
            is_tail_dragger = a.IsTailDragger > 0.5,
            gear_retractable = a.GearRetractable > 0.5,
            gear_wheels = a.GearWheels > 0.5,
            gear_skis = a.GearSkis > 0.5,
            gear_floats = a.GearFloats > 0.5,
            gear_skids = a.GearSkids > 0.5,
            atc_airline = (a.AtcAirline ?? "").Trim(),
            atc_flight_number = (a.AtcFlightNumber ?? "").Trim(),
        };
        // Compares serialized text. Fuel dropping from 40.0 to 39.9 gal leaves this JSON
        // unchanged, so no row is written, while a new title or ATC id changes it. Rounding also
        // hides small moves: wing spans of 35.001 and 35.004 both become 35.0.
        var json = JsonSerializer.Serialize(shared);
        var changed = json != _lastPropertiesJson;
        if (changed == false && force == false)
        {
            return;
        }
        _lastPropertiesJson = json;

        // The stored row is the shared fields plus fuel_quantity_gal and total_weight_lb, with
        // seq, a UTC timestamp and the engine clock time t.
        var row = new
        {
            seq = _propertiesSpool.Seq,
            timestamp = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
            t = Math.Round(_clock.Elapsed.TotalSeconds, 3),

            title,
            atc_model = (a.AtcModel ?? "").Trim(),
            atc_type = (a.AtcType ?? "").Trim(),
            atc_id = (a.AtcId ?? "").Trim(),
            category = (a.Category ?? "").Trim(),
            fuel_capacity_gal = Math.Round(a.FuelCapacityGal, 2),
            fuel_quantity_gal = Math.Round(a.FuelQuantityGal, 2),
            empty_weight_lb = Math.Round(a.EmptyWeightLb, 1),
            max_gross_weight_lb = Math.Round(a.MaxGrossWeightLb, 1),
            total_weight_lb = Math.Round(a.TotalWeightLb, 1),
            num_engines = (int)Math.Round(a.NumEngines),
            engine_type = (int)Math.Round(a.EngineType),
            wing_span_ft = Math.Round(a.WingSpanFt, 2),
            is_tail_dragger = a.IsTailDragger > 0.5,
            gear_retractable = a.GearRetractable > 0.5,
            gear_wheels = a.GearWheels > 0.5,
            gear_skis = a.GearSkis > 0.5,
            gear_floats = a.GearFloats > 0.5,
            gear_skids = a.GearSkids > 0.5,
            atc_airline = (a.AtcAirline ?? "").Trim(),
            atc_flight_number = (a.AtcFlightNumber ?? "").Trim(),
        };

        try
        {
            // The forced snapshot row is written into the current properties segment, and only
            // then is the properties writer rotated. The log line appears only when the shared
            // part changed, so rotation snapshots of an unchanged aircraft stay silent.
            _propertiesSpool.Write(JsonSerializer.Serialize(row));
            if (force)
            {
                _propertiesSpool.Rotate();
            }
            if (changed)
            {
                Log($"[aircraft] {title} — {a.FuelQuantityGal:F1} of {a.FuelCapacityGal:F1} gal");
            }
        }
        catch (Exception ex)
        {
            Log($"[spool] properties write failed: {ex.Message}");
        }
    }

    // --- SimConnect events ------------------------------------------------------------

    private void OnRecvOpen(SimConnect sender, SIMCONNECT_RECV_OPEN data)
    {
        // SimConnected becomes true only when the open message arrives through ReceiveMessage, not
        // when TryConnect returns.
        Status.SimConnected = true;
        DiagnosticLog.Write("sim", $"connection to the simulator established - {data.szApplicationName} {data.dwApplicationVersionMajor}.{data.dwApplicationVersionMinor}");
        Log($"[sim] connected to {data.szApplicationName} {data.dwApplicationVersionMajor}.{data.dwApplicationVersionMinor}");
    }

    private void OnRecvQuit(SimConnect sender, SIMCONNECT_RECV data)
    {
        DiagnosticLog.Write("sim", "simulator closed the connection");
        Log("[sim] simulator closed, will retry");
        // Clearing _inWorld makes the first in-world frame after a reconnect start a new session.
        // After Disconnect, the Run loop sees a null _sim and goes back to retrying every two
        // seconds.
        _inWorld = false;
        Status.SimConnected = false;
        EndSession("simulator closed");
        Disconnect();
    }

    private void OnRecvException(SimConnect sender, SIMCONNECT_RECV_EXCEPTION data)
    {
        var code = (SIMCONNECT_EXCEPTION)data.dwException;
        var extra = "";

        // For NAME_UNRECOGNIZED dwIndex is taken as a 1-based position across both
        // lists: the telemetry vars first, then the aircraft vars.
        if (code == SIMCONNECT_EXCEPTION.NAME_UNRECOGNIZED)
        {
            // dwIndex 1 maps to SimVars[0], PLANE LATITUDE. dwIndex 84 gives bad = 83, one past
            // the 83 telemetry entries, so it maps to AircraftVars[0], TITLE. An index of 0, or
            // one past both lists, adds no hint.
            var bad = (int)data.dwIndex - 1;
            if (bad >= 0 && bad < SimVars.Length)
            {
                extra = $" -> likely \"{SimVars[bad].Name}\". Remove that line from SimVars AND its field from TelemetryData.";
            }
            else if (bad >= 0 && bad - SimVars.Length < AircraftVars.Length)
            {
                extra = $" -> likely \"{AircraftVars[bad - SimVars.Length].Name}\". Remove that line from AircraftVars AND its field from AircraftInfo.";
            }
        }

        Log($"[sim] exception {code} (sendID {data.dwSendID}, index {data.dwIndex}){extra}");
    }

    private void Disconnect()
    {
        // Errors from Dispose are swallowed so that a broken connection can always be dropped.
        // _sim is nulled regardless, and that null is what the Run loop checks.
        try { _sim?.Dispose(); } catch { }
        _sim = null;
    }
}
