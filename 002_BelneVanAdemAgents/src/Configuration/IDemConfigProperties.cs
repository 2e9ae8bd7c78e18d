/*
 * Contract for the DEM Config settings: certificate paths, server and endpoint addresses, the
 * feature list and reboot state. ClearRegistrationInfo removes stored registration values.
 */
namespace BelneVan.Adem.Agents.Configuration;

public interface IDemConfigProperties : IDisposable
{
    string ClientCertificateFilePath { get; }
    string PrismaAccessAgentClientCertificateFilePath { get; }
    string EnabledFeatures { get; set; }
    string Server { get; set; }
    string UpdaterUrl { get; set; }
    string FeaturesUrl { get; set; }
    string RegisteredAgainstPrismaAccessEnvironment { get; set; }
    void ClearRegistrationInfo();
    string BiosSerialNumber { get; }
    string MtlsEndpoint { get; set; }
    string JwtEndpoint { get; set; }
    bool PendingRebootForInstall { get; set; }
    string? RebootRequiredSince { get; set; }
}
