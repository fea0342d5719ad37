using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Ralnelor.Core.Editing;
using Ralnelor.Core.Model;

namespace Ralnelor.ViewModels;

/// <summary>One row of the statistics table on the Pack section.</summary>
public sealed record StatRow(string Type, int Current, int Historical)
{
    /// <summary>How the two figures should read, leaving out the historical count where there is none.</summary>
    public string Text => Historical == 0 ? $"{Current:N0} current" : $"{Current:N0} current, {Historical:N0} historical";
}

/// <summary>Turns typed dates into the dates the data holds.</summary>
internal static class DateText
{
    /// <summary>The date this part of a typed date is actually saying. Partial dates are completed for the end
    /// they stand at; anything else is kept trimmed as typed.</summary>
    public static string Required(string typed, bool isEnd) => IsoDate.Complete(typed, isEnd) ?? (typed?.Trim() ?? "");

    /// <summary>The same, where missing is itself an answer: a period still ongoing has no end.</summary>
    public static string? Optional(string typed, bool isEnd)
    {
        // Whatever Required gives back empty becomes null, so clearing the end box leaves the
        // period open rather than storing an empty date.
        string value = Required(typed, isEnd);
        return value.Length == 0 ? null : value;
    }

    /// <summary>Whether a date has been typed but is not one Ralnelor can read. An empty date is not judged here.</summary>
    public static bool IsBad(string? value) => !string.IsNullOrEmpty(value) && !IsoDate.IsValid(value);
}

/// <summary>One period of a division's history, edited in place.</summary>
public sealed partial class PeriodRow(PackDocument document, DivisionEditorViewModel owner, TemporalRecord record) : ObservableObject
{
    /// <summary>The interval in the data, edited in place.</summary>
    public TemporalRecord Record { get; } = record;

    /// <summary>The places this period lay within, edited in place.</summary>
    public IdListViewModel Within { get; } = new(document, record.Within, () => $"Changed what {owner.Division.Name} lay within", owner.Open);

    /// <summary>The date the period began, completed where a partial date was typed.</summary>
    public string Start
    {
        get => Record.StartDate;
        set
        {
            // Where the completed date is what is already stored, the page is told anyway so it shows the stored value.
            string startDate = DateText.Required(value, isEnd: false);
            if (startDate == Record.StartDate)
            {
                OnPropertyChanged();
                return;
            }
            Record.StartDate = startDate;
            // The new start is stored before the owner is asked to close the period before it, so
            // it works from the date just typed. Only a start change does this; an end change
            // leaves other periods alone.
            owner.CloseOpenPeriodBefore(Record);
            Changed($"Changed when a period of {owner.Division.Name} starts");
            // The owner hears about the new dates last, after the edit has been recorded.
            owner.PeriodDatesChanged();
        }
    }

    /// <summary>The date the period ended, blank where it goes on.</summary>
    public string End
    {
        get => Record.EndDate;
        set
        {
            string endDate = DateText.Optional(value, isEnd: true);
            // Both sides may be null. Clearing the end of a period that is already open only
            // refreshes the box and records no edit.
            if (endDate == Record.EndDate)
            {
                OnPropertyChanged();
                return;
            }
            Record.EndDate = endDate;
            Changed($"Changed when a period of {owner.Division.Name} ends");
            owner.PeriodDatesChanged();
        }
    }

    /// <summary>What this period was called while it lasted, where that differs from the name.</summary>
    public string? Name
    {
        get => Record.Name;
        set
        {
            Record.Name = value;
            Changed($"Renamed a period of {owner.Division.Name}");
        }
    }

    /// <summary>What this period was: usually the same as what the division is.</summary>
    public TypeChoice? Type
    {
        get => owner.ChoiceFor(Record.Type);
        set
        {
            // A null choice is ignored, so a cleared selection never wipes the stored type.
            // Picking the type already held records no edit.
            if (value is null || value.Id == Record.Type) return;
            Record.Type = value.Id;
            Changed($"Changed the type of a period of {owner.Division.Name}");
            // ShowsWithin depends on the hierarchy of the period's type, so a new type can show or
            // hide the within list.
            OnPropertyChanged(nameof(ShowsWithin));
        }
    }

