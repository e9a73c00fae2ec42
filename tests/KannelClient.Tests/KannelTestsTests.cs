/*
 * Runs the checks of KannelTests.BuildRegistry against a RecordingHandler. It pins down the exact
 * request each check sends and how each check turns a reply or an exception into a TestOutcome.
 * Checks 1 to 8 are GET sendsms requests, 9 to 12 POST to sendsms, 13 and 14 use sendota, and 15
 * is the XML-RPC probe. Checks 16 to 20 pass only on an expected error status. Settings supplies
 * the values that every expected query and header is built from, and Run picks one check by Id.
 */
using System.Net;
using System.Text;
using Xunit;
using static KannelClient.Tests.RecordingHandler;

namespace KannelClient.Tests;

public class KannelTestsTests
{
    /// <summary>
    /// The leading parameters of most sendsms GET queries here, spelled out from the Settings
    /// defaults in the order the checks send them.
    /// </summary>
    private const string Common = "username=tester&password=foobar&to=4912345&from=1234&smsc=fake";

    [Fact]
    public async Task RunReportsEveryCheckInOrderWithTheExitCode()
    {
        var (client, handler) = Gateway();
        var output = new StringWriter();

        // The handler's default answer is a 202, so every check gets a reply and none throws.
        var exitCode = await Program.RunAsync(client, output, CancellationToken.None);

        var lines = output.ToString().TrimEnd().Split(Environment.NewLine);
        var registry = KannelTests.BuildRegistry();
        // Twenty check lines plus the summary line, and exactly one request per check.
        Assert.Equal(21, lines.Length);
        Assert.Equal(20, handler.Requests.Count);
        for (var i = 0; i < 20; i++)
        {
            // Ids run from 1 to 20 in registry order, so the output line for a check sits at index
            // Id minus one.
            Assert.Equal(i + 1, registry[i].Id);
            // The stand-in accepts everything, so the five negative checks fail.
            var verdict = registry[i].Id <= 15 ? "PASS" : "FAIL";
            Assert.StartsWith($"{registry[i].Id,2} {registry[i].Name}: {verdict} - ", lines[i]);
        }
        Assert.Equal(" 1 GET sendsms - plain text: PASS - Accepted by gateway", lines[0]);
        // The five checks that expect a refusal fail against the 202, so the exit code is 1 and
        // not 0.
        Assert.Equal("15 passed, 5 failed", lines[20]);
        Assert.Equal(1, exitCode);
    }

    /// <summary>
    /// Check 5 puts two receivers in one to value and sends no smsc. Check 6 takes dlr-url from
    /// DlrListenerUrl because Settings leaves DlrUrl null.
    /// </summary>
    [Theory]
    [InlineData(1, Common + "&text=Hello")]
    [InlineData(2, Common + "&text=Hello%20Kannel%20-%20%C3%BCn%C3%AFc%C3%B6d%C3%A9&charset=UTF-8")]
    [InlineData(3, Common + "&text=Unicode%20message&coding=2")]
    [InlineData(4, Common + "&text=Concatenated%20SMS%20with%20UDH&udh=050003A2020101&coding=0")]
    [InlineData(5, "username=tester&password=foobar&to=4912345%20%2B4912345&from=1234&text=Multi-cast%20message")]
    [InlineData(6, Common + "&text=Delivery%20report%20request%20to%20local%20listener"
        + "&dlr-url=http%3A%2F%2Flocalhost%3A8080%2Fdlr&dlr-mask=31")]
    [InlineData(7, Common + "&text=Billing%20test&account=test-account&binfo=order-1234&meta-data=batch%3D2%3Benv%3Dtest")]
    [InlineData(8, Common + "&text=Priority%2Fvalidity%2Fdeferred%20test&priority=1&validity=60&deferred=0")]
    public async Task GetSendsmsChecksSendTheirParameters(int id, string query)
    {
        var (client, handler) = Gateway();

        var outcome = await Run(client, id);

        // Each GET check makes exactly one request, and that request has no body.
        var request = Assert.Single(handler.Requests);
        Assert.Equal(HttpMethod.Get, request.Method);
        Assert.Equal("/cgi-bin/sendsms?" + query, request.PathAndQuery);
        Assert.Null(request.Body);
        Assert.True(outcome.Passed);
    }

