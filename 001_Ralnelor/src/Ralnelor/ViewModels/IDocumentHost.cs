using Ralnelor.Core.Settings;

namespace Ralnelor.ViewModels;

/// <summary>
/// What a document needs from whatever is displaying it.
/// </summary>
public interface IDocumentHost
{
    /// <summary>
    /// Supplied by the host; the document does not own them.
    /// </summary>
    RalnelorSettings Settings { get; }
    RalnelorPaths Paths { get; }
}
