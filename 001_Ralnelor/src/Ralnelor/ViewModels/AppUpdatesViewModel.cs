using System;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Ralnelor.Core.Settings;
using Ralnelor.Core.Updates;
using Ralnelor.Services;
using Ralnelor.Updates;

namespace Ralnelor.ViewModels;

/// <summary>
/// Checks now and then whether a newer version is out, and installs one when the person asks. Where it cannot be installed from here,
/// offers the page to download it from instead.
/// </summary>
public sealed partial class AppUpdatesViewModel : ObservableObject
{
    /// <summary>How long to leave it between two checks that start themselves.</summary>
    public static readonly TimeSpan CheckInterval = TimeSpan.FromHours(20);

    private readonly IAppUpdater _updater;
    private readonly RalnelorSettings _settings;
    private readonly Action _save;
    private readonly Func<DialogViewModel, Task<DialogResult>> _showDialog;
    private readonly Func<DateTimeOffset> _now;

    public AppUpdatesViewModel(IAppUpdater updater, RalnelorSettings settings, Action save,
        Func<DialogViewModel, Task<DialogResult>> showDialog, Func<DateTimeOffset>? now = null)
    {
        _updater = updater;
        _settings = settings;
        _save = save;
        _showDialog = showDialog;
        // The clock comes in as a function so the interval can be tested without waiting. Left
        // out, it reads UTC.
        _now = now ?? (() => DateTimeOffset.UtcNow);
        CheckAtStart = settings.Updates.CheckAtStart;
    }

    private UpdateSettings Settings => _settings.Updates;

    /// <summary>Asks whether to restart into the new version now, and restarts if the person agrees. Set by the window.</summary>
    public Func<Task<bool>>? Restart { get; set; }

    /// <summary>Opens a link in the person's browser. Set by the window.</summary>
    public Func<string, Task>? OpenLink { get; set; }

    /// <summary>Whether to look for a new version as the app starts.</summary>
    [ObservableProperty]
    private bool _checkAtStart;

    partial void OnCheckAtStartChanged(bool value)
    {
        // The constructor's assignment lands here with the value the settings already hold, so the
        // guard stops it from saving at start.
        if (Settings.CheckAtStart != value)
        {
            Settings.CheckAtStart = value;
            _save();
        }
    }

    /// <summary>What the last check, or the last install, turned up - or why nothing got done.</summary>
    [ObservableProperty]
    public partial string? Status { get; private set; }

    /// <summary>True while the check is going.</summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(CheckNowCommand))]
    public partial bool IsChecking { get; private set; }

    /// <summary>True when the update cannot be installed from here, so the page to download from is what to offer instead.</summary>
    [ObservableProperty]
    public partial bool ShowsDownloadPage { get; private set; }

    /// <summary>The page to download the newest version from, for when it cannot be installed from here.</summary>
    public string? DownloadPage => _updater.DownloadPage;

    /// <summary>Looks when <see cref="CheckAtStart"/> is on and enough time has gone by since the last check.</summary>
    public async Task CheckAtStartAsync()
    {
        if (!CheckAtStart)
            return;

        // LastChecked is Unix milliseconds. Last checked 19 hours ago, this returns; last checked
        // 21 hours ago, it goes on to check.
        if (_now() - DateTimeOffset.FromUnixTimeMilliseconds(Settings.LastChecked) < CheckInterval)
            return;

        await CheckAsync(askedByUser: false);
    }

    [RelayCommand(CanExecute = nameof(CanCheckNow))]
    private Task CheckNowAsync() => CheckAsync(askedByUser: true);

    private bool CanCheckNow() => !IsChecking;

    [RelayCommand]
    private async Task OpenDownloadPageAsync()
    {
        if (OpenLink is not null)
            await OpenLink(DownloadPage!);
    }

