using System;
using System.Threading;
using System.Threading.Tasks;
using Ralnelor.Core.Updates;

namespace Ralnelor.Services;

/// <summary>Checks for, and applies, updates to the editor itself.</summary>
public interface IAppUpdater
{
    /// <summary>The version this build was built from.</summary>
    string CurrentVersion { get; }

    /// <summary>Where the user can get a proper build when we can't install one.</summary>
    string DownloadPage { get; }

    /// <summary>Why this build can't be replaced in place, or null if it can.</summary>
    string? CannotInstallReason { get; }

    /// <summary>The newest published release, or null when this build is current (or unknown).</summary>
    Task<AppUpdate?> CheckAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Downloads the update and replaces the running app with it.
    /// <paramref name="progress"/> reports the download fraction.
    /// </summary>
    Task InstallAsync(AppUpdate update, IProgress<double> progress, CancellationToken cancellationToken = default);
}
