using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace TorroZo.Services.Kortex.Protocols;

/// <summary>
/// Members follow the order of the IMAP session lifecycle, starting at NotAuthenticated = 0.
/// </summary>
public enum ImapSessionState
{
    NotAuthenticated,
    Authenticated,
    Selected,
    Logout
}

/// <summary>
/// Members follow the order of the SMTP command sequence, from connection through to DATA.
/// </summary>
public enum SmtpSessionState
{
    Connected,
    Authenticated,
    MailFrom,
    RcptTo,
    Data
}

/// <summary>
/// SMTP on a mail proxy port: each command is posted to the configured HTTP backend by ProtocolConverterService,
/// and the backend's answer, in SMTP form, is the reply.
/// </summary>
public class SmtpProtocolService(TorroZo.Services.Kortex.Proxy.ProtocolConverterService converter, ILogger<SmtpProtocolService> logger)
{
    public Task InitializeAsync()
    {
        logger.LogInformation("SMTP protocol service initialized");
        return Task.CompletedTask;
    }

    public Task<string> ProcessSmtpCommandAsync(string command, string sessionId, System.Net.IPAddress clientIp,
        TorroZo.Common.Kortex.Proxy.ProtocolConversionConfig config, TorroZo.Common.Kortex.Proxy.MailServerConversionConfig mailConfig,
        string backendHost, int backendPort)
        => MailCommandRelay.RelayAsync(converter, command, config, mailConfig, backendHost, backendPort);
}

/// <summary>IMAP on a mail proxy port, relayed to the HTTP backend the same way as SMTP.</summary>
public class ImapProtocolService(TorroZo.Services.Kortex.Proxy.ProtocolConverterService converter, ILogger<ImapProtocolService> logger)
{
    public Task InitializeAsync()
    {
        logger.LogInformation("IMAP protocol service initialized");
        return Task.CompletedTask;
    }

    public Task<string> ProcessImapCommandAsync(string command, string sessionId, System.Net.IPAddress clientIp,
        TorroZo.Common.Kortex.Proxy.ProtocolConversionConfig config, TorroZo.Common.Kortex.Proxy.MailServerConversionConfig mailConfig,
        string backendHost, int backendPort)
        => MailCommandRelay.RelayAsync(converter, command, config, mailConfig, backendHost, backendPort);
}

internal static class MailCommandRelay
{
    /// <summary>One command to an HTTP call on the backend, and its answer back to the wire reply.</summary>
    public static async Task<string> RelayAsync(TorroZo.Services.Kortex.Proxy.ProtocolConverterService converter, string command,
        TorroZo.Common.Kortex.Proxy.ProtocolConversionConfig config, TorroZo.Common.Kortex.Proxy.MailServerConversionConfig mailConfig,
        string backendHost, int backendPort)
    {
        using var response = await converter.ConvertProtocolAsync(System.Text.Encoding.UTF8.GetBytes(command), config, mailConfig, backendHost, backendPort);
        return System.Text.Encoding.UTF8.GetString(await converter.ConvertHttpToTargetProtocolAsync(response, config, mailConfig, command));
    }
}

/// <summary>An SMTP command line: the verb (upper case) and the rest.</summary>
public class SmtpCommand
{
    public string Command { get; set; } = string.Empty;
    public string Parameters { get; set; } = string.Empty;
}

/// <summary>A POP3 command line: the verb (upper case) and the rest.</summary>
public class Pop3Command
{
    public string Command { get; set; } = string.Empty;
    public string Parameters { get; set; } = string.Empty;
}

/// <summary>An IMAP command line: the client's tag, the verb (upper case) and the rest.</summary>
public class ImapCommand
{
    public string Tag { get; set; } = string.Empty;
    public string Command { get; set; } = string.Empty;
    public string Parameters { get; set; } = string.Empty;
}
