/*
 * Checks OtherPacks.ReadDivisions. Given a pack file and a country code, it reads that country's
 * main pack and its parts beside it into one map keyed by id, leaving out the overlay and other
 * countries. It gives null when the main pack is missing or a part cannot be read.
 */
using Ralnelor.Core.IO;
using Ralnelor.Core.Model;

namespace Ralnelor.Core.Tests;

public class OtherPacksTests
{
    /// <summary>
    /// Writes a minimal pack that holds only division ids and names.
    /// </summary>
    private static void Pack(TempFolder temp, string file, params (string Id, string Name)[] divisions)
        => PackWriter.WriteFile(new PlacePack { Divisions = [.. divisions.Select(d => new Division { Id = d.Id, Name = d.Name })] }, temp.File(file));

    [Fact]
    public void ReadDivisions_JoinsTheMainPackThenItsPartsFirstIdWinning()
    {
        using var temp = new TempFolder();
        // Part b is written before part a. The expected result still takes the main pack first,
        // then a before b, and the first occurrence of an id wins: x from main, y from a.
        Pack(temp, "DK.b.json", ("y", "b"), ("z", "b"));
        Pack(temp, "DK.a.json", ("x", "a"), ("y", "a"));
        Pack(temp, "DK.json", ("x", "main"));
        Pack(temp, "DK.overlay.json", ("w", "overlay"));
        Pack(temp, "SE.json", ("v", "other country"));

        // The code is given in lower case, yet it still finds the DK files.
        var divisions = OtherPacks.ReadDivisions(temp.File("DK.a.json"), "dk")!;

        Assert.Equal(
            [("x", "main"), ("y", "a"), ("z", "b")],
            divisions.OrderBy(d => d.Key).Select(d => (d.Key, d.Value.Name)));
    }

    [Fact]
    public void ReadDivisions_IsNullWithoutAMainPackOrWithADamagedPart()
    {
        using var temp = new TempFolder();
        Pack(temp, "DK.a.json", ("x", "a"));
        Assert.Null(OtherPacks.ReadDivisions(temp.File("DK.a.json"), "DK"));

        Pack(temp, "DK.json", ("x", "main"));
        // A number in place of the division list makes this part unreadable, and one bad part
        // turns the whole result into null rather than a partial map.
        temp.Write("DK.b.json", """{"divisions": 1}""");
        Assert.Null(OtherPacks.ReadDivisions(temp.File("DK.a.json"), "DK"));
    }
}
