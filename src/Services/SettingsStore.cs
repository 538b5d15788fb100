using System.IO;
using System.Text.Json;
using System.Security.Cryptography;
using System.Text;
using Thirai.Models;

namespace Thirai.Services;

/// <summary>Reads and saves settings, keeping the access token encrypted on disk.</summary>
public sealed class SettingsStore
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Thirai.token.v1");

    /// <summary>A portable copy keeps its settings and cache beside the program.</summary>
    public const string PortableMarker = "Thirai.portable";

    /// <summary>
    /// Where the settings are kept: the folder named by THIRAI_DATA_DIR when it
    /// is set, a Data folder beside the program when <see cref="PortableMarker"/>
    /// is there, and otherwise the user's %LocalAppData%.
    /// </summary>
    public static string Folder { get; } = FindFolder();

    /// <summary>True when the settings are kept outside the user's %LocalAppData%.</summary>
    public static bool IsSeparateCopy { get; private set; }

    private static string FindFolder()
    {
        // Set before each return so it is true for both the environment folder and the portable
        // folder.
        IsSeparateCopy = true;

        var configured = System.Environment.GetEnvironmentVariable("THIRAI_DATA_DIR");
        if (configured is { Length: > 0 }) return configured;

        if (File.Exists(Path.Combine(AppContext.BaseDirectory, PortableMarker)))
            return Path.Combine(AppContext.BaseDirectory, "Data");

        IsSeparateCopy = false;
        return Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
            "Thirai");
    }

    /// <summary>
    /// Depends on Folder, so it must stay declared after it; static initializers run in declaration
    /// order.
    /// </summary>
    public static string FilePath { get; } = Path.Combine(Folder, "settings.json");

    public AppSettings Settings { get; private set; } = new();

    public void Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                // A file holding null gives fresh defaults.
                Settings = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath), Json)
                           ?? new AppSettings();
                // An old kiosk switch carries forward as the locked exit option.
                if (Settings.KioskMode)
                {
                    Settings.Exit = ExitOption.Locked;
                    Settings.KioskMode = false;
                }
                // The changed kiosk setting is held only in memory until the next Save.
                return;
            }
        }
        catch (Exception ex)
        {
            Log.Error("Settings file could not be read; starting fresh", ex);
            // Keep the damaged file so the user can see what was lost.
            TryBackupBrokenFile();
        }

        // Reached both when there is no file and when it was unreadable; the defaults are written
        // out at once.
        Settings = new AppSettings();
        Save();
    }

    public void Save()
    {
        Directory.CreateDirectory(Folder);

        // Write to a temp file and move it over the old one.
        var tmp = FilePath + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(Settings, Json));
        // Readers see either the old file or the new one, never a half-written one.
        File.Move(tmp, FilePath, overwrite: true);
    }

    /// <summary>Returns the stored token, or null when there is none or it cannot be opened.</summary>
    public string? GetToken()
    {
        if (string.IsNullOrEmpty(Settings.ProtectedToken))
            return null;

        try
        {
            // Only the same Windows user can decrypt it, with the same entropy; changing Entropy
            // makes every stored token unreadable.
            var raw = ProtectedData.Unprotect(
                Convert.FromBase64String(Settings.ProtectedToken), Entropy, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(raw);
        }
        catch (Exception ex)
        {
            // A token that cannot be decrypted counts as not signed in.
            Log.Error("Stored token could not be decrypted", ex);
            return null;
        }
    }

    public void SetToken(string? token)
    {
        // Only the in-memory settings change; Save must be called to keep the new token.
        Settings.ProtectedToken = string.IsNullOrEmpty(token)
            ? null
            : Convert.ToBase64String(ProtectedData.Protect(
                Encoding.UTF8.GetBytes(token), Entropy, DataProtectionScope.CurrentUser));
    }

    private static void TryBackupBrokenFile()
    {
        // The timestamp keeps each broken copy apart; failure to copy does not stop loading with
        // defaults.
        try { File.Copy(FilePath, FilePath + $".broken-{DateTime.Now:yyyyMMdd-HHmmss}", true); }
        catch { /* nothing more to do */ }
    }
}
