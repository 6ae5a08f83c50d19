/*
 * Loads and saves ServerSettings as indented camel-case JSON, with every load and save in this
 * instance taken under one lock. Load deserialises the file, then runs the settings' own repair
 * and migration steps. It rewrites the file when any step changed something, when the
 * installationId property was absent, or when the old direct-play flag was present. A missing or
 * null file, or one that fails to read or parse, yields fresh defaults that are saved at once; a
 * failed file is first moved aside. Every write goes through SaveInternal's write-temp-then-swap
 * path.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FileServer.Core.Configuration;

/// <summary>
/// Reads and writes <see cref="ServerSettings"/> to disk. Writes are atomic
/// (write to temp, then replace) so a crash can't leave a half-written config.
/// </summary>
public sealed class SettingsStore
{
    private const string LegacyDefaultServerName = "Golden File Server";
    private const string CurrentDefaultServerName = "Gloss Media Server";

    /// <summary>
    /// WhenWritingNull omits null properties, so legacy fields that migration sets to null (port,
    /// enableUpnp, tls.enabled and the rest) disappear from the file on the next save.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// Settings live in the per-user application data folder, while CacheDirectory uses the local
    /// application data folder instead.
    /// </summary>
    public static string DataDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GoldenFileServer");

    public static string ToolsDirectory { get; } = Path.Combine(DataDirectory, "tools");

    public static string CacheDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GoldenFileServer", "cache");

    /// <summary>
    /// A non-null overridePath is used exactly as given; otherwise the file is settings.json in
    /// DataDirectory, whose folder is created on first save.
    /// </summary>
    public SettingsStore(string? overridePath = null)
    {
        FilePath = overridePath ?? Path.Combine(DataDirectory, "settings.json");
    }

    public string FilePath { get; }
    /// <summary>
    /// Makes Load and Save on this instance mutually exclusive, so a migration rewrite and a user
    /// save never interleave on the shared temp file.
    /// </summary>
    private readonly object _gate = new();

    public ServerSettings Load()
    {
        lock (_gate)
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    string json = File.ReadAllText(FilePath);
                    var loaded = JsonSerializer.Deserialize<ServerSettings>(json, JsonOptions);
                    if (loaded != null)
                    {
                        // Checked on the raw text because the property initializer gives every
                        // deserialised object an id, so after deserialising, a missing property
                        // looks like a present one.
                        bool hasInstallationId = HasInstallationId(json);
                        bool generatedInstallationId = loaded.EnsureValidInstallationId();
                        bool generatedTokenKey = loaded.EnsureValidTokenSigningKey();
                        // TranscodeSettings has no allowDirectPlay property, so deserialising
                        // drops it silently; seeing it in the raw JSON forces a rewrite that
                        // removes it from disk.
                        bool hadLegacyDirectPlay = HasLegacyDirectPlayFlag(json);
                        // Ordinal comparison, so only the exact legacy spelling is replaced; a
                        // name differing even in case is kept.
                        bool migratedServerName = loaded.ServerName.Equals(
                            LegacyDefaultServerName,
                            StringComparison.Ordinal);
                        if (migratedServerName)
                        {
                            // The app has since been renamed; replace only the original
                            // generated default, never a name deliberately chosen by a user.
                            loaded.ServerName = CurrentDefaultServerName;
                        }
                        // True when old port values were moved into Http and Https, or when only
                        // stray TLS legacy fields were cleared.
                        bool migratedEndpoints = loaded.MigrateLegacyEndpoints();
                        if (!hasInstallationId || generatedInstallationId || generatedTokenKey || hadLegacyDirectPlay
                            || migratedServerName || migratedEndpoints)
                        {
                            // The settings themselves loaded; a rewrite that fails (a locked file)
                            // leaves the file as it was, to be migrated again on the next load.
                            try { SaveInternal(loaded); }
                            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
                        }
                        return loaded;
                    }
                }
            }
            catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
            {
                // A corrupt config must not prevent the app from starting; fall back
                // to defaults and keep the damaged file for inspection.
                TryBackupCorruptFile();
            }

            // The installation id already comes from the property initializer; only the signing
            // key needs generating before the first save.
            var defaults = new ServerSettings();
            defaults.EnsureValidTokenSigningKey();
            SaveInternal(defaults);
            return defaults;
        }
    }

    public void Save(ServerSettings settings)
    {
        lock (_gate)
        {
            settings.EnsureValidInstallationId();
            settings.EnsureValidTokenSigningKey();
            SaveInternal(settings);
        }
    }

    /// <summary>
    /// The temp file sits beside the target. File.Replace requires an existing destination, hence
    /// the Move branch for a first save; the null argument means no backup copy is made.
    /// </summary>
    private void SaveInternal(ServerSettings settings)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        string temp = FilePath + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(settings, JsonOptions));
        if (File.Exists(FilePath))
        {
            File.Replace(temp, FilePath, null);
        }
        else
        {
            File.Move(temp, FilePath);
        }
    }

    /// <summary>Detect the 1.1 direct-play setting before it is removed by normalisation.</summary>
    private static bool HasLegacyDirectPlayFlag(string json)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(json);
            return document.RootElement.TryGetProperty("transcode", out JsonElement transcode)
                   && transcode.ValueKind == JsonValueKind.Object
                   && transcode.TryGetProperty("allowDirectPlay", out _);
        }
        catch (JsonException)
        {
            return false;
        }
    }

    private static bool HasInstallationId(string json)
    {
        using JsonDocument document = JsonDocument.Parse(json);
        return document.RootElement.EnumerateObject()
            .Any(property => property.Name.Equals("installationId", StringComparison.OrdinalIgnoreCase));
    }

    private void TryBackupCorruptFile()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                // overwrite: true keeps only the latest damaged file. If the move fails, Load
                // still goes on to overwrite the original with defaults.
                File.Move(FilePath, FilePath + ".corrupt", overwrite: true);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}
