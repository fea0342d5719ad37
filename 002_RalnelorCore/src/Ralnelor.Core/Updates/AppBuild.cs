using System.Reflection;

namespace Ralnelor.Core.Updates;

/// <summary>
/// What the running build says of itself: its version, and the channel it was published on
/// (the assembly metadata "Channel", set by a published build; a build from source has none).
/// </summary>
public static class AppBuild
{
    private static Assembly Program => Assembly.GetEntryAssembly() ?? typeof(AppBuild).Assembly;

    public static string Version { get; } =
        Program.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0]
        ?? Program.GetName().Version?.ToString(3) ?? "0.0.0";

    public static string? Channel { get; } = Metadata("Channel");

    /// <summary>Where the build looks for its releases, set with the channel.</summary>
    public static string? Feed { get; } = Metadata("UpdateFeed");

    private static string? Metadata(string key) =>
        Program.GetCustomAttributes<AssemblyMetadataAttribute>().FirstOrDefault(a => a.Key == key)?.Value is { Length: > 0 } value
            ? value : null;
}
