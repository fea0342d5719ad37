/*
 * Maps the app's on-disk layout: settings and recovery live under Root, and map tiles under
 * CacheRoot. Resolve picks the roots, either a data folder beside the executable or per-user
 * roaming and local folders.
 */
namespace Ralnelor.Core.Settings;

public sealed class RalnelorPaths
{
    public RalnelorPaths(string root, string? cacheRoot = null)
    {
        Root = root;
        // Without a separate cache root, tiles share Root, as in portable mode.
        CacheRoot = cacheRoot ?? root;
    }

    public string Root { get; }

    public string CacheRoot { get; }

    public string SettingsFile => Path.Combine(Root, "settings.json");

    public string RecoveryFolder => Path.Combine(Root, "recovery");

    public string MapTilesFolder => Path.Combine(CacheRoot, "map-tiles");

    public static RalnelorPaths Resolve()
    {
        string Folder(Environment.SpecialFolder folder) =>
            Path.Combine(Environment.GetFolderPath(folder,
                Environment.SpecialFolderOption.DoNotVerify), "Ralnelor");

        // A ralnelor.portable file beside the executable selects portable mode.
        if (File.Exists(Path.Combine(AppContext.BaseDirectory, "ralnelor.portable")))
            return new RalnelorPaths(Path.Combine(AppContext.BaseDirectory, "data"));

        return new RalnelorPaths(
            Folder(Environment.SpecialFolder.ApplicationData),
            Folder(Environment.SpecialFolder.LocalApplicationData));
    }
}
