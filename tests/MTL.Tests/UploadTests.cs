/*
 * Tests the upload path against a local TestServer: Uploader sending finished segments as gzipped
 * batches and deleting them, the engine sending its session on stop and reporting uploads with no
 * simulator, replies of 401, 403 and 503, the spool size cap, BatchBuilder's parsing rules, and
 * Replayer sending archived sessions with replay ids.
 */
using System.IO.Compression;
using System.Text.Json;
using Xunit;
using static MsfsTelemetry.Tests.TestSupport;

namespace MsfsTelemetry.Tests;

public class UploadTests : IDisposable
{
    readonly TestServer _server = new();
    readonly string _spool = TempDir();

    public void Dispose() => _server.Dispose();

    /// <summary>
    /// Reads the v field of each record in a batch body, in order.
    /// </summary>
    static int[] Values(JsonElement batch) =>
        batch.GetProperty("records").EnumerateArray().Select(r => r.GetProperty("v").GetInt32()).ToArray();

    [Fact]
    public void FinishedSegmentsAreSentAsGzippedBatchesAndThenDeleted()
    {
        Segment(_spool, "telemetry", "s1", "{\"v\":1}", "{\"v\":2}");
        Segment(_spool, "properties", "s1", "{\"v\":3}");
        // A .part file is a segment still being written, so it must be neither sent nor deleted.
        File.WriteAllText(Path.Combine(_spool, "telemetry", "telemetry-s1-000000000099-x.part"), "unfinished");
        // The fourth argument is the spool cap in megabytes, as the cap test's division by 1048576
        // shows; 500 is far above these few bytes.
        var uploader = new Uploader(_spool, _server.Url, "tok", 500, null);

        RunUntil(uploader.Run, () => uploader.BatchesSent == 2);

        var batches = _server.Requests;
        Assert.Equal(2, batches.Count);
        Assert.All(batches, b => Assert.Equal(("/api/v1/ingest", "Bearer tok"), (b.Path, b.Authorization)));
        Assert.Equal(new[] { 3 }, Values(batches[0].Body));
        Assert.Equal(new[] { 1, 2 }, Values(batches[1].Body));
        Assert.Equal("s1", batches[1].Body.GetProperty("session_id").GetString());
        Assert.Equal(3, uploader.RecordsSent);
        // Once sent, segments are deleted, leaving only the .part file.
        Assert.Equal(0, uploader.PendingFiles);
        Assert.Empty(Directory.GetFiles(_spool, "*.ndjson", SearchOption.AllDirectories));
        Assert.Single(Directory.GetFiles(_spool, "*.part", SearchOption.AllDirectories));
    }

    [Fact]
    public void StoppingTheEngineSendsTheSessionItWasRecording()
    {
        // One 30-second state keeps the flight going; the run ends only when RunUntil cancels it
        // after three samples, so the session must be sent on stop.
        Feed("{\"seconds\": 30, \"CAMERA STATE\": 2, \"PLANE LATITUDE\": 1, \"PLANE LONGITUDE\": 1, \"TITLE\": \"T\"}");
        var engine = new TelemetryEngine(new Config { Url = _server.Url, Spool = _spool, SettleSeconds = 0, SegmentSeconds = 60 }, "tok");

        RunUntil(engine.Run, () => engine.Status.Samples >= 3);

        var sent = _server.Requests.Select(r => r.Body).ToList();
        var samples = sent.Where(b => b.GetProperty("stream").GetString() == "telemetry").Sum(b => b.GetProperty("records").GetArrayLength());
        // Status is read after the engine's thread has returned, so every sample counted has to
        // appear in some telemetry batch.
        Assert.Equal(engine.Status.Samples, samples);
        Assert.Contains(sent, b => b.GetProperty("stream").GetString() == "properties");
        Assert.Empty(Directory.GetFiles(_spool, "*.ndjson", SearchOption.AllDirectories));
    }

    [Fact]
    public void WhileTheSimulatorIsOffTheStatusStillFollowsTheUploads()
    {
        // With no feed named, SimConnect's constructor throws COMException as when the simulator
        // is not running, and the engine has only uploads to report.
        Environment.SetEnvironmentVariable("SIMCONNECT_FEED", null);
        Segment(_spool, "telemetry", "s1", "{\"v\":1}");
        var engine = new TelemetryEngine(new Config { Url = _server.Url, Spool = _spool }, "tok");

        RunUntil(engine.Run, () => engine.Status.UploadBatches == 1 && engine.Status.UploadRecords == 1);
    }

    [Fact]
    public void A401SetsAuthFailedAndKeepsTheSegments()
    {
        _server.Status = 401;
        Segment(_spool, "telemetry", "s1", "{\"v\":1}");
        Segment(_spool, "telemetry", "s2", "{\"v\":2}");
        var uploader = new Uploader(_spool, _server.Url, "stale", 500, null);

        // The uploader stops at the first 401: one request is made and neither segment is deleted.
        RunUntil(uploader.Run, () => uploader.AuthFailed);

        Assert.Single(_server.Requests);
        Assert.Equal(2, Directory.GetFiles(_spool, "*.ndjson", SearchOption.AllDirectories).Length);
        Assert.NotNull(uploader.LastError);
    }

