using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Ralnelor.Core.Catalog;
using Ralnelor.Core.Editing;
using Ralnelor.Core.IO;
using Ralnelor.Core.Model;
using Ralnelor.Core.Settings;
using Ralnelor.Core.Validation;

namespace Ralnelor.ViewModels;

/// <summary>
/// One open pack — model, path, dirty state, undo, validation, autosave.
/// Everything the sections, the division editor, the map and the app bar share.
/// </summary>
public sealed partial class PackDocument : ObservableObject
{
	private readonly IDocumentHost _host;
	private readonly DispatcherTimer _commitTimer;
	private readonly DispatcherTimer _recoveryTimer;
	private static readonly TimeSpan Pause = TimeSpan.FromMilliseconds(450);
	private static readonly TimeSpan RecoveryPause = TimeSpan.FromSeconds(3);
	private UndoHistory _undo;
	private byte[] _savedBytes;
	/// <summary>Division types of this pack's overlay — kept across validation refreshes.</summary>
	private List<DivisionTypeEntry> _overlayTypes;
	private List<DivisionTypeEntry> _joinedTypes;
	private string? _overlayFor;
	private string _pendingDescription = "";
	/// <summary>Other packs' divisions, for joins — read on first need, kept until the document is.</summary>
	private readonly Dictionary<string, Dictionary<string, Division>?> _otherPacks = new(StringComparer.Ordinal);

	public PackDocument(PlacePack pack, string? path, IDocumentHost host, bool isNew = false)
	{
		_host = host;
		Pack = pack;
		Path = path;
		_undo = new UndoHistory(pack);
		_savedBytes = isNew ? [] : _undo.Bytes; // a new file is dirty from the start
		IsDirty = isNew;
		// MinValue stands for no file on disk.
		FileTime = path != null && File.Exists(path) ? File.GetLastWriteTimeUtc(path) : DateTime.MinValue;
		_commitTimer = new DispatcherTimer { Interval = Pause };
		_commitTimer.Tick += (_, _) => Flush();
		_recoveryTimer = new DispatcherTimer { Interval = RecoveryPause };
		_recoveryTimer.Tick += (_, _) => WriteRecovery();
		Refresh();
	}

	public PlacePack Pack { get; private set; }

	[ObservableProperty, NotifyPropertyChangedFor(nameof(FileName), nameof(Title))]
	public partial string? Path { get; private set; }
	/// <summary>The file's time as the document last left it — older than this means it changed outside.</summary>
	public DateTime FileTime { get; private set; }
	/// <summary>The file time the user decided about: kept for the warning, ask once per change.</summary>
	public DateTime KnownFileTime { get; private set; }
	public void KnowFileChanged() { if (Path != null && File.Exists(Path)) KnownFileTime = File.GetLastWriteTimeUtc(Path); }

	[ObservableProperty, NotifyPropertyChangedFor(nameof(Title))]
	public partial bool IsDirty { get; private set; }

	[ObservableProperty]
	public partial IReadOnlyList<ValidationIssue> Issues { get; private set; } = [];
	[ObservableProperty]
	public partial int ErrorCount { get; private set; }
	[ObservableProperty]
	public partial int WarningCount { get; private set; }
	[ObservableProperty]
	public partial int HintCount { get; private set; }
	public IReadOnlyDictionary<string, Division> ById { get; private set; } = new Dictionary<string, Division>();
	public ILookup<string, ValidationIssue> IssuesByDivision { get; private set; } = Enumerable.Empty<ValidationIssue>().ToLookup(i => "");

	/// <summary>The area types valid for the divisions, above every update and the overlay.</summary>
	[ObservableProperty]
	public partial IReadOnlyList<DivisionTypeEntry> Types { get; private set; } = [];
	[ObservableProperty]
	public partial TypeSource TypeSource { get; private set; }

	/// <summary>Every type the pack's divisions may carry, short ids behind their group label.</summary>
	[ObservableProperty]
	public partial IReadOnlyList<TypeChoice> TypeChoices { get; private set; } = [];

	/// <summary>Every division, for the relations that point at another one.</summary>
	[ObservableProperty]
	public partial IReadOnlyList<DivisionChoice> DivisionChoices { get; private set; } = [];

	public string FileName => Path != null ? System.IO.Path.GetFileName(Path) : "Not saved yet";
	public string Title => (string.IsNullOrWhiteSpace(Pack.Country) ? "New pack" : Pack.Country) + (IsDirty ? " •" : "");