    /// <summary>The types a period may be, including one the schema has since dropped so it is shown, not lost.</summary>
    public IReadOnlyList<TypeChoice> TypeChoices => owner.TypeChoicesWith(Record.Type);

    /// <summary>The id of what this period replaced, blank where it simply follows the period before.</summary>
    public string ParentText
    {
        // ParentId is read only while HasParentId is set, so a leftover id with the flag off shows
        // as blank.
        get => Record.HasParentId ? Record.ParentId ?? "" : "";
        set
        {
            string text = value?.Trim() ?? "";
            // The id and the flag are set together: blank text clears both, and any other text
            // sets both to the trimmed id.
            Record.ParentId = text.Length == 0 ? null : text;
            Record.HasParentId = text.Length > 0;
            Changed($"Changed the parent of a period of {owner.Division.Name}");
            // The name and the missing flag are both worked out from the id, so both are refreshed
            // with it.
            OnPropertyChanged(nameof(ParentName));
            OnPropertyChanged(nameof(ParentMissing));
        }
    }

    /// <summary>What the step before was called and what type it was.</summary>
    public string ParentName
    {
        get
        {
            if (Record.HasParentId && Record.ParentId is { } parentId && document.ById.TryGetValue(parentId, out Division? parent))
                return $"{parent.Name} ({document.TypeLabel(parent.Type)})";
            // An id that the pack does not hold reads "Not in the pack". No id at all reads as
            // following the period before.
            return Record.HasParentId && Record.ParentId is not null ? "Not in the pack" : "As the period before";
        }
    }

    /// <summary>Whether the step before names something the pack does not hold.</summary>
    public bool ParentMissing => Record.HasParentId && Record.ParentId is { } parentId && !document.ById.ContainsKey(parentId);

    /// <summary>Notes on the period.</summary>
    public string? Notes
    {
        get => Record.Notes;
        set
        {
            Record.Notes = value;
            Changed($"Changed notes on a period of {owner.Division.Name}");
        }
    }

    /// <summary>How a date may be typed, shown beside the date boxes.</summary>
    public string DateHint => "yyyy-mm-dd; a year or a month alone is completed to the first day of a start or the last day of an end.";

    /// <summary>Whether the period has no end.</summary>
    public bool IsOpen => string.IsNullOrEmpty(Record.EndDate);

    /// <summary>Whether the start is missing or cannot be read; a period must have one.</summary>
    public bool StartIsBad => string.IsNullOrEmpty(Record.StartDate) || DateText.IsBad(Record.StartDate);

    /// <summary>Whether the end has something typed that cannot be read.</summary>
    public bool EndIsBad => DateText.IsBad(Record.EndDate);

    /// <summary>Whether the places the period lay within are worth showing: where there are some, or where the
    /// period's type belongs to the church hierarchy.</summary>
    public bool ShowsWithin => Record.Within.Count > 0 || document.TypeOf(Record.Type)?.Hierarchy == "church";

    /// <summary>
    /// This only opens or closes the row on the page. It is not an edit of the data, so nothing is
    /// recorded.
    /// </summary>
    [ObservableProperty] private bool showDetails;

    [RelayCommand]
    private void Remove() => owner.RemovePeriod(this);

    /// <summary>Tells the page that every property may have changed, so a row can be checked again rather than rebuilt.</summary>
    public void Refresh() => OnPropertyChanged(string.Empty);

    private void Changed(string description)
    {
        owner.HistoryChanged();
        // Every edit of a period tells the owner first, then records the edit on the document
        // under its description.
        document.Edited(description);
        // Any edit may change whether the period is open or its dates are readable, so these are
        // always refreshed.
        OnPropertyChanged(nameof(IsOpen));
        OnPropertyChanged(nameof(StartIsBad));
        OnPropertyChanged(nameof(EndIsBad));
    }
}

/// <summary>An event in a division's life, and what it came from and led to.</summary>
public sealed partial class EventRow(PackDocument document, DivisionEditorViewModel owner, DivisionEvent e) : ObservableObject
{
    /// <summary>The event in the data, edited in place.</summary>
    public DivisionEvent Event { get; } = e;

    /// <summary>What this event came from.</summary>
    public IdListViewModel From { get; } = new(document, e.FromIds, () => $"Changed what an event of {owner.Division.Name} came from", owner.Open);

