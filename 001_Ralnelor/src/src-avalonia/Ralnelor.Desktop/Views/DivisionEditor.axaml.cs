using Avalonia.Controls;
using Ralnelor.ViewModels;

namespace Ralnelor.Views;

public partial class DivisionEditor : UserControl
{
    public DivisionEditor()
    {
        InitializeComponent();
        Map.Picked += (lat, lng) => (DataContext as DivisionEditorViewModel)?.MapClicked(lat, lng);
        Timeline.DivisionClicked += id => (DataContext as DivisionEditorViewModel)?.OpenTimelineDivision(id);
    }

    public Panel SectionsPanel => Sections;
}
