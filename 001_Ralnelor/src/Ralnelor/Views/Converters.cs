/*
 * Static converters for XAML bindings: count tests that map an int to a bool, and a bool mapped to
 * the save-state text.
 */
using Avalonia.Data;
using Avalonia.Data.Converters;

namespace Ralnelor.Views;

public static class Converters
{
    public static readonly IValueConverter IsPositive = new FuncValueConverter<int, bool>(n => n > 0);
    public static readonly IValueConverter IsZero = new FuncValueConverter<int, bool>(n => n == 0);

    public static readonly IValueConverter SavedText = new FuncValueConverter<bool, string>(dirty
        => dirty ? "Unsaved changes" : "All saved");
}
