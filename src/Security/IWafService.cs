/*
 * Declares a web application firewall contract that analyzes one ASP.NET Core HttpContext per call
 * and returns a WafAnalysisResult.
 */
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.Http;
using TorroZo.Services.Kortex.Configuration;
using TorroZo.Services.Kortex.GeoLocation;
using System.Buffers.Binary;
using System.Numerics;

namespace TorroZo.Services.Kortex.Security;

public interface IWafService : IOEliteService
{
    Task InitializeAsync();
    Task<WafAnalysisResult> AnalyzeRequestAsync(HttpContext context);
}
