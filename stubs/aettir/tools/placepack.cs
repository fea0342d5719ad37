// STAND-IN for Ættir's own tools/placepack.cs, the tool in Ættir's source folder that checks a
// place pack and compiles it into Ættir's sources. Ættir's source cannot be had here; this small
// .NET 10 file-based app does what Staðr relies on, no more:
//     dotnet run tools/placepack.cs -- PACK.json     (run from Ættir's folder, as Staðr runs it)
// It reads the pack, says what it found, writes sources/XX/XX.pack.gz, and fails with a message
// (exit code 1) on a file it cannot read.
#:property PublishAot=false
using System.IO.Compression;
using System.Text.Json;

if (args.Length != 1)
{
    Console.Error.WriteLine("Usage: dotnet run tools/placepack.cs -- PACK.json");
    return 2;
}

var path = args[0];
Console.WriteLine($"placepack (stand-in): reading {path}");
JsonElement root;
try
{
    using var document = JsonDocument.Parse(File.ReadAllBytes(path),
        new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
    root = document.RootElement.Clone();
}
catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
{
    Console.Error.WriteLine($"error: cannot read {Path.GetFileName(path)}: {ex.Message}");
    return 1;
}

if (root.ValueKind != JsonValueKind.Object
    || !root.TryGetProperty("divisions", out var divisions) || divisions.ValueKind != JsonValueKind.Array)
{
    Console.Error.WriteLine($"error: {Path.GetFileName(path)} is not a place pack: it has no list of divisions.");
    return 1;
}
var id = root.TryGetProperty("id", out var i) && i.ValueKind == JsonValueKind.String ? i.GetString()! : "";
if (id.Length != 2)
{
    Console.Error.WriteLine("error: the pack has no two-letter country code (\"id\").");
    return 1;
}

string Text(JsonElement e, string name) =>
    e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";

var types = root.TryGetProperty("divisionTypes", out var t) && t.ValueKind == JsonValueKind.Array
    ? t.EnumerateArray().Select(x => Text(x, "id")).ToList()
    : [];
var used = divisions.EnumerateArray().GroupBy(d => Text(d, "type")).OrderBy(g => g.Key).ToList();
Console.WriteLine($"Pack {id} ({Text(root, "country")}), version {Text(root, "version")}");
Console.WriteLine($"{divisions.GetArrayLength()} divisions, {types.Count} division types of its own");
foreach (var g in used)
    Console.WriteLine($"  {(g.Key.Length > 0 ? g.Key : "(no type)"),-20} {g.Count()}");

var target = Path.Combine("sources", id, id + ".pack.gz");
Directory.CreateDirectory(Path.GetDirectoryName(target)!);
using (var file = File.Create(target))
using (var gzip = new GZipStream(file, CompressionLevel.Optimal))
using (var writer = new Utf8JsonWriter(gzip))
    root.WriteTo(writer);
Console.WriteLine($"Wrote {target} ({new FileInfo(target).Length} bytes)");
return 0;
