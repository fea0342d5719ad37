/*
 * Avalonia user control whose layout is defined in its paired AXAML markup.
 */
using Avalonia.Controls;

namespace Ralnelor.Views;

public partial class PackView : UserControl
{
    public PackView()
    {
        // Loads and builds the controls declared in that markup.
        InitializeComponent();
    }
}
