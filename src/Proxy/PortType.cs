/*
 * Protocol kind of a listening proxy port. Mixed is a separate value beside the single-protocol
 * ones, not a combination of flags.
 */
using System.Collections.Concurrent;
using System.Net.Sockets;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using TorroZo.Common.Kortex.Authentication;
using TorroZo.Common.Kortex.Proxy;
using TorroZo.Services.Kortex.Configuration;
using TorroZo.Services.Kortex.Infrastructure;

namespace TorroZo.Services.Kortex.Proxy;

public enum PortType
{
    Http,
    Https,
    Tcp,
    Udp,
    Mixed
}
