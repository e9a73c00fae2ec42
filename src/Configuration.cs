namespace KannelClient;

/// <summary>
/// Settings for the client and the checks, read from the JSON settings file by Program. The paths
/// default to the gateway's own.
/// </summary>
public sealed class Configuration
{
    /// <summary>
    /// The gateway's base URL, for HttpClient.BaseAddress; for example "http://127.0.0.1:13013".
    /// </summary>
    public required string BaseUrl { get; init; }
    public string SendsmsPath { get; init; } = "/cgi-bin/sendsms";
    public string SendotaPath { get; init; } = "/cgi-bin/sendota";
    public string XmlRpcPath { get; init; } = "/cgi-bin/xmlrpc";
    public required string Username { get; init; }
    public required string Password { get; init; }
    public required string To { get; init; }
    /// <summary>
    /// The sender. Omitted from the requests when empty, but placed in the XML documents as it is.
    /// </summary>
    public string From { get; init; } = string.Empty;
    /// <summary>
    /// The SMSC to route through. Omitted when empty, so the gateway picks one.
    /// </summary>
    public string? Smsc { get; init; }
    public required string Text { get; init; }
    /// <summary>
    /// Where delivery reports go. When null, DlrListenerUrl is used.
    /// </summary>
    public string? DlrUrl { get; init; }
    public string? DlrListenerUrl { get; init; }
    public int DlrMask { get; init; }
}
