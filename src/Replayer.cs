using System.Net;
using System.Net.Http.Headers;

namespace MsfsTelemetry;

/// <summary>
/// Sends every local spool segment through the same ingest endpoint the live feed uses.
///
/// Segments of one recorded session share a replay id, so a recorder that restarted mid-flight
/// still reassembles into one flight.
/// </summary>
sealed class Replayer
{
    readonly string _endpoint;
    readonly HttpClient _http;

    public Replayer(string baseUrl, string? token)
    {
        _endpoint = baseUrl.TrimEnd('/') + "/api/v1/ingest";
        // A generous timeout, so a slow PC or a slow link does not abort a half-sent run
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(90) };
        if (!string.IsNullOrEmpty(token))
            _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("msfs-flightlog-sender/1");
    }

    public event Action<string>? Logged;

    void Log(string line) => Logged?.Invoke(line);

    public Result Run(IReadOnlyList<SpoolDump.Session> sessions, CancellationToken ct)
    {
        int batches = 0, records = 0, replayedSessions = 0;

        foreach (var session in sessions)
        {
            if (ct.IsCancellationRequested) break;

            // One replay id per recorded session.
            var replayId = Guid.NewGuid().ToString("N")[..16];
            Log($"[replay] {session.SessionId} -> {replayId} ({session.Files.Count} file(s))");
            if (session.PropertiesFiles == 0)
                Log($"[replay] warning: no properties segment in this dump — the server has no aircraft title to stitch with.");

            var batchesBefore = batches;
            foreach (var file in session.Files)
            {
                if (ct.IsCancellationRequested) break;

                BatchBuilder.Batch? batch;
                try { batch = BatchBuilder.TryBuild(file, replayId, Log); }
                catch (IOException ex)
                {
                    Log($"[replay] cannot read {Path.GetFileName(file)}: {ex.Message}");
                    continue;
                }
                if (batch is null)
                {
                    Log($"[replay] skipping unusable {Path.GetFileName(file)}");
                    continue;
                }

                var failure = Send(batch, Path.GetFileName(file));
                if (failure is not null) return new Result(batches, records, replayedSessions, failure);

                batches++;
                records += batch.RecordCount;
            }
            // A session counts once something of it was sent and no cancellation cut it short.
            if (batches > batchesBefore && !ct.IsCancellationRequested) replayedSessions++;
        }

        return new Result(batches, records, replayedSessions, ct.IsCancellationRequested ? "cancelled" : null);
    }

    string? Send(BatchBuilder.Batch batch, string name)
    {
        try
        {
            using var content = new ByteArrayContent(batch.Payload);
            content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            content.Headers.ContentEncoding.Add("gzip");

            using var response = _http.PostAsync(_endpoint, content).GetAwaiter().GetResult();
            var status = (int)response.StatusCode;
            if (response.IsSuccessStatusCode)
            {
                Log($"[replay] {name} -> {batch.RecordCount} records");
                return null;
            }
            if (response.StatusCode == HttpStatusCode.Forbidden)
                return "The server refused the replay (HTTP 403). This account does not have replay permission — ask for it to be enabled in the admin panel.";
            if (response.StatusCode == HttpStatusCode.Unauthorized)
                return "The server rejected the sign-in (HTTP 401). Sign out and in again.";
            return $"The server returned HTTP {status} for {name}. Replay stopped.";
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        {
            // The exception type name comes first, since the message may be localized.
            return ex is TaskCanceledException
                ? "No response from the server within 90 seconds. Replay stopped."
                : $"{ex.GetType().Name}: {ex.Message}";
        }
    }

    public sealed record Result(int BatchesSent, int RecordsSent, int SessionsSent, string? Error);
}