	/// <summary>
	/// An edit waiting for its commit already counts as undoable, because Undo flushes it into a
	/// step first.
	/// </summary>
	public bool CanUndo => _undo.CanUndo || _commitTimer.IsEnabled;
	/// <summary>
	/// Redo is withheld while an edit waits, since Redo would flush that edit as the newest step
	/// first.
	/// </summary>
	public bool CanRedo => _undo.CanRedo && !_commitTimer.IsEnabled;
	public string UndoText => _undo.UndoDescription is { } u ? $"Undo: {u} (Ctrl+Z)" : "Undo (Ctrl+Z)";
	public string RedoText => _undo.RedoDescription is { } r ? $"Redo: {r} (Ctrl+Y)" : "Redo (Ctrl+Y)";
	/// <summary>The model changed — the map reloads on the next commit.</summary>
	public event Action? Replaced;

	public void Edited(string description)
	{
		_pendingDescription = description;
		IsDirty = true;
		// Restarting the timer commits only 450 ms after the last edit, so a burst of typing
		// becomes one undo step.
		_commitTimer.Stop();
		_commitTimer.Start();
		OnPropertyChanged(nameof(CanUndo));
	}

	public void Commit(string description)
	{
		_pendingDescription = description;
		Flush();
	}

	public void Flush()
	{
		_commitTimer.Stop();
		// Not when the writes cancelled out: the next edit starts a change again.
		if (_pendingDescription.Length == 0 && !IsDirty) return;
		// A change that arrived without a description is still recorded, under "Edit".
		_undo.Commit(Pack, _pendingDescription.Length > 0 ? _pendingDescription : "Edit");
		_pendingDescription = "";
		AfterChange();
		// The recovery copy is written 3 s after the last commit, and only while the document
		// differs from the file.
		_recoveryTimer.Stop();
		if (IsDirty) _recoveryTimer.Start();
	}

	public void Undo() { Flush(); if (_undo.Undo() is { } p) Replace(p); }
	public void Redo() { Flush(); if (_undo.Redo() is { } p) Replace(p); }

	/// <summary>Swap in a new model built outside — the file read again, a recovery copy.</summary>
	public void ReplaceWith(PlacePack pack, string description)
	{
		// Pending edits are committed as their own step first, so undo can reach the state before
		// the replacement.
		Flush();
		Pack = pack;
		_undo.Commit(pack, description);
		// Committed is not raised here; listeners are told through Replaced instead.
		AfterChange(notify: false);
		Replaced?.Invoke();
	}

	public void Save(string? path = null)
	{
		Flush();
		// With no path given and none known, saving throws instead of writing.
		path ??= Path ?? throw new InvalidOperationException("The pack has no file yet.");
		PackWriter.WriteFile(Pack, path);
		// This must run before Path is reassigned. RecoveryPath follows Path, so a save under a
		// new name removes the copy kept for the old one.
		DeleteRecovery();
		Path = path;
		// Taking the time of our own write keeps this save from being seen as a change made
		// outside.
		FileTime = File.GetLastWriteTimeUtc(path);
		_savedBytes = _undo.Bytes;
		IsDirty = false;
	}

	/// <summary>The edits are dropped: no recovery copy is kept.</summary>
	public void Discard()
	{
		_commitTimer.Stop();
		_recoveryTimer.Stop();
		DeleteRecovery();
	}

	/// <summary>The saved file changed on disk — the overlay and the other packs beside it are read again.</summary>
	public void Refresh() { _overlayFor = null; AfterChange(); }

	/// <summary>A validation fix, tracked by the document, so undo reaches it.</summary>
	public bool ApplyFix(IssueFix fix)
	{
		// Pending edits are flushed first so the fix becomes a separate undo step. A fix that does
		// not apply commits nothing.
		Flush();
		if (!fix.Apply(Pack)) return false;
		Commit(fix.Label);
		return true;
	}

	/// <summary>The type the catalog knows the id by — level and name the sections show.</summary>
	public DivisionTypeEntry? TypeOf(string? id) =>
		id != null ? Types.FirstOrDefault(t => t.Id == id) : null;

	/// <summary>The display name the catalog gives the type — 'Kommune (Municipality)', not the raw id.</summary>
	public string TypeLabel(string? id) => TypeOf(id)?.DisplayName ?? (!string.IsNullOrEmpty(id) ? id : "No type");

	/// <summary>
	/// A division of another pack this document joins — read from its file, kept for the
	/// document's life.
	/// </summary>
	public Division? OtherPackDivision(string id)
	{
		if (!PackLink.TryParse(id, out var packId, out var divisionId)) return null;
		if (_otherPacks.GetValueOrDefault(packId) is not { } divisions || !divisions.TryGetValue(divisionId, out var d)) return null;
		return d;
	}
	/// <summary>The division behind the id — for a link that points nowhere.</summary>
	public string NameOf(string? id) => id != null && ById.TryGetValue(id, out var d) ? d.Name : (id ?? "");

