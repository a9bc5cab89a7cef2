using System.Net;
using System.Net.Http.Headers;

namespace MsfsTelemetry;

/// <summary>
/// Sends the spool's finished segments to the server, oldest first, one batch each, and deletes
/// each segment once the server has it. Runs on its own thread; TelemetryEngine mirrors the
/// counters below into its Status.
/// </summary>
sealed class Uploader
{
    static readonly string[] Streams = { "telemetry", "properties" };

    readonly string _spoolDir;
    readonly string _endpoint;
    readonly double _capMb;
    readonly SpoolDump? _dump;
    readonly HttpClient _http;
    // Segments already copied into the dump, so a retried send doesn't copy them again.
    readonly HashSet<string> _dumped = new();

    public Uploader(string spoolDir, string url, string token, double capMb, SpoolDump? dump)
    {
        _spoolDir = spoolDir;
        _endpoint = url.TrimEnd('/') + "/api/v1/ingest";
        _capMb = capMb;
        _dump = dump;
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
    }

    public event Action<string>? Logged;

    /// <summary>Set by a 401: the server no longer takes this sign-in, and nothing more is sent.</summary>
    public bool AuthFailed { get; private set; }
    /// <summary>Finished segments still waiting, counted on disk, so a segment finished a moment ago counts.</summary>
    public int PendingFiles => Segments().Count;
    public long BatchesSent { get; private set; }
    public long RecordsSent { get; private set; }
    /// <summary>The last failure; cleared by the next success.</summary>
    public string? LastError { get; private set; }

    void Log(string line) => Logged?.Invoke(line);

    public void Run(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            var failed = false;
            try
            {
                foreach (var file in SegmentsWithinCap())
                {
                    if (AuthFailed || ct.IsCancellationRequested) break;
                    if (_dump is not null && _dumped.Add(file)) _dump.Copy(file);
                    failed = !Send(file);
                    if (failed) break;
                    _dumped.Remove(file);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Log($"[upload] spool: {ex.Message}");
                failed = true;
            }
            // Idle, look again in a second; after a failure, pause before retrying.
            ct.WaitHandle.WaitOne(failed ? 5000 : 1000);
        }
    }

    // The finished segments (never a .part), oldest first.
    List<string> Segments()
    {
        var files = Streams.Select(s => Path.Combine(_spoolDir, s)).Where(Directory.Exists)
            .SelectMany(d => Directory.GetFiles(d, "*.ndjson")).ToList();
        files.Sort(SpoolDump.SegmentOrder);
        return files;
    }

    // Past the cap, the oldest segments are deleted until the rest fit.
    List<string> SegmentsWithinCap()
    {
        var files = Segments();
        long total = files.Sum(f => new FileInfo(f).Length);
        long cap = (long)(_capMb * 1024 * 1024);
        while (total > cap && files.Count > 0)
        {
            var oldest = files[0];
            total -= new FileInfo(oldest).Length;
            File.Delete(oldest);
            files.RemoveAt(0);
            Log($"[upload] spool over {_capMb:F0} MB — deleted the oldest segment {Path.GetFileName(oldest)}");
        }
        return files;
    }

    // True when the segment is done with: sent and deleted, or deleted as unusable.
    bool Send(string file)
    {
        var name = Path.GetFileName(file);
        try
        {
            var batch = BatchBuilder.TryBuild(file, null, Log);
            if (batch is null)
            {
                Log($"[upload] {name} has no header or no records, deleted");
                File.Delete(file);
                return true;
            }

            using var content = new ByteArrayContent(batch.Payload);
            content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            content.Headers.ContentEncoding.Add("gzip");
            using var response = _http.PostAsync(_endpoint, content).GetAwaiter().GetResult();
            if (response.IsSuccessStatusCode)
            {
                File.Delete(file);
                BatchesSent++;
                RecordsSent += batch.RecordCount;
                LastError = null;
                return true;
            }

            LastError = $"HTTP {(int)response.StatusCode} for {name}";
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                AuthFailed = true;
                LastError = "the server rejected the sign-in (HTTP 401)";
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        {
            LastError = $"{ex.GetType().Name}: {ex.Message}";
        }
        Log($"[upload] {LastError}{(AuthFailed ? " — sign in again; nothing more is sent" : ", will retry")}");
        return false;
    }
}
