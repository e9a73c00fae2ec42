/*
 * Drives each KannelClient call through a client on a RecordingHandler and checks both the request
 * the handler records and the KannelResponse the call returns. Each test builds its own client and
 * handler with Gateway, may replace the handler's Answer, makes its calls, and then asserts on
 * handler.Requests, which keeps the order the calls were made.
 */
using System.Net;
using Xunit;
using static KannelClient.Tests.RecordingHandler;

namespace KannelClient.Tests;

public class KannelClientTests
{
    [Fact]
    public async Task EachCallReachesItsPathAndReturnsTheReply()
    {
        var (client, handler) = Gateway();
        handler.Answer = _ =>
        {
            // A 202 with its own reason phrase and HTTP/1.0, so that the final assertion can see
            // each of these reach the KannelResponse.
            var reply = Reply(HttpStatusCode.Accepted, "3: Queued for later delivery");
            reply.ReasonPhrase = "Queued";
            reply.Version = HttpVersion.Version10;
            return reply;
        };
        var body = new byte[] { 1, 2 };
        var parameters = new (string, string?)[] { ("to", "1") };

        await client.GetSendsmsAsync(parameters);
        await client.GetSendotaAsync(parameters);
        await client.PostTextAsync("/custom", "text/plain", "t");
        await client.PostBytesAsync("/custom", "application/octet-stream", body);
        await client.PostSendsmsAsync("text/plain", "t");
        await client.PostSendotaAsync("text/plain", "t");
        await client.XmlRpcAsync("<methodCall/>");
        var response = await client.RawAsync(HttpMethod.Put, "/raw", "?a=1", "text/csv", body);

        // Requests are recorded in call order, so index 6 is the XmlRpcAsync post and index 7 is
        // the RawAsync put.
        Assert.Equal(
            new[]
            {
                "GET /cgi-bin/sendsms?to=1", "GET /cgi-bin/sendota?to=1", "POST /custom", "POST /custom",
                "POST /cgi-bin/sendsms", "POST /cgi-bin/sendota", "POST /cgi-bin/xmlrpc", "PUT /raw?a=1",
            },
            handler.Requests.Select(r => r.Method + " " + r.PathAndQuery));
        Assert.Equal("text/xml; charset=utf-8", handler.Requests[6].ContentHeaders!["Content-Type"]);
        Assert.Equal("text/csv", handler.Requests[7].ContentHeaders!["Content-Type"]);
        Assert.Equal(body, handler.Requests[7].Body);
        // RequestPath is "/raw" even though the query "?a=1" was sent, and a 202 counts as
        // Successful.
        Assert.Equal(
            (202, "Queued", "3: Queued for later delivery", "/raw", HttpVersion.Version10, true),
            (response.StatusCode, response.ReasonPhrase, response.Body, response.RequestPath,
                response.ProtocolVersion, response.Successful));
    }

    [Fact]
    public async Task QueryEncodesValuesAndSkipsEmptyKeys()
    {
        var (client, handler) = Gateway();

        // Traced: the empty key is dropped, the null value gives "a=", and "b c" with "+49 1&2"
        // becomes "b%20c=%2B49%201%262". A query whose only key is empty, or no parameters at all,
        // leaves no "?" on the path.
        await client.GetSendsmsAsync(new (string, string?)[] { ("", "x"), ("a", null), ("b c", "+49 1&2") });
        await client.GetSendsmsAsync(new (string, string?)[] { ("", "x") });
        await client.GetSendsmsAsync();

        Assert.Equal(
            new[] { "/cgi-bin/sendsms?a=&b%20c=%2B49%201%262", "/cgi-bin/sendsms", "/cgi-bin/sendsms" },
            handler.Requests.Select(r => r.PathAndQuery));
    }