	/// <summary>Where this document's unsaved edits go — not until the undo history differs from the file.</summary>
	public string? RecoveryPath => Path != null ? RecoveryFile(_host.Paths, Path) : null;

	/// <summary>One file per document, told apart by the path — the same on both platforms.</summary>
	public static string RecoveryFile(RalnelorPaths paths, string packPath)
	{
		// Upper-casing makes paths that differ only in case share one recovery file. The key is
		// the first 16 hex characters, that is 8 bytes of the SHA-256, giving a name like
		// "name-<16 hex>.json".
		var full = System.IO.Path.GetFullPath(packPath).ToUpperInvariant();
		var key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(full)))[..16];
		return System.IO.Path.Combine(paths.RecoveryFolder, System.IO.Path.GetFileNameWithoutExtension(packPath) + "-" + key + ".json");
	}

	private void WriteRecovery()
	{
		_recoveryTimer.Stop();
		// The setting is read when the timer fires, so turning copies off stops later writes.
		if (!_host.Settings.RecoveryCopies || RecoveryPath is not { } path || !IsDirty) return;
		try { PackWriter.WriteFile(Pack, path); }
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* a failed copy must not silence the edits */ }
	}

	private void DeleteRecovery()
	{
		try { if (RecoveryPath is { } path && File.Exists(path)) File.Delete(path); }
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
	}

	private void Replace(PlacePack pack)
	{
		Pack = pack;
		AfterChange(notify: false);
		Replaced?.Invoke();
	}

	private void AfterChange(bool notify = true)
	{
		// Dirty means the current undo snapshot differs byte for byte from the one last saved.
		// Undoing back to the saved state therefore clears the flag, and a new file stays dirty
		// because its saved bytes are empty.
		IsDirty = !((ReadOnlySpan<byte>)_undo.Bytes).SequenceEqual(_savedBytes);
		// The overlay and the other packs are read again only when the path or the pack id
		// changes. Refresh forces this by clearing _overlayFor.
		if (_overlayFor != Path + "|" + Pack.Id)
		{
			_overlayTypes = PackOverlay.ReadTypes(Path, Pack.Id);
			_joinedTypes = PackOverlay.ReadJoinedTypes(Path, Pack.Id);
			_otherPacks.Clear();
			_overlayFor = Path + "|" + Pack.Id;
		}
		// Every other pack an own division points at — read from its file, kept for the
		// document's life.
		foreach (var other in Pack.Divisions.SelectMany(d => d.Events).SelectMany(e => e.FromIds.Concat(e.ToIds))
			.Select(id => PackLink.TryParse(id, out var p, out _) ? p : null).OfType<string>().Distinct())
			if (other != Pack.Id && !_otherPacks.ContainsKey(other))
				_otherPacks[other] = OtherPacks.ReadDivisions(Path, other);
		var (types, source) = CountryTypes.Resolve(Pack, _overlayTypes, _joinedTypes);
		Types = types;
		TypeSource = source;
		TypeChoices = CountryTypes.Grouped(types)
			.Select(g => new TypeChoice(g.Type.Id, g.Type.DisplayName, g.Group, g.Type))
			.ToList();
		ById = PackEdits.Index(Pack);
		// A new division has no id yet; it is left out of the choices.
		DivisionChoices = Pack.Divisions.Where(d => d.Id.Length > 0)
			.Select(d => new DivisionChoice(d.Id, d.Name, TypeLabel(d.Type), IsoDate.Span(d.StartDate, d.EndDate), d.IsCurrent))
			.OrderBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
		// Other packs that could not be read are left out of validation.
		var externals = _otherPacks.Where(o => o.Value != null)
			.ToDictionary(o => o.Key, o => o.Value!, StringComparer.Ordinal);
		var issues = PackValidator.Validate(Pack, types, source, _host.Settings.DisabledRules.ToHashSet(), externals);
		// Hints are removed before counting, so HintCount is 0 while hints are hidden.
		if (!_host.Settings.ShowHints) issues.RemoveAll(i => i.Severity == Severity.Hint);
		Issues = issues;
		IssuesByDivision = issues.Where(i => i.DivisionId != null).ToLookup(i => i.DivisionId!);
		ErrorCount = issues.Count(i => i.Severity == Severity.Error);
		WarningCount = issues.Count(i => i.Severity == Severity.Warning);
		HintCount = issues.Count(i => i.Severity == Severity.Hint);
		// These values are computed, so their change notices are raised by hand.
		OnPropertyChanged(nameof(Title));
		OnPropertyChanged(nameof(CanUndo));
		OnPropertyChanged(nameof(CanRedo));
		OnPropertyChanged(nameof(UndoText));
		OnPropertyChanged(nameof(RedoText));
		if (notify) Committed?.Invoke();
	}
	public event Action? Committed;
}
