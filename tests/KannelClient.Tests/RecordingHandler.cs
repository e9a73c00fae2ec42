/*
 * Records every request a KannelClient sends through it and answers with its settable Answer
 * function, so tests can both inspect method, path, headers and body and choose the reply. Gateway
 * wires a fresh handler into a client built from Settings, and Run executes one registry check by
 * Id against such a client.
 */
using System.Net;
using System.Net.Http.Headers;

namespace KannelClient.Tests;

/// <summary>
/// Stands in for the gateway: records each request and answers with what the test's Answer gives,
/// or throws what it throws.
/// </summary>
public sealed class RecordingHandler : HttpMessageHandler
{
    /// <summary>
    /// Headers are flattened to one string per name. ContentHeaders and Body are null when the
    /// request had no content.
    /// </summary>
    public sealed record Request(
        HttpMethod Method,
        string PathAndQuery,
        Dictionary<string, string> Headers,
        Dictionary<string, string>? ContentHeaders,
        byte[]? Body);

    public List<Request> Requests { get; } = new();

    /// <summary>
    /// Defaults to a 202 whose body is Reply's default text. Tests replace it to return other
    /// statuses or to throw.
    /// </summary>
    public Func<HttpRequestMessage, HttpResponseMessage> Answer { get; set; } = _ => Reply(HttpStatusCode.Accepted);

    public static HttpResponseMessage Reply(HttpStatusCode status, string body = "0: Accepted for delivery")
        => new(status) { Content = new StringContent(body) };

    /// <summary>
    /// A client on this handler, built the way Program builds it.
    /// </summary>
    public static (KannelClient Client, RecordingHandler Handler) Gateway(Configuration? configuration = null)
    {
        var handler = new RecordingHandler();
        configuration ??= Settings();
        var client = new KannelClient
        {
            Configuration = configuration,
            HttpClient = new HttpClient(handler) { BaseAddress = new Uri(configuration.BaseUrl) },
        };
        return (client, handler);
    }

    public static Configuration Settings(string username = "tester", string password = "foobar", string? dlrUrl = null)
        => new()
        {
            BaseUrl = "http://localhost:13013",
            Username = username,
            Password = password,
            To = "4912345",
            From = "1234",
            Smsc = "fake",
            Text = "Hello",
            DlrUrl = dlrUrl,
            DlrListenerUrl = "http://localhost:8080/dlr",
            DlrMask = 31,
        };

    /// <summary>
    /// Builds a fresh registry on each call. Single throws if no check, or more than one check, has
    /// the Id.
    /// </summary>
    public static Task<TestOutcome> Run(KannelClient client, int id)
        => KannelTests.BuildRegistry().Single(e => e.Id == id).Run(client, client.Configuration, CancellationToken.None);

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // The request, including its content read to bytes, is stored before Answer runs, so a
        // request whose Answer throws still appears in Requests.
        Requests.Add(new Request(
            request.Method,
            request.RequestUri!.PathAndQuery,
            Flatten(request.Headers),
            request.Content == null ? null : Flatten(request.Content.Headers),
            request.Content == null ? null : await request.Content.ReadAsByteArrayAsync(cancellationToken)));
        return Answer(request);
    }

    private static Dictionary<string, string> Flatten(HttpHeaders headers)
        => headers.ToDictionary(h => h.Key, h => string.Join(", ", h.Value), StringComparer.OrdinalIgnoreCase);
}
