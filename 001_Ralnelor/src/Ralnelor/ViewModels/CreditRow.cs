using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Ralnelor.Services;

namespace Ralnelor.ViewModels;

/// <summary>
/// One credit's name, its licence, and its terms - with the text itself shown in place when asked for.
/// </summary>
public sealed partial class CreditRow : ObservableObject
{
    public Credit Credit { get; }

    public CreditRow(Credit credit)
    {
        Credit = credit;
        Texts = credit.Texts.Select(t => new LicenceTextRow(t)).ToList();
        Lines = [];
    }

    public string Name => Credit.Name;
    public string UsedFor => Credit.UsedFor;
    public string Licence => Credit.Licence;
    public string? Notice => Credit.Notice;
    public string? Website => Credit.Website;
    public bool HasWebsite => Credit.Website is not null;
    public string? LicenceUrl => Credit.LicenceUrl;
    public bool HasLicenceUrl => Credit.LicenceUrl is not null;

    /// <summary>The licence texts for it.</summary>
    public IReadOnlyList<LicenceTextRow> Texts { get; }

    /// <summary>The text that is being shown - null while none is.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsTextShown))]
    public partial LicenceTextRow? ShownText { get; private set; }

    /// <summary>The text being shown, one line per entry.</summary>
    [ObservableProperty]
    public partial IReadOnlyList<string> Lines { get; private set; }

    public bool IsTextShown => ShownText is not null;

    /// <summary>Shows or hides this one's licence text.</summary>
    [RelayCommand]
    private async Task ToggleTextAsync(LicenceTextRow text)
    {
        // Pressing the shown text again hides it.
        if (ShownText == text)
        {
            Show(null);
            return;
        }

        Show(text);

        // The text is read off the UI thread. While it loads, another press may switch or hide the
        // text, so its lines are kept only if it is still the one shown.
        var body = await Task.Run(() => Credits.ReadText(text.Text));

        if (ShownText == text)
            Lines = body.Split('\n');
    }

    private void Show(LicenceTextRow? text)
    {
        if (ShownText is not null)
            ShownText.IsShown = false;

        ShownText = text;
        if (text is not null)
            text.IsShown = true;

        // Cleared, so the lines of the text shown before do not sit under the new one while it
        // loads.
        Lines = [];
    }
}