    [Fact]
    public async Task PostSendsmsChecksSendHeadersContentTypeAndBody()
    {
        var (client, handler) = Gateway();

        // All four checks run on one client, so their requests are Requests[0] to Requests[3] in
        // this order.
        for (var id = 9; id <= 12; id++)
        {
            Assert.True((await Run(client, id)).Passed);
        }

        Assert.All(handler.Requests, r => Assert.Equal("POST /cgi-bin/sendsms", r.Method + " " + r.PathAndQuery));
        var headers = new Dictionary<string, string>
        {
            ["X-Kannel-Username"] = "tester", ["X-Kannel-Password"] = "foobar",
            ["X-Kannel-To"] = "4912345", ["X-Kannel-From"] = "1234", ["X-Kannel-SMSC"] = "fake",
        };
        // On the first three posts, the credentials and addresses travel as X-Kannel headers. The
        // XML post (check 12) has no request headers and carries them inside the document instead.
        Assert.All(handler.Requests.Take(3), r => Assert.Equal(headers, r.Headers));
        var (plain, html, binary, xml) = (handler.Requests[0], handler.Requests[1], handler.Requests[2], handler.Requests[3]);
        Assert.Equal("text/plain; charset=utf-8", plain.ContentHeaders!["Content-Type"]);
        Assert.Equal("Hello from Kannel client (POST text/plain)", Encoding.UTF8.GetString(plain.Body!));
        Assert.Equal("text/html; charset=utf-8", html.ContentHeaders!["Content-Type"]);
        Assert.StartsWith("<html><body><h1>Hello</h1>", Encoding.UTF8.GetString(html.Body!));
        // The binary post keeps application/octet-stream, with no charset added.
        Assert.Equal("application/octet-stream", binary.ContentHeaders!["Content-Type"]);
        Assert.Equal(new byte[] { 0x00, 0x03, 0x02, 0x01, 0x04, 0xFF, 0x10 }, binary.Body);
        Assert.Equal("text/xml; charset=utf-8", xml.ContentHeaders!["Content-Type"]);
        Assert.Empty(xml.Headers);
        Assert.Equal(
            "<?xml version=\"1.0\" encoding=\"UTF-8\"?><message><submit><from><username>tester</username>"
            + "<password>foobar</password><account>acct-post-xml</account></from><oa><number>1234</number></oa>"
            + "<da><number>4912345</number></da><dcs><coding>0</coding></dcs><ud>Hello from XML POST</ud></submit></message>",
            Encoding.UTF8.GetString(xml.Body!));
    }

    [Fact]
    public async Task XmlDocumentEscapesTheCredentialsAmpersandFirst()
    {
        // Credentials containing markup characters, to show how the XML document escapes them.
        var (client, handler) = Gateway(Settings(username: "a&b<c>", password: "p\"&lt;"));

        await Run(client, 12);

        // Traced: "a&b<c>" becomes "a&amp;b&lt;c&gt;", and the existing "&lt;" becomes "&amp;lt;".
        // Escaping "&" last would instead turn each freshly made entity into a doubled one, for
        // example "<" into "&amp;lt;".
        Assert.Contains(
            "<username>a&amp;b&lt;c&gt;</username><password>p&quot;&amp;lt;</password>",
            Encoding.UTF8.GetString(handler.Requests[0].Body!));
    }

    [Fact]
    public async Task DlrUrlWinsOverTheListenerUrl()
    {
        var (client, handler) = Gateway(Settings(dlrUrl: "http://dlr.example/report"));

        // With DlrUrl set, check 6 sends it in place of DlrListenerUrl, while the mask stays the
        // same.
        await Run(client, 6);

        Assert.EndsWith("&dlr-url=http%3A%2F%2Fdlr.example%2Freport&dlr-mask=31", handler.Requests[0].PathAndQuery);
    }

    [Fact]
    public async Task OtaChecksSendOtaidAndTheProvisioningDocument()
    {
        var (client, handler) = Gateway();

        Assert.True((await Run(client, 13)).Passed);
        Assert.True((await Run(client, 14)).Passed);

        var (get, post) = (handler.Requests[0], handler.Requests[1]);
        // The OTA GET adds otaid=default and, unlike the sendsms checks, sends neither smsc nor
        // text.
        Assert.Equal("GET /cgi-bin/sendota?username=tester&password=foobar&to=4912345&from=1234&otaid=default",
            get.Method + " " + get.PathAndQuery);
        Assert.Equal("POST /cgi-bin/sendota", post.Method + " " + post.PathAndQuery);
        Assert.Equal("application/x-wap-prov.browser-settings; charset=utf-8", post.ContentHeaders!["Content-Type"]);
        // The OTA POST headers likewise leave out X-Kannel-SMSC.
        Assert.Equal(
            new Dictionary<string, string>
            {
                ["X-Kannel-Username"] = "tester", ["X-Kannel-Password"] = "foobar",
                ["X-Kannel-To"] = "4912345", ["X-Kannel-From"] = "1234",
            },
            post.Headers);
        Assert.Contains("<characteristic type=\"PXLOGICAL\">", Encoding.UTF8.GetString(post.Body!));
    }

