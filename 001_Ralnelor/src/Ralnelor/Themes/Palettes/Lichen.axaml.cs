/*
 * Populates this resource dictionary from its paired XAML markup when constructed.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Ralnelor.Themes.Palettes;

public partial class LichenPalette : ResourceDictionary
{
    /// <summary>
    /// Without this Load call, the instance would stay empty.
    /// </summary>
    public LichenPalette() => AvaloniaXamlLoader.Load(this);
}
