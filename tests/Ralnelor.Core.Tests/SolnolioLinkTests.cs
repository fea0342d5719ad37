/*
 * Checks SolnolioLink. ReadAppearance pulls the "appearance" section out of a settings file and
 * fills in defaults for what is missing, or returns null when there is nothing usable.
 * IsSolnolioFolder recognises a folder by one tool file. The Read helper writes the given text, or
 * nothing for null, to a temporary settings.json and passes that path on.
 */
using Ralnelor.Core.Settings;

namespace Ralnelor.Core.Tests;

public class SolnolioLinkTests
{
    private static AppearanceSettings? Read(string? content)
    {
        using var temp = new TempFolder();
        var path = content is null ? temp.File("settings.json") : temp.Write("settings.json", content);
        return SolnolioLink.ReadAppearance(path);
    }

    [Fact]
    public void ReadAppearance_ReadsEttirsChoices()
    {
        // The JSON has a trailing comma and a // comment, so the reader must accept both; the
        // "window" section is ignored, and FollowSolnolio comes back true.
        var a = Read("""
            {
              "appearance": { "theme": "dark", "style": "amber", "corners": "crisp", "depth": "flat",
                              "textFont": "system", "headingFont": "inter", "scale": 1.25, "reduceMotion": true, },
              // other sections are not ours
              "window": { "width": 800 }
            }
            """)!;

        Assert.Equal(("dark", "amber", "crisp", "flat", "system", "inter", 1.25, true, true),
            (a.Theme, a.Colors, a.Corners, a.Depth, a.TextFont, a.HeadingFont, a.Scale, a.ReduceMotion, a.FollowSolnolio));
    }

    /// <summary>
    /// "style" wins over "colors", "colors" alone is taken as it is, and a style that is not a
    /// string falls back to "fjord".
    /// </summary>
    [Theory]
    [InlineData("""{ "colors": "amber" }""", "amber")]
    [InlineData("""{ "style": "amber", "colors": "fjord" }""", "amber")]
    [InlineData("""{ "style": 3 }""", "fjord")]
    public void ReadAppearance_TakesEttirsStyleAsTheColours(string appearance, string colors)
        => Assert.Equal(colors, Read($$"""{ "appearance": {{appearance}} }""")!.Colors);

    [Fact]
    public void ReadAppearance_DefaultsWhatIsMissingOrOfTheWrongKind()
    {
        // Values of the wrong JSON kind take their defaults, just as missing keys do: theme
        // "system", scale 1 and reduced motion off.
        var a = Read("""{ "appearance": { "theme": 5, "scale": "big", "reduceMotion": "yes" } }""")!;

        Assert.Equal(("system", "soft", "shadows", "inter", "source-serif-4", 1d, false),
            (a.Theme, a.Corners, a.Depth, a.TextFont, a.HeadingFont, a.Scale, a.ReduceMotion));
    }

    /// <summary>
    /// Null covers a missing file, broken JSON, a root with no appearance section, an appearance
    /// that is not an object, and a root that is an array.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("""{ "appearance": { "theme": """)]
    [InlineData("{}")]
    [InlineData("""{ "appearance": "dark" }""")]
    [InlineData("[]")]
    public void ReadAppearance_IsNullWhenThereIsNoOpinion(string? content) => Assert.Null(Read(content));

    [Fact]
    public void IsSolnolioFolder_LooksForThePackTool()
    {
        using var temp = new TempFolder();
        Assert.False(SolnolioLink.IsSolnolioFolder(temp.Path));

        // Only the presence of tools/placepack.cs decides the answer; the file may be empty.
        temp.Write(Path.Combine("tools", "placepack.cs"), "");
        Assert.True(SolnolioLink.IsSolnolioFolder(temp.Path));
    }
}
