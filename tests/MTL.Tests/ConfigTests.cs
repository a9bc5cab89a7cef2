/*
 * Checks that Config.Load keeps defaults for keys the file leaves out, that ApplyOverrides sets
 * keys from --Key=value arguments even in upper case, and that malformed JSON throws
 * ConfigException.
 */
using Xunit;

namespace MsfsTelemetry.Tests;

public class ConfigTests : IDisposable
{
    static string ConfigPath => Path.Combine(Config.ExeDir, Config.FileName);

    /// <summary>
    /// Each test writes the config file beside the executable; deleting it afterwards keeps it from
    /// reaching the next test.
    /// </summary>
    public void Dispose() => File.Delete(ConfigPath);

    [Fact]
    public void MissingKeysKeepTheirDefaultsAndArgumentsOverride()
    {
        File.WriteAllText(ConfigPath, "{\"Hz\": 4, \"Spool\": \"elsewhere\"}");
        var cfg = Config.Load();
        cfg.ApplyOverrides(new[] { "--console", "--DUMPENABLED=true", "--url=http://127.0.0.1:5080", "--nosuch=1" });

        Assert.Equal(4, cfg.Hz);
        Assert.Equal(5, cfg.SettleSeconds);
        Assert.Equal(new[] { 2, 3, 4, 5 }, cfg.CameraStatesInWorld);
        Assert.True(cfg.AutoDetect);
        Assert.True(cfg.DumpEnabled);
        Assert.Equal("http://127.0.0.1:5080", cfg.Url);
        Assert.Equal(Path.Combine(Config.ExeDir, "elsewhere"), cfg.ResolveSpool());
    }

    [Fact]
    public void ANotValidFileIsAConfigException()
    {
        File.WriteAllText(ConfigPath, "{\"Hz\": ");
        Assert.Throws<ConfigException>(() => Config.Load());
    }
}
