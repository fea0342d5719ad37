using System;
using System.Collections.Generic;
using System.Linq;

namespace Ralnelor.Core.Settings;

/// <summary>Window geometry in DIPs.</summary>
public sealed class WindowSettings
{
    public int X { get; set; }

    public int Y { get; set; }

    public double Width { get; set; }

    public double Height { get; set; }

    public bool Maximized { get; set; }
}

/// <summary>Appearance carries the same vocabulary as Ættir's settings.json.</summary>
public sealed class AppearanceSettings
{
    /// <summary>"system" | "dark" | "light".</summary>
    public string Theme { get; set; } = "system";

    /// <summary>"fjord" | "lichen" | "graphite". "style" is an accepted read alias (Ættir's name for it).</summary>
    public string Colors { get; set; } = "fjord";

    /// <summary>"soft" | "square" | "round".</summary>
    public string Corners { get; set; } = "soft";

    /// <summary>"shadows" | "lines".</summary>
    public string Depth { get; set; } = "shadows";

    /// <summary>"inter" | "noto-sans" | "source-sans-3" | "ibm-plex-sans" | "atkinson-hyperlegible-next".</summary>
    public string TextFont { get; set; } = "inter";

    /// <summary>"source-serif-4" | "newsreader" | "noto-serif" | "same-as-text".</summary>
    public string HeadingFont { get; set; } = "source-serif-4";

    /// <summary>Whether to follow Ættir's settings.json.</summary>
    public bool FollowSolnolio { get; set; } = true;

    /// <summary>The UI scale factor; 1 is 100%.</summary>
    public double Scale { get; set; } = 1;

    /// <summary>Whether motion should be reduced.</summary>
    public bool ReduceMotion { get; set; }
}

/// <summary>How Staðr notices an update.</summary>
public sealed class UpdateSettings
{
    /// <summary>Check at start.</summary>
    public bool CheckAtStart { get; set; } = true;

    /// <summary>Unix seconds of the last check at start; 0 means never.</summary>
    public long LastChecked { get; set; }
}

/// <summary>
///     What the divisions' tree looked like for one pack: which divisions were opened or closed and which one
///     was selected, kept per pack.
/// </summary>
public sealed class SavedPackTree
{
    /// <summary>The pack file.</summary>
    public string Path { get; set; } = "";

    /// <summary>The divisions the user has opened or closed, by id.</summary>
    public List<string> Toggled { get; set; } = [];

    /// <summary>Whether the tree starts collapsed.</summary>
    public bool Collapsed { get; set; }

    /// <summary>The division editor's section open last — an index into the label row, not the pixel offset.</summary>
    public int EditorSection { get; set; }

    /// <summary>The exact pixel position of that section.</summary>
    public double EditorSectionOffset { get; set; }

    /// <summary>The selected division, by id.</summary>
    public string? Selected { get; set; }
}

/// <summary>
/// The whole settings document. New members need defaults here, because an older file will lack
/// them.
/// </summary>
public sealed class RalnelorSettings
{
    /// <summary>Schema version, for migration.</summary>
    public int Version { get; set; } = 1;

    public WindowSettings Window { get; set; } = new();

    public AppearanceSettings Appearance { get; set; } = new();

    /// <summary>Most recent first.</summary>
    public List<string> RecentPacks { get; set; } = [];

    public string? LastPack { get; set; }

    /// <summary>The Ættir clone the user pointed us at, used to build packs from source runs.</summary>
    public string SolnolioFolder { get; set; } = "";

    /// <summary>Rules switched off, by stable id. "Disabled" so the default is in effect: every rule is on by default.</summary>
    public List<string> DisabledRules { get; set; } = [];

    /// <summary>The pack-open list: rows show the entity id where there is one.</summary>
    public bool ListShowsIds { get; set; } = true;

    /// <summary>The pack-open list as a tree by type and category rather than a flat scan.</summary>
    public bool ListAsTree { get; set; } = true;

    /// <summary>Width of the pack-open list in DIPs.</summary>
    public double ListWidth { get; set; } = 320;

    /// <summary>Per-pack remembered tree state, capped at 50.</summary>
    public List<SavedPackTree> PackTrees { get; set; } = [];

    /// <summary>The saved state for this pack path, created fresh when there is none.</summary>
    public SavedPackTree PackTreeOf(string path)
    {
        // Paths match without regard to case, so one file opened through differently cased paths
        // keeps a single entry.
        SavedPackTree? found = PackTrees.FirstOrDefault(t =>
            string.Equals(t.Path, path, StringComparison.OrdinalIgnoreCase));
        if (found == null)
        {
            // A new entry goes on the end, and the returned object lives in PackTrees. Changes to
            // it are changes to the settings.
            found = new SavedPackTree { Path = path };
            PackTrees.Add(found);
            // Trims from the front, so the oldest-created entries are dropped, not the least used.
            // A found entry is never moved. Example: a 51st path removes index 0.
            if (PackTrees.Count > 50) PackTrees.RemoveRange(0, PackTrees.Count - 50);
        }

        // The same object on every call for the same path, until trimmed.
        return found;
    }

    /// <summary>The Issues panel.</summary>
    public bool ShowIssues { get; set; } = true;

    /// <summary>Width of the panel in device-independent pixels.</summary>
    public double IssuesWidth { get; set; } = 320;

    /// <summary>Whether issues of the Hint severity are shown.</summary>
    public bool ShowHints { get; set; } = true;

    /// <summary>Write a byte-for-byte copy of the pack before a file-changing action runs.</summary>
    public bool RecoveryCopies { get; set; } = true;

    /// <summary>
    ///     Toggles the lookups the tool makes for itself: checking for a newer edition,
    ///     loading a preview map.
    /// </summary>
    public bool OnlineLookups { get; set; } = true;

    /// <summary>
    ///     Add OpenStreetMap underneath a preview.
    /// </summary>
    public bool OnlineMaps { get; set; } = true;

    /// <summary>The vector tile server the online map is drawn from, its address with {z}, {x} and {y}.</summary>
    public string MapTileServer { get; set; } = "https://tiles.example/tiles/{z}/{x}/{y}.mvt";

    /// <summary>
    ///     Where the online lookups go: empty for the public services (OpenStreetMap, Wikidata,
    ///     Wikimedia Commons), else the base address of a server answering the same paths.
    /// </summary>
    public string LookupServer { get; set; } = "";

    /// <summary>
    /// LastChecked is compared against the clock at start to decide whether to check again.
    /// </summary>
    public UpdateSettings Updates { get; set; } = new();
}
