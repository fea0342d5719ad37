using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Ralnelor.Views;

public partial class DialogHost : UserControl
{
    public DialogHost()
    {
        InitializeComponent();
    }
}
