/*
 * Code-behind for an Avalonia editor control: it forwards map picks and timeline clicks to its
 * view model, exposes its sections panel and the event kinds, and supplies list row templates
 * built in code.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Ralnelor.Core.Model;
using Ralnelor.ViewModels;

namespace Ralnelor.Views;

public partial class DivisionEditor : UserControl
{
    public DivisionEditor()
    {
        // Must run before the subscriptions below, since it creates Map and Timeline.
        InitializeComponent();
        // DataContext is read at each click, so a later-set view model is used; otherwise the
        // click is dropped.
        Map.Picked += (lat, lng) => (DataContext as DivisionEditorViewModel)?.MapClicked(lat, lng);
        Timeline.DivisionClicked += id => (DataContext as DivisionEditorViewModel)?.OpenTimelineDivision(id);
    }

    public Panel SectionsPanel => Sections;

    /// <summary>The kinds of event an event row offers.</summary>
    public IReadOnlyList<EventTypeInfo> EventTypes => EventRow.Types;

    // The rows of the lists, built in code.
    public static IDataTemplate PeriodRowTemplate { get; } = new FuncDataTemplate<PeriodRow>((_, _) => RowTemplates.BuildPeriodRow(null!));
    /// <summary>
    /// Each template ignores its item and name scope and builds a new row per item.
    /// </summary>
    public static IDataTemplate EventRowTemplate { get; } = new FuncDataTemplate<EventRow>((_, _) => RowTemplates.BuildEventRow(null!));
    public static IDataTemplate ChildRowTemplate { get; } = new FuncDataTemplate<ChildRow>((_, _) => RowTemplates.BuildChildRow(null!));
}
