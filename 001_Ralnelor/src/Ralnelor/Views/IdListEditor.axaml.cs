using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Threading;
using Ralnelor.ViewModels;

namespace Ralnelor.Views;

public partial class IdListEditor : UserControl
{
    public IdListEditor()
    {
        InitializeComponent();

        // A division picked from the suggestions is added as a DivisionChoice; typed text goes in as a raw string.
        Adder.SelectionChanged += (_, _) =>
        {
            if (Adder.SelectedItem is not DivisionChoice choice || DataContext is not IdListViewModel list)
                return;
            // Deferred, so the collection isn't changed while this selection is still being dispatched.
            // Afterwards the editor is cleared to an empty box.
            Dispatcher.UIThread.Post(() =>
            {
                list.AddCommand.Execute(choice);
                // Clearing the selection raises SelectionChanged again, but the null item fails
                // the DivisionChoice check, so nothing is added twice.
                Adder.SelectedItem = null;
                Adder.Text = "";
            });
        };

        // Typing a token and pressing Enter commits it directly.
        Adder.KeyDown += (_, e) =>
        {
            // With the drop-down open, Enter picks a suggestion that the selection handler adds,
            // so it is skipped here to avoid a second add.
            if (e.Key == Key.Enter
                && DataContext is IdListViewModel list
                && !string.IsNullOrWhiteSpace(Adder.Text)
                && !Adder.IsDropDownOpen)
            {
                list.AddCommand.Execute(Adder.Text);
                Adder.Text = "";
                // Stops other handlers from acting on this Enter.
                e.Handled = true;
            }
        };
    }
}
