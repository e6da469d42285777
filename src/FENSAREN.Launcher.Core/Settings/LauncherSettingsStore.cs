using System.Text.Json;
using FENSAREN.Launcher.Safety;

namespace FENSAREN.Launcher.Settings;

/// <summary>The settings as JSON (<c>settings.json</c>) in the launcher's state folder.</summary>
public sealed class LauncherSettingsStore
{
    /// <summary>The settings file, in the state folder.</summary>
    private const string FileName = "settings.json";

    /// <summary>
    /// 1 MiB, 1,048,576 bytes, is the most ReadFile is asked to read.
    /// </summary>
    private const long MaxBytes = 1024 * 1024;
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private readonly string? _stateFolder;

    internal LauncherSettingsStore(string? stateFolder)
    {
        _stateFolder = stateFolder;
    }

    /// <summary>This user's settings (<see cref="LauncherPaths.StateFolder"/>).</summary>
    public static LauncherSettingsStore Default { get; } = new(null);

    /// <summary>The saved settings; the defaults when none are saved or the file is not readable JSON.</summary>
    public LauncherSettings Load()
    {
        // Checked on the plain path first, so loading for a new user does not create the state
        // folder.
        if (!File.Exists(Path.Combine(_stateFolder ?? LauncherPaths.StateFolder, FileName)))
        {
            return new LauncherSettings();
        }

        var bytes = LauncherPaths.StateFileSystem(_stateFolder).ReadFile(FileName, MaxBytes);
        try
        {
            // A file holding JSON null also gives the defaults.
            return bytes is null ? new LauncherSettings() : JsonSerializer.Deserialize<LauncherSettings>(bytes, Json) ?? new LauncherSettings();
        }
        catch (JsonException)
        {
            // Only unreadable JSON falls back to defaults. Read errors propagate.
            return new LauncherSettings();
        }
    }

    /// <summary>Saves the settings in one step (the previous file stays whole until then).</summary>
    public void Save(LauncherSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        var bytes = JsonSerializer.SerializeToUtf8Bytes(settings, Json);
        using GuardedFileSystem.PendingFile pending = LauncherPaths.StateFileSystem(_stateFolder).BeginWrite(FileName);
        pending.Stream.Write(bytes, 0, bytes.Length);
        pending.Commit();
    }
}
