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
