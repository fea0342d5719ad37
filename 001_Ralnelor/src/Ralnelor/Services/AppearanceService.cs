using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using Ralnelor.Core.Settings;
using Ralnelor.Themes.Corners;
using Ralnelor.Themes.Depth;
using Ralnelor.Themes.Palettes;

namespace Ralnelor.Services;

/// <summary>
/// Applies the appearance settings to the running app: the light or dark variant, three themes merged
/// in together at once (so the widgets, which have one code path for all of them, style themselves),
/// plus the text and heading fonts.
/// </summary>
public sealed class AppearanceService
{
    /// <summary>Each distinct theme dictionary is built once and reused.</summary>
    private readonly Dictionary<string, ResourceDictionary> _cache = new();

    /// <summary>Applies the settings to the running application. Safe before the application starts.</summary>
    public void Apply(AppearanceSettings settings)
    {
        var app = Application.Current;
        if (app is null)
            return;

        app.RequestedThemeVariant = AppearanceCatalog.Theme(settings.Theme).Id switch
        {
            "light" => ThemeVariant.Light,
            "dark" => ThemeVariant.Dark,
            _ => ThemeVariant.Default, // Follow the system; only a stated choice overrides that
        };

        var merged = app.Resources.MergedDictionaries;
        // Any id other than square or round falls through to soft corners.
        Use(merged, Cached("corners:" + AppearanceCatalog.Corner(settings.Corners).Id, id => id switch
        {
            "square" => new SquareCorners(),
            "round" => new RoundCorners(),
            _ => new SoftCorners(),
        }));
        Use(merged, Cached("depth:" + AppearanceCatalog.Depth(settings.Depth).Id,
            id => id == "lines" ? new LinesDepth() : new ShadowsDepth()));
        var palette = Cached("colors:" + AppearanceCatalog.Color(settings.Colors).Id, id => id switch
        {
            "lichen" => new LichenPalette(),
            "graphite" => new GraphitePalette(),
            _ => new FjordPalette(),
        });
        Use(merged, palette);
        UseFluentAccent(app, palette);

        var text = AppearanceCatalog.TextFont(settings.TextFont).Family ?? FontFamily.Default;
        // An unset heading font follows the text font rather than the platform default.
        var heading = AppearanceCatalog.HeadingFont(settings.HeadingFont).Family ?? text;
        app.Resources["Solnolio.Font.Body"] = text;
        app.Resources["Solnolio.Font.Heading"] = heading;

        // Controls that do not name their own font, such as text box contents, use the content
        // default rather than inheriting, so they would otherwise ignore the text font setting.
        app.Resources["ContentControlThemeFontFamily"] = text;
    }

    /// <summary>Points Fluent's checkboxes, menus and other chrome at the palette's accent, so the one
    /// setting recolours the whole app rather than only the widgets drawn by the theme's own styles.</summary>
    private static void UseFluentAccent(Application app, ResourceDictionary palette)
    {
        var fluent = app.Styles.OfType<FluentTheme>().FirstOrDefault();
        if (fluent is null)
            return;

        // Only the light and dark accents are updated. A missing variant, a non-solid accent brush
        // or a missing Fluent palette slot leaves that variant's accent unchanged.
        foreach (var variant in new[] { ThemeVariant.Light, ThemeVariant.Dark })
            if (palette.ThemeDictionaries.TryGetValue(variant, out var dict)
                && dict.TryGetResource("Solnolio.Brush.Accent", variant, out var brush)
                && brush is ISolidColorBrush solid && fluent.Palettes.TryGetValue(variant, out var slot))
                slot.Accent = solid.Color;
    }

    /// <summary>Adds a dictionary, or replaces the dictionary of the same kind already there, so switching
    /// between sets does not keep stacking the earlier ones.</summary>
    private static void Use(IList<IResourceProvider> merged, ResourceDictionary dictionary)
    {
        var kind = Kind(dictionary);
        for (var i = 0; i < merged.Count; i++)
        {
            // The same cached instance is already merged, so reapplying an unchanged choice leaves
            // the list as it is.
            if (ReferenceEquals(merged[i], dictionary))
                return;
            if (Kind(merged[i]) == kind)
            {
                // Replacing in place keeps the slot's position among the merged dictionaries, so
                // precedence between the kinds does not shift.
                merged[i] = dictionary;
                return;
            }
        }

        merged.Add(dictionary);
    }

    /// <summary>The namespace names the kind of resources a dictionary carries, so all corner sets,
    /// palettes and depths find each other despite distinct containing types.</summary>
    private static string Kind(IResourceProvider provider) => provider.GetType().Namespace!;

    /// <summary>
    /// Builds a dictionary on the first request for a key and returns that same instance
    /// afterwards, which lets Use recognise a dictionary already merged.
    /// </summary>
    private ResourceDictionary Cached(string key, Func<string, ResourceDictionary> create)
    {
        if (!_cache.TryGetValue(key, out var dictionary))
        {
            // Strips the kind prefix and passes the rest, so "colors:lichen" gives "lichen". The
            // prefix keeps equal ids of different kinds from sharing one cache entry.
            dictionary = create(key[(key.IndexOf(':') + 1)..]);
            _cache[key] = dictionary;
        }

        return dictionary;
    }
}
