/*
 * Finds the subtenant id. It prefers the value UserIdProvider derives from the user id and falls
 * back to a field of the client certificate's subject. An exception on either path is logged and
 * becomes an empty string, so callers get no exception and must treat empty as not found.
 */
using Microsoft.Extensions.Logging;
using System.Security.Cryptography.X509Certificates;

namespace BelneVan.Adem.Agents.Configuration;

public sealed class SubtenantIdProvider
{
    private readonly ILogger logger;
    private readonly UserIdProvider userIdProvider;
    private readonly CertificateProvider certificateProvider;

    public SubtenantIdProvider(ILogger<SubtenantIdProvider> logger, UserIdProvider userIdProvider, CertificateProvider certificateProvider)
    {
        this.logger = logger;
        this.userIdProvider = userIdProvider;
        this.certificateProvider = certificateProvider;
    }

    public string GetSubtenantId()
    {
        try
        {
            string subtenantId = userIdProvider.GetSubtenantIdFromUserId();
            // A whitespace-only id counts as missing, so the certificate is consulted in that case
            // too.
            if (string.IsNullOrWhiteSpace(subtenantId))
                subtenantId = GetSubtenantIdFromClientCertificate();

            return subtenantId;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error occurred getting subtenant-id.");
            return string.Empty;
        }
    }

    /// <summary>
    /// Decodes the subject with comma separators and splits it into trimmed parts. It takes the
    /// first part starting with either OID prefix, and the text after the first '=' is the id. For
    /// example, a part "prefix=abc" yields "abc". If no part matches, or the id is blank, it logs
    /// an error and returns empty.
    /// </summary>
    private string GetSubtenantIdFromClientCertificate()
    {
        X509Certificate2 cert = certificateProvider.GetClientCertificate();
        string? subject = cert.SubjectName.Decode(X500DistinguishedNameFlags.UseCommas);
        const string oidDemSubtenantId = "OID.1.3.6.1.4.1.25461.4.49.2=";
        const string oidEucSubtenantId = "OID.1.3.6.1.4.1.25461.4.49.4=";

        var subject_fields =
            subject!.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .FirstOrDefault(p => p.StartsWith(oidDemSubtenantId) || p.StartsWith(oidEucSubtenantId))
            ?.Split('=', 2, StringSplitOptions.TrimEntries);

        if (subject_fields == null || string.IsNullOrWhiteSpace(subject_fields[1]))
        {
            logger.LogError("Error getting subtenant-id from certificate subject '{subject}'", subject);
            return string.Empty;
        }

        return subject_fields[1];
    }
}