    /// <summary>What this event led to, edited in exactly the same way.</summary>
    public IdListViewModel To { get; } = new(document, e.ToIds, () => $"Changed what an event of {owner.Division.Name} led to", owner.Open);

    /// <summary>The kinds of event the schema allows, each with the description it gives.</summary>
    public static IReadOnlyList<EventTypeInfo> Types => EventTypes.All;

    /// <summary>The date recorded for this event; the owner is told when it changes.</summary>
    public string Date
    {
        get => Event.Date;
        set
        {
            // Where the completed date is what is already stored, the page is told anyway so it shows the stored value.
            string date = DateText.Required(value, isEnd: false);
            if (date == Event.Date)
            {
                OnPropertyChanged();
                return;
            }
            Event.Date = date;
            document.Edited($"Changed the date of an event of {owner.Division.Name}");
            // DateError is worked out from DateIsBad, so both are refreshed with the date.
            OnPropertyChanged(nameof(DateIsBad));
            OnPropertyChanged(nameof(DateError));
            owner.EventDatesChanged();
        }
    }

    /// <summary>What kind of event it was; none where the recorded type is not one the schema allows.</summary>
    public EventTypeInfo? Type
    {
        // A stored type the schema does not allow gives null here, and the setter ignores null.
        // Showing such an event therefore never overwrites its type.
        get => Types.FirstOrDefault(t => t.Id == Event.Type);
        set
        {
            if (value is null || value.Id == Event.Type) return;
            Event.Type = value.Id;
            // The label is lowercased to fit the sentence, so a label "Merger" reads "...to
            // merger".
            document.Edited($"Changed an event of {owner.Division.Name} to {value.Label.ToLowerInvariant()}");
            OnPropertyChanged(nameof(TypeHelp));
        }
    }

    /// <summary>The schema's own account of what this kind of event means.</summary>
    public string? TypeHelp => Types.FirstOrDefault(t => t.Id == Event.Type)?.Description
        ?? $"\"{Event.Type}\" is not an event type the schema allows.";

    /// <summary>Notes on the event.</summary>
    public string? Notes
    {
        get => Event.Notes;
        set
        {
            Event.Notes = value;
            document.Edited($"Changed notes on an event of {owner.Division.Name}");
        }
    }

    /// <summary>Whether the date is missing or cannot be read; an event must have one.</summary>
    public bool DateIsBad => string.IsNullOrEmpty(Event.Date) || DateText.IsBad(Event.Date);

    /// <summary>What is wrong with the date, or null where nothing is.</summary>
    public string? DateError => DateIsBad ? "An event needs a date: yyyy-mm-dd, or a year or a month, completed to its first day." : null;

    [RelayCommand]
    private void Remove() => owner.RemoveEvent(this);
}

/// <summary>One alternative name a division is known by, edited where it is listed.</summary>
public sealed partial class NameRow : ObservableObject
{
    private PackDocument? document;
    private string? owner;
    private Action<NameRow> remove = null!;

    /// <summary>
    /// The only constructor sets all three fields, which the null-forgiving uses below rely on.
    /// </summary>
    public NameRow(PackDocument document, AlternativeName name, string owner, Action<NameRow> remove)
    {
        this.document = document;
        this.owner = owner;
        this.remove = remove;
        Model = name;
    }

    /// <summary>The name itself, edited in place.</summary>
    public AlternativeName Model { get; }

    /// <summary>The name as it appears.</summary>
    public string Name
    {
        get => Model.Name;
        set
        {
            Model.Name = value;
            document!.Edited($"Changed another name of {owner}");
        }
    }

    /// <summary>The language of this name, blank where none is given.</summary>
    public string? Language
    {
        get => Model.Language;
        set
        {
            // A language of only spaces is stored as none, so blank and missing are one state. Any
            // other value is trimmed, so " fr " is stored as "fr".
            Model.Language = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
            document!.Edited($"Changed the language of another name of {owner}");
        }
    }

    /// <summary>Notes on the name.</summary>
    public string? Notes
    {
        get => Model.Notes;
        set
        {
            Model.Notes = value;
            document!.Edited($"Changed notes on another name of {owner}");
        }
    }

    [RelayCommand]
    private void Remove() => remove(this);
}
