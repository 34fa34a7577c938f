/*
 * Kinds of challenge that can be put to a suspect client: a script check, a captcha or a delay.
 */
using System.Net.Http;
using Microsoft.CodeAnalysis;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using TorroZo.Services.Kortex.Configuration;
using System.Text.Json;
using System.IO.Compression;

namespace TorroZo.Services.Kortex.Security;

public enum ChallengeType
{
    JavaScript,
    Captcha,
    RateDelay
}
