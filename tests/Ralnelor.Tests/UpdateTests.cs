/*
 * Drives update checks and installs against a fake HTTP server. The Answers handler serves bodies
 * from _answers by request path, records every path in _asked and returns 404 for the rest. Feed
 * writes a release list, Copy makes an install folder whose files hold their version as text, and
 * Tarred packs a folder as a .tar.gz. ViewModel records each dialog in _dialogs and answers it.
 * Every test gets its own temp folder, which Dispose deletes.
 */
using System.Formats.Tar;
using System.IO.Compression;
using System.Net;
using System.Text;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Ralnelor.Core.Settings;
using Ralnelor.Core.Updates;
using Ralnelor.Updates;
using Ralnelor.ViewModels;

namespace Ralnelor.Tests;

/// <summary>Updates of a published build: AppUpdatesViewModel over DesktopAppUpdater, its HTTP answered here.</summary>
public sealed class UpdateTests : IDisposable
{
    /// <summary>
    /// Every request goes through the Answers handler, which looks only at the path, so nothing
    /// listens on port 1; the address still fixes the served paths and the download page link
    /// checked below.
    /// </summary>
    private static readonly Uri FeedAddress = new("http://127.0.0.1:1/updates/feed.json");
    private readonly string _folder = Directory.CreateTempSubdirectory("stadr-update-").FullName;
    /// <summary>
    /// Each entry builds a new response per request, so a body can be served more than once, and an
    /// entry may throw to stand for a network failure.
    /// </summary>
    private readonly Dictionary<string, Func<HttpResponseMessage>> _answers = new();
    /// <summary>
    /// Holds every requested path in order, including the ones answered 404, so a test can count
    /// how often the feed was fetched.
    /// </summary>
    private readonly List<string> _asked = [];
    private readonly List<DialogViewModel> _dialogs = [];
    private readonly RalnelorSettings _settings = new();

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    private void Serve(string path, byte[] body) =>
        _answers[path] = () => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body) };

    /// <summary>
    /// For Feed("1.2.0") this builds a single release whose download is "stable/1.2.0.tar.gz";
    /// relative to FeedAddress that is /updates/stable/1.2.0.tar.gz, the path the tests pass to
    /// Serve. The versions keep the order they are given in.
    /// </summary>
    private void Feed(params string[] versions) => Serve("/updates/feed.json", Encoding.UTF8.GetBytes(
        "{\"releases\":[" + string.Join(",", versions.Select(v =>
            $"{{\"version\":\"{v}\",\"channel\":\"stable\",\"downloads\":{{\"{DesktopAppUpdater.Runtime}\":\"stable/{v}.tar.gz\"}}}}")) + "]}"));

    /// <summary>
    /// The running version is 1.0.0 on the stable channel, so the feed must list something higher
    /// before an update is offered.
    /// </summary>
    private DesktopAppUpdater Updater(string executable, InstallKind kind = InstallKind.TarredExecutable) =>
        new("stable", FeedAddress, "1.0.0", executable, kind, new HttpClient(new Answers(this)));

    private AppUpdatesViewModel ViewModel(DesktopAppUpdater updater, DialogResult answer = DialogResult.Confirm) =>
        new(updater, _settings, () => { }, dialog =>
        {
            _dialogs.Add(dialog);
            // A progress dialog is not answered here: the caller gets its Done task and finishes
            // when the install does. Any other dialog is answered at once.
            return dialog is ProgressDialogViewModel ? dialog.Done : Task.FromResult(answer);
        });

    /// <summary>A copy of the program in a folder of its own: the executable and a file beside it.</summary>
    private string Copy(string name, string version)
    {
        var dir = Directory.CreateDirectory(Path.Combine(_folder, name)).FullName;
        // Each file holds the version as its text, so reading a file back tells which build is in
        // place.
        File.WriteAllText(Path.Combine(dir, "Ralnelor"), version);
        File.WriteAllText(Path.Combine(dir, "libSkiaSharp.so"), version);
        return Path.Combine(dir, "Ralnelor");
    }

    /// <summary>A build as published for Linux: a .tar.gz of the folder.</summary>
    private byte[] Tarred(string folder)
    {
        using var buffer = new MemoryStream();
        // The gzip stream must be disposed before ToArray so that its last block is written;
        // leaveOpen keeps the buffer usable afterwards.
        using (var gz = new GZipStream(buffer, CompressionLevel.Fastest, leaveOpen: true))
            TarFile.CreateFromDirectory(folder, gz, includeBaseDirectory: false);
        return buffer.ToArray();
    }

    [Fact]
    public async Task A_newer_version_is_offered_installed_over_this_copy_and_restarted_into()
    {
        var exe = Copy("installed", "1.0.0");
        var newer = Copy("published", "1.2.0");
        // The new build has a file the installed one lacks, so the install must add files and not
        // only overwrite the two that exist.
        File.WriteAllText(Path.Combine(Path.GetDirectoryName(newer)!, "Ralnelor.dll"), "1.2.0");
        // The feed is out of order and holds older versions, yet the offer must name 1.2.0, the
        // highest.
        Feed("0.9.0", "1.2.0", "1.1.0");
        Serve("/updates/stable/1.2.0.tar.gz", Tarred(Path.GetDirectoryName(newer)!));
        var updates = ViewModel(Updater(exe));
        var restarted = false;
        updates.Restart = () => Task.FromResult(restarted = true);

        await updates.CheckNowCommand.ExecuteAsync(null);

        // The offer comes first; answered with Confirm, it leads to the progress dialog.
        var offer = Assert.IsType<MessageDialogViewModel>(_dialogs[0]);
        Assert.Equal(UpdateTexts.Offer("1.2.0", "1.0.0"), offer.Message);
        var progress = Assert.IsType<ProgressDialogViewModel>(_dialogs[1]);
        Assert.Equal(DialogResult.Confirm, await progress.Done);
        Assert.True(restarted);
        Assert.Equal(UpdateTexts.Installed("1.2.0"), updates.Status);
        Assert.Equal(["1.2.0", "1.2.0", "1.2.0"],
            new[] { "Ralnelor", "libSkiaSharp.so", "Ralnelor.dll" }.Select(f => File.ReadAllText(Path.Combine(Path.GetDirectoryName(exe)!, f))));
        // The exact listing shows that nothing else is left in the folder once the install is
        // done.
        Assert.Equal(["Ralnelor", "Ralnelor.dll", "libSkiaSharp.so"],
            Directory.GetFileSystemEntries(Path.GetDirectoryName(exe)!).Select(Path.GetFileName).Order(StringComparer.Ordinal));
        // Only a check that reached the feed sets LastChecked; the failing test below shows it
        // staying 0.
        Assert.NotEqual(0, _settings.Updates.LastChecked);
    }

    [AvaloniaFact]
    public void A_published_build_offers_a_newer_version_at_start_and_shows_its_updates_in_About()
    {
        using var log = new BindingLog();
        Feed("1.2.0");
        // The static updater is picked up when the app starts; it is cleared in finally so that
        // later tests start without it.
        App.Updater = Updater(Copy("installed", "1.0.0"));
        try
        {
            using var app = new AppStart();
            var offer = Assert.IsType<MessageDialogViewModel>(app.ViewModel.Dialog);
            Assert.Equal(UpdateTexts.Offer("1.2.0", "1.0.0"), offer.Message);
            Assert.Contains(app.Window.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == offer.Message && t.IsEffectivelyVisible);
            // The offer is dismissed first; category 4 is expected to hold the update button,
            // status and switch checked below.
            offer.Cancel();
            app.ViewModel.IsSettingsOpen = true;
            app.ViewModel.SettingsPage.SelectedCategoryIndex = 4;
            // Settle lets the new page lay out before its visible controls are collected.
            app.Settle();

            var shown = app.Window.GetVisualDescendants().Where(c => c.IsEffectivelyVisible).ToList();
            Assert.Contains(shown.OfType<Button>(), b => Equals(b.Content, "Look for a new version") && b.Command == app.ViewModel.Updates!.CheckNowCommand);
            Assert.Contains(shown.OfType<TextBlock>(), t => t.Text == UpdateTexts.Available("1.2.0"));
            Assert.Contains(shown.OfType<ToggleSwitch>(), t => t.IsChecked == true);
            log.AssertClean();
        }
        finally
        {
            App.Updater = null;
        }
    }

    [Fact]
    public async Task The_same_version_is_the_newest_and_the_start_check_waits_its_interval()
    {
        Feed("1.0.0", "0.9.0");
        var updates = ViewModel(Updater(Copy("installed", "1.0.0")));

        await updates.CheckAtStartAsync();
        Assert.Equal("You have the newest version.", updates.Status);
        Assert.Empty(_dialogs);

        await updates.CheckAtStartAsync(); // just looked: not again
        updates.CheckAtStart = false;
        _settings.Updates.LastChecked = 0;
        await updates.CheckAtStartAsync(); // switched off
        // Only the first call fetched the feed: the second came within the interval after
        // LastChecked, and the third was stopped by the switch even with LastChecked reset.
        Assert.Single(_asked);
    }

    [Fact]
    public async Task A_failed_check_or_download_is_told_and_leaves_this_copy_as_it_was()
    {
        var exe = Copy("installed", "1.0.0");
        var updates = ViewModel(Updater(exe));
        // The thrown exception comes out of the request itself; its message appears in Status
        // after the feed address.
        _answers["/updates/feed.json"] = () => throw new HttpRequestException("Connection refused");

        await updates.CheckNowCommand.ExecuteAsync(null);
        Assert.Equal($"Could not reach {FeedAddress}: Connection refused", updates.Status);
        Assert.Empty(_dialogs);
        // A failed check leaves LastChecked untouched.
        Assert.Equal(0, _settings.Updates.LastChecked);

        Feed("1.2.0");
        var other = Directory.CreateDirectory(Path.Combine(_folder, "other")).FullName;
        File.WriteAllText(Path.Combine(other, "Something"), "1.2.0");
        // The archive holds no file named Ralnelor, so the install has to fail before anything in
        // the installed copy changes.
        Serve("/updates/stable/1.2.0.tar.gz", Tarred(other));
        await updates.CheckNowCommand.ExecuteAsync(null);
        Assert.Equal(UpdateTexts.InstallFailed("1.2.0", "The download holds no Ralnelor."), updates.Status);
        Assert.Equal("1.0.0", File.ReadAllText(exe));
        // The installed folder still holds just its two files.
        Assert.Equal(2, Directory.GetFileSystemEntries(Path.GetDirectoryName(exe)!).Length);

        // The download now gets a 404, a second way for the install to fail.
        _answers.Remove("/updates/stable/1.2.0.tar.gz");
        await updates.CheckNowCommand.ExecuteAsync(null);
        Assert.StartsWith("Staðr 1.2.0 could not be installed: ", updates.Status);
        Assert.Equal("1.0.0", File.ReadAllText(exe));
    }

    [Fact]
    public async Task A_copy_that_cannot_be_replaced_offers_the_download_page()
    {
        Feed("1.2.0");
        // A path under the system dotnet folder counts as a copy that cannot be replaced, so the
        // updater sets a reason and the only offer points to the download page.
        var updater = Updater("/usr/share/dotnet/dotnet");
        var updates = ViewModel(updater);
        string? opened = null;
        updates.OpenLink = link => Task.FromResult(opened = link);

        await updates.CheckNowCommand.ExecuteAsync(null);

        var offer = Assert.IsType<MessageDialogViewModel>(Assert.Single(_dialogs));
        Assert.Equal(UpdateTexts.CannotInstall("1.2.0", updater.CannotInstallReason!), offer.Message);
        Assert.True(updates.ShowsDownloadPage);
        // The download page link is the folder that holds the feed.
        Assert.Equal("http://127.0.0.1:1/updates/", opened);
        Assert.Null(Updater(Path.Combine(_folder, "Ralnelor")).CannotInstallReason);
        // A missing executable in an existing temp folder gives no reason, but a path inside a
        // missing folder does.
        Assert.NotNull(Updater(Path.Combine(_folder, "gone", "Ralnelor")).CannotInstallReason);
    }

    [Fact]
    public async Task A_Windows_executable_and_a_Mac_bundle_are_replaced_whole()
    {
        var exe = Copy("windows", "1.0.0");
        Serve("/updates/stable/new.exe", Encoding.UTF8.GetBytes("1.2.0"));
        // A single executable is downloaded as is and written over; the running file is kept
        // beside it with .old added to its name.
        await Updater(exe, InstallKind.Executable)
            .InstallAsync(new AppUpdate("1.2.0", new(FeedAddress, "stable/new.exe")), new Progress<double>(), TestContext.Current.CancellationToken);
        Assert.Equal("1.2.0", File.ReadAllText(exe));
        Assert.Equal("1.0.0", File.ReadAllText(exe + ".old")); // the running one, put aside

        var bundle = Path.Combine(_folder, "mac", "Staðr.app");
        var macOs = Directory.CreateDirectory(Path.Combine(bundle, "Contents", "MacOS")).FullName;
        File.WriteAllText(Path.Combine(macOs, "Ralnelor"), "1.0.0");
        File.WriteAllText(Path.Combine(macOs, "gone-in-1.2"), "1.0.0");
        var published = Path.Combine(_folder, "published", "Staðr.app", "Contents", "MacOS");
        Directory.CreateDirectory(published);
        File.WriteAllText(Path.Combine(published, "Ralnelor"), "1.2.0");
        // The archive holds the bundle folder at its root, as includeBaseDirectory is false on the
        // published folder.
        Serve("/updates/stable/mac.tar.gz", Tarred(Path.Combine(_folder, "published")));
        await Updater(Path.Combine(macOs, "Ralnelor"), InstallKind.MacBundle)
            .InstallAsync(new AppUpdate("1.2.0", new(FeedAddress, "stable/mac.tar.gz")), new Progress<double>(), TestContext.Current.CancellationToken);
        // The file missing from the new bundle is gone, so the bundle was replaced whole rather
        // than merged.
        Assert.Equal(["Ralnelor"], Directory.GetFiles(macOs).Select(Path.GetFileName));
        Assert.Equal("1.2.0", File.ReadAllText(Path.Combine(macOs, "Ralnelor")));
        // No temporary or set-aside copy of the bundle remains beside it.
        Assert.Equal(["Staðr.app"], Directory.GetFileSystemEntries(Path.Combine(_folder, "mac")).Select(Path.GetFileName));
    }

    [Fact]
    public void Versions_are_ordered_by_their_numbers_and_a_suffix_comes_first()
    {
        // Components compare as numbers, so 10 beats 9; a suffix ranks below the plain release,
        // suffixes compare among themselves, and a missing component equals 0.
        Assert.True(DesktopAppUpdater.CompareVersions("1.10.0", "1.9.3") > 0);
        Assert.True(DesktopAppUpdater.CompareVersions("1.2.0-beta.1", "1.2.0") < 0);
        Assert.True(DesktopAppUpdater.CompareVersions("1.2.0-beta.2", "1.2.0-beta.1") > 0);
        Assert.Equal(0, DesktopAppUpdater.CompareVersions("1.2", "1.2.0"));
    }

    /// <summary>Answers the updater's requests from <see cref="_answers"/>; 404 for the rest.</summary>
    private sealed class Answers(UpdateTests test) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            test._asked.Add(request.RequestUri!.AbsolutePath);
            // The answer is built inside SendAsync, so an answer that throws fails the request
            // with its exception.
            return Task.FromResult(test._answers.TryGetValue(request.RequestUri.AbsolutePath, out var answer)
                ? answer()
                : new HttpResponseMessage(HttpStatusCode.NotFound));
        }
    }
}
