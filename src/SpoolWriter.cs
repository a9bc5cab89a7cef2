using System.Globalization;
using System.Text;
using System.Text.Json;

namespace MsfsTelemetry;

/// <summary>
/// Local on-disk buffer that turns the live stream into small, self-contained
/// NDJSON segment files. This is what makes flight completeness provable:
///
///   - every record gets a strictly increasing per-stream seq;
///   - files are finalized atomically (.part written + flushed, then renamed);
///   - the uploader only reads finished files, so a truncated, in-flight copy is
///     never uploaded as if it were the whole flight.
///
/// File name: {stream}-{sessionId}-{firstSeq:D12}-{utcOpened}.ndjson.
/// </summary>
internal sealed class SpoolWriter : IDisposable
{
    private readonly string _dir;
    private readonly string _stream;
    private readonly string _sessionId;
    private readonly int _maxRecords;
    private readonly TimeSpan _maxAge;

    private StreamWriter? _writer;
    private string? _partPath;
    private int _recordsInSegment;
    private DateTime _segmentOpenedUtc;
    private long _firstSeqInSegment;

    /// <summary>Next seq to assign. Monotonic for the life of the process.</summary>
    public long Seq { get; private set; }

    /// <summary>Fired on the writer's own thread when a segment lands.</summary>
    public event Action? Rotated;

    public SpoolWriter(string rootDir, string stream, string sessionId,
        int maxRecords = 20000, int maxAgeSeconds = 5)
    {
        _dir = Path.Combine(rootDir, stream);
        _stream = stream;
        _sessionId = sessionId;
        _maxRecords = maxRecords;
        _maxAge = TimeSpan.FromSeconds(maxAgeSeconds);
        Directory.CreateDirectory(_dir);
        RecoverOrphanedParts();
    }

    /// <summary>
    /// A crash mid-segment leaves a .part file. If it has content, promote it to
    /// .ndjson so those records are still delivered; never overwrite data.
    /// </summary>
    private void RecoverOrphanedParts()
    {
        foreach (var part in System.IO.Directory.GetFiles(_dir, "*.part"))
        {
            try
            {
                var finalPath = Path.ChangeExtension(part, ".ndjson");
                if (new FileInfo(part).Length > 0 && !File.Exists(finalPath))
                {
                    File.Move(part, finalPath);
                    Console.WriteLine("[spool] recovered " + Path.GetFileName(finalPath));
                }
                else
                {
                    File.Delete(part);
                }
            }
            catch (IOException)
            {
                // The file may still be held open elsewhere; leave it alone.
            }
        }
    }

    /// <summary>Append one already-serialized JSON object (a record, no trailing newline).</summary>
    public void Write(string recordJson)
    {
        EnsureOpen();
        _writer!.WriteLine(recordJson);
        _recordsInSegment++;
        Seq++;

        if (_recordsInSegment >= _maxRecords || DateTime.UtcNow - _segmentOpenedUtc >= _maxAge)
        {
            Rotate();
        }
    }

    private void EnsureOpen()
    {
        if (_writer is not null)
        {
            return;
        }

        _firstSeqInSegment = Seq;
        _segmentOpenedUtc = DateTime.UtcNow;
        _recordsInSegment = 0;
        // File name leads with the stream and the session, then the
        // zero-padded first seq, so names sort in write order.
        var name = $"{_stream}-{_sessionId}-{_firstSeqInSegment:D12}-" +
                   $"{_segmentOpenedUtc:yyyyMMddTHHmmssfff}";
        _partPath = Path.Combine(_dir, name + ".part");
        _writer = new StreamWriter(
            new FileStream(_partPath, FileMode.Create, FileAccess.Write, FileShare.Read),
            new UTF8Encoding(encoderShouldEmitUTF8Identifier: false))
        { AutoFlush = true };
        _writer.WriteLine(JsonSerializer.Serialize(new
        {
            type = "header",
            version = 1,
            session_id = _sessionId,
            stream = _stream,
            first_seq = _firstSeqInSegment,
            opened_utc = _segmentOpenedUtc.ToString("o", CultureInfo.InvariantCulture),
        }));
    }

    /// <summary>Close and atomically publish the current segment (if non-empty).</summary>
    public void Rotate()
    {
        if (_writer is null || _partPath is null)
        {
            return;
        }

        _writer.Flush();
        _writer.Dispose();
        _writer = null;

        bool published = false;
        try
        {
            if (_recordsInSegment == 0)
            {
                File.Delete(_partPath);
            }
            else
            {
                File.Move(_partPath, Path.ChangeExtension(_partPath, ".ndjson"));
                published = true;
            }
        }
        catch (IOException e)
        {
            // Leave the .part; RecoverOrphanedParts() picks it up on next start.
            Console.WriteLine("[spool] rotate failed: " + e.Message);
        }
        _partPath = null;
        if (published)
        {
            Rotated?.Invoke();
        }
    }

    public void Dispose() => Rotate();
}
