/*
 * Immutable record of one named test's result: pass flag, detail text, optional response.
 */
namespace KannelClient;

public sealed record TestOutcome(string Name, bool Passed, string Detail, KannelResponse? Response);
