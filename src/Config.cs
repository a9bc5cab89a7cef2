using System.Reflection;
using System.Text.Json;

namespace MsfsTelemetry;

/// <summary>
/// The settings in mtl.config.json, beside MTL.exe. A missing file means the defaults, a missing
/// key keeps its default, and a file that is not valid JSON is a <see cref="ConfigException"/>.
/// </summary>
internal sealed class Config
{
    public const string FileName = "mtl.config.json";

    /// <summary>The folder of MTL.exe: the config, the credentials and the diagnostic log live here.</summary>
    public static string ExeDir => Path.GetDirectoryName(typeof(Config).Assembly.Location)!;

    private static string FilePath => Path.Combine(ExeDir, FileName);

    public string Url { get; set; } = "";
    public double Hz { get; set; } = 10;
    public double SettleSeconds { get; set; } = 5;
    public int SegmentSeconds { get; set; } = 5;
    public int[] CameraStatesInWorld { get; set; } = { 2, 3, 4, 5 };
    public bool LogCameraState { get; set; }
    public bool DiagnosticLog { get; set; }
    public string Spool { get; set; } = "spool";
    public double CapMb { get; set; } = 500;
    public bool DumpEnabled { get; set; }
    public string Dump { get; set; } = "dump";
    public double DumpCapMb { get; set; } = 1000;
    public bool AutoDetect { get; set; } = true;

    public static Config Load()
    {
        if (!File.Exists(FilePath)) return new Config();
        try
        {
            return JsonSerializer.Deserialize<Config>(File.ReadAllText(FilePath)) ?? new Config();
        }
        catch (JsonException ex)
        {
            throw new ConfigException($"{FileName} is not valid JSON: {ex.Message}", ex);
        }
    }

    public void Save() =>
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));

    /// <summary>
    /// Takes --name=value for any setting, the name in any case, the value read as the setting's
    /// type (--hz=5, --dumpenabled=true, --url=http://127.0.0.1:5080). Other arguments are ignored.
    /// </summary>
    public void ApplyOverrides(string[] args)
    {
        foreach (var arg in args.Where(a => a.StartsWith("--") && a.Contains("=")))
        {
            var name = arg.Substring(2, arg.IndexOf('=') - 2);
            var value = arg.Substring(arg.IndexOf('=') + 1);
            var property = GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (property is null) continue;
            try
            {
                property.SetValue(this, property.PropertyType == typeof(string)
                    ? value
                    : JsonSerializer.Deserialize(value, property.PropertyType));
            }
            catch (JsonException)
            {
                Console.WriteLine($"[config] {arg} ignored: not a {property.PropertyType.Name}");
            }
        }
    }

    public string ResolveSpool() => Path.GetFullPath(Path.Combine(ExeDir, Spool));

    public string ResolveDump() => Path.GetFullPath(Path.Combine(ExeDir, Dump));
}

internal sealed class ConfigException : Exception
{
    public ConfigException(string message, Exception inner) : base(message, inner) { }
}
