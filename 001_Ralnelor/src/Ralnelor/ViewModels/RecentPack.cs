namespace Ralnelor.ViewModels;

/// <summary>A pack file offered for opening: a recent one, or one beside the open pack.</summary>
public sealed class RecentPack(string path)
{
    public string Path { get; } = path;

    /// <summary>The file's name without its ending: the country code.</summary>
    public string Name { get; } = System.IO.Path.GetFileNameWithoutExtension(path);

    public string Folder { get; } = System.IO.Path.GetDirectoryName(path) ?? "";

    /// <summary>Where it is, shown under its name.</summary>
    public string Location => Folder;

    public string Description => Path;
}
