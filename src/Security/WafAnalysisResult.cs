namespace TorroZo.Services.Kortex.Security;

/// <summary>What IWafService.AnalyzeRequestAsync answers; nothing reads a member of it.</summary>
public class WafAnalysisResult
{
}
