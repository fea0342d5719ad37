/*
 * Pins PackReader and PackWriter. A pack with every known key plus unknown "x-" members must read
 * and write back to identical text. Reading tolerates comments, trailing commas, and missing or
 * null keys. A wrongly shaped value fails with PackFormatException naming its JSON path. Writing
 * leaves out empty optional text but writes empty nullable text as null.
 */
using System.Text;
using Ralnelor.Core.IO;
using Ralnelor.Core.Model;

namespace Ralnelor.Core.Tests;

public class PackReaderWriterTests
{
    // Every key the model knows, at every level, plus unknown members ("x-…") that must survive,
    // in the writer's own order and layout.
    private const string Canonical = """
        {
          "$schema": "https://example.org/pack.schema.json",
          "id": "NO",
          "country": "Norway",
          "version": "1.2.0",
          "schemaVersion": "3.0",
          "description": "Norway's divisions",
          "attribution": "Kartverket",
          "alternativeNames": [
            {
              "name": "Noreg",
              "language": "nn",
              "x-name": 1
            }
          ],
          "divisionTypes": [
            {
              "id": "fylke",
              "label": "Fylke",
              "english": "County",
              "level": 1,
              "historical": true,
              "hierarchy": "Region",
              "words": [
                "fylke",
                "amt"
              ],
              "shown": false,
              "x-type": "kept"
            }
          ],
          "coverage": [
            {
              "type": "fylke",
              "completeFrom": "1919-01-01",
              "x-coverage": true
            }
          ],
          "unions": [
            {
              "with": [
                "DK"
              ],
              "startDate": "1380-01-01",
              "endDate": "1814-01-14",
              "x-union": null
            }
          ],
          "coordinates": {
            "lat": 64.5,
            "lng": 11.25
          },
          "geometryRef": "NO.geojson",
          "flagRef": "flag.svg",
          "coatOfArmsRef": "arms.svg",
          "divisions": [
            {
              "id": "no-county-østfold",
              "name": "Østfold",
              "type": "fylke",
              "parentId": null,
              "startDate": "1919-01-01",
              "endDate": null,
              "history": [
                {
                  "startDate": "1919-01-01",
                  "endDate": null,
                  "name": "Østfold",
                  "type": "fylke",
                  "within": [
                    "no-region-east"
                  ],
                  "notes": "no parent key",
                  "x-period": [
                    1,
                    2
                  ]
                },
                {
                  "startDate": "1662-01-01",
                  "endDate": "1918-12-31",
                  "name": "Smaalenene",
                  "type": "amt",
                  "parentId": null
                }
              ],
              "events": [
                {
                  "date": "1919-01-01",
                  "type": "renamed",
                  "fromIds": [
                    "a"
                  ],
                  "toIds": [
                    "b"
                  ],
                  "notes": "n",
                  "x-event": "e"
                }
              ],
              "alternativeNames": [
                {
                  "name": "Smålenene"
                }
              ],
              "notes": "Grenser mot Sverige",
              "coordinates": {
                "lat": 59.3,
                "lng": 11.1
              },
              "geometry": {
                "type": "Point",
                "coordinates": [
                  11.1,
                  59.3
                ]
              },
              "x-division": {
                "nested": "kept"
              }
            }
          ],
          "x-pack": "kept"
        }
        """;

    /// <summary>
    /// The expected text is exactly the writer's layout: two-space indents, fixed key order,
    /// letters such as ø kept unescaped. Keys kept as written include the explicit "parentId": null
    /// in the second period, absent in the first.
    /// </summary>
    [Fact]
    public void RoundTrip_WritesBackWhatItReadByteForByte()
    {
        using var temp = new TempFolder();
        var path = temp.Write("NO.json", Canonical);

        var pack = PackReader.ReadFile(path);
        PackWriter.WriteFile(pack, path);

        Assert.Equal(Canonical, File.ReadAllText(path));
        // Writing leaves no other file in the folder.
        Assert.Equal(["NO.json"], Directory.GetFiles(temp.Path).Select(Path.GetFileName));
    }

    [Fact]
    public void Read_IsLenientAboutSyntaxAndAbsentKeys()
    {
        // Holds a comment, trailing commas and a null events list.
        var pack = PackReader.Read(Stream("""
            { // a comment
              "divisions": [ { "id": "a", "events": null, }, ],
            }
            """));

        // An absent version reads as empty text. An absent schemaVersion or type list reads as
        // null, keeping absent apart from empty, while null events read as an empty list.
        Assert.Equal("", pack.Version);
        Assert.Null(pack.SchemaVersion);
        Assert.Null(pack.DivisionTypes);
        Assert.Empty(pack.Divisions[0].Events);
    }

    /// <summary>
    /// Each message names the failing value by its path from the root, such as /divisions/0/name. A
    /// level of 1.5 is rejected because it must be whole.
    /// </summary>
    [Theory]
    [InlineData("{", "The file is not valid JSON")]
    [InlineData("""{"divisions": {}}""", "not a place pack")]
    [InlineData("""{"divisions": ["x"]}""", "/divisions/0: expected an object, found text.")]
    [InlineData("""{"divisions": [{"name": 5}]}""", "/divisions/0/name: expected text, found a number.")]
    [InlineData("""{"divisions": [{"history": [{"within": "x"}]}]}""", "/divisions/0/history/0/within: expected a list, found text.")]
    [InlineData("""{"divisions": [{"coordinates": {"lat": 1}}]}""", "/divisions/0/coordinates: coordinates need both lat and lng.")]
    [InlineData("""{"divisions": [{"coordinates": {"lat": 1, "lng": "2"}}]}""", "/divisions/0/coordinates/lng: expected a number, found text.")]
    [InlineData("""{"divisionTypes": [{"level": 1.5}], "divisions": []}""", "/divisionTypes/0/level: expected a whole number, found a number 1.5.")]
    [InlineData("""{"divisionTypes": [{"shown": "yes"}], "divisions": []}""", "/divisionTypes/0/shown: expected true or false, found text.")]
    public void Read_RejectsAWrongShapeNamingWhere(string json, string message)
    {
        // Contains lets the message carry more text around the path.
        var error = Assert.Throws<PackFormatException>(() => PackReader.Read(Stream(json)));
        Assert.Contains(message, error.Message);
    }

    [Fact]
    public void Write_OmitsEmptyOptionalTextAndWritesEmptyNullableTextAsNull()
    {
        // Description and Notes are empty, and so is ParentId.
        var pack = new PlacePack { Id = "NO", Description = "", Divisions = [new Division { Id = "a", ParentId = "", Notes = "" }] };

        var json = PackWriter.ToJson(pack);

        Assert.DoesNotContain("description", json);
        Assert.DoesNotContain("notes", json);
        Assert.Contains("\"parentId\": null", json);
    }

    /// <summary>
    /// Hands the reader UTF-8 bytes as it would get them from a file.
    /// </summary>
    private static MemoryStream Stream(string json) => new(Encoding.UTF8.GetBytes(json));
}
