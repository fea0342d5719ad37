using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Ralnelor.Core.Editing;
using Ralnelor.Core.Model;

namespace Ralnelor.ViewModels;

/// <summary>One list of division ids that this edits, as chips you can remove and click through to,
/// with a box for adding one.</summary>
public sealed partial class IdListViewModel : ObservableObject
{
    private readonly PackDocument _document;
    private readonly List<string> _ids;
    private readonly Func<string> _describe;
    private readonly Action<string>? _open;

    public IdListViewModel(PackDocument document, List<string> ids, Func<string> describe, Action<string>? open)
    {
        _document = document;
        // The list is held, not copied. Add and Remove change the caller's list in place, which is
        // why each reports an edit to the document.
        _ids = ids;
        _describe = describe;
        _open = open;
        Rebuild();
    }

    public ObservableCollection<IdChip> Chips { get; } = new();
    public IReadOnlyList<DivisionChoice> Choices => _document.DivisionChoices;

    [ObservableProperty] private string addText = "";

    [RelayCommand]
    private void Add(object? choice)
    {
        // A choice from the list passes through as a value; typing passes through as text.
        var id = (choice as DivisionChoice)?.Id ?? (choice as string)?.Trim() ?? AddText.Trim();
        // Empty or duplicate input only clears the box. Nothing is added and no edit is reported.
        if (id.Length == 0 || _ids.Contains(id))
        {
            AddText = "";
            return;
        }
        _ids.Add(id);
        _document.Edited(_describe());
        AddText = "";
        Rebuild();
    }

    [RelayCommand]
    private void Remove(IdChip chip)
    {
        _ids.Remove(chip.Id);
        _document.Edited(_describe());
        Rebuild();
    }

    /// <summary>Clicking a chip goes to the division it names.</summary>
    [RelayCommand]
    private void Open(IdChip chip)
    {
        // Ids that link to another pack are not opened; only ids in this pack go to the handler,
        // which may be absent.
        if (!PackLink.IsLink(chip.Id)) _open?.Invoke(chip.Id);
    }

    private void Rebuild()
    {
        // Chips are rebuilt from the ids each time, so their order always follows the list.
        Chips.Clear();
        foreach (var id in _ids)
        {
            // A qualified id points at a division in a pack beside this one; the chip says which.
            if (PackLink.TryParse(id, out var otherPackId, out _))
            {
                var other = _document.OtherPackDivision(id);
                // An id that cannot be found still gets a chip, showing the raw id and marked
                // missing.
                Chips.Add(new IdChip(id, other is null ? id : $"{other.Name} ({otherPackId})",
                    other is null ? $"{id}: not found in the {otherPackId} pack beside this one"
                                  : $"{otherPackId} pack · {IsoDate.Span(other.StartDate, other.EndDate)} · {id}",
                    IsMissing: other is null));
                continue;
            }
            var present = _document.ById.TryGetValue(id, out var d);
            Chips.Add(new IdChip(id, present ? d!.Name : id,
                present ? $"{_document.TypeLabel(d!.Type)} · {IsoDate.Span(d.StartDate, d.EndDate)} · {id}"
                        : $"{id} is not in the pack",
                IsMissing: !present));
        }
    }
}

/// <summary>One shown id and what to show beside it.</summary>
public sealed record IdChip(string Id, string Name, string Tip, bool IsMissing)
{
    public string Id { get; } = Id;
}
