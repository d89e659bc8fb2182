/*
 * Immutable reply holding either a result or an error, with both flags defaulting to false.
 */
namespace FindOrbGui
{
	internal sealed record WorkerReply(
		CalculationResult? Result,
		string? Error,
		bool Cancelled = false,
		bool Retire = false);
}
