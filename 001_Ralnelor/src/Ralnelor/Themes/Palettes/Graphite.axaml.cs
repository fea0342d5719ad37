/*
 * Resource dictionary that fills itself from its paired XAML when constructed.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Ralnelor.Themes.Palettes;

public partial class GraphitePalette : ResourceDictionary
{
    public GraphitePalette()
    {
        // Without this load, the dictionary stays empty.
        AvaloniaXamlLoader.Load(this);
    }
}
