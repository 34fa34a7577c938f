// Stand-in for the Certes ACME library (not served). UnifiedCertificateManagementService only declares
// fields of these two types and never uses them; the program's ACME client is AcmeClientService.
namespace Certes
{
    /// <summary>An ACME server session.</summary>
    public class AcmeContext { }
}

namespace Certes.Acme
{
    /// <summary>An ACME account of a session.</summary>
    public interface IAccountContext { }
}
