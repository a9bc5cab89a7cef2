using System.Globalization;
using System.IO.Compression;
using System.Text.Json;

namespace MsfsTelemetry;

/// <summary>
/// Turns one finished spool segment into the body of one ingest request: a JSON object with the
/// segment's header fields and its records in file order, gzipped.
/// </summary>
internal static class BatchBuilder
{
    internal sealed record Batch(byte[] Payload, int RecordCount);

    /// <summary>The segment's header line, or null when the file doesn't start with one or can't be read.</summary>
    public static (string SessionId, string Stream, DateTime OpenedUtc)? PeekHeader(string path)
    {
        try
        {
            using var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
            return ReadHeader(reader.ReadLine()) is { } h ? (h.SessionId, h.Stream, h.OpenedUtc) : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// The batch of one segment; null when it has no header or no records. A line that isn't JSON
    /// (the torn tail of a segment recovered after a crash) is logged and left out. An IOException
    /// goes to the caller. replayId goes into the body only when given.
    /// </summary>
    public static Batch? TryBuild(string file, string? replayId, Action<string> log)
    {
        var lines = File.ReadAllLines(file);
        if (ReadHeader(lines.FirstOrDefault()) is not { } header) return null;

        var records = new List<JsonDocument>();
        for (int i = 1; i < lines.Length; i++)
        {
            if (lines[i].Trim().Length == 0) continue;
            try { records.Add(JsonDocument.Parse(lines[i])); }
            catch (JsonException) { log($"[upload] {Path.GetFileName(file)} line {i + 1} is not JSON, left out"); }
        }
        if (records.Count == 0) return null;

        var body = new MemoryStream();
        using (var gzip = new GZipStream(body, CompressionLevel.Optimal))
        using (var json = new Utf8JsonWriter(gzip))
        {
            json.WriteStartObject();
            json.WriteString("session_id", header.SessionId);
            json.WriteString("stream", header.Stream);
            json.WriteNumber("first_seq", header.FirstSeq);
            json.WriteString("opened_utc", header.OpenedUtc.ToString("o", CultureInfo.InvariantCulture));
            if (replayId is not null) json.WriteString("replay_id", replayId);
            json.WriteStartArray("records");
            foreach (var record in records)
            {
                record.RootElement.WriteTo(json);
                record.Dispose();
            }
            json.WriteEndArray();
            json.WriteEndObject();
        }
        return new Batch(body.ToArray(), records.Count);
    }

    // The header line SpoolWriter writes first in every segment, or null for any other line.
    private static (string SessionId, string Stream, long FirstSeq, DateTime OpenedUtc)? ReadHeader(string? line)
    {
        try
        {
            using var doc = JsonDocument.Parse(line ?? "");
            var h = doc.RootElement;
            if (h.GetProperty("type").GetString() != "header") return null;
            return (h.GetProperty("session_id").GetString()!, h.GetProperty("stream").GetString()!,
                h.GetProperty("first_seq").GetInt64(),
                DateTime.Parse(h.GetProperty("opened_utc").GetString()!, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind));
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException or KeyNotFoundException
                                  or FormatException or ArgumentNullException)
        {
            return null;
        }
    }
}
