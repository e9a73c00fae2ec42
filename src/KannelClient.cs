/*
 * Wraps an HttpClient to call the gateway's send endpoints. GET helpers turn key/value pairs into
 * an escaped query string, POST helpers wrap a text or byte body with a content type, and RawAsync
 * takes a prebuilt query and body. Every route ends in SendAsync, which normalises the path,
 * attaches content and extra headers, sends the request, and copies status, body and headers into
 * a KannelResponse. The request URI is relative, so the HttpClient's BaseAddress decides the host.
 * Nothing here catches exceptions, so transport errors and cancellations reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace KannelClient;

/// <summary>
/// Both properties must be set at construction. The client keeps no other state, so concurrent
/// calls share only the HttpClient.
/// </summary>
public sealed class KannelClient
{
    public required Configuration Configuration { get; init; }
    public required HttpClient HttpClient { get; init; }

    public Task<KannelResponse> GetSendsmsAsync(
        IEnumerable<(string Key, string? Value)>? parameters = null,
        CancellationToken cancellationToken = default)
    {
        // BuildQuery returns either an empty string or text starting with '?', and SendAsync
        // appends it directly after the path.
        var query = BuildQuery(parameters);
        return SendAsync(
            HttpMethod.Get,
            Configuration.SendsmsPath,
            query,
            content: null,
            headers: null,
            cancellationToken: cancellationToken);
    }

    public Task<KannelResponse> GetSendotaAsync(
        IEnumerable<(string Key, string? Value)>? parameters = null,
        CancellationToken cancellationToken = default)
    {
        var query = BuildQuery(parameters);
        return SendAsync(
            HttpMethod.Get,
            Configuration.SendotaPath,
            query,
            content: null,
            headers: null,
            cancellationToken: cancellationToken);
    }

    public Task<KannelResponse> PostTextAsync(
        string path,
        string contentType,
        string body,
        IEnumerable<(string Key, string? Value)>? headers = null,
        CancellationToken cancellationToken = default)
    {
        // A null, empty or whitespace content type falls back to text/plain. Any other value is
        // trimmed and must parse as a media type, or Parse throws a FormatException.
        var mediaType = string.IsNullOrWhiteSpace(contentType)
            ? "text/plain"
            : contentType.Trim();
        var content = new StringContent(body ?? string.Empty, Encoding.UTF8);
        content.Headers.ContentType = MediaTypeHeaderValue.Parse(mediaType);
        // The charset is overwritten after parsing, so 'text/plain; charset=latin1' is still sent
        // as utf-8, which matches the UTF8 encoding of the body. A null body is sent as empty.
        content.Headers.ContentType.CharSet = "utf-8";

        return SendAsync(
            HttpMethod.Post,
            path,
            query: null,
            content: content,
            headers: headers,
            disposeContent: true,
            cancellationToken: cancellationToken);
    }

    public Task<KannelResponse> PostBytesAsync(
        string path,
        string contentType,
        byte[] body,
        IEnumerable<(string Key, string? Value)>? headers = null,
        CancellationToken cancellationToken = default)
    {
        var mediaType = string.IsNullOrWhiteSpace(contentType)
            ? "application/octet-stream"
            : contentType.Trim();
        // The bytes are sent unchanged with no charset parameter, and a blank type becomes
        // application/octet-stream.
        var content = new ByteArrayContent(body);
        content.Headers.ContentType = MediaTypeHeaderValue.Parse(mediaType);

        return SendAsync(
            HttpMethod.Post,
            path,
            query: null,
            content: content,
            headers: headers,
            disposeContent: true,
            cancellationToken: cancellationToken);
    }

    public Task<KannelResponse> PostSendsmsAsync(
        string contentType,
        string body,
        IEnumerable<(string Key, string? Value)>? headers = null,
        CancellationToken cancellationToken = default)
        => PostTextAsync(Configuration.SendsmsPath, contentType, body, headers, cancellationToken);

    public Task<KannelResponse> PostSendotaAsync(
        string contentType,
        string body,
        IEnumerable<(string Key, string? Value)>? headers = null,
        CancellationToken cancellationToken = default)
        => PostTextAsync(Configuration.SendotaPath, contentType, body, headers, cancellationToken);

    /// <summary>
    /// This always posts as text/xml with no extra headers, and PostTextAsync still appends
    /// charset=utf-8.
    /// </summary>
    public Task<KannelResponse> XmlRpcAsync(string xml, CancellationToken cancellationToken = default)
        => PostTextAsync(Configuration.XmlRpcPath, "text/xml", xml, null, cancellationToken);

    public async Task<KannelResponse> RawAsync(
        HttpMethod method,
        string path,
        string? query = null,
        string? contentType = null,
        byte[]? body = null,
        CancellationToken cancellationToken = default)
    {
        HttpContent? content = null;
        // A body is attached only for methods other than GET and HEAD, so a body passed with GET
        // is dropped. The query must already carry its leading '?', because SendAsync does not add
        // one.
        if (method != HttpMethod.Get && method != HttpMethod.Head && body != null)
        {
            content = new ByteArrayContent(body);
            var mediaType = string.IsNullOrWhiteSpace(contentType)
                ? "application/octet-stream"
                : contentType.Trim();
            content.Headers.ContentType = MediaTypeHeaderValue.Parse(mediaType);
        }

        return await SendAsync(
            method,
            path,
            query,
            content,
            headers: null,
            disposeContent: true,
            cancellationToken: cancellationToken).ConfigureAwait(false);
    }

    private async Task<KannelResponse> SendAsync(
        HttpMethod method,
        string path,
        string? query,
        HttpContent? content,
        IEnumerable<(string Key, string? Value)>? headers,
        bool disposeContent = true,
        CancellationToken cancellationToken = default)
    {
        // A null or empty path becomes '/', and a missing leading slash is added, so
        // 'cgi-bin/sendsms' becomes '/cgi-bin/sendsms'. RequestPath reports this normalised path
        // without the query.
        if (string.IsNullOrEmpty(path))
        {
            path = "/";
        }

        if (!path.StartsWith('/'))
        {
            path = "/" + path;
        }

        var uriBuilder = new StringBuilder(path);
        if (!string.IsNullOrEmpty(query))
        {
            uriBuilder.Append(query);
        }

        // HttpClient resolves this relative URI against its BaseAddress. The request, and the
        // content attached to it, are disposed when the method ends.
        using var request = new HttpRequestMessage(method, uriBuilder.ToString());

        if (content != null)
        {
            request.Content = content;
        }

        if (headers != null)
        {
            foreach (var (key, value) in headers)
            {
                // Entries with a null or empty name are skipped, and a null value is sent as an
                // empty string.
                if (string.IsNullOrEmpty(key))
                {
                    continue;
                }

                // Request headers reject content header names such as Content-Type. Those go onto
                // the content headers instead, and an empty UTF-8 body is created first when the
                // request has none, as for a GET.
                if (!request.Headers.TryAddWithoutValidation(key, value ?? string.Empty))
                {
                    request.Content ??= new StringContent(string.Empty, Encoding.UTF8);
                    request.Content.Headers.TryAddWithoutValidation(key, value ?? string.Empty);
                }
            }
        }

        using var response = await HttpClient.SendAsync(request, cancellationToken)
            .ConfigureAwait(false);
        var responseBody = await response.Content.ReadAsStringAsync(cancellationToken)
            .ConfigureAwait(false);

        var responseHeaders = new Dictionary<string, IReadOnlyList<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var header in response.Headers)
        {
            responseHeaders[header.Key] = new List<string>(header.Value);
        }
        // Content headers are copied after the response headers, so a name present in both keeps
        // the content value. Lookups ignore case.
        if (response.Content != null)
        {
            foreach (var header in response.Content.Headers)
            {
                responseHeaders[header.Key] = new List<string>(header.Value);
            }
        }

        // Successful mirrors IsSuccessStatusCode, so any 2xx sets it, and non-2xx responses are
        // returned rather than thrown.
        return new KannelResponse
        {
            StatusCode = (int)response.StatusCode,
            ReasonPhrase = response.ReasonPhrase,
            Body = responseBody,
            Headers = responseHeaders,
            RequestPath = path,
            ProtocolVersion = response.Version,
            Successful = response.IsSuccessStatusCode,
        };
    }

    /// <summary>
    /// A null list gives an empty string, entries with empty keys are dropped, and every key and
    /// value is percent-escaped. For example, [("to","+1 2"),("text",null)] gives
    /// "?to=%2B1%202&amp;text=".
    /// </summary>
    private static string BuildQuery(IEnumerable<(string Key, string? Value)>? parameters)
    {
        if (parameters == null)
        {
            return string.Empty;
        }

        var sb = new StringBuilder();
        foreach (var (key, value) in parameters)
        {
            if (string.IsNullOrEmpty(key))
            {
                continue;
            }

            // The separator is chosen from sb.Length rather than the loop position, so a skipped
            // first entry leaves no leading '&'.
            if (sb.Length == 0)
            {
                sb.Append('?');
            }
            else
            {
                sb.Append('&');
            }

            sb.Append(Uri.EscapeDataString(key));
            sb.Append('=');
            sb.Append(Uri.EscapeDataString(value ?? string.Empty));
        }

        return sb.ToString();
    }
}
