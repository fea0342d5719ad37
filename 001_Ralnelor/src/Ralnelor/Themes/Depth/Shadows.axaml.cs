/*
 * A resource dictionary filled on construction by loading its matching XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Ralnelor.Themes.Depth;

public class ShadowsDepth : ResourceDictionary
{
    public ShadowsDepth() => AvaloniaXamlLoader.Load(this);
}
