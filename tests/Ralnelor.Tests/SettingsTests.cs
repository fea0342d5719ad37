/*
 * Tests the settings pane and About in a window with no screen. Each test first points
 * XDG_CONFIG_HOME at a fresh temporary folder, before SolnolioLink.SettingsFile or the app's own
 * settings path is used. Opened can write the linked settings file and a pack, starts the app,
 * opens settings and picks a category from the list on the left. Saved reloads the settings file
 * so a test sees what was actually written. Because the environment variable is shared by the
 * whole process, the collection turns off parallel runs, and Dispose restores the earlier value.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.VisualTree;
using Ralnelor.Controls;
using Ralnelor.Core.Settings;
using Ralnelor.Services;
using Ralnelor.Themes.Corners;
using Ralnelor.Themes.Depth;
using Ralnelor.Themes.Palettes;
using Ralnelor.ViewModels;
using Ralnelor.Views;

namespace Ralnelor.Tests;

/// <summary>Ættir's settings file is one per user, so the tests that stand in for it run alone.</summary>
[CollectionDefinition(nameof(SettingsTests), DisableParallelization = true)]
public sealed class SettingsCollection;

/// <summary>Settings and About, in the window as the program joins them.</summary>
[Collection(nameof(SettingsTests))]
public class SettingsTests
{
    // An unknown type (an error) and an event whose other side is not recorded (a hint).
    private const string Norway = """
        { "id": "NO", "country": "Norway", "version": "1.0.0",
          "divisionTypes": [ { "id": "fylke", "label": "Fylke", "level": 1 } ],
          "divisions": [
            { "id": "no-03", "name": "Oslo", "type": "fylke",
              "events": [ { "date": "1948-01-01", "type": "absorbed", "toIds": [ "no-02" ] } ] },
            { "id": "no-02", "name": "Akershus", "type": "fylke" },
            { "id": "no-x", "name": "Nowhere", "type": "byomrade" } ] }
        """;

    /// <summary>The window with Ættir's settings folder pointed somewhere of its own (with Ættir's
    /// settings file in it, or not), the settings open on one category.</summary>
    private sealed class Opened : IDisposable
    {
        /// <summary>
        /// Captured when Opened is built so Dispose can restore the earlier value, which may be
        /// null.
        /// </summary>
        private readonly string? _configHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

        /// <summary>
        /// category indexes Page.Categories: 0 Appearance, 1 the linked program's page, 2 Checks, 3
        /// Editing, 4 About. aettir is the JSON for the linked settings file, or null to leave it
        /// absent.
        /// </summary>
        public Opened(int category = 0, string? aettir = null, bool pack = false)
        {
            Folder = Directory.CreateTempSubdirectory("stadr-settings-").FullName;
            // Set before any settings path is read, so both settings files resolve inside this
            // folder.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Folder);
            if (aettir is not null)
            {
                // Creates the linked settings file's folder before the JSON is written there.
                Directory.CreateDirectory(Path.GetDirectoryName(SolnolioLink.SettingsFile)!);
                File.WriteAllText(SolnolioLink.SettingsFile, aettir);
            }
            if (pack) File.WriteAllText(Path.Combine(Folder, "NO.json"), Norway);
            // With no pack the app starts empty. With one, the test waits until Document has
            // loaded, since the checks and editing tests read it.
            App = new AppStart(pack ? Path.Combine(Folder, "NO.json") : null);
            if (pack) App.Until(() => Main.Document is not null);
            // Opens the pane and settles so the category list exists before Select looks for it.
            Main.IsSettingsOpen = true;
            App.Settle();
            Select(category);
        }

        public string Folder { get; }
        public AppStart App { get; }
        public MainViewModel Main => App.ViewModel;
        public SettingsViewModel Page => Main.SettingsPage;
        public SettingsView View => App.Window.GetVisualDescendants().OfType<SettingsView>().Single();
        /// <summary>
        /// Builds a new SettingsStore and loads from disk each time, so the checks see the stored
        /// values, not the live view model.
        /// </summary>
        public RalnelorSettings Saved => new SettingsStore(App.Paths.SettingsFile).Load();

        /// <summary>Picks a category in the list on the left.</summary>
        public void Select(int category)
        {
            // The categories ListBox is told apart from the segmented pickers by its
            // settings-categories class.
            View.GetVisualDescendants().OfType<ListBox>().Single(l => l.Classes.Contains("settings-categories"))
                .SelectedIndex = category;
            App.Settle();
        }

        /// <summary>
        /// Only effectively visible controls count, so pages of unselected categories are ignored.
        /// </summary>
        public IEnumerable<T> Shown<T>() where T : Visual =>
            View.GetVisualDescendants().OfType<T>().Where(c => c.IsEffectivelyVisible);

        /// <summary>The setting's switch or picker, found by the name beside it.</summary>
        public T Control<T>(string setting) where T : Control =>
            Shown<SettingRow>().Single(r => r.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == setting))
                .GetVisualDescendants().OfType<T>().First();

        /// <summary>
        /// Disposes the app, then restores XDG_CONFIG_HOME, then deletes the folder. An IOException
        /// from the delete is ignored.
        /// </summary>
        public void Dispose()
        {
            App.Dispose();
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _configHome);
            try { Directory.Delete(Folder, recursive: true); } catch (IOException) { }
        }
    }

    [AvaloniaFact]
    public void Settings_open_from_the_toggle_and_Ctrl_comma_and_close_with_Done()
    {
        using var log = new BindingLog();
        using var s = new Opened();
        s.Main.IsSettingsOpen = false;
        s.App.Settle();
        // The host Border is found while the pane is closed, so the test can watch its visibility
        // change.
        var host = s.App.Window.GetVisualDescendants().OfType<Border>().Single(b => b.Classes.Contains("settings"));

        var toggle = s.App.Window.GetVisualDescendants().OfType<ToggleButton>()
            .Single(b => Avalonia.Automation.AutomationProperties.GetName(b) == "Settings");
        // Clicks the toggle's centre, translated from the toggle's own coordinates into the
        // window's.
        var middle = toggle.TranslatePoint(new Point(toggle.Bounds.Width / 2, toggle.Bounds.Height / 2), s.App.Window)!.Value;
        s.App.Window.MouseDown(middle, MouseButton.Left);
        s.App.Window.MouseUp(middle, MouseButton.Left);
        s.App.Settle();
        Assert.True(s.Main.IsSettingsOpen);
        Assert.True(host.IsEffectivelyVisible);

        // Done is the only visible button with that content, and its command closes the pane.
        var done = s.Shown<Button>().Single(b => Equals(b.Content, "Done"));
        done.Command!.Execute(done.CommandParameter);
        s.App.Settle();
        Assert.False(s.Main.IsSettingsOpen);
        Assert.False(host.IsEffectivelyVisible);

        // MainView gets the focus before Ctrl+comma is pressed, so the shortcut reaches the main
        // view.
        s.App.Window.GetVisualDescendants().OfType<MainView>().Single().Focus();
        s.App.Window.KeyPressQwerty(PhysicalKey.Comma, RawInputModifiers.Control);
        s.App.Settle();
        Assert.True(s.Main.IsSettingsOpen);
        log.AssertClean();
    }

    [AvaloniaFact]
    public void Each_category_shows_its_own_page_under_its_name()
    {
        using var log = new BindingLog();
        using var s = new Opened();
        // These names, in list order, are the indices that Opened.Select and the category
        // parameter use.
        Assert.Equal(["Appearance", "Ættir", "Checks", "Editing", "About"], s.Page.Categories);

        foreach (var (name, i) in s.Page.Categories.Select((n, i) => (n, i)))
        {
            s.Select(i);
            Assert.Equal(i, s.Page.SelectedCategoryIndex);
            Assert.Single(s.Shown<StackPanel>(), p => p.Classes.Contains("settings-page"));
            Assert.Contains(s.Shown<TextBlock>(), t => t.Classes.Contains("h2") && t.Text == name);
            // Every page except About shows the note that changes apply immediately.
            Assert.Equal(name != "About", s.Shown<TextBlock>().Any(t => t.Text?.StartsWith("Changes apply immediately") == true));
        }
        log.AssertClean();
    }

    [AvaloniaFact]
    public void Appearance_picked_is_applied_at_once_and_saved()
    {
        using var log = new BindingLog();
        using var s = new Opened();
        Assert.True(s.Page.OwnAppearance); // Ættir has not been run here
        var app = Application.Current!;
        // The four segmented pickers are told apart by the AppearanceCatalog list each is bound
        // to.
        var lists = s.Shown<ListBox>().Where(l => l.Classes.Contains("segmented")).ToList();

        // The saved ids below show what these indices are: Themes 2 is dark, Colors 1 lichen,
        // Corners 2 round, Depths 1 lines.
        lists.Single(l => l.ItemsSource == AppearanceCatalog.Themes).SelectedIndex = 2;
        lists.Single(l => l.ItemsSource == AppearanceCatalog.Colors).SelectedIndex = 1;
        lists.Single(l => l.ItemsSource == AppearanceCatalog.Corners).SelectedIndex = 2;
        lists.Single(l => l.ItemsSource == AppearanceCatalog.Depths).SelectedIndex = 1;
        s.Control<ComboBox>("Text font").SelectedIndex = 2;
        // Heading font index 3 is saved as same-as-text, so the heading resource takes the body
        // font's family.
        s.Control<ComboBox>("Heading font").SelectedIndex = 3;
        s.App.Settle();

        Assert.Equal(ThemeVariant.Dark, app.RequestedThemeVariant);
        var merged = app.Resources.MergedDictionaries;
        Assert.Contains(merged, d => d is LichenPalette);
        Assert.Contains(merged, d => d is RoundCorners);
        Assert.Contains(merged, d => d is LinesDepth);
        // Each pick replaces the matching dictionary. The first-listed palette, corners and depth
        // (FjordPalette, SoftCorners, ShadowsDepth) are no longer merged.
        Assert.DoesNotContain(merged, d => d is FjordPalette or SoftCorners or ShadowsDepth);
        Assert.Equal(AppearanceCatalog.TextFonts[2].Family, app.Resources["Solnolio.Font.Body"]);
        Assert.Equal(AppearanceCatalog.TextFonts[2].Family, app.Resources["Solnolio.Font.Heading"]); // "same as text"

        var saved = s.Saved.Appearance;
        Assert.Equal(("dark", "lichen", "round", "lines", "source-sans-3", "same-as-text"),
            (saved.Theme, saved.Colors, saved.Corners, saved.Depth, saved.TextFont, saved.HeadingFont));
        log.AssertClean();
    }

    [AvaloniaFact]
    public void Look_like_Aettir_follows_its_settings_file_until_switched_off()
    {
        // While following the linked file, the window takes its dark theme, graphite palette and
        // scale of 1.25.
        using var s = new Opened(aettir: """{ "appearance": { "theme": "dark", "style": "graphite", "scale": 1.25 } }""");
        var app = Application.Current!;
        var scaler = s.App.Window.GetVisualDescendants().OfType<UiScaler>().First();
        Assert.True(s.Page.SolnolioFound);
        Assert.False(s.Page.OwnAppearance);
        // Own pickers such as Text font are disabled while the appearance follows the linked file.
        Assert.False(s.Control<ComboBox>("Text font").IsEffectivelyEnabled);
        Assert.Equal(ThemeVariant.Dark, app.RequestedThemeVariant);
        Assert.Contains(app.Resources.MergedDictionaries, d => d is GraphitePalette);
        Assert.Equal(1.25, scaler.Scale);

        // Switching off returns to the app's own appearance: the default theme variant, the Fjord
        // palette, scale 1, and FollowSolnolio false in the saved file.
        s.Control<ToggleSwitch>("Look like Ættir").IsChecked = false;
        s.App.Settle();

        Assert.True(s.Page.OwnAppearance);
        Assert.Equal(ThemeVariant.Default, app.RequestedThemeVariant);
        Assert.Contains(app.Resources.MergedDictionaries, d => d is FjordPalette);
        Assert.Equal(1, scaler.Scale);
        Assert.False(s.Saved.Appearance.FollowSolnolio);
    }

    [AvaloniaFact]
    public void Look_like_Aettir_says_so_when_Aettir_has_not_been_run()
    {
        // With no linked settings file, FollowSolnolio is still on but SolnolioFound is false. The
        // theme stays Default and a note explains why.
        using var s = new Opened();
        Assert.True(s.Page.FollowSolnolio);
        Assert.False(s.Page.SolnolioFound);
        Assert.Contains(s.Shown<TextBlock>(), t => t.Text?.StartsWith("Ættir has not been run on this computer") == true);
        Assert.Equal(ThemeVariant.Default, Application.Current!.RequestedThemeVariant);
    }

    [AvaloniaFact]
    public void Size_steps_with_the_buttons_and_Ctrl_plus_minus_zero()
    {
        using var s = new Opened();
        var scaler = s.App.Window.GetVisualDescendants().OfType<UiScaler>().First();
        var plus = s.Shown<Button>().Single(b => Equals(b.Content, "+"));
        var minus = s.Shown<Button>().Single(b => Equals(b.Content, "−"));
        // Focuses MainView before each Ctrl shortcut and settles afterwards, so the key binding
        // has taken effect before checking.
        void Key(PhysicalKey key)
        {
            s.App.Window.GetVisualDescendants().OfType<MainView>().Single().Focus();
            s.App.Window.KeyPressQwerty(key, RawInputModifiers.Control);
            s.App.Settle();
        }

        // The button and then Ctrl+= each step once, 1 to 1.1 to 1.25, and the result is saved at
        // once.
        plus.Command!.Execute(null);
        Key(PhysicalKey.Equal);
        s.App.Settle();
        Assert.Equal(1.25, scaler.Scale);
        Assert.Equal(1.25, s.Saved.Appearance.Scale);

        // Ctrl+minus steps back to 1.1, and Ctrl+0 resets to 1.
        Key(PhysicalKey.Minus);
        Assert.Equal(1.1, scaler.Scale);
        Key(PhysicalKey.Digit0);
        Assert.Equal(1, scaler.Scale);

        // Ten presses each way end at 0.75 and 2, so the scale is held to that range.
        for (var i = 0; i < 10; i++) minus.Command!.Execute(null);
        Assert.Equal(0.75, s.Page.Scale);
        for (var i = 0; i < 10; i++) plus.Command!.Execute(null);
        Assert.Equal(2, s.Page.Scale);
    }

    [AvaloniaTheory]
    [InlineData("1.25", 1, 1.5)]
    [InlineData("2.5", -1, 2)]   // above the last step: down to it
    [InlineData("1.25", 0, 1)]   // reset
    public void Changing_the_size_while_looking_like_Aettir_steps_from_its_size_and_stops_following(string aettir, int step, double scale)
    {
        // With $$, {{aettir}} is the interpolation and single braces stay literal JSON braces.
        using var s = new Opened(aettir: $$"""{ "appearance": { "theme": "dark", "scale": {{aettir}} } }""");

        (step > 0 ? s.Page.ScaleUpCommand : step < 0 ? s.Page.ScaleDownCommand : s.Page.ResetScaleCommand).Execute(null);

        // Steps start from the linked size: 1.25 up is 1.5, 2.5 down lands on the top step 2, and
        // reset gives 1. Any change stops following, so the theme goes back to Default.
        Assert.Equal(scale, s.Page.Scale);
        Assert.False(s.Page.FollowSolnolio);
        Assert.Equal(ThemeVariant.Default, Application.Current!.RequestedThemeVariant);
    }

    [AvaloniaFact]
    public void Aettirs_folder_typed_or_browsed_says_whether_the_pack_tool_is_there()
    {
        using var log = new BindingLog();
        using var s = new Opened(category: 1, pack: true);
        // The status line is the only visible TextBlock of class small that has text.
        var status = s.Shown<TextBlock>().Single(t => t.Classes.Contains("small") && t.Text is not null);
        Assert.StartsWith("Not set.", status.Text);

        var folder = Path.Combine(s.Folder, "aettir");
        Directory.CreateDirectory(folder);
        var box = s.Shown<TextBox>().Single();
        box.Focus();
        // The typed folder exists but has no tools/placepack.cs, so it is refused and compiling
        // stays off.
        box.Text = folder;
        s.Shown<Button>().Single(b => Equals(b.Content, "Browse…")).Focus(); // typed: taken when it loses focus
        s.App.Settle();
        Assert.StartsWith("This folder is not Ættir's source folder", status.Text);
        Assert.False(s.Main.IssuesPage!.CanCompile);

        Directory.CreateDirectory(Path.Combine(folder, "tools"));
        File.WriteAllText(Path.Combine(folder, "tools", "placepack.cs"), "");
        // BrowseFolder is replaced with a function that returns the folder with a trailing space,
        // which is trimmed before it is saved.
        s.Page.BrowseFolder = () => Task.FromResult<string?>(folder + " ");
        s.Shown<Button>().Single(b => Equals(b.Content, "Browse…")).Command!.Execute(null);
        s.App.Settle();

        // With tools/placepack.cs present the folder is accepted: the status gets the ok class and
        // CanCompile turns on.
        Assert.StartsWith("Found Ættir's pack tool", status.Text);
        Assert.Contains("ok", status.Classes);
        Assert.True(s.Main.IssuesPage.CanCompile);
        Assert.Equal(folder, s.Saved.SolnolioFolder);
        log.AssertClean();
    }

    [AvaloniaFact]
    public void Checks_switched_off_leave_the_Issues_page()
    {
        using var log = new BindingLog();
        using var s = new Opened(category: 2, pack: true);
        // The Norway pack raises a types issue for byomrade and an event-links hint for the
        // absorption into no-02, which is not recorded on no-02.
        Assert.Contains(s.Main.Document!.Issues, i => i.RuleId == "types");
        Assert.Contains(s.Main.Document!.Issues, i => i.RuleId == "event-links");
        // There is one switch per validator rule, plus one more for Show hints.
        Assert.Equal(Core.Validation.PackValidator.Rules.Count, s.Shown<ToggleSwitch>().Count() - 1);

        s.Control<ToggleSwitch>("Known types").IsChecked = false;
        // Hiding hints also removes the event-links issue, yet only the types rule is saved in
        // DisabledRules.
        s.Control<ToggleSwitch>("Show hints").IsChecked = false;
        s.App.Settle();

        Assert.DoesNotContain(s.Main.Document!.Issues, i => i.RuleId is "types" or "event-links");
        Assert.DoesNotContain(s.Main.IssuesPage!.Groups, g => g.RuleId is "types" or "event-links");
        Assert.Equal(["types"], s.Saved.DisabledRules);
        Assert.False(s.Saved.ShowHints);

        // Turning the rule back on brings its issue back and empties DisabledRules.
        s.Control<ToggleSwitch>("Known types").IsChecked = true;
        s.App.Settle();
        Assert.Contains(s.Main.Document!.Issues, i => i.RuleId == "types");
        Assert.Empty(s.Saved.DisabledRules);
        log.AssertClean();
    }

    [AvaloniaFact]
    public void Editing_switches_are_kept_and_reach_the_lookups()
    {
        using var log = new BindingLog();
        using var s = new Opened(category: 3, pack: true);
        Assert.True(s.Main.PackPage!.CanLookUp);

        s.Control<ToggleSwitch>("Keep recovery copies").IsChecked = false;
        s.Control<ToggleSwitch>("Online lookups").IsChecked = false;
        s.Control<ToggleSwitch>("Online maps").IsChecked = false;
        s.App.Settle();

        // With online lookups off, CanLookUp turns off, and all three switches are saved as false.
        Assert.False(s.Main.PackPage.CanLookUp);
        var saved = s.Saved;
        Assert.Equal((false, false, false), (saved.RecoveryCopies, saved.OnlineLookups, saved.OnlineMaps));
        log.AssertClean();
    }

    [AvaloniaFact]
    public void About_shows_the_version_and_the_credits_with_their_licence_texts_in_place()
    {
        using var log = new BindingLog();
        using var s = new Opened(category: 4);
        Assert.Contains(s.Shown<TextBlock>(), t => t.Text == Credits.VersionText);
        Assert.Contains(s.Shown<TextBlock>(), t => t.Text == Credits.Platform);
        foreach (var group in new[] { "Software", "Fonts", "Data", "Online services" })
            Assert.Contains(s.Shown<TextBlock>(), t => t.Text == group);

        // The Avalonia credit card. Its licence box starts hidden, while its link button is
        // visible.
        var card = s.Shown<Border>().First(b => b.Classes.Contains("credit") && b.DataContext is CreditRow { Name: "Avalonia" });
        var row = (CreditRow)card.DataContext!;
        var box = card.GetVisualDescendants().OfType<Border>().Single(b => b.Classes.Contains("licence-box"));
        var show = card.GetVisualDescendants().OfType<Button>().Single(b => b.Classes.Contains("licence-text"));
        Assert.Contains(card.GetVisualDescendants().OfType<Button>(), b => Equals(b.Tag, "https://avaloniaui.net") && b.IsVisible);
        Assert.False(box.IsVisible);

        show.Command!.Execute(show.CommandParameter);
        s.App.Until(() => row.Lines.Count > 0);
        Assert.True(box.IsVisible);
        Assert.Contains("shown", show.Classes);
        Assert.Equal("Copyright 2013-2026 © The AvaloniaUI Project", row.Lines[0]);
        Assert.Contains(row.Lines, l => l.StartsWith("Permission is hereby granted"));

        // A second press hides the box again and removes the shown class.
        show.Command.Execute(show.CommandParameter);
        s.App.Settle();
        Assert.False(box.IsVisible);
        Assert.DoesNotContain("shown", show.Classes);
        log.AssertClean();
    }

    /// <summary>
    /// A plain Fact: reading the embedded licence texts needs no window.
    /// </summary>
    [Fact]
    public void Every_licence_text_the_credits_name_is_in_the_app()
    {
        var texts = Credits.Groups.SelectMany(g => g.Credits).SelectMany(c => c.Texts).ToList();
        Assert.Contains(texts, t => t.Resource == "Ralnelor.Assets.Fonts.NotoSans.OFL.txt");

        Assert.All(texts, t => Assert.True(Credits.ReadText(t).Length > 500, t.Resource));
        Assert.All(texts.Where(t => t.Copyright is not null), t => Assert.StartsWith(t.Copyright + "\n\nPermission", Credits.ReadText(t)));
        // A resource name that is not embedded makes ReadText throw InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => Credits.ReadText(new LicenceText("", "Ralnelor.Licenses.None.txt")));
    }

    [AvaloniaFact]
    public void Every_font_offered_is_bundled_under_its_name()
    {
        // Fonts with a null Family are skipped. Each other one must resolve to a typeface whose
        // family name equals the name the picker shows.
        foreach (var font in AppearanceCatalog.TextFonts.Concat(AppearanceCatalog.HeadingFonts).Where(f => f.Family is not null))
        {
            Assert.True(FontManager.Current.TryGetGlyphTypeface(new Typeface(font.Family!), out var face), font.Name);
            Assert.Equal(font.Name, face.FamilyName);
        }
    }
}
