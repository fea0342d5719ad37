using Ralnelor.Core.Updates;
using Ralnelor.Services;

namespace Ralnelor.Updates;

/// <summary>Replaces this copy of Staðr with a newer published build.</summary>
public sealed class DesktopAppUpdater : IAppUpdater
{
    public static DesktopAppUpdater ForThisCopy(string channel) => throw new NotImplementedException();

    public string CurrentVersion => AppBuild.Version;
    public string DownloadPage => "";
    public string? CannotInstallReason => null;
    public Task<AppUpdate?> CheckAsync(CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public Task InstallAsync(AppUpdate update, IProgress<double> progress, CancellationToken cancellationToken = default) => throw new NotImplementedException();
}
