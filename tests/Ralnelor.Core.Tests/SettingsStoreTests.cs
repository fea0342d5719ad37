/*
 * Checks that SettingsStore falls back to defaults when its file is missing or holds broken JSON.
 * It also checks that a save followed by a load keeps every setting, written under camelCase
 * names. A last test covers PackTreeOf, which matches paths in any letter case and keeps only the
 * 50 most recently requested.
 */
using Ralnelor.Core.Settings;

namespace Ralnelor.Core.Tests;

public class SettingsStoreTests
{
    [Theory]
    [InlineData(null)]
    [InlineData("{ \"listWidth\": ")]
    public void Load_GivesDefaultsForAMissingOrDamagedFile(string? content)
    {
        using var temp = new TempFolder();
        // A null content leaves the file unwritten, so File only builds its path; the other case
        // is JSON cut off in the middle of a value.
        var path = content is null ? temp.File("settings.json") : temp.Write("settings.json", content);

        var settings = new SettingsStore(path).Load();

        // The expected defaults are a list width of 320, the theme "system" and online maps
        // switched on.
        Assert.Equal((320d, "system", true), (settings.ListWidth, settings.Appearance.Theme, settings.OnlineMaps));
    }

    [Fact]
    public void SaveThenLoad_KeepsEverySettingUnderCamelCaseNames()
    {
        using var temp = new TempFolder();
        // The folder "new-folder" does not exist yet, so Save has to create it before writing.
        var store = new SettingsStore(temp.File(Path.Combine("new-folder", "settings.json")));
        var saved = new RalnelorSettings
        {
            ListWidth = 400, OnlineMaps = false, RecentPacks = ["/p/NO.json"], DisabledRules = ["summary"],
            Appearance = { Theme = "dark", Scale = 1.25 },
        };
        saved.PackTreeOf("/p/NO.json").Toggled.Add("fylke/a");

        store.Save(saved);
        var loaded = store.Load();

        Assert.Equal((400d, false, "dark", 1.25), (loaded.ListWidth, loaded.OnlineMaps, loaded.Appearance.Theme, loaded.Appearance.Scale));
        Assert.Equal(["/p/NO.json"], loaded.RecentPacks);
        Assert.Equal(["summary"], loaded.DisabledRules);
        Assert.Equal(["fylke/a"], loaded.PackTreeOf("/p/NO.json").Toggled);
        Assert.Contains("\"recentPacks\"", File.ReadAllText(store.Path));
        // Only settings.json is left in the folder, so a save must leave no other file, such as a
        // temporary copy, beside it.
        Assert.Equal(["settings.json"], Directory.GetFiles(Path.GetDirectoryName(store.Path)!).Select(Path.GetFileName));
    }

    [Fact]
    public void PackTreeOf_FindsAPathInAnyCaseAndKeepsTheLatest50()
    {
        var settings = new RalnelorSettings();
        var first = settings.PackTreeOf("/p/NO.json");
        // A path that differs only in letter case gives back the very same instance, not a new
        // entry.
        Assert.Same(first, settings.PackTreeOf("/P/no.JSON"));

        // Fifty more distinct paths bring the count to 51, so the oldest entry, first, is dropped
        // and the newest ends up last.
        for (var i = 0; i < 50; i++)
            settings.PackTreeOf($"/p/{i}.json");

        Assert.Equal(50, settings.PackTrees.Count);
        Assert.DoesNotContain(first, settings.PackTrees);
        Assert.Equal("/p/49.json", settings.PackTrees[^1].Path);
    }
}