    [Fact]
    public void WithADumpEachSegmentIsCopiedIntoIt()
    {
        var file = Segment(_spool, "telemetry", "s1", "{\"v\":1}");
        var content = File.ReadAllText(file);
        var dumpDir = TempDir();
        var uploader = new Uploader(_spool, _server.Url, "tok", 500, new SpoolDump(dumpDir, 100));

        RunUntil(uploader.Run, () => uploader.BatchesSent == 1);

        Assert.Equal(content, File.ReadAllText(Path.Combine(dumpDir, Path.GetFileName(file))));
    }

    [Fact]
    public void PastTheCapTheOldestSegmentsAreDeleted()
    {
        // With every upload failing on 503, only the cap can remove segments.
        _server.Status = 503;
        var oldest = Segment(_spool, "telemetry", "a", "{\"v\":1}");
        var kept = new[] { Segment(_spool, "telemetry", "b", "{\"v\":2}"), Segment(_spool, "telemetry", "c", "{\"v\":3}") };
        // The cap is exactly the combined size of segments b and c in megabytes, so all three
        // together exceed it and deleting the oldest, a, brings the spool back within it.
        var uploader = new Uploader(_spool, _server.Url, "tok", kept.Sum(f => new FileInfo(f).Length) / 1048576.0, null);
        var lines = new List<string>();
        uploader.Logged += lines.Add;

        RunUntil(uploader.Run, () => uploader.LastError is not null);

        Assert.False(File.Exists(oldest));
        Assert.All(kept, f => Assert.True(File.Exists(f)));
        Assert.Contains(lines, l => l.Contains(Path.GetFileName(oldest)));
        // The one request that reached the server carried b, the oldest segment left after
        // pruning.
        Assert.Equal(new[] { 2 }, Values(_server.Requests.Single().Body));
    }

    [Fact]
    public void TryBuildNeedsAHeaderLeavesOutTornLinesAndCarriesAReplayIdOnlyWhenGiven()
    {
        var headerless = Path.Combine(_spool, "headerless.ndjson");
        File.WriteAllText(headerless, "{\"v\":1}\n");
        var file = Segment(_spool, "telemetry", "s1", "{\"v\":1}");
        File.AppendAllText(file, "{\"v\":2, \"tor");
        var lines = new List<string>();

        Assert.Null(BatchBuilder.TryBuild(headerless, null, lines.Add));
        var live = BatchBuilder.TryBuild(file, null, lines.Add)!;
        var replay = BatchBuilder.TryBuild(file, "r1", lines.Add)!;

        // The torn line is logged and left out, so one record remains.
        Assert.Equal(1, live.RecordCount);
        Assert.Contains(lines, l => l.Contains("line 3 is not JSON"));
        // Without a replay id the payload has no replay_id key at all, rather than a null one.
        Assert.False(Unzip(live.Payload).TryGetProperty("replay_id", out _));
        Assert.Equal("r1", Unzip(replay.Payload).GetProperty("replay_id").GetString());
        Assert.Equal(new[] { 1 }, Values(Unzip(replay.Payload)));
    }

    static JsonElement Unzip(byte[] payload) =>
        JsonDocument.Parse(new GZipStream(new MemoryStream(payload), CompressionMode.Decompress)).RootElement;

    [Fact]
    public void AReplayRefusedWith403ReturnsThePermissionMessage()
    {
        _server.Status = 403;
        var file = Segment(_spool, "telemetry", "s1", "{\"v\":1}");
        var session = new SpoolDump.Session("s1", new List<string> { file }, DateTime.UtcNow, 1, 0, 0);

        var result = new Replayer(_server.Url, "tok").Run(new[] { session }, CancellationToken.None);

        Assert.Contains("does not have replay permission", result.Error);
        // A 403 stops the replay with a permission message and nothing counted as sent.
        Assert.Equal(0, result.BatchesSent);
    }

    [Fact]
    public void ReplayingAnArchiveSendsEachFileOnceWithOneReplayIdPerSession()
    {
        var dump = DumpOfTwoSessions(TempDir());
        dump.CreateArchive("practice");

        var result = new Replayer(_server.Url, "tok").Run(dump.Archives().Single().Sessions, CancellationToken.None);

        Assert.Null(result.Error);
        // Two sessions, each with a telemetry and a properties segment of one record, give four
        // batches and four records.
        Assert.Equal((4, 4, 2), (result.BatchesSent, result.RecordsSent, result.SessionsSent));
        var sent = _server.Requests.Select(r => (Session: r.Body.GetProperty("session_id").GetString(),
            Stream: r.Body.GetProperty("stream").GetString(), ReplayId: r.Body.GetProperty("replay_id").GetString())).ToList();
        // Four distinct session, stream and replay id triples mean each file went out once.
        Assert.Equal(4, sent.Distinct().Count());
        // Each session's batches share one replay id, and the two sessions use different ones.
        Assert.All(sent.GroupBy(s => s.Session), g => Assert.Single(g.Select(s => s.ReplayId).Distinct()));
        Assert.Equal(2, sent.Select(s => s.ReplayId).Distinct().Count());
    }
}
