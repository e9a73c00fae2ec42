using System;
using System.Collections.Generic;

namespace KannelClient;

/// <summary>
/// Snapshot of one gateway reply, taken before the HTTP response is disposed. Failure statuses are
/// carried the same way as successes.
/// </summary>
public sealed class KannelResponse
{
    public required int StatusCode { get; init; }
    public string? ReasonPhrase { get; init; }
    public required string Body { get; init; }
    /// <summary>
    /// Response and content headers together, by case-insensitive name.
    /// </summary>
    public required IReadOnlyDictionary<string, IReadOnlyList<string>> Headers { get; init; }
    /// <summary>
    /// The normalised path that was requested, without the query.
    /// </summary>
    public required string RequestPath { get; init; }
    public required Version ProtocolVersion { get; init; }
    /// <summary>
    /// True for any 2xx status.
    /// </summary>
    public required bool Successful { get; init; }
}
