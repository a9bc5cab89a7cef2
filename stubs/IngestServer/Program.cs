// Stand-in for the flight-log server, for running the recorder without it. It serves the two
// calls the recorder makes:
//   POST /api/v1/login   {"username","password"} -> 200 {"token"} | 401
//   POST /api/v1/ingest  Bearer token, gzipped batch -> 200 | 400 | 401 | 403 (replay without permission)
// Accounts come from the command line (--user name:password[:replay]); each sign-in issues a new
// random token. Accepted records are appended to {out}/{session_id}/{stream}.ndjson.
//
//   dotnet run --project stubs/IngestServer -- --port 5080 --user pilot:secret --user ops:secret:replay --out received
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

var port = 5080;
var outDir = "received";
var accounts = new Dictionary<string, (string Password, bool Replay)>();
for (int i = 0; i + 1 < args.Length; i += 2)
{
    switch (args[i])
    {
        case "--port": port = int.Parse(args[i + 1]); break;
        case "--out": outDir = args[i + 1]; break;
        case "--user":
            var parts = args[i + 1].Split(':');
            accounts[parts[0]] = (parts.Length > 1 ? parts[1] : "", parts.Length > 2 && parts[2] == "replay");
            break;
        default: Console.Error.WriteLine($"unknown option {args[i]}"); return 2;
    }
}

var tokens = new Dictionary<string, string>();   // token -> username
var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"flight-log server stand-in on http://127.0.0.1:{port}, {accounts.Count} account(s), writing to {Path.GetFullPath(outDir)}");

while (true)
{
    var context = listener.GetContext();
    var request = context.Request;
    int status;
    string? reply = null;
    try
    {
        (status, reply) = (request.HttpMethod, request.Url!.AbsolutePath) switch
        {
            ("POST", "/api/v1/login") => Login(request),
            ("POST", "/api/v1/ingest") => (Ingest(request), null),
            _ => (404, null),
        };
    }
    catch (Exception e) when (e is JsonException or InvalidDataException or KeyNotFoundException or InvalidOperationException)
    {
        status = 400;
        Console.WriteLine($"{request.HttpMethod} {request.Url!.AbsolutePath} -> 400 ({e.Message})");
    }

    context.Response.StatusCode = status;
    if (reply is not null)
    {
        var bytes = Encoding.UTF8.GetBytes(reply);
        context.Response.ContentType = "application/json";
        context.Response.OutputStream.Write(bytes);
    }
    context.Response.Close();
}

(int, string?) Login(HttpListenerRequest request)
{
    using var doc = JsonDocument.Parse(request.InputStream);
    var username = doc.RootElement.GetProperty("username").GetString() ?? "";
    var password = doc.RootElement.GetProperty("password").GetString() ?? "";
    if (!accounts.TryGetValue(username, out var account) || account.Password != password)
    {
        Console.WriteLine($"login {username} -> 401");
        return (401, null);
    }
    var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
    tokens[token] = username;
    Console.WriteLine($"login {username} -> 200");
    return (200, JsonSerializer.Serialize(new { token }));
}

int Ingest(HttpListenerRequest request)
{
    var auth = request.Headers["Authorization"] ?? "";
    string? user = null;
    if (!auth.StartsWith("Bearer ") || !tokens.TryGetValue(auth["Bearer ".Length..], out user))
    {
        Console.WriteLine("ingest with a token this server did not issue -> 401");
        return 401;
    }

    Stream body = request.InputStream;
    if (string.Equals(request.Headers["Content-Encoding"], "gzip", StringComparison.OrdinalIgnoreCase))
        body = new GZipStream(body, CompressionMode.Decompress);
    using var doc = JsonDocument.Parse(body);
    var batch = doc.RootElement;
    var session = batch.GetProperty("session_id").GetString() ?? "";
    var stream = batch.GetProperty("stream").GetString() ?? "";
    var firstSeq = batch.GetProperty("first_seq").GetInt64();
    var replayId = batch.TryGetProperty("replay_id", out var r) ? r.GetString() : null;
    var records = batch.GetProperty("records").EnumerateArray().Select(e => e.GetRawText()).ToList();
    if (session.Length == 0 || stream.Length == 0
        || session.Concat(stream).Any(c => !char.IsLetterOrDigit(c) && c != '-' && c != '_'))
        throw new InvalidDataException("session_id and stream must be plain names");

    var status = replayId is not null && !accounts[user].Replay ? 403 : 200;
    if (status == 200)
    {
        Directory.CreateDirectory(Path.Combine(outDir, session));
        File.AppendAllLines(Path.Combine(outDir, session, stream + ".ndjson"), records);
    }
    Console.WriteLine($"ingest user={user} session={session} stream={stream} first_seq={firstSeq} " +
                      $"records={records.Count} replay_id={replayId ?? "-"} -> {status}");
    return status;
}
