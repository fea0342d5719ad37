/*
 * Builds each sentence the updates part of the window shows from the version on offer and, where
 * needed, the running version, a reason or a failure. Each is a single expression with no state.
 */
namespace Ralnelor.Core.Updates;

/// <summary>What the updates part of the window says.</summary>
public static class UpdateTexts
{
    public static string Available(string version) => $"Staðr {version} is out.";

    public static string Offer(string version, string current) =>
        $"Staðr {version} is out; this is {current}. Install it now? Staðr starts again in the new version.";

    /// <summary>
    /// No full stop is added after the reason, so it must end its own sentence, as the reasons
    /// DesktopAppUpdater gives do.
    /// </summary>
    public static string CannotInstall(string version, string reason) =>
        $"Staðr {version} is out, but it cannot be installed from here: {reason} Download it from its page instead.";

    public static string InstallingTitle(string version) => $"Installing Staðr {version}";

    public static string Downloading(string version) => $"Downloading Staðr {version}…";

    public static string InstallFailed(string version, string failure) => $"Staðr {version} could not be installed: {failure}";

    public static string Installed(string version) => $"Staðr {version} is installed.";

    public static string InstalledStartAgain(string version) =>
        $"Staðr {version} is installed. It is used the next time Staðr starts.";
}
