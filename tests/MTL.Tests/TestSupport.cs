using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Xunit;

// The tests share the config folder, the credentials file and SIMCONNECT_FEED: one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MsfsTelemetry.Tests;

static class TestSupport
{
    public static string TempDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "mtl-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>Points the simulator stand-in at a new feed of these lines.</summary>
    public static void Feed(params string[] lines)
    {
        var path = Path.Combine(TempDir(), "feed.ndjson");
        File.WriteAllLines(path, lines);
        Environment.SetEnvironmentVariable("SIMCONNECT_FEED", path);
    }

    /// <summary>One finished segment, written by the recorder's own SpoolWriter.</summary>
    public static string Segment(string spoolDir, string stream, string sessionId, params string[] records)
    {
        using (var writer = new SpoolWriter(spoolDir, stream, sessionId, maxAgeSeconds: 3600))
            foreach (var record in records) writer.Write(record);
        return Directory.GetFiles(Path.Combine(spoolDir, stream), $"{stream}-{sessionId}-*.ndjson").Single();
    }

    /// <summary>A dump folder holding a telemetry and a properties segment for each of two sessions.</summary>
    public static SpoolDump DumpOfTwoSessions(string dumpDir)
    {
        var spool = TempDir();
        var dump = new SpoolDump(dumpDir, 100);
        foreach (var session in new[] { "s1", "s2" })
        {
            dump.Copy(Segment(spool, "telemetry", session, "{\"v\":1}"));
            dump.Copy(Segment(spool, "properties", session, "{\"v\":2}"));
        }
        return dump;
    }

    /// <summary>Runs a loop that takes a token on its own thread until done() holds, then stops it.</summary>
    public static void RunUntil(Action<CancellationToken> run, Func<bool> done, int seconds = 20)
    {
        using var cts = new CancellationTokenSource();
        var thread = new Thread(() => run(cts.Token));
        thread.Start();
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!done() && DateTime.UtcNow < deadline) Thread.Sleep(50);
        cts.Cancel();
        thread.Join();
        Assert.True(done(), "timed out");
    }
}

/// <summary>A server on 127.0.0.1 that records each request's JSON body (gunzipped when it says gzip).</summary>
sealed class TestServer : IDisposable
{
    readonly HttpListener _listener = new();
    readonly List<(string Path, string? Authorization, JsonElement Body)> _requests = new();

    public int Status = 200;
    public string Reply = "";
    public string Url { get; }

    public TestServer()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
        probe.Stop();
        _listener.Prefixes.Add(Url + "/");
        _listener.Start();
        new Thread(Serve) { IsBackground = true }.Start();
    }

    public List<(string Path, string? Authorization, JsonElement Body)> Requests
    {
        get { lock (_requests) return _requests.ToList(); }
    }

    void Serve()
    {
        try
        {
            while (true)
            {
                var context = _listener.GetContext();
                var body = context.Request.Headers["Content-Encoding"] == "gzip"
                    ? new GZipStream(context.Request.InputStream, CompressionMode.Decompress)
                    : context.Request.InputStream;
                using (var doc = JsonDocument.Parse(body))
                    lock (_requests) _requests.Add((context.Request.Url.AbsolutePath, context.Request.Headers["Authorization"], doc.RootElement.Clone()));
                context.Response.StatusCode = Status;
                var reply = Encoding.UTF8.GetBytes(Reply);
                context.Response.OutputStream.Write(reply, 0, reply.Length);
                context.Response.Close();
            }
        }
        catch (Exception e) when (e is HttpListenerException or ObjectDisposedException) { }
    }

    public void Dispose() => _listener.Close();
}
