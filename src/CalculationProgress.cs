namespace FindOrbGui;

/// <summary>Latest explicit calculation phase in the active route or job.</summary>
internal sealed record CalculationProgressMessage(
    Guid Route, long? Job, string Text, string Details, string Path = "", DateTime LastWriteUtc = default, int? ArgumentCount = null)
{
    public string Message => Text;
}

internal static class CalculationProgress
{
    private static readonly AsyncLocal<Guid?> Current = new();

    /// <summary>
    /// Reentrant calculations share the surrounding route.
    /// </summary>
    internal static Guid Route => Current.Value ?? Guid.Empty;
    internal static event Action<CalculationProgressMessage>? Changed;

    /// <summary>
    /// Nested calls keep the outer route; the returned scope restores whatever was current before.
    /// </summary>
    internal static IDisposable Begin(out Guid route)
    {
        var previous = Current.Value;
        route = previous ?? Guid.NewGuid();
        Current.Value = route;
        return new Scope(previous);
    }

    /// <summary>
    /// Details default to the text when none is given.
    /// </summary>
    internal static void Report(string text, string? details = null, string path = "", DateTime lastWriteUtc = default) =>
        Changed?.Invoke(new(Route, CalculationJobs.CurrentId, text, details ?? text, path, lastWriteUtc));

    private sealed class Scope(Guid? previous) : IDisposable
    {
        public void Dispose() => Current.Value = previous;
    }
}
