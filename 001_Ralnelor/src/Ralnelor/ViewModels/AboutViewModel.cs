using System.Collections.Generic;
using System.Linq;
using Ralnelor.Services;

namespace Ralnelor.ViewModels;

/// <summary>
/// The version, the platform, and the credits, grouped.
/// </summary>
public sealed class AboutViewModel
{
    public string Version { get; } = Credits.VersionText;
    public string Platform { get; } = Credits.Platform;
    /// <summary>
    /// The rows are built once, when the view model is made, so every read of Groups gives back the
    /// same row objects.
    /// </summary>
    public IReadOnlyList<CreditGroupRow> Groups { get; } = Credits.Groups.Select(g => new CreditGroupRow(g)).ToList();
}

/// <summary>
/// One group of credits.
/// </summary>
public sealed class CreditGroupRow(CreditGroup group)
{
    public string Title => group.Title;
    public string Description => group.Description;
    public IReadOnlyList<CreditRow> Credits { get; } = group.Credits.Select(c => new CreditRow(c)).ToList();
}
