/*
 * Avalonia user control whose constructor only loads its paired markup layout.
 */
using Avalonia.Controls;

namespace Ralnelor.Views;

public partial class IssuesView : UserControl
{
    public IssuesView()
    {
        InitializeComponent();
    }
}