    [Fact]
    public async Task PathsGainALeadingSlash()
    {
        var (client, handler) = Gateway();

        // A relative path gains a leading "/", and an empty one becomes "/". This holds both in
        // the URI that is sent and in RequestPath.
        var relative = await client.RawAsync(HttpMethod.Get, "cgi-bin/sendsms");
        var empty = await client.RawAsync(HttpMethod.Get, "");

        Assert.Equal(new[] { "/cgi-bin/sendsms", "/" }, handler.Requests.Select(r => r.PathAndQuery));
        Assert.Equal(("/cgi-bin/sendsms", "/"), (relative.RequestPath, empty.RequestPath));
    }

    [Fact]
    public async Task TextIsLabelledUtf8AndBytesGetNoCharset()
    {
        var (client, handler) = Gateway();

        // A blank content type falls back to text/plain, and a given charset is replaced by utf-8.
        // So "é" goes out as the two UTF-8 bytes C3 A9 even when iso-8859-1 was asked for.
        await client.PostTextAsync("/p", " ", "é");
        await client.PostTextAsync("/p", "text/xml; charset=iso-8859-1", "é");
        // Byte bodies keep their bytes and any given type unchanged. Only an empty type becomes
        // application/octet-stream.
        await client.PostBytesAsync("/p", "", new byte[] { 0xE9 });
        await client.PostBytesAsync("/p", "text/plain", new byte[] { 0xE9 });

        Assert.Equal(
            new[] { "text/plain; charset=utf-8", "text/xml; charset=utf-8", "application/octet-stream", "text/plain" },
            handler.Requests.Select(r => r.ContentHeaders!["Content-Type"]));
        Assert.Equal(new byte[] { 0xC3, 0xA9 }, handler.Requests[1].Body);
        Assert.Equal(new byte[] { 0xE9 }, handler.Requests[3].Body);
    }

    [Fact]
    public async Task HeadersTheRequestRefusesGoToTheContent()
    {
        var (client, handler) = Gateway();

        // The null value is sent as an empty header. Content-Language is not accepted on the
        // request itself, so it lands on the content headers. The nameless pair is dropped.
        await client.PostSendsmsAsync("text/plain", "t",
            new (string, string?)[] { ("X-Kannel-To", null), ("Content-Language", "de"), ("", "dropped") });

        var request = handler.Requests[0];
        Assert.Equal(new[] { "X-Kannel-To" }, request.Headers.Keys);
        Assert.Equal("", request.Headers["X-Kannel-To"]);
        Assert.Equal("de", request.ContentHeaders!["Content-Language"]);
    }

    [Fact]
    public async Task RawSendsNoBodyOnGetAndDefaultsToOctetStream()
    {
        var (client, handler) = Gateway();
        var body = new byte[] { 7 };

        // A GET carries no body even when one is given. A POST body with no type is labelled
        // application/octet-stream, and a POST with no body has no content at all.
        await client.RawAsync(HttpMethod.Get, "/r", contentType: "text/plain", body: body);
        await client.RawAsync(HttpMethod.Post, "/r", body: body);
        await client.RawAsync(HttpMethod.Post, "/r");

        Assert.Null(handler.Requests[0].Body);
        Assert.Equal("application/octet-stream", handler.Requests[1].ContentHeaders!["Content-Type"]);
        Assert.Equal(body, handler.Requests[1].Body);
        Assert.Null(handler.Requests[2].Body);
    }

    [Fact]
    public async Task ReplyHeadersMergeWithContentHeadersByAnyCase()
    {
        var (client, handler) = Gateway();
        handler.Answer = _ =>
        {
            var reply = Reply(HttpStatusCode.BadRequest, "Invalid content-type");
            reply.Headers.Add("Server", "Kannel/1.4.5");
            return reply;
        };

        // Server comes from the response headers and Content-Type from the StringContent the
        // handler built. Both are found whatever case the name is given in, and a 400 is not
        // Successful.
        var response = await client.GetSendsmsAsync();

        Assert.Equal(new[] { "Kannel/1.4.5" }, response.Headers["SERVER"]);
        Assert.Equal(new[] { "text/plain; charset=utf-8" }, response.Headers["content-type"]);
        Assert.False(response.Successful);
    }
}
