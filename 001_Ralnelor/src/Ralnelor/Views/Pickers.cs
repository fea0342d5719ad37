// AutoCompleteBox filter predicates for the pickers.

using System;
using System.Linq;
using Avalonia.Controls;
using Ralnelor.ViewModels;

namespace Ralnelor.Views;

/// Division and country pickers: divisions match name, id, type and years.
public static class Pickers
{
    public static readonly AutoCompleteFilterPredicate<object?> DivisionFilter = (search, item) =>
    {
        // A blank search keeps every division, while items of any other type are always filtered
        // out.
        if (item is not DivisionChoice choice || string.IsNullOrWhiteSpace(search))
            return item is DivisionChoice;
        // Words are ANDed: each word must match one of the fields, in any order.
        var words = search.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return words.All(w =>
            choice.Name.Contains(w, StringComparison.CurrentCultureIgnoreCase)
            || choice.Id.Contains(w, StringComparison.OrdinalIgnoreCase)
            || choice.Type.Contains(w, StringComparison.CurrentCultureIgnoreCase)
            || choice.Years.Contains(w, StringComparison.Ordinal));
    };

    /// <summary>
    /// Unlike divisions, the search is not split into words: the whole text, spaces included, must
    /// appear in Display.
    /// </summary>
    public static readonly AutoCompleteFilterPredicate<object?> CountryFilter = (search, item) =>
        item is CountryOption c
        && (string.IsNullOrWhiteSpace(search)
            || c.Display.Contains(search, StringComparison.CurrentCultureIgnoreCase));
}
