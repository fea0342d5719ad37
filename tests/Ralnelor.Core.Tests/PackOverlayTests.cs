/*
 * Checks how PackOverlay finds files beside a pack: the country overlay CC.overlay.json and, for a
 * part file CC.name.json, the main pack CC.json. It also checks that reading types from either
 * file gives null when it is absent or damaged, or when the code is not this country's.
 */
using Ralnelor.Core.IO;
using Ralnelor.Core.Model;

namespace Ralnelor.Core.Tests;

public class PackOverlayTests
{
    /// <summary>
    /// The code's case does not matter, and a part shares the main pack's overlay.
    /// </summary>
    [Theory]
    [InlineData("DK.json", "dk")]
    [InlineData("DK.group1.json", "DK")]
    public void PathFor_IsTheCountrysOverlayBesideThePack(string pack, string code)
        => Assert.Equal(Path.GetFullPath("/packs/DK.overlay.json"), PackOverlay.PathFor("/packs/" + pack, code));

    /// <summary>
    /// The file name is matched ignoring case, and the result is DK.json. The main pack, the
    /// overlay, another country's part and a dash-joined name are not parts, so they give null.
    /// </summary>
    [Theory]
    [InlineData("DK.group1.json", "DK.json")]
    [InlineData("dk.Group1.JSON", "DK.json")]
    [InlineData("DK.json", null)]
    [InlineData("DK.overlay.json", null)]
    [InlineData("SE.group1.json", null)]
    [InlineData("DK-group1.json", null)]
    public void JoinedPackPathFor_IsTheMainPackOnlyForAPartOfIt(string file, string? joined)
        => Assert.Equal(joined is null ? null : Path.GetFullPath("/packs/" + joined), PackOverlay.JoinedPackPathFor("/packs/" + file, "dk"));

    [Fact]
    public void ReadTypes_ReadsTheOverlayAndTakesADamagedOneAsAbsent()
    {
        using var temp = new TempFolder();
        var pack = temp.File("DK.group1.json");
        // No overlay has been written yet.
        Assert.Null(PackOverlay.ReadTypes(pack, "DK"));

        PackWriter.WriteFile(new PlacePack { DivisionTypes = [new() { Id = "amt", Label = "Amt" }] }, temp.File("DK.overlay.json"));
        Assert.Equal("amt", Assert.Single(PackOverlay.ReadTypes(pack, "dk")!).Id);
        // A three-letter code does not find the DK overlay.
        Assert.Null(PackOverlay.ReadTypes(pack, "DNK"));

        // A damaged overlay reads as absent instead of throwing.
        temp.Write("DK.overlay.json", "{ broken");
        Assert.Null(PackOverlay.ReadTypes(pack, "DK"));
    }

    [Fact]
    public void ReadJoinedTypes_ReadsTheMainPackOfAPart()
    {
        using var temp = new TempFolder();
        PackWriter.WriteFile(new PlacePack { DivisionTypes = [new() { Id = "sogn", Label = "Sogn" }] }, temp.File("DK.json"));

        Assert.Equal("sogn", Assert.Single(PackOverlay.ReadJoinedTypes(temp.File("DK.group1.json"), "DK")!).Id);
        // The main pack has no joined pack of its own.
        Assert.Null(PackOverlay.ReadJoinedTypes(temp.File("DK.json"), "DK"));
    }
}
