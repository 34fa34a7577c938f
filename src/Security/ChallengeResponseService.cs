/*
 * Issues browser challenges to clients and checks their answers. Each challenge is a
 * self-submitting proof-of-work page, an addition question or a timed wait, chosen from the reason
 * text. The expected answer is kept in the memory cache for five minutes, keyed by client IP and
 * challenge id. Verification consumes that entry and, on a correct and not-too-early answer, sets
 * a one-hour verified flag that IsIpVerified reads.
 */
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using TorroZo.Services;
using System.Security.Cryptography;

namespace TorroZo.Services.Kortex.Security;

/// <summary>
/// Challenge-response service for bot verification
/// Supports multiple challenge types including JavaScript, CAPTCHA, and rate-based delays
/// </summary>
public class ChallengeResponseService(IMemoryCache cache, ILogger<ChallengeResponseService> logger): IOEliteService
{
    private readonly IMemoryCache _cache = cache;
    private readonly ILogger<ChallengeResponseService> _logger = logger;

    public Task InitializeAsync()
    {
        _logger.LogInformation("Challenge-Response service initialized");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Generate a challenge for the client
    /// </summary>
    public async Task<ChallengeResult> GenerateChallengeAsync(string clientIp, string reason)
    {
        // The "N" format gives 32 hex digits with no dashes, which embed directly in the cache key
        // and the page markup.
        var challengeId = Guid.NewGuid().ToString("N");
        var challengeType = DetermineChallengeType(reason);
        
        var result = challengeType switch
        {
            ChallengeType.JavaScript => await GenerateJavaScriptChallengeAsync(challengeId),
            ChallengeType.Captcha => await GenerateCaptchaChallengeAsync(challengeId),
            ChallengeType.RateDelay => await GenerateRateDelayChallengeAsync(challengeId),
            _ => await GenerateJavaScriptChallengeAsync(challengeId)
        };

        // Store challenge for verification
        var cacheKey = $"challenge:{clientIp}:{challengeId}";
        // The key includes the IP, so an answer is accepted only when it comes from the IP the
        // challenge was issued to. NotBefore equals the creation time except for rate-delay
        // challenges.
        _cache.Set(cacheKey, new CachedChallenge
        {
            ChallengeId = challengeId,
            ClientIp = clientIp,
            ExpectedResponse = result.ExpectedResponse,
            CreatedAt = DateTime.UtcNow,
            NotBefore = DateTime.UtcNow + result.RequiredDelay,
            Reason = reason
        }, TimeSpan.FromMinutes(5));

        _logger.LogInformation("Generated {ChallengeType} challenge {ChallengeId} for IP {ClientIp}: {Reason}", 
            challengeType, challengeId, clientIp, reason);

        return result;
    }

    /// <summary>
    /// Verify challenge response
    /// </summary>
    public async Task<bool> VerifyChallengeAsync(string clientIp, string challengeId, string response)
    {
        var cacheKey = $"challenge:{clientIp}:{challengeId}";
        
        // The entry is removed before the answer is checked. Each challenge id allows exactly one
        // attempt, and a wrong or early answer requires a new challenge.
        if (_cache.TryGetValue<CachedChallenge>(cacheKey, out var challenge))
        {
            // Remove challenge after verification attempt
            _cache.Remove(cacheKey);
            
            // Enforces the server-side wait for rate-delay challenges. An answer posted before the
            // countdown ends fails even though its text matches.
            if (DateTime.UtcNow < challenge.NotBefore)
            {
                _logger.LogWarning("Challenge {ChallengeId} answered before its required delay for IP {ClientIp}",
                    challengeId, clientIp);
            }
            else if (challenge.ExpectedResponse == response)
            {
                // Mark IP as verified temporarily
                var verifiedKey = $"verified:{clientIp}";
                // The flag only lives in this process's memory cache for an hour. Separate
                // instances or a restart do not share it.
                _cache.Set(verifiedKey, true, TimeSpan.FromHours(1));
                
                _logger.LogInformation("Challenge {ChallengeId} verified successfully for IP {ClientIp}", 
                    challengeId, clientIp);
                return true;
            }
            else
            {
                _logger.LogWarning("Challenge {ChallengeId} verification failed for IP {ClientIp}. Expected: {Expected}, Got: {Response}", 
                    challengeId, clientIp, challenge.ExpectedResponse, response);
            }
        }
        else
        {
            _logger.LogWarning("Challenge {ChallengeId} not found or expired for IP {ClientIp}", 
                challengeId, clientIp);
        }

        return false;
    }

    /// <summary>
    /// Check if IP has been verified recently
    /// </summary>
    public bool IsIpVerified(string clientIp)
    {
        var verifiedKey = $"verified:{clientIp}";
        // Only the key's presence matters; the stored value is never read.
        return _cache.TryGetValue(verifiedKey, out _);
    }

    /// <summary>
    /// Generate JavaScript challenge that requires browser execution
    /// </summary>
    private async Task<ChallengeResult> GenerateJavaScriptChallengeAsync(string challengeId)
    {
        // The upper bound is exclusive, so the number lies in 1000–9998, within the 1000–9999
        // range the page script searches.
        var targetNumber = RandomNumberGenerator.GetInt32(1000, 9999);
        // The hash input is the challenge id directly followed by the decimal number. The script
        // below must build the same string to find a matching prefix.
        var targetHash = ComputeSha256Hash($"{challengeId}{targetNumber}");
        
        // The page brute-forces the number whose SHA-256 hex starts with the first six characters
        // of the target, then posts it as the response. Doubled braces are literal braces in the
        // interpolated string.
        var jsChallenge = $@"
<html>
<head><title>Security Verification</title></head>
<body>
<h2>Security Verification Required</h2>
<p>Please wait while we verify your browser...</p>
<script>
async function findHash() {{
    const challengeId = '{challengeId}';
    const target = '{targetHash.Substring(0, 6)}'; // First 6 chars

    for (let i = 1000; i < 10000; i++) {{
        const hash = await sha256(challengeId + i);
        if (hash.startsWith(target)) {{
            document.getElementById('solution').value = i;
            document.getElementById('challengeForm').submit();
            return;
        }}
    }}
}}

async function sha256(str) {{
    const digest = await crypto.subtle.digest('SHA-256', new TextEncoder().encode(str));
    return Array.from(new Uint8Array(digest)).map(b => b.toString(16).padStart(2, '0')).join('');
}}

setTimeout(findHash, 1000);
</script>
<form id='challengeForm' method='post' action='/challenge/verify'>
    <input type='hidden' name='challengeId' value='{challengeId}' />
    <input type='hidden' id='solution' name='response' value='' />
</form>
</body>
</html>";

        await Task.CompletedTask;
        
        return new ChallengeResult
        {
            ChallengeId = challengeId,
            ChallengeType = ChallengeType.JavaScript,
            Content = jsChallenge,
            ExpectedResponse = targetNumber.ToString()
        };
    }

    /// <summary>
    /// Generate simple CAPTCHA challenge
    /// </summary>
    private async Task<ChallengeResult> GenerateCaptchaChallengeAsync(string challengeId)
    {
        // Each operand lies in 1–19 because the upper bound is exclusive, so answers range from 2
        // to 38. For example, 7 and 12 expect the string "19".
        var firstNumber = RandomNumberGenerator.GetInt32(1, 20);
        var secondNumber = RandomNumberGenerator.GetInt32(1, 20);
        var answer = firstNumber + secondNumber;

        var captchaHtml = $@"
<html>
<head><title>Security Verification</title></head>
<body>
<h2>Security Verification Required</h2>
<p>Please solve this simple math problem to continue:</p>
<form method='post' action='/challenge/verify'>
    <p><strong>{firstNumber} + {secondNumber} = ?</strong></p>
    <input type='number' name='response' required />
    <input type='hidden' name='challengeId' value='{challengeId}' />
    <button type='submit'>Submit</button>
</form>
</body>
</html>";

        await Task.CompletedTask;

        return new ChallengeResult
        {
            ChallengeId = challengeId,
            ChallengeType = ChallengeType.Captcha,
            Content = captchaHtml,
            ExpectedResponse = answer.ToString()
        };
    }

    /// <summary>
    /// Generate rate-based delay challenge
    /// </summary>
    private async Task<ChallengeResult> GenerateRateDelayChallengeAsync(string challengeId)
    {
        // Example: a value of 9 shows a 9-second countdown and sets NotBefore 9 seconds after
        // issue. A client that posts "delay_completed" sooner is rejected by the NotBefore check.
        var delaySeconds = RandomNumberGenerator.GetInt32(5, 15); // 5-14 seconds delay
        
        var delayHtml = $@"
<html>
<head><title>Security Verification</title></head>
<body>
<h2>Rate Limiting Active</h2>
<p>Please wait <span id='countdown'>{delaySeconds}</span> seconds before continuing...</p>
<script>
let seconds = {delaySeconds};
const countdown = document.getElementById('countdown');

const timer = setInterval(() => {{
    seconds--;
    countdown.textContent = seconds;

    if (seconds <= 0) {{
        clearInterval(timer);
        document.getElementById('challengeForm').submit();
    }}
}}, 1000);
</script>
<form id='challengeForm' method='post' action='/challenge/verify'>
    <input type='hidden' name='challengeId' value='{challengeId}' />
    <input type='hidden' name='response' value='delay_completed' />
</form>
</body>
</html>";

        await Task.CompletedTask;

        return new ChallengeResult
        {
            ChallengeId = challengeId,
            ChallengeType = ChallengeType.RateDelay,
            Content = delayHtml,
            ExpectedResponse = "delay_completed",
            RequiredDelay = TimeSpan.FromSeconds(delaySeconds)
        };
    }

    /// <summary>
    /// Determine challenge type based on reason
    /// </summary>
    private ChallengeType DetermineChallengeType(string reason)
    {
        // Checked in order, so a reason containing both "high-risk" and "rate" gets the JavaScript
        // challenge. Matching ignores case, and a null reason would throw here.
        if (reason.Contains("high-risk", StringComparison.OrdinalIgnoreCase))
            return ChallengeType.JavaScript;
        
        if (reason.Contains("rate", StringComparison.OrdinalIgnoreCase))
            return ChallengeType.RateDelay;
        
        return ChallengeType.Captcha;
    }

    private string ComputeSha256Hash(string input)
    {
        using var sha256 = SHA256.Create();
        var hash = sha256.ComputeHash(System.Text.Encoding.UTF8.GetBytes(input));
        // Lowercase hex matches the format produced by the page's sha256 function, so the
        // six-character prefix comparison lines up.
        return Convert.ToHexString(hash).ToLower();
    }
}

/// <summary>
/// Challenge result information
/// </summary>
public class ChallengeResult
{
    public string ChallengeId { get; set; } = string.Empty;
    public ChallengeType ChallengeType { get; set; }
    public string Content { get; set; } = string.Empty;
    public string ExpectedResponse { get; set; } = string.Empty;
    /// <summary>
    /// Only rate-delay challenges set this; for the others it stays zero, so NotBefore is the
    /// creation time.
    /// </summary>
    internal TimeSpan RequiredDelay { get; set; } = TimeSpan.Zero;
}

/// <summary>
/// Cached challenge information for verification
/// </summary>
internal class CachedChallenge
{
    public string ChallengeId { get; set; } = string.Empty;
    public string ClientIp { get; set; } = string.Empty;
    public string ExpectedResponse { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
    /// <summary>
    /// Earliest UTC time at which VerifyChallengeAsync accepts an answer for this challenge.
    /// </summary>
    public DateTime NotBefore { get; set; }
    public string Reason { get; set; } = string.Empty;
}
