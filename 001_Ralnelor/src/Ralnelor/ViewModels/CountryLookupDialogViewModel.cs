using CommunityToolkit.Mvvm.ComponentModel;
using Ralnelor.Core.Online;

namespace Ralnelor.ViewModels;

/// <summary>
/// Shows what Wikidata has on one country — flag, coat of arms, native names, coordinates — and lets
/// the user take what they want into the pack. Works even before the pack is saved, in which case the downloadable
/// bits, which go into the pack's folder, are greyed and say why.
/// </summary>
/// <remarks>
/// Built on the country's code rather than on a looked-up country, so it can be shown before anything is fetched;
/// <see cref="LoadAsync"/> then asks about <b>this</b> country.
/// </remarks>
public sealed partial class CountryLookupDialogViewModel : DialogViewModel
{
    private readonly OnlineLookups _lookups;

    public CountryLookupDialogViewModel(OnlineLookups lookups, string code, bool canDownload)
    {
        _lookups = lookups;
        Code = code;
        CanDownload = canDownload;
    }

    /// <summary>The country's code.</summary>
    public string Code { get; }

    /// <summary>Whether the pack has a folder to download into — when it hasn't, what's shown is all there is to it.</summary>
    public bool CanDownload { get; }


    [ObservableProperty]
    public partial CountryInfo? Info { get; private set; }
    [ObservableProperty]
    public partial bool IsLoading { get; private set; } = true;
    [ObservableProperty]
    public partial string? Message { get; private set; }

    [ObservableProperty]
    public partial bool TakeName { get; set; } = true;
    [ObservableProperty]
    public partial bool TakeNativeNames { get; set; } = true;
    [ObservableProperty]
    public partial bool TakeFlag { get; set; }
    [ObservableProperty]
    public partial bool TakeCoatOfArms { get; set; }
    [ObservableProperty]
    public partial bool TakeCoordinates { get; set; } = true;


    /// <summary>Whether there's a flag to take — and a folder to take it into.</summary>
    public bool CanTakeFlag => CanDownload && Info?.Flag != null;

    /// <summary>Whether there's a coat of arms to take — and a folder to take it into.</summary>
    public bool CanTakeCoatOfArms => CanDownload && Info?.CoatOfArms != null;


    /// <summary>The flag, in the terms its image is used in.</summary>
    public string FlagLabel => FileLabel("The flag", Info?.Flag);

    /// <summary>The coat of arms, in the terms its image is used in.</summary>
    public string CoatOfArmsLabel => FileLabel("The coat of arms", Info?.CoatOfArms);

    /// <summary>
    /// Whether taking any of those images adds a credit — which decides whether the pack's attribution
    /// grows a line when they're written in.
    /// </summary>
    public bool AddsCredit
    {
        get
        {
            // An image counts only when it is both taken and needs credit; a missing image never
            // counts.
            if (TakeFlag && Info?.Flag is { AttributionRequired: true })
                return true;

            return TakeCoatOfArms && Info?.CoatOfArms is { AttributionRequired: true };
        }
    }

    /// <summary>
    /// With no file this reads, for example, "The flag: none on Wikidata"; otherwise it gives the
    /// name, the licence and whether credit is needed.
    /// </summary>
    private string FileLabel(string what, CommonsFile? file)
        => file == null
            ? what + ": none on Wikidata"
            : $"{what}: {file.Name} ({file.LicenceText}{(file.AttributionRequired ? ", credit required" : "")}), saved in the pack's folder";

    /// <summary>
    /// Asks Wikidata about the country.
    /// </summary>
    public async Task LoadAsync()
    {
        try
        {
            Info = await _lookups.LookUpCountryAsync(Code);

            // An image the licence needs crediting is offered, but only as a choice — better unset than attributed
            // to a licence the author won't thank you for.
            TakeFlag = CanTakeFlag && !Info.Flag!.AttributionRequired;
            // CanTakeFlag and CanTakeCoatOfArms are false when the image is null, so && stops
            // before the ! dereference.
            TakeCoatOfArms = CanTakeCoatOfArms && !Info.CoatOfArms!.AttributionRequired;

            // These are plain computed properties that read Info, so Info's own change
            // notification does not cover them and each is raised here.
            OnPropertyChanged(nameof(NativeNamesText));
            OnPropertyChanged(nameof(CanTakeFlag));
            OnPropertyChanged(nameof(CanTakeCoatOfArms));
            OnPropertyChanged(nameof(FlagLabel));
            OnPropertyChanged(nameof(CoatOfArmsLabel));
            OnPropertyChanged(nameof(AddsCredit));
        }
        catch (LookupException ex)
        {
            Message = ex.Message;
        }
        finally
        {
            IsLoading = false;
            // CanConfirm depends on Info, so the command is re-checked in finally, after a failure
            // too.
            ConfirmCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// AddsCredit reads both Take flags, so a change to either re-raises it.
    /// </summary>
    partial void OnTakeFlagChanged(bool value) => OnPropertyChanged(nameof(AddsCredit));

    partial void OnTakeCoatOfArmsChanged(bool value) => OnPropertyChanged(nameof(AddsCredit));

    /// <summary>The native names, as they'd read.</summary>
    public string NativeNamesText
        => Info == null ? "" : string.Join(", ", Info.NativeNames.Select(n => $"{n.Common} ({n.Language})"));

    public override bool IsWide => true;

    public override bool CanConfirm() => Info != null;
}
