/*
 * Runs TelemetryEngine against SimConnect feeds written by TestSupport.Feed and checks its output:
 * telemetry and properties segments in the spool, the lines raised by Logged, the diagnostic log
 * file, and how SpoolWriter treats .part files left behind. A feed ends in the quit message after
 * its last state, so Record returns once the engine logs that.
 */
using System.Text.Json;
using Xunit;
using static MsfsTelemetry.Tests.TestSupport;

namespace MsfsTelemetry.Tests;

public class RecordingTests
{
    /// <summary>
    /// Camera state 12 is outside the default CameraStatesInWorld of 2 to 5, so this half second is
    /// out of the world; placed around a flight state it opens and closes one session.
    /// </summary>
    const string Menu = "{\"seconds\": 0.5, \"CAMERA STATE\": 12}";

    /// <summary>
    /// SettleSeconds 0 lets recording start without delay, and Hz 5 means one sample every 0.2 s,
    /// the spacing checked below.
    /// </summary>
    readonly Config _cfg = new() { Spool = TempDir(), SettleSeconds = 0, Hz = 5, SegmentSeconds = 60 };

    // Plays the feed through the stand-in until the simulator quits; returns the engine's lines.
    List<string> Record(TelemetryEngine engine, params string[] feed)
    {
        Feed(feed);
        var lines = new List<string>();
        engine.Logged += line => { lock (lines) lines.Add(line); };
        // Logged is raised on the engine's thread while the test thread polls, hence the lock on
        // both sides.
        RunUntil(engine.Run, () => { lock (lines) return lines.Any(l => l.Contains("simulator closed")); });
        return lines;
    }

    static List<JsonElement> Rows(string spool, string stream) =>
        Directory.GetFiles(Path.Combine(spool, stream), "*.ndjson").SelectMany(File.ReadAllLines).Skip(1)
            .Select(l => JsonDocument.Parse(l).RootElement).ToList();

    [Fact]
    public void AFlightInTheWorldIsSpooledAndLeavingItEndsTheSession()
    {
        var engine = new TelemetryEngine(_cfg, "token");
        var lines = Record(engine, Menu,
            "{\"seconds\": 2, \"CAMERA STATE\": 2, \"PLANE LATITUDE\": 47.5, \"PLANE LONGITUDE\": -122.25, " +
            "\"PLANE PITCH DEGREES\": -4.5, \"PLANE BANK DEGREES\": 10, \"GEAR IS ON GROUND:0\": true, " +
            "\"GEAR IS ON GROUND:2\": true, \"TITLE\": \"Test Plane\", \"FUEL TOTAL CAPACITY\": 40}",
            Menu);

        var samples = Rows(_cfg.Spool, "telemetry");
        // Two seconds in the world at 5 Hz makes about 10 samples; the range allows for timing at
        // either end.
        Assert.InRange(samples.Count, 5, 11);
        Assert.All(samples, s =>
        {
            Assert.Equal(47.5, s.GetProperty("latitude").GetDouble());
            // Pitch and bank come out with the feed's sign flipped: -4.5 degrees becomes 4.5 and
            // 10 becomes -10.
            Assert.Equal(4.5, s.GetProperty("pitch_deg").GetDouble());
            Assert.Equal(-10, s.GetProperty("bank_deg").GetDouble());
            // Gear 0 and gear 2 on the ground set bits 0 and 2: 1 + 4 = 5.
            Assert.Equal(5, s.GetProperty("gear_on_ground_mask").GetInt32());
        });
        var times = samples.Select(s => s.GetProperty("t").GetDouble()).ToList();
        // A 0.2 s period, with a millisecond of slack for rounding.
        Assert.All(times.Zip(times.Skip(1), (a, b) => b - a), gap => Assert.True(gap >= 0.199, $"gap {gap}"));

        var aircraft = Rows(_cfg.Spool, "properties");
        Assert.Equal("Test Plane", aircraft[0].GetProperty("title").GetString());
        Assert.Equal(40, aircraft[0].GetProperty("fuel_capacity_gal").GetDouble());

        Assert.Contains(lines, l => l.Contains($"stopped recording after {samples.Count} samples"));
        Assert.False(engine.Status.Recording);
    }

    [Fact]
    public void AnUnrecognizedNameIsLoggedWithTheVariableItNames()
    {
        var lines = Record(new TelemetryEngine(_cfg, "token"),
            "{\"seconds\": 0.5, \"CAMERA STATE\": 12, \"unrecognized\": [\"AIRSPEED TRUE\", \"ATC AIRLINE\"]}");

        Assert.Contains(lines, l => l.Contains("NAME_UNRECOGNIZED") && l.Contains("likely \"AIRSPEED TRUE\""));
        Assert.Contains(lines, l => l.Contains("NAME_UNRECOGNIZED") && l.Contains("likely \"ATC AIRLINE\""));
    }

    [Fact]
    public void TheDiagnosticLogHoldsItsHeaderAndTheEnginesLines()
    {
        // Deleting first makes the file hold only this run's header and lines.
        File.Delete(DiagnosticLog.Path);
        DiagnosticLog.SetEnabled(true, "test");
        try
        {
            Record(new TelemetryEngine(_cfg, "token"), Menu,
                "{\"seconds\": 1, \"CAMERA STATE\": 3, \"PLANE LATITUDE\": 1, \"PLANE LONGITUDE\": 1}", Menu);
        }
        finally
        {
            // Runs even when Record's timeout assertion throws, so logging never stays on for
            // later tests.
            DiagnosticLog.SetEnabled(false, "test");
        }

        var log = File.ReadAllText(DiagnosticLog.Path);
        Assert.Contains($"MTL {UpdateChecker.CurrentVersionText}  -  diagnostic log (test)", log);
        Assert.Contains("[sim] connection to the simulator established", log);
        Assert.Contains("[flight] recording started", log);
        File.Delete(DiagnosticLog.Path);
    }

    [Fact]
    public void APartLeftByACrashBecomesASegmentWhenTheNextWriterStarts()
    {
        var dir = Path.Combine(_cfg.Spool, "telemetry");
        Directory.CreateDirectory(dir);
        // Left as after a crash: one part with a header and a record, one empty.
        File.WriteAllText(Path.Combine(dir, "telemetry-a-000000000000-x.part"), "{\"type\":\"header\"}\n{\"seq\":0}\n");
        File.WriteAllText(Path.Combine(dir, "telemetry-b-000000000000-x.part"), "");

        using (new SpoolWriter(_cfg.Spool, "telemetry", "c")) { }

        // Only the part with content is renamed to .ndjson; the empty one is gone, and writer c,
        // having written nothing, leaves no file.
        Assert.Equal(new[] { "telemetry-a-000000000000-x.ndjson" }, Directory.GetFiles(dir).Select(Path.GetFileName));
    }
}
