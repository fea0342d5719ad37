using Avalonia.Logging;

namespace Ralnelor.Tests;

/// <summary>
/// Collects what Avalonia logs about bindings while it is installed: a binding that names a member its
/// data context lacks fails silently in the window, but is logged here.
/// </summary>
public sealed class BindingLog : ILogSink, IDisposable
{
    /// <summary>
    /// Dispose puts back the sink that was in place when this log was made, so logs nest only if
    /// they are disposed in reverse order.
    /// </summary>
    private readonly ILogSink? _previous = Logger.Sink;
    private readonly List<string> _errors = [];

    public BindingLog() => Logger.Sink = this;

    public IReadOnlyList<string> Errors
    {
        // A copy taken under the lock, since Log may add to the list while it is being read.
        get { lock (_errors) return _errors.ToList(); }
    }

    public bool IsEnabled(LogEventLevel level, string area) =>
        level >= LogEventLevel.Warning && area == LogArea.Binding;

    public void Log(LogEventLevel level, string area, object? source, string messageTemplate) =>
        Log(level, area, source, messageTemplate, []);

    public void Log(LogEventLevel level, string area, object? source, string messageTemplate, params object?[] propertyValues)
    {
        // Log can be called without IsEnabled having been asked, so the filter is applied here
        // too.
        if (!IsEnabled(level, area)) return;
        var message = messageTemplate;
        foreach (var value in propertyValues)
        {
            // Fills each {name} hole in order with the next value. For example, "{Property} on
            // {Type}" with "Name" and "Row" gives "Name on Row". Values past the last hole are
            // dropped.
            var at = message.IndexOf('{');
            var end = at < 0 ? -1 : message.IndexOf('}', at);
            if (end < 0) break;
            message = message[..at] + value + message[(end + 1)..];
        }
        // A path through something not there yet (no pack open, a page not visited) is not a fault.
        // So is a row let go of by its list, which no longer finds the view it bound to.
        if (message.EndsWith("Value is null.", StringComparison.Ordinal)
            || message.Contains("Ancestor not found", StringComparison.Ordinal)) return;
        lock (_errors) _errors.Add($"{source?.GetType().Name}: {message}");
    }

    /// <summary>Fails the test with every binding error logged so far.</summary>
    public void AssertClean() => Assert.True(Errors.Count == 0, string.Join("\n", Errors));

    public void Dispose() => Logger.Sink = _previous;
}