    private async Task CheckAsync(bool askedByUser)
    {
        // A start-up check and a button press can overlap. CanExecute only keeps the button back,
        // so this guard is what stops a second check.
        if (IsChecking)
            return;

        IsChecking = true;
        Status = "Looking for a new version…";

        AppUpdate? update;
        try
        {
            update = await _updater.CheckAsync(CancellationToken.None);
        }
        catch (Exception e) when (e is System.IO.IOException or InvalidOperationException)
        {
            Status = e.Message;
            return;
        }
        finally
        {
            IsChecking = false;
        }

        // The time is stamped only after a check that got an answer. A failed check leaves it as
        // it was, so the next start tries again.
        Settings.LastChecked = _now().ToUnixTimeMilliseconds();
        _save();

        if (update is null)
        {
            Status = "You have the newest version.";
            ShowsDownloadPage = false;
            return;
        }

        Status = UpdateTexts.Available(update.Version);
        // Set before the dialog opens, so the status line and the download link are right whatever
        // the person answers.
        ShowsDownloadPage = _updater.CannotInstallReason is not null;
        await OfferAsync(update, askedByUser);
    }

    /// <summary>
    /// What to do with an update that has been found: offer to install it, or, where it cannot be installed from here, offer to go to the page to
    /// download it from. <paramref name="askedByUser"/> is whether the check was asked for.
    /// </summary>
    private async Task OfferAsync(AppUpdate update, bool askedByUser)
    {
        var cannot = _updater.CannotInstallReason;
        if (cannot is not null)
        {
            var go = await _showDialog(new MessageDialogViewModel
            {
                Title = "A new version of Staðr",
                Message = UpdateTexts.CannotInstall(update.Version, cannot),
                ConfirmText = "Open the download page",
                CancelText = "Not now",
            });
            if (go == DialogResult.Confirm)
                await OpenDownloadPageAsync();
            return;
        }

        var install = await _showDialog(new MessageDialogViewModel
        {
            Title = "A new version of Staðr",
            Message = UpdateTexts.Offer(update.Version, _updater.CurrentVersion),
            ConfirmText = "Install",
            CancelText = "Not now",
        });

        if (install == DialogResult.Confirm)
            await InstallAsync(update);
        else if (askedByUser)
            Status = UpdateTexts.Available(update.Version);
    }

    /// <summary>
    /// Downloads and installs the new version, with the progress shown, and once it is in place offers to restart into it.
    /// </summary>
    private async Task InstallAsync(AppUpdate update)
    {
        var progress = new ProgressDialogViewModel
        {
            Title = UpdateTexts.InstallingTitle(update.Version),
            Message = UpdateTexts.Downloading(update.Version),
        };
        // The dialog is started but not awaited, so the install runs while it shows. It is awaited
        // in the finally once Finish has closed it, so no other dialog opens over it.
        var shown = _showDialog(progress);
        string? failure = null;
        bool installed = false;

        try
        {
            // Progress<T> reports on the context it was made on, so the bar is set from the
            // caller's context rather than the download's.
            await _updater.InstallAsync(update, new Progress<double>(p => progress.Progress = p), progress.CancellationToken);
            installed = true;
        }
        catch (OperationCanceledException)
        {
            // Cancelled - nothing to say.
        }
        catch (Exception e) when (e is System.IO.IOException or InvalidOperationException
                                   or UnauthorizedAccessException or System.Net.Http.HttpRequestException)
        {
            failure = e.Message;
        }
        finally
        {
            // When the person has already cancelled, this does nothing: the dialog's answer can be
            // set only once.
            progress.Finish();
            await shown;
        }

        if (failure is not null)
        {
            Status = UpdateTexts.InstallFailed(update.Version, failure);
            await _showDialog(new MessageDialogViewModel
            {
                Title = "A new version of Staðr",
                Message = Status,
                CancelText = null,
            });
            return;
        }

        if (!installed)
            return;

        Status = UpdateTexts.Installed(update.Version);

        // Restart being unset counts the same as declining: the person is told to start the app
        // again themselves.
        if (Restart is not null && await Restart())
            return;

        await _showDialog(new MessageDialogViewModel
        {
            Title = "A new version of Staðr",
            Message = UpdateTexts.InstalledStartAgain(update.Version),
            CancelText = null,
        });
    }
}
