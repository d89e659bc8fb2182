namespace FindOrbGui;

/// <summary>Latest explicit calculation phase in the active route or job.</summary>
internal sealed record CalculationProgressMessage(
    Guid Route, long? Job, string Text, string Details, string Path = "", DateTime LastWriteUtc = default, int? ArgumentCount = null)
{
    public string Message => Text;
}

internal static class CalculationProgress
{
    private static readonly AsyncLocal<(Guid Route, SynchronizationContext? Context)?> Current = new();

    /// <summary>
    /// Reentrant calculations share the surrounding route.
    /// </summary>
    internal static Guid Route => Current.Value?.Route ?? Guid.Empty;
    internal static event Action<CalculationProgressMessage>? Changed;

    /// <summary>
    /// Nested calls keep the outer route; the returned scope restores whatever was current before.
    /// </summary>
    internal static IDisposable Begin(out Guid route)
    {
        var previous = Current.Value;
        route = previous?.Route ?? Guid.NewGuid();
        Current.Value = (route, previous?.Context ?? SynchronizationContext.Current);
        return new Scope(previous);
    }

    /// <summary>
    /// Details default to the text when none is given. A report made on a pool thread inside a
    /// route is raised on the thread that began the route, whose handlers update the window.
    /// </summary>
    internal static void Report(string text, string? details = null, string path = "", DateTime lastWriteUtc = default)
    {
        CalculationProgressMessage message = new(Route, CalculationJobs.CurrentId, text, details ?? text, path, lastWriteUtc);
        if (Current.Value?.Context is { } context && context != SynchronizationContext.Current) context.Post(_ => Changed?.Invoke(message), null);
        else Changed?.Invoke(message);
    }

    private sealed class Scope((Guid Route, SynchronizationContext? Context)? previous) : IDisposable
    {
        public void Dispose() => Current.Value = previous;
    }
}
