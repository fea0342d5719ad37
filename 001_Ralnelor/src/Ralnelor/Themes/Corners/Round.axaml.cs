/*
 * A resource dictionary whose constructor fills it from its matching XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Ralnelor.Themes.Corners;

public class RoundCorners : ResourceDictionary
{
    public RoundCorners() => AvaloniaXamlLoader.Load(this);
}
