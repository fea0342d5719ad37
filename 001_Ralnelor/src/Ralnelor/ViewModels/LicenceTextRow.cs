using CommunityToolkit.Mvvm.ComponentModel;
using Ralnelor.Services;

namespace Ralnelor.ViewModels;

/// <summary>One licence text, with whether it is the one being shown.</summary>
public sealed partial class LicenceTextRow(LicenceText text) : ObservableObject
{
    /// <summary>The text a row names.</summary>
    public LicenceText Text { get; } = text;

    /// <summary>What the button is called.</summary>
    public string Name => Text.Title;

    /// <summary>True while this one's text is the one being shown.</summary>
    [ObservableProperty]
    private bool _isShown;
}
