using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Ralnelor.Core.Settings;

/// <summary>
///     Talks to an installed Ættir Manager about one thing: its chosen appearance, so this
///     tool can wear the same look. Ættir keeps one settings file; reading it is all we do
///     with it. An absent, unreadable or damaged file means no opinion — never a failure.
/// </summary>
public static class SolnolioLink
{
    /// <summary>
    ///     Where Ættir keeps its settings: %AppData%\Solnolio\settings.json.
    /// </summary>
    public static string SettingsFile =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData,
                Environment.SpecialFolderOption.DoNotVerify),
            "Solnolio",
            "settings.json");

    /// <summary>Ættir's appearance choice, or null when there is nothing to read.</summary>
    public static AppearanceSettings? ReadAppearance(string? path = null)
    {
        try
        {
            // Resolved inside the try so a failure while opening the default file still counts as
            // no opinion.
            path ??= SettingsFile;
            // The file can still vanish before it is opened. The IOException that follows is
            // caught below.
            if (!File.Exists(path)) return null;
            // Share as widely as Ættir does: the Manager may be saving at the same moment,
            // and a reader that locks it out would block the Manager, not the other way round.
            using FileStream stream = new(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            using JsonDocument document = JsonDocument.Parse(stream, new JsonDocumentOptions
            {
                AllowTrailingCommas = true,
                CommentHandling = JsonCommentHandling.Skip
            });
            // Only an object root with an object "appearance" member carries an opinion. Anything
            // else means null, not defaults.
            if (document.RootElement.ValueKind != JsonValueKind.Object ||
                !document.RootElement.TryGetProperty("appearance", out JsonElement a) ||
                a.ValueKind != JsonValueKind.Object)
                return null;

            // Missing or wrongly typed members fall back to the AppearanceSettings defaults.
            // Example: "scale": "2" is not a number, so Scale is 1. Only the JSON literal true
            // turns ReduceMotion on.
            return new AppearanceSettings
            {
                FollowSolnolio = true,
                Scale = a.TryGetProperty("scale", out JsonElement s) && s.ValueKind == JsonValueKind.Number
                    ? s.GetDouble()
                    : 1,
                Theme = Str(a, "theme") ?? "system",
                Colors = Str(a, "style") // "style" is Ættir's name for its colour profile
                         ?? Str(a, "colors")
                         ?? "fjord",
                Corners = Str(a, "corners") ?? "soft",
                Depth = Str(a, "depth") ?? "shadows",
                TextFont = Str(a, "textFont") ?? "inter",
                HeadingFont = Str(a, "headingFont") ?? "source-serif-4",
                ReduceMotion = a.TryGetProperty("reduceMotion", out JsonElement m) &&
                               m.ValueKind == JsonValueKind.True
            };
        }
        catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException)
        {
            // A settings file must never take a tool down — missing, locked, half-written
            // or from a future version of Ættir.
            return null;
        }
    }

    /// <summary>
    ///     Whether a folder holds a compilable Ættir tool — that is, whether a pack can be
    ///     produced at all. The check keys on the tool's CLI entry point under <c>tools/</c>.
    /// </summary>
    public static bool IsSolnolioFolder(string? folder)
    {
        // Null, empty and whitespace folders are rejected before Path.Combine sees them.
        if (string.IsNullOrWhiteSpace(folder)) return false;
        return File.Exists(Path.Combine(folder, "tools", "placepack.cs"));
    }

    /// <summary>
    ///     Run a tool's CLI from Ættir's clone, so pack production stays a single source of
    ///     truth instead of a second copy of the same logic.
    ///     <para>
    ///         Output is streamed line by line rather than buffered, because pack builds take
    ///         seconds and a silent one reads as a frozen one.
    ///     </para>
    /// </summary>
    public static async Task<int> CompileAsync(string folder, string packPath,
        Action<string> output, CancellationToken cancel = default)
    {
        // "dotnet" is found through the PATH. Running the tool from the clone's folder keeps its
        // relative paths working.
        ProcessStartInfo info = new("dotnet")
        {
            WorkingDirectory = folder,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8
        };
        // ArgumentList, not Arguments: spaces and quotes in the pack path are normal, and
        // ArgumentList passes each argument through intact.
        foreach (string argument in new[]
                 {
                     "run", Path.Combine("tools", "placepack.cs"), "--", Path.GetFullPath(packPath)
                 })
            info.ArgumentList.Add(argument);
        using Process process = new()
        {
            StartInfo = info
        };
        // The two events raise on a thread pool thread; the callback marshals nothing itself.
        process.OutputDataReceived += (_, e) =>
        {
            // A null line marks the end of that stream and is not passed on.
            if (e.Data != null) output(e.Data);
        };
        process.ErrorDataReceived += (_, e) =>
        {
            if (e.Data != null) output(e.Data);
        };
        try
        {
            // Start throws Win32Exception when no dotnet executable can be found.
            process.Start();
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception)
        {
            // There is no SDK to run an Ættir tool with.
            output("Could not start dotnet: " + exception.Message +
                   ". Ættir's tool needs the .NET SDK.");
            // -1 instead of an exception, so a caller treats a missing SDK like a failed build.
            return -1;
        }
        // Reading starts only after Start. Both pipes must be drained, or a child filling one of
        // them would block.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        try
        {
            // ExitCode is read only after this wait completes.
            await process.WaitForExitAsync(cancel).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // The whole tree is killed, because "dotnet run" starts the tool as a child process.
            // The cancellation still reaches the caller.
            process.Kill(entireProcessTree: true);
            throw;
        }
        return process.ExitCode;
    }

    /// <summary>
    /// A member that is missing or not a string gives null, so a number-valued "theme" falls back
    /// to the default.
    /// </summary>
    private static string? Str(JsonElement e, string name)
    {
        return e.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : null;
    }
}
