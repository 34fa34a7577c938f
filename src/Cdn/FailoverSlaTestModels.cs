/*
 * Data holders for failover SLA test runs, with no behavior of their own. A report carries summary
 * figures and four lists of per-test results, one list per phase. Each result records, for one
 * client IP and scenario, the timings, the outcome and the chosen region.
 */
using TorroZo.Services;
using TorroZo.Services.Kortex;

namespace TorroZo.Services.Kortex.Cdn;

/// <summary>
/// Comprehensive test report for CDN failover SLA validation
/// </summary>
public class FailoverSlaTestReport
{
    public string Domain { get; set; } = string.Empty;
    public DateTime TestStartedAt { get; set; }
    public DateTime TestCompletedAt { get; set; }
    public TimeSpan TotalTestDuration { get; set; }
    /// <summary>
    /// Held as a TimeSpan while the response-time fields below are counts of milliseconds, so
    /// comparing them needs a conversion.
    /// </summary>
    public TimeSpan SlaRequirement { get; set; }
    public int TestIterations { get; set; }
    public int TotalTests { get; set; }
    public int SuccessfulTests { get; set; }
    public int SlaCompliantTests { get; set; }
    public double OverallSlaCompliance { get; set; }
    public double OverallSuccessRate { get; set; }
    public double AverageResponseTimeMs { get; set; }
    public int MinResponseTimeMs { get; set; }
    public int MaxResponseTimeMs { get; set; }
    public double MedianResponseTimeMs { get; set; }
    public double P95ResponseTimeMs { get; set; }
    public double P99ResponseTimeMs { get; set; }
    public List<string> TestClientIps { get; set; } = new();
    /// <summary>
    /// Each result list starts empty rather than null, so results can be appended without a null
    /// check.
    /// </summary>
    public List<FailoverTestResult> BaselineResults { get; set; } = new();
    public List<FailoverTestResult> FailureScenarioResults { get; set; } = new();
    public List<FailoverTestResult> LoadTestResults { get; set; } = new();
    public List<FailoverTestResult> RecoveryResults { get; set; } = new();
    public int ExcellentPerformanceCount { get; set; }
    public int GoodPerformanceCount { get; set; }
    public int AcceptablePerformanceCount { get; set; }
    public int PoorPerformanceCount { get; set; }
    public List<string> Recommendations { get; set; } = new();
    /// <summary>
    /// Unlike the other strings, this has no default and stays null unless set.
    /// </summary>
    public string ErrorMessage { get; set; }
}

/// <summary>
/// Individual test result for failover SLA validation
/// </summary>
public class FailoverTestResult
{
    public string TestId { get; set; } = string.Empty;
    public string Domain { get; set; } = string.Empty;
    public string ClientIp { get; set; } = string.Empty;
    public string TestScenario { get; set; } = string.Empty;
    public DateTime StartTime { get; set; }
    public DateTime EndTime { get; set; }
    /// <summary>
    /// Timings are whole milliseconds stored as int.
    /// </summary>
    public int FailoverDecisionTimeMs { get; set; }
    public int ContentDeliveryTimeMs { get; set; }
    public int TotalResponseTimeMs { get; set; }
    public bool MeetsSlaRequirement { get; set; }
    public bool IsSuccessful { get; set; }
    public bool ContentDelivered { get; set; }
    public string SelectedRegion { get; set; } = string.Empty;
    public bool ExpectedFailover { get; set; }
    /// <summary>
    /// Held as a string here, while GeographicFailoverDecision keeps FailoverReason as an enum, so
    /// a value copied across needs converting.
    /// </summary>
    public string FailoverReason { get; set; } = string.Empty;
    /// <summary>
    /// Has no default, so it is null unless a test sets it.
    /// </summary>
    public string ErrorMessage { get; set; }
}
