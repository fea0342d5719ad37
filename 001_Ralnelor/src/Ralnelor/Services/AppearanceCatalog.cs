using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Media;

namespace Ralnelor.Services;

/// <summary>One appearance setting and what it looks like in the picker. Found by identifier,
/// falling back to the first option, so no stored value can fail at startup.</summary>
/// <param name="Id">The identifier the option is found by.</param>
/// <param name="Name">The label shown in the picker.</param>
/// <param name="Description">A line shown under the label.</param>
public record AppearanceOption(string Id, string Name, string Description = "")
{
    /// <summary>
    /// Redeclared without an init accessor, so the identifier cannot be changed by a
    /// with-expression and always stays what the option was built with.
    /// </summary>
    public string Id { get; } = Id;
}

/// <summary>A color theme offered in the picker, with a few colours drawn from it for the picker to
/// preview it.</summary>
public sealed record ColorOption(
    string Id,
    string Name,
    string Description,
    IBrush[] LightSwatches,
    IBrush[] DarkSwatches) : AppearanceOption(Id, Name, Description);

/// <summary>A typeface offered in the picker. Null is the theme default, which the preview shows
/// in the default font family.</summary>
public sealed record FontOption(string Id, string Name, string Description, FontFamily? Family)
    : AppearanceOption(Id, Name, Description)
{
    /// <summary>
    /// A null Family, as with "same-as-text", falls back to the default family so the preview
    /// always has a typeface to draw with.
    /// </summary>
    public FontFamily PreviewFamily => Family ?? FontFamily.Default;
}

/// <summary>The appearance settings the user can choose from, and how each is found.</summary>
public static class AppearanceCatalog
{
    /// <summary>
    /// An unknown or null identifier returns the first option of its list, so each list's first
    /// entry is its default.
    /// </summary>
    public static AppearanceOption Theme(string id) => Find(Themes, id);
    public static ColorOption Color(string id) => Find(Colors, id);
    public static AppearanceOption Corner(string id) => Find(Corners, id);
    public static AppearanceOption Depth(string id) => Find(Depths, id);
    public static FontOption TextFont(string id) => Find(TextFonts, id);
    public static FontOption HeadingFont(string id) => Find(HeadingFonts, id);

    /// <summary>
    /// Duplicate identifiers resolve to the earliest entry. The list must not be empty, or the
    /// fallback index throws; every list below has at least two entries.
    /// </summary>
    private static T Find<T>(IReadOnlyList<T> options, string id) where T : AppearanceOption
        => options.FirstOrDefault(o => o.Id == id) ?? options[0];

    /// <summary>A typeface shipped with the app, named as the "family#face" Avalonia expects.</summary>
    private static FontFamily Bundled(string folder, string family)
        => new($"avares://Ralnelor/Assets/Fonts/{folder}#{family}");

    /// <summary>Solid colours to preview a theme with, in the order the picker shows them.</summary>
    private static IBrush[] Swatches(params string[] colors)
        => colors.Select(c => (IBrush)new SolidColorBrush(Avalonia.Media.Color.Parse(c))).ToArray();

    /// <summary>
    /// "system" is first, so any unknown stored theme becomes it.
    /// </summary>
    public static IReadOnlyList<AppearanceOption> Themes { get; } =
    [
        new("system", "System", ""),
        new("light", "Light", ""),
        new("dark", "Dark", ""),
    ];

    // Four preview colours for each theme, light first, then dark.
    public static IReadOnlyList<ColorOption> Colors { get; } =
    [
        new("fjord", "Fjord", "Cool slate greys with a slate-blue accent.",
            Swatches("#EEF1F4", "#FFFFFF", "#3D5F80", "#1C2530"),
            Swatches("#12171D", "#1A2129", "#8FB0CF", "#E4E9EE")),
        new("lichen", "Lichen", "Grey-green birch tones with a lichen-green accent.",
            Swatches("#ECEEE8", "#FAFBF8", "#52705A", "#22261F"),
            Swatches("#141613", "#1C1F1A", "#9DBC9F", "#E5E8E0")),
        new("graphite", "Graphite", "Neutral greys with a heather accent.",
            Swatches("#F3F3F4", "#FFFFFF", "#6A5876", "#18181B"),
            Swatches("#111113", "#18181B", "#B9A5C6", "#ECECEE")),
    ];

    /// <summary>
    /// "soft" is first, so it is the corner fallback.
    /// </summary>
    public static IReadOnlyList<AppearanceOption> Corners { get; } =
    [
        new("soft", "Soft", ""),
        new("square", "Square", ""),
        new("round", "Round", ""),
    ];

    /// <summary>
    /// "shadows" is first, so it is the depth fallback.
    /// </summary>
    public static IReadOnlyList<AppearanceOption> Depths { get; } =
    [
        new("shadows", "Shadows", ""),
        new("lines", "Lines", ""),
    ];

    // The fonts bundled under Assets/Fonts.
    // "inter" comes from the Inter font package instead.
    public static IReadOnlyList<FontOption> TextFonts { get; } =
    [
        new FontOption("inter", "Inter", "Clear and compact, made for screens.",
            new FontFamily("fonts:Inter#Inter")),
        new FontOption("noto-sans", "Noto Sans", "Covers nearly every script, including Greek and Cyrillic.",
            Bundled("NotoSans", "Noto Sans")),
        new FontOption("source-sans-3", "Source Sans 3", "Open and friendly, slightly narrower.",
            Bundled("SourceSans3", "Source Sans 3")),
        new FontOption("ibm-plex-sans", "IBM Plex Sans", "Crisp and technical.",
            Bundled("IBMPlexSans", "IBM Plex Sans")),
        new FontOption("atkinson-hyperlegible-next", "Atkinson Hyperlegible Next",
            "Designed to stay readable for low vision.",
            Bundled("AtkinsonHyperlegibleNext", "Atkinson Hyperlegible Next")),
    ];

    /// <summary>
    /// "source-serif-4" is first, so it is the heading fallback. "Same as text" carries a null
    /// Family, leaving headings in the text font.
    /// </summary>
    public static IReadOnlyList<FontOption> HeadingFonts { get; } =
    [
        new FontOption("source-serif-4", "Source Serif 4", "A calm book serif.",
            Bundled("SourceSerif4", "Source Serif 4")),
        new FontOption("newsreader", "Newsreader", "A warmer, more traditional serif.",
            Bundled("Newsreader", "Newsreader")),
        new FontOption("noto-serif", "Noto Serif", "A sturdy serif that matches Noto Sans.",
            Bundled("NotoSerif", "Noto Serif")),
        new FontOption("same-as-text", "Same as text", "Headings use the text font.", null),
    ];
}
