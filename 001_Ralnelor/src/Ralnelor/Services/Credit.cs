using System.Collections.Generic;

namespace Ralnelor.Services;

/// <summary>
/// One piece of work the project relies on, as it is asked to be acknowledged: how it may be told
/// about, and the text of its licence.
/// </summary>
/// <param name="Name">How the work is given credit by its project.</param>
/// <param name="UsedFor">What role it has here, in one line.</param>
/// <param name="Licence">Its licence, as its own notice names it.</param>
/// <param name="Notice">The notice the project gives for itself, shown in full.</param>
/// <param name="Website">A link a person may follow to its source.</param>
/// <param name="LicenceUrl">A link to the licence itself.</param>
/// <param name="Texts">The licence text or texts, shown whole.</param>
public sealed record Credit(
    string Name, string UsedFor, string Licence, string Notice, string Website, string? LicenceUrl,
    params IReadOnlyList<LicenceText> Texts);

/// <summary>One text of a licence to show: the bundled resource, and what it belongs to.</summary>
/// <param name="Title">What this text belongs to, such as code or data; empty when there is only one.</param>
/// <param name="Resource">The bundled text.</param>
/// <param name="Copyright">Its copyright line, or null when there is none.</param>
public sealed record LicenceText(string Title, string Resource, string? Copyright = null);

/// <summary>The things on one page, such as the main application, the interface it is built on, and the others.</summary>
public sealed record CreditGroup(string Title, string Description, IReadOnlyList<Credit> Credits);
