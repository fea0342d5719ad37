using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Ralnelor.Views;

public partial class MainView : UserControl
{
    public MainView() => InitializeComponent();
}