    [Fact]
    public async Task XmlRpcProbePassesOnAnyReplyAndFailsOnAnException()
    {
        var (client, handler) = Gateway();
        // A 501 is enough for the probe, which only reports the status and body as informational.
        handler.Answer = _ => Reply(HttpStatusCode.NotImplemented, "nope");

        var replied = await Run(client, 15);
        // Requests[0] remains the first probe's request. The throwing call is recorded as well,
        // because the handler records a request before it answers.
        handler.Answer = _ => throw new HttpRequestException("connection refused");
        var thrown = await Run(client, 15);

        var request = handler.Requests[0];
        Assert.Equal("POST /cgi-bin/xmlrpc", request.Method + " " + request.PathAndQuery);
        Assert.Equal("text/xml; charset=utf-8", request.ContentHeaders!["Content-Type"]);
        Assert.Contains("<methodName>sms.send</methodName>", Encoding.UTF8.GetString(request.Body!));
        Assert.Contains("<name>to</name><value><string>4912345</string></value>", Encoding.UTF8.GetString(request.Body!));
        Assert.True(replied.Passed);
        Assert.Equal("Informational: got HTTP 501; body: nope", replied.Detail);
        Assert.False(thrown.Passed);
        Assert.Equal("Exception: connection refused", thrown.Detail);
    }

    [Theory]
    [InlineData(16, 403, "GET /cgi-bin/sendsms?username=tester&password=wrong-password&to=4912345&text=Should%20be%20rejected")]
    [InlineData(17, 404, "GET /cgi-bin/nonexistent?username=tester&password=foobar&to=4912345")]
    [InlineData(18, 400, "GET /cgi-bin/sendsms?username=tester&password=foobar&to=&text=no%20receiver")]
    [InlineData(19, 415, "POST /cgi-bin/sendsms video/mp4; charset=utf-8")]
    [InlineData(20, 400, "GET /cgi-bin/sendsms?" + Common + "&text=bad%20udh&udh=0500")]
    public async Task NegativeChecksPassOnlyOnTheirStatus(int id, int status, string request)
    {
        var (client, handler) = Gateway();
        // First comes the status the check expects, then a 202, to show that the same check fails
        // once the gateway accepts.
        handler.Answer = _ => Reply((HttpStatusCode)status, "rejected");

        var expected = await Run(client, id);
        handler.Answer = _ => Reply(HttpStatusCode.Accepted);
        var accepted = await Run(client, id);

        var sent = handler.Requests[0];
        var contentType = sent.ContentHeaders?["Content-Type"];
        // Check 19 posts video/mp4 and gets charset=utf-8 appended, so the content type is part of
        // the compared text, while the GET checks send none. Check 17 targets a path outside the
        // gateway's endpoints.
        Assert.Equal(request, $"{sent.Method} {sent.PathAndQuery}{(contentType == null ? "" : " " + contentType)}");
        Assert.True(expected.Passed);
        Assert.EndsWith($", got HTTP {status}; body: rejected", expected.Detail);
        Assert.False(accepted.Passed);
    }

    [Theory]
    [InlineData(202, true, "Accepted by gateway")]
    [InlineData(200, true, "Unexpected status 200; body: Sent.")]
    [InlineData(503, false, "Unexpected status 503; body: Sent.")]
    public async Task PositiveChecksPassOnAny2xx(int status, bool passed, string detail)
    {
        var (client, handler) = Gateway();
        // Check 1 passes on any 2xx, but only a 202 earns the plain detail. A 200 passes with an
        // Unexpected status detail, and a 503 fails with the same wording.
        handler.Answer = _ => Reply((HttpStatusCode)status, "Sent.");

        var outcome = await Run(client, 1);

        Assert.Equal((passed, detail, status), (outcome.Passed, outcome.Detail, outcome.Response!.StatusCode));
    }

    [Theory]
    [InlineData(1)]
    [InlineData(16)]
    [InlineData(19)]
    public async Task AnExceptionBecomesAFailedOutcome(int id)
    {
        var (client, handler) = Gateway();
        // The same exception must become a failed outcome with no Response for a positive GET, a
        // negative GET and the POST of check 19.
        handler.Answer = _ => throw new TaskCanceledException("timed out");

        var outcome = await Run(client, id);

        Assert.Equal((false, "Exception: timed out"), (outcome.Passed, outcome.Detail));
        Assert.Null(outcome.Response);
    }
}
