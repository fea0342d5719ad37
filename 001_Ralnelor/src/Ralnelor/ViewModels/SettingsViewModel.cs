using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Ralnelor.Core.Settings;
using Ralnelor.Core.Validation;
using Ralnelor.Services;

namespace Ralnelor.ViewModels;

/// <summary>Staðr's own settings, page by page.</summary>
public sealed partial class SettingsViewModel : ObservableObject
{
    private readonly RalnelorSettings _settings;
    private readonly AppearanceService _appearance;
    private readonly Action _changed;

    public SettingsViewModel(
        RalnelorSettings settings, AppearanceService appearance, Action changed)
    {
        _settings = settings;
        _appearance = appearance;
        _changed = changed;

        // Toggling a rule both saves the settings and asks the Issues list to check again.
        Rules = PackValidator.Rules
            .Select(r => new RuleOption(r, settings, () =>
            {
                changed();
                ChecksChanged?.Invoke();
            }))
            .ToList();
    }

    // The pages the window switches between.
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsAppearancePage), nameof(IsSolnolioPage),
        nameof(IsChecksPage), nameof(IsEditingPage), nameof(IsAboutPage),
        nameof(ShowsSaveNote), nameof(CategoryName))]
    public partial int SelectedCategoryIndex { get; set; }

    public IReadOnlyList<string> Categories { get; } =
        ["Appearance", "Ættir", "Checks", "Editing", "About"];

    /// <summary>
    /// The clamp keeps the name valid when the index is -1 (nothing selected) or past the end.
    /// </summary>
    public string CategoryName =>
        Categories[Math.Clamp(SelectedCategoryIndex, 0, Categories.Count - 1)];

    /// <summary>
    /// These indexes must follow the order of Categories.
    /// </summary>
    public bool IsAppearancePage => SelectedCategoryIndex == 0;
    public bool IsSolnolioPage => SelectedCategoryIndex == 1;
    public bool IsChecksPage => SelectedCategoryIndex == 2;
    public bool IsEditingPage => SelectedCategoryIndex == 3;
    public bool IsAboutPage => SelectedCategoryIndex == 4;

    // Every page but About changes something; says so in their corner rather
    // than leaving that to be guessed.
    public bool ShowsSaveNote => !IsAboutPage;

    /// <summary>The update checker (null when updating is off); the Updates
    /// section of About shows nothing without one.</summary>
    public AppUpdatesViewModel? Updates { get; set; }

    public bool HasUpdates => Updates is not null;

    // Built the first time the page is shown and then kept.
    [ObservableProperty]
    public partial AboutViewModel? About { get; private set; }

    partial void OnSelectedCategoryIndexChanged(int value)
    {
        // Built once, the first time About is shown, and then kept.
        if (IsAboutPage && About is null)
        {
            About = new AboutViewModel();
        }
    }

    // ---- Appearance ---------------------------------------------------

    /// <summary>What is actually used: Ættir's settings while FollowSolnolio
    /// is on (and Ættir has been run), otherwise Staðr's own.</summary>
    public AppearanceSettings Effective =>
        _settings.Appearance.FollowSolnolio
            && SolnolioLink.ReadAppearance() is { } shared
            ? shared
            : _settings.Appearance;

    public bool FollowSolnolio
    {
        // Effective reads Ættir's settings file on every call, so turning this on takes effect
        // only if that file exists.
        get => _settings.Appearance.FollowSolnolio;
        set
        {
            _settings.Appearance.FollowSolnolio = value;
            Apply();
        }
    }

    /// <summary>Whether Ættir's settings file exists (it has been run here).</summary>
    public bool SolnolioFound => SolnolioLink.ReadAppearance() is not null;

    public string FollowHelp => SolnolioFound
        ? "Colors, corners, depth, fonts and size follow what is chosen in "
          + "Ættir, so the two apps look alike. Changes in Ættir show here "
          + "next time Staðr starts or gets focus."
        : "Ættir has not been run on this computer yet, so Staðr's own "
          + "choices below are used.";

    /// <summary>
    /// True whenever Staðr's own choices are what Effective returns.
    /// </summary>
    public bool OwnAppearance => !FollowSolnolio || !SolnolioFound;

    public IReadOnlyList<AppearanceOption> ThemeOptions => AppearanceCatalog.Themes;
    public IReadOnlyList<ColorOption> ColorOptions => AppearanceCatalog.Colors;
    public IReadOnlyList<AppearanceOption> CornerOptions => AppearanceCatalog.Corners;
    public IReadOnlyList<AppearanceOption> DepthOptions => AppearanceCatalog.Depths;
    public IReadOnlyList<FontOption> TextFonts => AppearanceCatalog.TextFonts;
    public IReadOnlyList<FontOption> HeadingFonts => AppearanceCatalog.HeadingFonts;

    public AppearanceOption Theme
    {
        get => AppearanceCatalog.Theme(_settings.Appearance.Theme);
        set => SetAppearance(a => a.Theme = value.Id);
    }

    public ColorOption Colors
    {
        get => AppearanceCatalog.Color(_settings.Appearance.Colors);
        set => SetAppearance(a => a.Colors = value.Id);
    }

    public AppearanceOption Corners
    {
        get => AppearanceCatalog.Corner(_settings.Appearance.Corners);
        set => SetAppearance(a => a.Corners = value.Id);
    }

    public AppearanceOption Depth
    {
        get => AppearanceCatalog.Depth(_settings.Appearance.Depth);
        set => SetAppearance(a => a.Depth = value.Id);
    }

    public FontOption TextFont
    {
        get => AppearanceCatalog.TextFont(_settings.Appearance.TextFont);
        set => SetAppearance(a => a.TextFont = value.Id);
    }

    public FontOption HeadingFont
    {
        get => AppearanceCatalog.HeadingFont(_settings.Appearance.HeadingFont);
        set => SetAppearance(a => a.HeadingFont = value.Id);
    }

    // Zoom: what the app scales by.
    private static readonly double[] Steps = [0.75, 0.8, 0.9, 1.0, 1.1, 1.25, 1.50, 1.75, 2.00];

    /// <summary>What is in use today, or 100% when nothing sensible is set.</summary>
    public double Scale
    {
        get
        {
            double s = Effective.Scale;
            // Anything outside (0.5, 3), including 0 from an unset value, is treated as 100%.
            return s > 0.5 && s < 3 ? s : 1;
        }
    }

    public bool ReduceMotion => Effective.ReduceMotion;

    public string ScaleText => $"{Scale:P0}";

    [RelayCommand]
    private void ScaleUp() => StepScale(1);

    [RelayCommand]
    private void ScaleDown() => StepScale(-1);

    [RelayCommand]
    private void ResetScale()
    {
        _settings.Appearance.Scale = 1;
        // Following is turned off, or Effective would keep returning Ættir's scale and the reset
        // would not show.
        if (FollowSolnolio && SolnolioFound)
        {
            _settings.Appearance.FollowSolnolio = false;
        }
        Apply();
    }

    /// <summary>Takes one zoom step up or down from the current one.</summary>
    private void StepScale(int direction)
    {
        // Finds the first step at or above the current scale, with 0.001 of slack for rounding. At
        // 1.0 this is index 3, and up gives 1.1. At 1.3, which is not a step, it finds 1.50, so up
        // gives 1.75 and down gives 1.25. Above 2.00 nothing matches, so i becomes Steps.Length
        // and down lands on 2.00.
        int i = Array.FindIndex(Steps, s => s >= Scale - 0.001);
        i = Math.Clamp((i < 0 ? Steps.Length : i) + direction, 0, Steps.Length - 1);
        _settings.Appearance.Scale = Steps[i];
        // Same reason as in ResetScale: while following, the new step would not take effect.
        if (FollowSolnolio && SolnolioFound)
        {
            _settings.Appearance.FollowSolnolio = false;
        }
        Apply();
    }

    /// <summary>
    /// Applied to the app as it is picked, not just when the window closes.
    /// </summary>
    private void SetAppearance(Action<AppearanceSettings> change)
    {
        change(_settings.Appearance);
        Apply();
    }

    /// <summary>Re-applies what the settings say (Ættir may have changed it).</summary>
    public void Apply()
    {
        // Apply first, then refresh this page's bindings, then report the change so the settings
        // get saved.
        _appearance.Apply(Effective);
        OnPropertyChanged(string.Empty); // the settings page's own bindings
        _changed();
    }

    // ---- Ættir integration ---------------------------------------------

    public string SolnolioFolder
    {
        get => _settings.SolnolioFolder;
        set
        {
            // Stored trimmed, so the status and the check see the same text.
            _settings.SolnolioFolder = value.Trim();
            OnPropertyChanged(nameof(SolnolioFolder));
            OnPropertyChanged(nameof(SolnolioStatus));
            OnPropertyChanged(nameof(SolnolioFolderOk));
            SolnolioFolderChanged?.Invoke();
            _changed();
        }
    }

    public bool SolnolioFolderOk => SolnolioLink.IsSolnolioFolder(_settings.SolnolioFolder);

    public string SolnolioStatus => string.IsNullOrWhiteSpace(_settings.SolnolioFolder)
        ? "Not set. With it, packs can be compiled into Ættir from the Issues page."
        : SolnolioFolderOk
            ? "Found Ættir's pack tool (tools/placepack.cs). Issues > Save and compile runs it on the open pack."
            : "This folder is not Ættir's source folder: tools/placepack.cs is not in it.";

    public event Action? SolnolioFolderChanged;

    /// <summary>Opens a folder to pick; set by the window.</summary>
    public Func<Task<string?>>? BrowseFolder { get; set; }

    [RelayCommand]
    private async Task BrowseSolnolioAsync()
    {
        // Nothing happens until the window supplies a folder picker.
        if (BrowseFolder is null)
        {
            return;
        }
        string? folder = await BrowseFolder();
        if (folder is not null)
        {
            SolnolioFolder = folder;
        }
    }

    // ---- Validation ----------------------------------------------------

    /// <summary>One row per rule, togglable, with what Fix all does to it.</summary>
    public IReadOnlyList<RuleOption> Rules { get; }

    public bool ShowHints
    {
        get => _settings.ShowHints;
        set
        {
            _settings.ShowHints = value;
            _changed();
            ChecksChanged?.Invoke();
        }
    }

    /// <summary>The rules changed; the Issues list should check again.</summary>
    public event Action? ChecksChanged;

    // ---- Editing ---------------------------------------------------------

    public bool RecoveryCopies
    {
        get => _settings.RecoveryCopies;
        set { _settings.RecoveryCopies = value; _changed(); }
    }

    public bool OnlineLookups
    {
        get => _settings.OnlineLookups;
        set { _settings.OnlineLookups = value; _changed(); }
    }

    public bool OnlineMaps
    {
        get => _settings.OnlineMaps;
        set
        {
            _settings.OnlineMaps = value;
            _changed();
            OnlineMapsChanged?.Invoke();
        }
    }

    /// <summary>The map preference changed.</summary>
    public event Action? OnlineMapsChanged;
}

/// <summary>One validation rule, as a row to toggle.</summary>
public sealed class RuleOption : ObservableObject
{
    private readonly RalnelorSettings _settings;
    private readonly Action _changed;

    public RuleOption(ValidationRule rule, RalnelorSettings settings, Action changed)
    {
        _settings = settings;
        _changed = changed;
        Rule = rule;
    }

    public ValidationRule Rule { get; }

    public string SeverityText => Rule.Severity.ToString().ToLowerInvariant();

    /// <summary>On: checked and offered its Fix all. Off: skipped, not fixed.</summary>
    public bool IsOn
    {
        get => !_settings.DisabledRules.Contains(Rule.Id);
        set
        {
            // Removing first and then adding back when off means the rule id is never listed
            // twice.
            _settings.DisabledRules.Remove(Rule.Id);
            if (!value)
            {
                _settings.DisabledRules.Add(Rule.Id);
            }
            _changed();
        }
    }

    /// <summary>Shows the switch as the settings have it, after the Issues page turned the rule off.</summary>
    public void Refresh() => OnPropertyChanged(nameof(IsOn));
}
