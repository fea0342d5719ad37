/*
 * A resource dictionary filled from its matching XAML markup when it is constructed.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Ralnelor.Themes.Corners;

public class SoftCorners : ResourceDictionary
{
    public SoftCorners() => AvaloniaXamlLoader.Load(this);
}
