/*
 * A resource dictionary whose constructor loads its entries from the matching XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Ralnelor.Themes.Depth;

public class LinesDepth : ResourceDictionary
{
    public LinesDepth() => AvaloniaXamlLoader.Load(this);
}
