/*
 * Defines twenty numbered end-to-end checks against the gateway, plus the registry that lists them
 * with a name and description. Each check builds its parameters or headers from Configuration and
 * calls one KannelClient method through Capture, which turns a thrown exception into a result
 * value. The check then grades that result: OkResponse accepts any 2xx status, while Expect and
 * ExpectAny compare against exact statuses. Checks 1 to 14 expect a 2xx response, check 15 passes
 * on any response and only reports the status, and checks 16 to 20 send deliberately wrong
 * requests and pass only on the expected error status. The checks share nothing beyond the client,
 * configuration and token passed in.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace KannelClient;

/// <summary>
/// Every member is static and each check builds its own parameter lists, so checks can run in any
/// order.
/// </summary>
public static class KannelTests
{
    /// <summary>
    /// Capture sets either Response or Exception. The graders test Exception first and only then
    /// dereference Response.
    /// </summary>
    private readonly record struct KannelTestResult(KannelResponse? Response, Exception? Exception);

    private static readonly string[] SuccessBodyMarkers =
    {
        "Sent",
        "Accepted for delivery",
        "Queued for later delivery",
    };

    /// <summary>
    /// Ids run from 1 to 20 in list order. Each Run is a method group taking (client,
    /// configuration, token) and returning a TestOutcome task, as the KannelTest delegate requires.
    /// </summary>
    public static IReadOnlyList<(int Id, string Name, string Description, KannelTest Run)> BuildRegistry()
    {
        var list = new List<(int, string, string, KannelTest)>();

        list.Add((1, "GET sendsms - plain text", "Send a basic SMS via GET query parameters", GetPlain));
        list.Add((2, "GET sendsms - charset UTF-8", "Send text labelled as UTF-8", GetCharset));
        list.Add((3, "GET sendsms - coding 2 (UCS-2)", "Send with Unicode data coding scheme", GetUcs2));
        list.Add((4, "GET sendsms - with UDH", "Send with a valid concatenation User Data Header", GetUdh));
        list.Add((5, "GET sendsms - multi-cast", "Send to two receivers (space separated numbers)", GetMulticast));
        list.Add((6, "GET sendsms - delivery report (DLR)", "Request a DLR; callback URL is the local listener", GetDlr));
        list.Add((7, "GET sendsms - billing & metadata", "Send with account, binfo and meta-data", GetBilling));
        list.Add((8, "GET sendsms - priority/validity/deferred", "Send with priority, validity and deferred timing", GetTiming));
        list.Add((9, "POST sendsms - text/plain", "Send via X-Kannel headers + text/plain body", PostPlain));
        list.Add((10, "POST sendsms - text/html", "Send an HTML body that is stripped to text", PostHtml));
        list.Add((11, "POST sendsms - application/octet-stream", "Send a raw binary body (8-bit)", PostBinary));
        list.Add((12, "POST sendsms - text/xml", "Send a Kannel XML submit document", PostXml));
        list.Add((13, "GET sendota", "Trigger an OTA provisioning message via GET", GetOta));
        list.Add((14, "POST sendota", "Trigger an OTA provisioning message via POST", PostOta));
        list.Add((15, "POST xmlrpc (not implemented by Kannel)", "Probe the experimental XML-RPC endpoint", XmlRpc));
        list.Add((16, "Negative - bad credentials", "Expect HTTP 403 authentication failure", BadAuth));
        list.Add((17, "Negative - unknown request target", "Expect HTTP 404 for an invalid URI", UnknownTarget));
        list.Add((18, "Negative - missing receiver", "Expect HTTP 400 for empty/missing 'to'", MissingReceiver));
        list.Add((19, "Negative - invalid content type", "Expect HTTP 400/415 for an unsupported POST type", BadContentType));
        list.Add((20, "Negative - invalid UDH", "Expect HTTP 400 for a misformed UDH", BadUdh));

        return list;
    }

    /// <summary>
    /// Every query-based check starts with the credentials. Callers append the remaining keys, and
    /// BuildQuery writes them in list order.
    /// </summary>
    private static List<(string Key, string? Value)> BaseParamsWithAuth(Configuration c)
        => new List<(string, string?)>
        {
            ("username", c.Username),
            ("password", c.Password),
        };

    /// <summary>
    /// 'to' is always added, even when empty, while 'from' and 'smsc' are added only when they are
    /// configured with a non-empty value.
    /// </summary>
    private static void AddCommon(List<(string Key, string? Value)> p, Configuration c)
    {
        p.Add(("to", c.To));
        if (!string.IsNullOrEmpty(c.From)) p.Add(("from", c.From));
        if (!string.IsNullOrEmpty(c.Smsc)) p.Add(("smsc", c.Smsc));
    }

    private static void AddDlr(List<(string Key, string? Value)> p, Configuration c)
    {
        // dlr-url falls back to DlrListenerUrl only when DlrUrl is null, not when it is empty. The
        // mask is formatted with the invariant culture, so the number carries no locale-specific
        // characters.
        p.Add(("dlr-url", c.DlrUrl ?? c.DlrListenerUrl));
        p.Add(("dlr-mask", c.DlrMask.ToString(CultureInfo.InvariantCulture)));
    }

    /// <summary>
    /// An exception fails the check, and 202 passes with 'Accepted by gateway'. Any other status
    /// passes only within 200–299, so 200 passes while 403 or 500 fail with the status and body in
    /// the message.
    /// </summary>
    private static TestOutcome OkResponse(string name, KannelTestResult result)
    {
        if (result.Exception != null)
        {
            return new TestOutcome(name, false, "Exception: " + result.Exception.Message, null);
        }
        // Capture leaves Response set whenever Exception is null.
        var r = result.Response!;
        if (r.StatusCode == 202)
        {
            return new TestOutcome(name, true, "Accepted by gateway", r);
        }
        return new TestOutcome(name, r.StatusCode >= 200 && r.StatusCode < 300,
            $"Unexpected status {r.StatusCode}; body: {r.Body}", r);
    }

    /// <summary>
    /// The check passes only on the exact status. For example, expecting 403 and receiving 202
    /// fails with 'Expected HTTP 403, got HTTP 202; body: ...'.
    /// </summary>
    private static TestOutcome Expect(string name, KannelTestResult result, int expectedStatus)
    {
        if (result.Exception != null)
        {
            return new TestOutcome(name, false, "Exception: " + result.Exception.Message, null);
        }
        var r = result.Response!;
        return new TestOutcome(name, r.StatusCode == expectedStatus,
            $"Expected HTTP {expectedStatus}, got HTTP {r.StatusCode}; body: {r.Body}", r);
    }

    /// <summary>
    /// Works like Expect but accepts any listed status. The message joins the statuses with '/', so
    /// (400, 415) reads 'Expected HTTP 400/415'.
    /// </summary>
    private static TestOutcome ExpectAny(string name, KannelTestResult result, params int[] expected)
    {
        if (result.Exception != null)
        {
            return new TestOutcome(name, false, "Exception: " + result.Exception.Message, null);
        }
        var r = result.Response!;
        return new TestOutcome(name, expected.Contains(r.StatusCode),
            $"Expected HTTP {string.Join('/', expected)}, got HTTP {r.StatusCode}; body: {r.Body}", r);
    }

    /// <summary>
    /// Every exception is caught, including cancellation through ct, so a cancelled or failed
    /// request becomes a failing outcome instead of ending the whole run.
    /// </summary>
    private static async Task<KannelTestResult> Capture(
        Func<CancellationToken, Task<KannelResponse>> action,
        CancellationToken ct)
    {
        try
        {
            var response = await action(ct);
            return new KannelTestResult(response, null);
        }
        catch (Exception ex)
        {
            return new KannelTestResult(null, ex);
        }
    }

    private static async Task<TestOutcome> GetPlain(KannelClient c, Configuration cfg, CancellationToken ct)
    {
        var p = BaseParamsWithAuth(cfg);
        AddCommon(p, cfg);
        p.Add(("text", cfg.Text));
        var r = await Capture(inner => c.GetSendsmsAsync(p, inner), ct);
        return OkResponse("GET sendsms - plain text", r);
    }

    private static async Task<TestOutcome> GetCharset(KannelClient c, Configuration cfg, CancellationToken ct)
    {
        var p = BaseParamsWithAuth(cfg);
        AddCommon(p, cfg);
        // The non-ASCII text reaches the gateway as percent-escaped UTF-8 bytes, which is the
        // encoding the charset value names.
        p.Add(("text", "Hello Kannel - ünïcödé"));
        p.Add(("charset", "UTF-8"));
        var r = await Capture(inner => c.GetSendsmsAsync(p, inner), ct);
        return OkResponse("GET sendsms - charset UTF-8", r);
    }

    private static async Task<TestOutcome> GetUcs2(KannelClient c, Configuration cfg, CancellationToken ct)
    {
        var p = BaseParamsWithAuth(cfg);
        AddCommon(p, cfg);
        p.Add(("text", "Unicode message"));
        p.Add(("coding", "2"));
        var r = await Capture(inner => c.GetSendsmsAsync(p, inner), ct);
        return OkResponse("GET sendsms - coding 2", r);
    }

    private static async Task<TestOutcome> GetUdh(KannelClient c, Configuration cfg, CancellationToken ct)
    {
        var p = BaseParamsWithAuth(cfg);
        AddCommon(p, cfg);
        p.Add(("text", "Concatenated SMS with UDH"));
        // This fixed udh value is sent unchanged apart from escaping, together with coding 0.
        // BadUdh sends a shorter value and expects rejection.
        p.Add(("udh", "050003A2020101"));
        p.Add(("coding", "0"));
        var r = await Capture(inner => c.GetSendsmsAsync(p, inner), ct);
        return OkResponse("GET sendsms - UDH", r);
    }

    private static async Task<TestOutcome> GetMulticast(KannelClient c, Configuration cfg, CancellationToken ct)
    {
        var p = BaseParamsWithAuth(cfg);
        // The same number is joined to itself with a space and '+'. For example, To '4712345'
        // gives '4712345 +4712345', which is escaped to '4712345%20%2B4712345'. AddCommon is not
        // used here, so no smsc is sent.
        p.Add(("to", cfg.To + " +" + cfg.To));
        if (!string.IsNullOrEmpty(cfg.From)) p.Add(("from", cfg.From));
        p.Add(("text", "Multi-cast message"));
        var r = await Capture(inner => c.GetSendsmsAsync(p, inner), ct);
        return OkResponse("GET sendsms - multi-cast", r);
    }

    private static async Task<TestOutcome> GetDlr(KannelClient c, Configuration cfg, CancellationToken ct)
    {
        var p = BaseParamsWithAuth(cfg);
        AddCommon(p, cfg);
        p.Add(("text", "Delivery report request to local listener"));
        AddDlr(p, cfg);
        var r = await Capture(inner => c.GetSendsmsAsync(p, inner), ct);
        return OkResponse("GET sendsms - DLR", r);
    }

    private static async Task<TestOutcome> GetBilling(KannelClient c, Configuration cfg, CancellationToken ct)
    {
        var p = BaseParamsWithAuth(cfg);
        AddCommon(p, cfg);
        p.Add(("text", "Billing test"));
        p.Add(("account", "test-account"));
        p.Add(("binfo", "order-1234"));
        // This is sent as a single value. Its ';' and '=' are percent-escaped, so they stay part
        // of meta-data instead of starting new query keys.
        p.Add(("meta-data", "batch=2;env=test"));
        var r = await Capture(inner => c.GetSendsmsAsync(p, inner), ct);
        return OkResponse("GET sendsms - billing & metadata", r);
    }

    private static async Task<TestOutcome> GetTiming(KannelClient c, Configuration cfg, CancellationToken ct)
    {
        var p = BaseParamsWithAuth(cfg);
        AddCommon(p, cfg);
        p.Add(("text", "Priority/validity/deferred test"));
        p.Add(("priority", "1"));
        p.Add(("validity", "60"));
        p.Add(("deferred", "0"));
        var r = await Capture(inner => c.GetSendsmsAsync(p, inner), ct);
        return OkResponse("GET sendsms - timing", r);
    }

    /// <summary>
    /// These headers carry the credentials and addressing for the header-based POST checks. With
    /// includeCommon false, only username and password are added and the caller appends its own
    /// addressing. None of these names is a content header, so SendAsync keeps them on the request
    /// headers.
    /// </summary>
    private static List<(string Key, string? Value)> PostHeaders(Configuration cfg, bool includeCommon = true)
    {
        var headers = new List<(string, string?)>
        {
            ("X-Kannel-Username", cfg.Username),
            ("X-Kannel-Password", cfg.Password),
        };
        if (includeCommon)
        {
            headers.Add(("X-Kannel-To", cfg.To));
            if (!string.IsNullOrEmpty(cfg.From)) headers.Add(("X-Kannel-From", cfg.From));
            if (!string.IsNullOrEmpty(cfg.Smsc)) headers.Add(("X-Kannel-SMSC", cfg.Smsc));
        }
        return headers;
    }

    private static async Task<TestOutcome> PostPlain(KannelClient c, Configuration cfg, CancellationToken ct)
    {
        var headers = PostHeaders(cfg);
        var r = await Capture(
            inner => c.PostTextAsync(cfg.SendsmsPath, "text/plain", "Hello from Kannel client (POST text/plain)", headers, inner), ct);
        return OkResponse("POST sendsms - text/plain", r);
    }

    private static async Task<TestOutcome> PostHtml(KannelClient c, Configuration cfg, CancellationToken ct)
    {
        var headers = PostHeaders(cfg);
        var r = await Capture(
            inner => c.PostTextAsync(
                cfg.SendsmsPath,
                "text/html",
                "<html><body><h1>Hello</h1><p>HTML stripped to text</p></body></html>",
                headers,
                inner), ct);
        return OkResponse("POST sendsms - text/html", r);
    }

    private static async Task<TestOutcome> PostBinary(KannelClient c, Configuration cfg, CancellationToken ct)
    {
        var headers = PostHeaders(cfg);
        // These raw bytes are sent unchanged by PostBytesAsync, with no charset parameter.
        var payload = new byte[] { 0x00, 0x03, 0x02, 0x01, 0x04, 0xFF, 0x10 };
        var r = await Capture(
            inner => c.PostBytesAsync(cfg.SendsmsPath, "application/octet-stream", payload, headers, inner), ct);
        return OkResponse("POST sendsms - octet-stream", r);
    }

    private static async Task<TestOutcome> PostXml(KannelClient c, Configuration cfg, CancellationToken ct)
    {
        // Credentials and numbers travel inside the XML body, so no headers are passed. Every
        // configured value goes through Xml before it is inserted.
        var xml =
            "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" +
            "<message>" +
              "<submit>" +
                "<from>" +
                  "<username>" + Xml(cfg.Username) + "</username>" +
                  "<password>" + Xml(cfg.Password) + "</password>" +
                  "<account>acct-post-xml</account>" +
                "</from>" +
                "<oa><number>" + Xml(cfg.From) + "</number></oa>" +
                "<da><number>" + Xml(cfg.To) + "</number></da>" +
                "<dcs><coding>0</coding></dcs>" +
                "<ud>Hello from XML POST</ud>" +
              "</submit>" +
            "</message>";
        var r = await Capture(
            inner => c.PostTextAsync(cfg.SendsmsPath, "text/xml", xml, null, inner), ct);
        return OkResponse("POST sendsms - text/xml", r);
    }

    private static async Task<TestOutcome> GetOta(KannelClient c, Configuration cfg, CancellationToken ct)
    {
        // The list is built by hand instead of through AddCommon, so smsc is never sent, and otaid
        // is fixed to 'default'.
        var p = new List<(string, string?)>
        {
            ("username", cfg.Username),
            ("password", cfg.Password),
            ("to", cfg.To),
        };
        if (!string.IsNullOrEmpty(cfg.From)) p.Add(("from", cfg.From));
        p.Add(("otaid", "default"));
        var r = await Capture(inner => c.GetSendotaAsync(p, inner), ct);
        return OkResponse("GET sendota", r);
    }

    private static async Task<TestOutcome> PostOta(KannelClient c, Configuration cfg, CancellationToken ct)
    {
        // Starts from the credentials only and adds To and From itself, so the X-Kannel-SMSC
        // header that the common set would add is left out.
        var headers = PostHeaders(cfg, includeCommon: false);
        headers.Add(("X-Kannel-To", cfg.To));
        if (!string.IsNullOrEmpty(cfg.From)) headers.Add(("X-Kannel-From", cfg.From));
        var otaXml =
            "<?xml version=\"1.0\"?>\n" +
            "<settings system-type=\"wap-profile\">\n" +
            "  <wap-provisioningdoc>\n" +
            "    <characteristic type=\"BOOTSTRAP\">\n" +
            "      <characteristic type=\"PXLOGICAL\">\n" +
            "        <parm name=\"NAME\" value=\"Test\"/>\n" +
            "      </characteristic>\n" +
            "    </characteristic>\n" +
            "  </wap-provisioningdoc>\n" +
            "</settings>\n";
        var r = await Capture(
            inner => c.PostSendotaAsync("application/x-wap-prov.browser-settings", otaXml, headers, inner), ct);
        return OkResponse("POST sendota", r);
    }

    private static async Task<TestOutcome> XmlRpc(KannelClient c, Configuration cfg, CancellationToken ct)
    {
        var xml =
            "<?xml version=\"1.0\"?>" +
            "<methodCall><methodName>sms.send</methodName><params>" +
            "<param><value><struct>" +
            "<member><name>username</name><value><string>" + Xml(cfg.Username) + "</string></value></member>" +
            "<member><name>password</name><value><string>" + Xml(cfg.Password) + "</string></value></member>" +
            "<member><name>to</name><value><string>" + Xml(cfg.To) + "</string></value></member>" +
            "<member><name>from</name><value><string>" + Xml(cfg.From) + "</string></value></member>" +
            "</struct></value></param></params></methodCall>";
        var r = await Capture(inner => c.XmlRpcAsync(xml, inner), ct);
        // Only an exception fails this check. Any response, including an error status, yields a
        // passing outcome that just reports the status and body.
        if (r.Exception != null)
        {
            return new TestOutcome("POST xmlrpc", false, "Exception: " + r.Exception.Message, null);
        }
        var resp = r.Response!;
        return new TestOutcome("POST xmlrpc",
            true,
            "Informational: got HTTP " + resp.StatusCode + "; body: " + resp.Body,
            resp);
    }

    private static async Task<TestOutcome> BadAuth(KannelClient c, Configuration cfg, CancellationToken ct)
    {
        // Sends the real username with a fixed wrong password and passes only on HTTP 403.
        var p = new List<(string, string?)>
        {
            ("username", cfg.Username),
            ("password", "wrong-password"),
            ("to", cfg.To),
            ("text", "Should be rejected"),
        };
        var r = await Capture(inner => c.GetSendsmsAsync(p, inner), ct);
        return Expect("Negative - bad credentials", r, 403);
    }

    private static async Task<TestOutcome> UnknownTarget(KannelClient c, Configuration cfg, CancellationToken ct)
    {
        // This uses the class's own BuildQuery, whose '?' prefix is needed because RawAsync
        // appends the query to the path unchanged. The result is
        // '/cgi-bin/nonexistent?username=...'.
        var query = BuildQuery(new List<(string, string?)>
        {
            ("username", cfg.Username),
            ("password", cfg.Password),
            ("to", cfg.To),
        });
        var r = await Capture(
            inner => c.RawAsync(HttpMethod.Get, "/cgi-bin/nonexistent", query, null, null, inner), ct);
        return Expect("Negative - unknown request target", r, 404);
    }

    /// <summary>
    /// Escapes each key and value, and joins the pairs with '&amp;' after a leading '?'. Unlike the
    /// client's version it keeps empty keys. For example, [("a","1"),("b",null)] gives
    /// '?a=1&amp;b=', and an empty list gives an empty string.
    /// </summary>
    private static string BuildQuery(IEnumerable<(string Key, string? Value)> parameters)
    {
        var parts = new List<string>();
        foreach (var (key, value) in parameters)
        {
            parts.Add(Uri.EscapeDataString(key) + "=" + Uri.EscapeDataString(value ?? string.Empty));
        }
        return parts.Count == 0 ? string.Empty : "?" + string.Join("&", parts);
    }

    private static async Task<TestOutcome> MissingReceiver(KannelClient c, Configuration cfg, CancellationToken ct)
    {
        // The client's BuildQuery skips only empty keys, so the query still contains 'to=' with an
        // empty value.
        var p = new List<(string, string?)>
        {
            ("username", cfg.Username),
            ("password", cfg.Password),
            ("to", ""),
            ("text", "no receiver"),
        };
        var r = await Capture(inner => c.GetSendsmsAsync(p, inner), ct);
        return ExpectAny("Negative - missing receiver", r, 400);
    }

    private static async Task<TestOutcome> BadContentType(KannelClient c, Configuration cfg, CancellationToken ct)
    {
        var headers = PostHeaders(cfg);
        // video/mp4 is parsed and sent with charset=utf-8 appended, and the check passes on either
        // 400 or 415.
        var r = await Capture(
            inner => c.PostTextAsync(cfg.SendsmsPath, "video/mp4", "not valid", headers, inner), ct);
        return ExpectAny("Negative - invalid content type", r, 400, 415);
    }

    private static async Task<TestOutcome> BadUdh(KannelClient c, Configuration cfg, CancellationToken ct)
    {
        var p = BaseParamsWithAuth(cfg);
        AddCommon(p, cfg);
        p.Add(("text", "bad udh"));
        // The request matches a normal send except for the short udh value and the missing coding
        // parameter.
        p.Add(("udh", "0500"));
        var r = await Capture(inner => c.GetSendsmsAsync(p, inner), ct);
        return Expect("Negative - invalid UDH", r, 400);
    }

    /// <summary>
    /// '&amp;' is escaped first, so the entities added by the later replacements are not escaped a
    /// second time. For example, 'a&lt;b&amp;c' becomes 'a&amp;lt;b&amp;amp;c'.
    /// </summary>
    private static string Xml(string value)
        => value.Replace("&", "&amp;")
                .Replace("<", "&lt;")
                .Replace(">", "&gt;")
                .Replace("\"", "&quot;");
}
