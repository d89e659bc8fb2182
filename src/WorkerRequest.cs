/*
 * A calculation request: input path, options, reply target.
 */
namespace FindOrbGui;

internal sealed record WorkerRequest(string Input, CalculationOptions Options, string Reply);
