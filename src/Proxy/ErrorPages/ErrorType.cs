/*
 * Kinds of failure an error page can describe. ProxyFailed has the value 0, so it is what an unset
 * ErrorType holds.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using TorroZo.Common.Security;
using TorroZo.Services.Kortex.Configuration;
using TorroZo.Services.Kortex.Logging;
using System.Dynamic;
namespace TorroZo.Services.Kortex.Proxy.ErrorPages;

public enum ErrorType
{
    ProxyFailed,
    AllTargetsFailed,
    SecurityBlocked,
    DdosBlocked,
    GeoBlocked,
    NotFound,
    Timeout,
    SslError,
    ConnectionRefused,
    DnsError,
    InternalError
}
