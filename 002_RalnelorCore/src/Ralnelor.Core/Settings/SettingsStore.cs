using System.Text.Json;

namespace Ralnelor.Core.Settings;

public sealed class SettingsStore
{
    public SettingsStore(string path)
    {
        Path = path;
    }

    public string Path { get; }

    public RalnelorSettings Load()
    {
        try
        {
            // Only JSON, I/O and access failures fall back to defaults; other exceptions
            // propagate.
            if (File.Exists(Path))
            {
                using var stream = File.OpenRead(Path);
                // A file holding only JSON null deserializes to null, hence the fallback to
                // defaults.
                var settings = JsonSerializer.Deserialize(stream, RalnelorSettingsJsonContext.Default.RalnelorSettings);
                return settings ?? new RalnelorSettings();
            }
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
        }

        // Defaults if the file is missing or unreadable.
        return new RalnelorSettings();
    }

    /// <summary>
    /// Saves to a detached temp file then swaps it in — a crash mid-write can never leave a
    /// half-written settings.json. Best-effort: a failed save costs a setting, never the app.
    /// </summary>
    public void Save(RalnelorSettings settings)
    {
        try
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
            // The temp file sits beside settings.json so the move stays on one volume.
            var saving = Path + ".saving";
            // The stream must be closed before the move, so the write stays in its own block.
            using (var stream = File.Create(saving))
                JsonSerializer.Serialize(stream, settings, RalnelorSettingsJsonContext.Default.RalnelorSettings);
            File.Move(saving, Path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}
