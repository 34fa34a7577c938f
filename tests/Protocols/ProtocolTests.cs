/*
 * Tests raw-TCP protocol conversion end to end. Clients write SMTP, IMAP, POP3, FTP, SSH, TELNET
 * or plain TCP lines to the raw ports of ProgramListeners. The program detects the protocol from
 * the first chunk, posts each command as JSON to an /api/protocol/... route on the backend "raw",
 * and wraps the backend's reply in the protocol's reply form. The backend answers "NAME PROTOCOL
 * PATH BODY", so a reply such as "250 raw HTTP/1.1 /api/protocol/smtp/ehlo {...}" shows the reply
 * code, the route and the posted JSON together. Other tests call ProtocolCoordinationService and
 * ProtocolConverterService directly, including the private session cleanup through reflection.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using TorroZo.Common.Kortex.Proxy;
using ProtocolType = TorroZo.Common.Kortex.Proxy.ProtocolType;
using TorroZo.Services.Kortex.Protocols;
using TorroZo.Services.Kortex.Proxy;
using TorroZo.Services.Kortex.Tests.Proxy;

namespace TorroZo.Services.Kortex.Tests.Protocols;

[Collection(ProgramCollection.Name)]
public class ProtocolTests(KortexFactory factory)
{
    /// <summary>One session on a raw port of the program's listeners: each chunk is sent, then one reply read.</summary>
    private static async Task<List<string>> Session(int port, params byte[][] chunks)
    {
        // Each call opens one connection. After each chunk, it takes whatever a single read
        // returns as the reply, so a reply split across TCP segments would be cut short. A reply
        // larger than the 8192-byte buffer would be cut as well.
        using var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, port);
        var stream = client.GetStream();
        var replies = new List<string>();
        var buffer = new byte[8192];
        foreach (var chunk in chunks)
        {
            await stream.WriteAsync(chunk);
            // Without this token, a missing reply would hang the test instead of failing it after
            // 10 s.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            replies.Add(Encoding.UTF8.GetString(buffer, 0, await stream.ReadAsync(buffer, timeout.Token)));
        }
        return replies;
    }

    /// <summary>
    /// Line-based protocols expect CRLF-terminated commands.
    /// </summary>
    private static byte[] Line(string text) => Encoding.UTF8.GetBytes(text + "\r\n");

    [Fact]
    public async Task Mail_proxy_configurations_are_stored_and_served_on_their_ports()
    {
        var standard = MailServerProxyConfiguration.CreateStandardMailServerProxies("mail.test", "127.0.0.1", 8025);
        // The standard set is seven configurations, in the order SMTP, submission, SMTPS, IMAP,
        // IMAPS, POP3 and POP3S.
        Assert.Equal([25, 587, 465, 143, 993, 110, 995], standard.Select(c => c.ListenPort));
        Assert.All(standard, c => Assert.Equal(ProxyType.TCP_RAW, c.Type));

        // StartAsync starts the listeners once per program and returns them. Raw[0], Raw[1] and
        // Raw[2] are the SMTP, IMAP and POP3 ports.
        var listeners = await ProgramListeners.StartAsync(factory);
        var (smtp, imap, pop3) = (listeners.Raw[0].ListenPort, listeners.Raw[1].ListenPort, listeners.Raw[2].ListenPort);
        // The JSON shows the line split into command and parameters. For IMAP, the tag a1 is kept
        // apart and also leads the reply.
        Assert.StartsWith("250 raw HTTP/1.1 /api/protocol/smtp/ehlo {\"command\":\"EHLO\",\"parameters\":\"client.test\"", (await Session(smtp, Line("EHLO client.test")))[0]);
        Assert.StartsWith("a1 OK raw HTTP/1.1 /api/protocol/imap/authenticate {\"tag\":\"a1\",\"command\":\"LOGIN\"", (await Session(imap, Line("a1 LOGIN alice secret")))[0]);
        Assert.StartsWith("+OK raw HTTP/1.1 /api/protocol/pop3/user {\"command\":\"USER\",\"parameters\":\"alice\"", (await Session(pop3, Line("USER alice")))[0]);
    }

    [Fact]
    public async Task Each_command_of_a_session_is_posted_to_the_backend_and_its_answer_returned_in_the_protocol()
    {
        var listeners = await ProgramListeners.StartAsync(factory);
        // Three commands share one session. A known verb gets its own route, and the unknown XYZZY
        // falls to the generic /smtp/command route.
        var smtp = await Session(listeners.Raw[0].ListenPort, Line("HELO client.test"), Line("MAIL FROM:<a@mail.test>"), Line("XYZZY"));
        // Splitting "250 raw HTTP/1.1 /path ..." on spaces puts the backend path at index 3.
        Assert.Equal(["/api/protocol/smtp/helo", "/api/protocol/smtp/mail", "/api/protocol/smtp/command"], smtp.Select(r => r.Split(' ')[3]));
        Assert.All(smtp, r => Assert.EndsWith("\r\n", r));

        // Raw[3], Raw[4] and Raw[5] share one port carrying the FTP, SSH and TELNET rules. The
        // first chunk of each session picks the rule.
        var shell = listeners.Raw[3].ListenPort;
        Assert.StartsWith("200 raw HTTP/1.1 /api/protocol/ftp/command {\"command\":\"PWD\"", (await Session(shell, Line("PWD")))[0]);
        // SSH and TELNET replies carry no reply-code prefix; only the backend's body is returned.
        Assert.StartsWith("raw HTTP/1.1 /api/protocol/ssh/command {\"command\":\"SSH-2.0-client\"", (await Session(shell, Line("SSH-2.0-client")))[0]);
        Assert.StartsWith("raw HTTP/1.1 /api/protocol/telnet/command", (await Session(shell, [0xFF, 0xFB, 0x01]))[0]);
        // Data no detector knows is plain TCP; HTTP on the same port passes through to the backend as it is.
        var tcp = listeners.Raw[6].ListenPort;
        // An exact match is possible because plain TCP adds no prefix. The trailing CRLF is gone
        // from both data and rawData.
        Assert.Equal("raw HTTP/1.1 /api/protocol/tcp/data {\"data\":\"hello\",\"rawData\":\"hello\"}", (await Session(tcp, Line("hello")))[0]);
        using var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, tcp);
        // Connection: close makes the proxied response end the connection, so ReadToEndAsync can
        // return.
        await client.GetStream().WriteAsync("GET /page HTTP/1.1\r\nHost: raw.proxy.test\r\nConnection: close\r\n\r\n"u8.ToArray());
        var http = await new StreamReader(client.GetStream()).ReadToEndAsync();
        Assert.StartsWith("HTTP/1.1 200 OK", http);
        // The request path reaches the backend unchanged, not rewritten to an /api/protocol route.
        Assert.Contains("raw HTTP/1.1 /page\r\n", http);
    }

    [Fact]
    public async Task Sessions_are_kept_per_client_and_counted()
    {
        var listeners = await ProgramListeners.StartAsync(factory);
        var coordinator = factory.Get<ProtocolCoordinationService>();
        // The statistics are program-wide, so the test compares deltas. Two sessions with three
        // commands in all must add 2 sessions, 3 commands and 2 SMTP sessions.
        var before = coordinator.GetSessionStatistics();
        await Session(listeners.Raw[0].ListenPort, Line("EHLO one.test"), Line("NOOP"));
        await Session(listeners.Raw[0].ListenPort, Line("EHLO two.test"));
        var after = coordinator.GetSessionStatistics();
        // Both sessions still count as active after their connections closed; sessions persist
        // until cleanup removes them.
        Assert.Equal(before.TotalActiveSessions + 2, after.TotalActiveSessions);
        Assert.Equal(before.TotalCommandsProcessed + 3, after.TotalCommandsProcessed);
        Assert.Equal(before.ProtocolCounts.GetValueOrDefault(ProtocolType.Smtp) + 2, after.ProtocolCounts[ProtocolType.Smtp]);
    }

    [Fact]
    public async Task Sessions_idle_past_thirty_minutes_are_removed_by_the_cleanup_timer()
    {
        var coordinator = factory.Get<ProtocolCoordinationService>();
        // The session id is passed explicitly here, so each id names one known session in the
        // dictionary read below.
        await coordinator.ProcessProtocolDataAsync(Line("EHLO idle.test"), "idle", IPAddress.Loopback, 1, 1);
        await coordinator.ProcessProtocolDataAsync(Line("EHLO busy.test"), "busy", IPAddress.Loopback, 1, 1);
        // Reflection reaches the private session map and cleanup method, so renaming either breaks
        // this test.
        var sessions = (ConcurrentDictionary<string, ProtocolSession>)typeof(ProtocolCoordinationService)
            .GetField("_activeSessions", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(coordinator)!;
        // 31 and 29 minutes ago fall on either side of the 30-minute idle limit.
        sessions["idle"].LastActivity = DateTime.UtcNow.AddMinutes(-31);
        sessions["busy"].LastActivity = DateTime.UtcNow.AddMinutes(-29);
        // The timer callback is invoked directly with a null state instead of waiting for the
        // timer to fire.
        typeof(ProtocolCoordinationService).GetMethod("CleanupExpiredSessions", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(coordinator, [null]);
        Assert.False(sessions.ContainsKey("idle"));
        Assert.True(sessions.ContainsKey("busy"));
    }

    [Fact]
    public async Task Protocols_are_detected_from_the_first_chunk_and_only_configured_ones_are_served()
    {
        var listeners = await ProgramListeners.StartAsync(factory);
        var coordinator = factory.Get<ProtocolCoordinationService>();
        // A fresh GUID per call makes every chunk the first of its session, which is where
        // detection happens. The last argument, the port, selects the rules that apply.
        async Task<ProtocolProcessingResult> Send(int port, byte[] data) => await coordinator.ProcessProtocolDataAsync(data, Guid.NewGuid().ToString(), IPAddress.Loopback, 1, port);
        var tcp = listeners.Raw[6].ListenPort;
        // The plain-TCP rule takes what is detected as another protocol too; HTTP and TLS pass through.
        Assert.Equal(ProtocolType.Smtp, (await Send(tcp, Line("EHLO x"))).Protocol);
        // An HTTP request line is marked for passthrough instead of conversion, even on the
        // plain-TCP port.
        Assert.True((await Send(tcp, Line("GET / HTTP/1.1"))).RequiresPassthrough);
        Assert.True((await Send(tcp, [0x16, 0x03, 0x03, 0x00])).RequiresPassthrough);
        // "USER" fits POP3 and FTP, a TLS handshake HTTPS and SMTPS: the port's rules decide; a port without a rule for any answers 503.
        var ftp = await Send(listeners.Raw[3].ListenPort, Line("USER bob"));
        // On the FTP port, the port's rule takes USER as FTP and sends the whole line as the
        // command.
        Assert.StartsWith("200 raw HTTP/1.1 /api/protocol/ftp/command {\"command\":\"USER bob\"", Encoding.UTF8.GetString(ftp.ResponseData));
        // A TLS-enabled SMTP configuration on a fresh port is stored only around one send and
        // deleted afterwards, so the other tests never see it.
        var smtps = MailServerProxyConfiguration.CreateSmtpProxy("mail.proxy.test", LiveHttpServer.FreePort(), "127.0.0.1", listeners.Raw[0].Backends[0].Port, enableTls: true);
        await factory.Get<ProxyService>().CreateProxyConfigurationAsync(smtps);
        // The SMTPS count is read before the send so that the assertion can expect exactly one
        // more.
        var secure = coordinator.GetSessionStatistics().ProtocolCounts.GetValueOrDefault(ProtocolType.Smtps);
        await Send(smtps.ListenPort, [0x16, 0x03, 0x03, 0x00]);
        await factory.Get<ProxyService>().DeleteProxyConfigurationAsync(smtps.Id);
        Assert.Equal(secure + 1, coordinator.GetSessionStatistics().ProtocolCounts[ProtocolType.Smtps]);
        // The SMTP port has no rule for a command that fits POP3 or FTP, so it answers 503 without
        // calling the backend.
        Assert.Equal("503 Service unavailable\r\n", Encoding.UTF8.GetString((await Send(listeners.Raw[0].ListenPort, Line("USER bob"))).ResponseData));
    }

    [Theory]
    [InlineData(404, "550 gone\r\n", "a2 NO gone\r\n", "-ERR gone\r\n")]
    [InlineData(500, "421 gone\r\n", "a2 NO gone\r\n", "-ERR Server error gone\r\n")]
    [InlineData(418, "550 gone\r\n", "a2 NO gone\r\n", "-ERR gone\r\n")]
    [InlineData(502, "421 gone\r\n", "a2 NO gone\r\n", "-ERR gone\r\n")]
    [InlineData(202, "250 gone\r\n", "a2 OK gone\r\n", "+OK gone\r\n")]
    public async Task Backend_statuses_map_to_the_protocols_reply_codes(int status, string smtp, string imap, string pop3)
    {
        // The backend always answers with the body "gone" and the row's status code.
        using var backend = new LiveHttpServer("gone"u8.ToArray()) { StatusCode = status };
        var converter = factory.Get<ProtocolConverterService>();
        // Listen port 1 never matters here, because the converter is called directly with the
        // backend's host and port.
        foreach (var (config, command, expected) in new[] {
            (MailServerProxyConfiguration.CreateSmtpProxy("mail.test", 1, "127.0.0.1", backend.Port), "RCPT TO:<b@mail.test>", smtp),
            (MailServerProxyConfiguration.CreateImapProxy("mail.test", 1, "127.0.0.1", backend.Port), "a2 SELECT INBOX", imap),
            (MailServerProxyConfiguration.CreatePop3Proxy("mail.test", 1, "127.0.0.1", backend.Port), "RETR 1", pop3) })
        {
            using var response = await converter.ConvertProtocolAsync(Line(command), config.ProtocolConversion!, config.MailServerConversion!, "127.0.0.1", backend.Port);
            // The original command is passed back in so that the reply can reuse its IMAP tag,
            // here a2.
            Assert.Equal(expected, Encoding.UTF8.GetString(await converter.ConvertHttpToTargetProtocolAsync(response, config.ProtocolConversion!, config.MailServerConversion!, command)));
        }
    }
}
