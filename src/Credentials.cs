using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace MsfsTelemetry;

/// <summary>
/// The logged-in device's sign-in token, remembered between sessions. The
/// token is stored Windows-encrypted (DPAPI, user scope) inside a *hidden*
/// file next to the app - so it stays out of plain-text scans and isn't
/// something you accidentally edit. This is light obfuscation, not real
/// security: DPAPI ties the file to this Windows user (it can't be decrypted
/// on another machine or under another login), but anyone logged in as you can
/// still recover it. Treat it like a password - don't copy the file around or
/// share it.
/// </summary>
internal sealed class Credentials
{
    public const string FileName = "mtl.credentials.dat";

    // Fixed, fixed-per-build DPAPI salt. Adds no secrecy by itself (it's in the
    // binary) - its only job is that bytes encrypted here can't be decrypted by
    // some unrelated tool running as the same Windows user.
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("MTL.FlightLog.DeviceToken.v1");

    public string Username { get; set; } = "";
    public string Token { get; set; } = "";
    public DateTime SignedInUtc { get; set; }

    /// <summary>
    /// The server URL this device talks to, at the time it signed in.
    /// </summary>
    public string ServerUrl { get; set; } = "";

    public bool IsSignedIn => !string.IsNullOrEmpty(Token);

    private static string FilePath => System.IO.Path.Combine(Config.ExeDir, FileName);

    public static bool Exists() => File.Exists(FilePath);

    public static Credentials? Load()
    {
        if (!File.Exists(FilePath)) return null;
        try
        {
            byte[] enc = File.ReadAllBytes(FilePath);
            byte[] dec = ProtectedData.Unprotect(enc, Entropy, DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<Credentials>(dec);
        }
        // Can't decrypt = a file copied from another Windows user (or one the
        // app's never been authorized for). Treat as "not signed in" -
        // the file is not deleted here.
        catch (CryptographicException)
        {
            System.Console.WriteLine("[auth] mtl.credentials.dat can't be decrypted here, sign in again to replace it.");
            return null;
        }
        catch (Exception ex) when (ex is IOException || ex is JsonException)
        {
            System.Console.WriteLine("[auth] couldn't read mtl.credentials.dat: " + ex.Message);
            return null;
        }
    }

    public bool Save()
    {
        try
        {
            byte[] dec = JsonSerializer.SerializeToUtf8Bytes(this);
            byte[] enc = ProtectedData.Protect(dec, Entropy, DataProtectionScope.CurrentUser);
            // Windows won't overwrite a hidden file, so the last save's Hidden comes off first.
            if (File.Exists(FilePath)) File.SetAttributes(FilePath, FileAttributes.Normal);
            File.WriteAllBytes(FilePath, enc);
            // Best-effort: hide the file.
            try { File.SetAttributes(FilePath, FileAttributes.Hidden); }
            catch (IOException) { }   // attribute write can fail on some filesystems
            return true;
        }
        catch (Exception ex) when (ex is IOException || ex is CryptographicException)
        {
            System.Console.WriteLine("[auth] couldn't save mtl.credentials.dat: " + ex.Message);
            return false;
        }
    }

    /// <summary>Delete the credentials file, e.g. after logout.</summary>
    public static void Clear()
    {
        try { if (File.Exists(FilePath)) File.Delete(FilePath); }
        catch (IOException ex) { System.Console.WriteLine("[auth] couldn't remove file: " + ex.Message); }
    }
}
