using System.Formats.Tar;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using Ralnelor.Core.Updates;
using Ralnelor.Services;

namespace Ralnelor.Updates;

/// <summary>Replaces this copy of Staðr with a newer published build.</summary>
/// <remarks>
/// The feed (its address comes with the build, <see cref="AppBuild.Feed"/>) is a small JSON document:
/// <code>
/// { "releases": [ { "version": "1.2.0", "channel": "stable",
///                   "downloads": { "linux-x64": "stable/Ralnelor-1.2.0-linux-x64.tar.gz" } } ] }
/// </code>
/// A download is named by runtime (win-x64, linux-x64, osx-arm64, …), its address taken from the feed's,
/// and has the shape of this copy (<see cref="InstallKind"/>): the executable itself on Windows; on Linux
/// a .tar.gz of the build's files, the executable at its top; on macOS a .tar.gz holding the .app.
/// The download page is the folder the feed is in.
/// </remarks>
public sealed class DesktopAppUpdater : IAppUpdater
{
    private readonly string _channel;
    private readonly Uri? _feed;
    private readonly string _executable;
    private readonly InstallKind _kind;
    private readonly HttpClient _http;
    // What an update replaces: the executable, or on macOS the .app it is in.
    private readonly string _target;
    // Tried when first asked, after a newer version is found, not each time Staðr starts.
    private readonly Lazy<string?> _cannotInstall;

    internal DesktopAppUpdater(string channel, Uri? feed, string currentVersion, string executable,
        InstallKind kind, HttpClient http)
    {
        _channel = channel;
        _feed = feed;
        CurrentVersion = currentVersion;
        _executable = executable;
        _kind = kind;
        _http = http;
        DownloadPage = feed is null ? "" : new Uri(feed, "./").ToString();
        _target = kind == InstallKind.MacBundle ? executable[..executable.IndexOf(".app/", StringComparison.Ordinal)] + ".app" : executable;
        _cannotInstall = new(() => WhyNot(executable, Path.GetDirectoryName(_target)));
    }

