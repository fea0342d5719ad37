/*
 * Resource dictionary that fills itself from its paired XAML markup when constructed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Ralnelor.Themes.Palettes;

public class FjordPalette : ResourceDictionary
{
    public FjordPalette()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
