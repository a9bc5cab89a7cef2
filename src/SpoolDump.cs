using System.Globalization;
using System.Text;
using System.Text.Json;

namespace MsfsTelemetry;

/// <summary>
/// Local copy of the spool, for recordings that shouldn't be uploaded
/// (a practice flight for subjects, test flights, anything sensitive).
///
/// This is a COPY, not a move: the original segment stays in the spool and
/// finishes the normal upload pipeline.
/// </summary>
internal sealed class SpoolDump
{
    private readonly string _dir;
    private readonly double _capMb;

    // Subfolder of the dump folder that holds the saved archives.
    private const string ArchivesDir = "archives";

    // Sidecar written into every archive folder: the display name, when the
    // archive was made, how many files were moved and which sessions it holds.
    private const string ManifestName = "archive.json";

    public event Action<string>? Logged;

    /// <summary>The dump directory itself: a read-only view into what the
    /// live recorder is writing, until an archive moves it out.</summary>
    public string Directory => _dir;

    /// <summary>Where saved dumps live. Kept out of the live folder so an
    /// archive can never be swept up by — or swept away by — the recorder.</summary>
    public string ArchiveRoot => Path.Combine(_dir, ArchivesDir);

    public SpoolDump(string dir, double capMb)
    {
        _dir = dir;
        _capMb = capMb;
    }

