using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Ralnelor.ViewModels;

namespace Ralnelor.Views;

public class DialogHost : UserControl
{
    public DialogHost()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
