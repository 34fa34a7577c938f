/*
 * Declares DNS response codes and a contract for looking up and storing zones.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Hosting;
using TorroZo.Services.Kortex.Configuration;
using TorroZo.Common.Kortex.Dns;
using System.Net;
using System.Net.Sockets;

namespace TorroZo.Services.Kortex.Dns;

public enum DnsResponseCode
{
    /// <summary>
    /// NoError through Refused take the values 0 to 5, matching the DNS RCODE numbers;
    /// ServerFailure is an alias of ServFail.
    /// </summary>
    NoError,
    FormErr,
    ServFail,
    NxDomain,
    NotImp,
    Refused,
    ServerFailure = ServFail
}

/// <summary>
/// Resolves and stores DNS zones
/// </summary>
public interface IDnsZoneResolver
{
    Task<Zone> GetZoneAsync(string zoneName);
    Task AddOrUpdateZoneAsync(Zone zone);
}