    public static DesktopAppUpdater ForThisCopy(string channel)
    {
        var exe = Environment.ProcessPath ?? "";
        var kind = OperatingSystem.IsWindows() ? InstallKind.Executable
            : OperatingSystem.IsMacOS() && exe.Contains(".app/Contents/MacOS/") ? InstallKind.MacBundle
            : InstallKind.TarredExecutable;
        // What the last update moved aside (Windows cannot delete a running program) can go now.
        if (exe.Length > 0)
            try { File.Delete(exe + ".old"); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        var http = new HttpClient();
        http.DefaultRequestHeaders.UserAgent.ParseAdd($"Stadr/{AppBuild.Version}");
        return new(channel, Uri.TryCreate(AppBuild.Feed, UriKind.Absolute, out var feed) ? feed : null,
            AppBuild.Version, exe, kind, http);
    }

    /// <summary>The runtime this copy is built for, as the feed names its downloads.</summary>
    public static string Runtime { get; } =
        (OperatingSystem.IsWindows() ? "win-" : OperatingSystem.IsMacOS() ? "osx-" : "linux-")
        + RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant();

    public string CurrentVersion { get; }
    public string DownloadPage { get; }
    public string? CannotInstallReason => _cannotInstall.Value;

    private static string? WhyNot(string executable, string? folder)
    {
        if (executable.Length == 0 || folder is null)
            return "Staðr cannot tell where this copy of it is.";
        if (Path.GetFileNameWithoutExtension(executable) == "dotnet")
            return "this copy runs through dotnet, so there is no build of its own to replace.";
        try
        {
            File.WriteAllBytes(Path.Combine(folder, ".stadr-write-test"), []);
            File.Delete(Path.Combine(folder, ".stadr-write-test"));
            return null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return $"the folder it is in ({folder}) cannot be written to.";
        }
    }

    public async Task<AppUpdate?> CheckAsync(CancellationToken cancellationToken = default)
    {
        if (_feed is null)
            throw new InvalidOperationException("This build names no place to look for new versions.");

        Feed? feed;
        try
        {
            using var response = await _http.GetAsync(_feed, cancellationToken);
            response.EnsureSuccessStatusCode();
            feed = JsonSerializer.Deserialize<Feed>(await response.Content.ReadAsStringAsync(cancellationToken), Json);
        }
        catch (Exception e) when (e is HttpRequestException || (e is TaskCanceledException && !cancellationToken.IsCancellationRequested))
        {
            throw new IOException($"Could not reach {_feed}: {e.Message}", e);
        }
        catch (JsonException e)
        {
            throw new InvalidOperationException($"Could not read {_feed}: {e.Message}", e);
        }

        var newest = (feed?.Releases ?? [])
            .Where(r => r.Channel == _channel && r.Version is not null && CompareVersions(r.Version, CurrentVersion) > 0)
            .MaxBy(r => r.Version!, Comparer<string>.Create(CompareVersions));
        if (newest is null)
            return null;
        if (newest.Downloads?.GetValueOrDefault(Runtime) is not { } download)
            throw new InvalidOperationException($"Staðr {newest.Version} is out, but not for this machine ({Runtime}).");
        return new AppUpdate(newest.Version!, new Uri(_feed, download));
    }

    public async Task InstallAsync(AppUpdate update, IProgress<double> progress, CancellationToken cancellationToken = default)
    {
        if (CannotInstallReason is { } reason)
            throw new InvalidOperationException(reason);

        // Everything is put beside what it replaces, so that the last step is a move within one disk.
        var folder = Path.GetDirectoryName(_target)!;
        var download = Path.Combine(folder, $".stadr-{update.Version}.download");
        var staging = Path.Combine(folder, $".stadr-{update.Version}");
        try
        {
            using (var response = await _http.GetAsync(update.Download, HttpCompletionOption.ResponseHeadersRead, cancellationToken))
            {
                response.EnsureSuccessStatusCode();
                var length = response.Content.Headers.ContentLength;
                await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
                await using var file = File.Create(download);
                var buffer = new byte[81920];
                long done = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
                {
                    await file.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                    done += read;
                    if (length > 0)
                        progress.Report(Math.Min(1, (double)done / length.Value));
                }
            }
            cancellationToken.ThrowIfCancellationRequested();

            if (_kind == InstallKind.Executable)
            {
                // A running program can be renamed, though not deleted: it goes aside, the new one in its place.
                if (!OperatingSystem.IsWindows())
                    File.SetUnixFileMode(download, File.GetUnixFileMode(_executable));
                File.Move(_executable, _executable + ".old", overwrite: true);
                File.Move(download, _executable);
            }
            else
            {
                if (Directory.Exists(staging))
                    Directory.Delete(staging, recursive: true);
                Directory.CreateDirectory(staging);
                await using (var gz = new GZipStream(File.OpenRead(download), CompressionMode.Decompress))
                    await TarFile.ExtractToDirectoryAsync(gz, staging, overwriteFiles: true, CancellationToken.None);

                var name = Path.GetFileName(_target);
                if (!Path.Exists(Path.Combine(staging, name)))
                    throw new InvalidOperationException($"The download holds no {name}.");

                if (_kind == InstallKind.MacBundle)
                {
                    if (Directory.Exists(_target + ".old"))
                        Directory.Delete(_target + ".old", recursive: true);
                    Directory.Move(_target, _target + ".old");
                    Directory.Move(Path.Combine(staging, name), _target);
                    Directory.Delete(_target + ".old", recursive: true);
                }
                else
                {
                    // Each file of the new build over the old one (a running file is replaced, not overwritten).
                    foreach (var file in Directory.EnumerateFiles(staging, "*", SearchOption.AllDirectories))
                    {
                        var to = Path.Combine(folder, Path.GetRelativePath(staging, file));
                        Directory.CreateDirectory(Path.GetDirectoryName(to)!);
                        File.Move(file, to, overwrite: true);
                    }
                }
            }
            progress.Report(1);
        }
        finally
        {
            File.Delete(download);
            if (Directory.Exists(staging))
                Directory.Delete(staging, recursive: true);
        }
    }

    /// <summary>Orders versions like 1.2.0, 1.10.0-beta.2: by their numbers, a version with a suffix before the one without.</summary>
    internal static int CompareVersions(string a, string b)
    {
        static (Version, string?) Split(string v)
        {
            var dash = v.IndexOf('-');
            var n = Version.TryParse(dash < 0 ? v : v[..dash], out var number) ? number : new Version(0, 0);
            return (new Version(n.Major, n.Minor, Math.Max(n.Build, 0), Math.Max(n.Revision, 0)), dash < 0 ? null : v[(dash + 1)..]);
        }

        var (na, sa) = Split(a);
        var (nb, sb) = Split(b);
        var byNumber = na.CompareTo(nb);
        if (byNumber != 0 || sa == sb)
            return byNumber;
        return sa is null ? 1 : sb is null ? -1 : string.CompareOrdinal(sa, sb);
    }

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private sealed record Feed(List<Release>? Releases);

    private sealed record Release(string? Version, string? Channel, Dictionary<string, string>? Downloads);
}
