using System;
using System.IO;
using System.Text;

namespace MsfsTelemetry;

/// <summary>
/// On/off diagnostic log, separate from <see cref="ErrorLog"/>. This one is the
/// step-by-step trail that got a pilot to a problem. Off by default to keep the
/// install folder clean.
/// </summary>
/// <remarks>
/// Off-switch guarantee: with it off, <see cref="Write"/> is one volatile bool
/// read and returns. No alloc, no lock, no file touch.
///
/// With it on, each line is appended to the file under a lock; any failure to
/// write is swallowed, so logging never takes the app down.
/// </remarks>
internal static class DiagnosticLog
{
    public const string FileName = "mtl-diagnostics.log";

    // Volatile: read on the fast path without a lock, per the off-switch
    // guarantee above.
    private static volatile bool _enabled;

    // Past this, the previous log is renamed to .old and a fresh one starts.
    // Two files keep the last two.
    private const long MaxBytes = 2 * 1024 * 1024;

    /// <summary>Serializes appends and the size/rotation check across threads.</summary>
    private static readonly object Gate = new();

    public static bool Enabled => _enabled;

    /// <summary>Where the log is (and where Setup can point someone).</summary>
    public static string Path => System.IO.Path.Combine(Config.ExeDir, FileName);

    /// <summary>
    /// Turn logging on or off. Turning it on writes a header (version, OS, and
    /// the reason), so a log can always be tied back to a specific install.
    /// </summary>
    public static void SetEnabled(bool on, string reason)
    {
        if (on == _enabled) return;
        if (on)
        {
            _enabled = true;
            WriteHeader(reason);
        }
        else
        {
            Write("app", "diagnostic logging turned off (" + reason + ")");
            _enabled = false;
        }
    }

    private static void WriteHeader(string reason)
    {
        try
        {
            var sb = new StringBuilder();
            sb.AppendLine();
            sb.AppendLine("=========================================================");
            sb.AppendLine($"MTL {UpdateChecker.CurrentVersionText}  -  diagnostic log ({reason})");
            sb.AppendLine($"started   {DateTime.Now:yyyy-MM-dd HH:mm:ss} (local)");
            sb.AppendLine($"windows   {Environment.OSVersion.VersionString}");
            sb.AppendLine($"exe       {System.Reflection.Assembly.GetEntryAssembly()?.Location}");
            sb.AppendLine("=========================================================");
            Append(sb.ToString());
        }
        catch { }
    }

    /// <summary>
    /// One line. Category is a short stage tag ("lighting", "fps", "render",
    /// "app") so a report can be read by eye: everything about lights sits
    /// together, and a gap in a stage's lines is itself a clue.
    /// </summary>
    public static void Write(string category, string message)
    {
        if (!_enabled) return;
        try
        {
            Append($"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  [{category}] {message}{Environment.NewLine}");
        }
        catch { }
    }

    private static void Append(string text)
    {
        lock (Gate)
        {
            string path = Path;
            try
            {
                if (File.Exists(path) && new FileInfo(path).Length > MaxBytes)
                {
                    string old = path + ".old";
                    if (File.Exists(old)) File.Delete(old);
                    File.Move(path, old);
                }
            }
            catch { }   // a failed rotation just keeps appending to the old file
            File.AppendAllText(path, text, Encoding.UTF8);
        }
    }
}
