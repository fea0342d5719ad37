/*
 * Code-behind for an Avalonia user control whose content is defined in markup.
 */
using Avalonia.Controls;

namespace Ralnelor.Views;

public partial class TypesView : UserControl
{
    /// <summary>
    /// Loads the paired XAML so the control's content exists after construction.
    /// </summary>
    public TypesView() { InitializeComponent(); }
}