    /// <summary>
    /// The live folder is a LANDING ZONE, not a workspace: it never holds more
    /// than the cap. Over the cap, the pending files are cleared wholesale —
    /// they're a copy of recordings that are still safely sitting in the
    /// spool — then it starts clean. Archives are a separate folder and are
    /// never touched.
    /// </summary>
    public void Copy(string segmentPath)
    {
        try
        {
            System.IO.Directory.CreateDirectory(_dir);
            EnforceCap();
            var dest = Path.Combine(_dir, Path.GetFileName(segmentPath));
            File.Copy(segmentPath, dest, overwrite: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // A full or locked disk must not cost the upload its file.
            Logged?.Invoke($"[dump] could not copy {Path.GetFileName(segmentPath)}: {e.Message}");
        }
    }

    private void EnforceCap()
    {
        // Loose files only. Over the cap, the whole folder is cleared at
        // once — there's no point keeping a partial set of them, and the
        // alternative is a slow drip of one-in-one-out for as long as the
        // cap stays pinned.
        //
        // Nothing is lost by throwing them away: they're a COPY of spool
        // files, and the spool's own delivery pipeline is untouched.
        // Archived sessions are never touched: "save as" is the
        // keep-forever path.
        string[] files = LooseFiles();
        long total = 0;
        foreach (var f in files)
        {
            try
            {
                total += new FileInfo(f).Length;
            }
            catch (IOException)
            {
            }
        }

        long capBytes = (long)(_capMb * 1024 * 1024);
        if (total <= capBytes)
        {
            return;
        }

        Logged?.Invoke($"[dump] over {_capMb:F0} MB — clearing {files.Length} unarchived file(s) " +
                       "and starting again (archives are untouched)");
        foreach (var f in files)
        {
            try
            {
                File.Delete(f);
            }
            catch (IOException)
            {
            }
        }
    }

    private string[] LooseFiles() =>
        System.IO.Directory.Exists(_dir)
            ? System.IO.Directory.GetFiles(_dir, "*.ndjson", SearchOption.TopDirectoryOnly)
            : Array.Empty<string>();

    /// <summary>How many unarchived recordings are waiting in the dump folder.</summary>
    public (int Count, long Bytes) Pending()
    {
        var files = LooseFiles();
        long bytes = 0;
        foreach (var f in files)
        {
            try
            {
                bytes += new FileInfo(f).Length;
            }
            catch (IOException)
            {
            }
        }

        return (files.Length, bytes);
    }

    /// <summary>
    /// Move the current dump out as a named archive — a new folder inside
    /// the dump folder, holding every loose .ndjson and nothing else.
    ///
    /// This is a MOVE, the opposite of <see cref="Copy"/>: archiving is an
    /// explicit "get it out of the way", so the live folder empties. Files
    /// that can't be moved right now are logged and left in place; they can
    /// be archived later.
    /// </summary>
    public Archive CreateArchive(string displayName)
    {
        var loose = LooseFiles();
        if (loose.Length == 0)
        {
            throw new InvalidOperationException("There is nothing in the dump folder to archive.");
        }

        string name = displayName.Trim();
        if (name.Length == 0)
        {
            name = "unnamed";
        }

        System.IO.Directory.CreateDirectory(ArchiveRoot);
        var dir = UniqueArchiveDir(name);
        System.IO.Directory.CreateDirectory(dir);

        int moved = 0;
        foreach (var f in loose)
        {
            string dest = Path.Combine(dir, Path.GetFileName(f));
            try
            {
                File.Delete(dest);
                File.Move(f, dest);
                moved++;
            }
            catch (IOException e)
            {
                // Locked by the recorder this instant; it'll be complete on
                // the next poll and can be archived then.
                Logged?.Invoke($"[dump] could not archive {Path.GetFileName(f)}: {e.Message}");
            }
        }

        var created = DateTime.UtcNow;
        var sessions = GroupSessions(System.IO.Directory.GetFiles(dir, "*.ndjson"));

        // A sidecar only: the display name and creation time are read back
        // when the archives are listed.
        try
        {
            File.WriteAllText(Path.Combine(dir, ManifestName),
                JsonSerializer.Serialize(new
                {
                    name,
                    created_utc = created.ToString("o"),
                    files_moved = moved,
                    sessions = sessions.Select(s => s.SessionId).ToArray(),
                }, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (IOException e)
        {
            Logged?.Invoke($"[dump] archive manifest not written: {e.Message}");
        }

        Logged?.Invoke($"[dump] archived {moved} file(s) as \"{name}\"");
        return new Archive(name, dir, created, sessions,
            sessions.Sum(s => s.Bytes));
    }

    /// <summary>
    /// Filesystem-safe version of the display name, with a timestamp so
    /// "client1" twice a day doesn't collide. The display name keeps
    /// whatever spaces and punctuation the sim operator typed.
    /// </summary>
    private string UniqueArchiveDir(string name)
    {
        string safe = new(name
            .Select(c => char.IsLetterOrDigit(c) ? char.ToLowerInvariant(c) : '-')
            .ToArray());
        while (safe.Contains("--"))
        {
            safe = safe.Replace("--", "-");
        }

        safe = safe.Trim('-');
        if (safe.Length == 0)
        {
            safe = "archive";
        }

        if (safe.Length > 60)
        {
            safe = safe[..60].Trim('-');
        }

        string stamp = $"{DateTime.Now:yyyyMMdd-HHmm}-{safe}";
        string path = Path.Combine(ArchiveRoot, stamp);
        int n = 2;
        while (System.IO.Directory.Exists(path))
        {
            path = Path.Combine(ArchiveRoot, $"{stamp}-{n++}");
        }

        return path;
    }

    /// <summary>
    /// Everything that has been archived, newest first. One entry per archive
    /// folder that holds at least one recognisable flight. The name and
    /// creation time come from the folder's manifest when it can be read,
    /// otherwise from the folder itself.
    /// </summary>
    public List<Archive> Archives()
    {
        var result = new List<Archive>();
        if (!System.IO.Directory.Exists(ArchiveRoot))
        {
            return result;
        }

        foreach (var dir in System.IO.Directory.EnumerateDirectories(ArchiveRoot))
        {
            var files = System.IO.Directory.GetFiles(dir, "*.ndjson");
            if (files.Length == 0)
            {
                continue;
            }

            string name = Path.GetFileName(dir);
            var created = System.IO.Directory.GetLastWriteTimeUtc(dir);
            try
            {
                string meta = Path.Combine(dir, ManifestName);
                if (File.Exists(meta))
                {
                    using var doc = JsonDocument.Parse(File.ReadAllText(meta));
                    if (doc.RootElement.TryGetProperty("name", out var n) &&
                        n.GetString() is { Length: > 0 } s)
                    {
                        name = s;
                    }

                    if (doc.RootElement.TryGetProperty("created_utc", out var c) &&
                        DateTime.TryParse(c.GetString(), null, DateTimeStyles.RoundtripKind, out var t))
                    {
                        created = t;
                    }
                }
            }
            catch (Exception e) when (e is IOException or JsonException)
            {
                // Fall back to the folder timestamp; the name is still usable.
            }

            var sessions = GroupSessions(files);
            if (sessions.Count == 0)
            {
                continue;
            }

            result.Add(new Archive(name, dir, created, sessions,
                sessions.Sum(s => s.Bytes)));
        }

        result.Sort((a, b) => b.CreatedUtc.CompareTo(a.CreatedUtc));
        return result;
    }

    /// <summary>
    /// Group a fileset into flights, oldest flight first. The grouping key
    /// is the session id from each segment's peeked header. Files that don't
    /// peek as valid segments are left out: letting them in would invent a
    /// phantom "flight".
    /// </summary>
    private static List<Session> GroupSessions(IEnumerable<string> paths)
    {
        var groups = new Dictionary<string, (List<string> Files, DateTime FirstOpenedUtc,
            int Telemetry, int Properties, long Bytes)>();
        foreach (var path in paths)
        {
            var header = BatchBuilder.PeekHeader(path);
            if (header is null)
            {
                continue;
            }

            var (sessionId, stream, opened) = header.Value;
            long length;
            try
            {
                length = new FileInfo(path).Length;
            }
            catch (IOException)
            {
                continue; // vanished between the peek and here
            }

            if (!groups.TryGetValue(sessionId, out var g))
            {
                g = (new List<string>(), opened, 0, 0, 0L);
            }

            g.Files.Add(path);
            if (opened < g.FirstOpenedUtc)
            {
                g.FirstOpenedUtc = opened;
            }

            if (string.Equals(stream, "properties", StringComparison.OrdinalIgnoreCase))
            {
                g.Properties++;
            }
            else
            {
                g.Telemetry++;
            }

            g.Bytes += length;
            groups[sessionId] = g;
        }

        var sessions = new List<Session>();
        foreach (var (sessionId, g) in groups.Select(kv => (kv.Key, kv.Value)))
        {
            g.Files.Sort(SegmentOrder);
            sessions.Add(new Session(sessionId, g.Files, g.FirstOpenedUtc,
                g.Telemetry, g.Properties, g.Bytes));
        }

        sessions.Sort((a, b) => a.FirstOpenedUtc.CompareTo(b.FirstOpenedUtc));
        return sessions;
    }

    /// <summary>
    /// Name order, which is write order: the name leads with the stream, the
    /// session id and then the zero-padded seq, so sorting by name is sorting
    /// by where the segment sits in its stream's sequence. Full path as the
    /// tie-break, so the order is total and the same every time it's asked.
    /// </summary>
    public static int SegmentOrder(string a, string b)
    {
        int byName = string.CompareOrdinal(Path.GetFileName(a), Path.GetFileName(b));
        return byName != 0 ? byName : string.CompareOrdinal(a, b);
    }

    /// <summary>One take, which is really one sim session: the segment files the
    /// recorder wrote for it, in write order, plus the header-derived facts worth
    /// showing without opening anything.</summary>
    internal sealed record Session(
        string SessionId,
        List<string> Files,
        DateTime FirstOpenedUtc,
        int TelemetryFiles,
        int PropertiesFiles,
        long Bytes);

    /// <summary>One saved dump: the folder, when it was made, and the flights
    /// it holds, oldest first.</summary>
    internal sealed record Archive(string Name, string Path, DateTime CreatedUtc,
        List<Session> Sessions, long Bytes)
    {
        public int TelemetryFiles => Sessions.Sum(s => s.TelemetryFiles);

        public bool AnyPropertiesMissing => Sessions.Any(s => s.PropertiesFiles == 0);

        public override string ToString()
        {
            double mb = Bytes / 1048576.0;
            string missing = AnyPropertiesMissing ? "  (a flight has no properties!)" : "";
            return
                $"{CreatedUtc.ToLocalTime():yyyy-MM-dd HH:mm}  {Name}  — " +
                $"{Sessions.Count} flight(s), {TelemetryFiles} batches, {mb:F1} MB{missing}";
        }
    }
}
