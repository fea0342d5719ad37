/*
 * A resource dictionary that loads its entries from its matching XAML markup on construction.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Ralnelor.Themes.Corners;

public class SquareCorners : ResourceDictionary
{
    public SquareCorners() => AvaloniaXamlLoader.Load(this);
}
