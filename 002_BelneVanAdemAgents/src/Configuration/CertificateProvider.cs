using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace BelneVan.Adem.Agents.Configuration;

/// <summary>
/// Provides the client certificate used for communicating with the cluster.
/// </summary>
public class CertificateProvider
{
    private readonly ILogger logger;
    private readonly UserIdProvider userIdProvider;

    /// <summary>
    /// Constructor.
    /// </summary>
    public CertificateProvider(ILogger<CertificateProvider> logger, UserIdProvider userIdProvider)
    {
        this.logger = logger;
        this.userIdProvider = userIdProvider;
    }

    private static string GetClientCertificatePath()
    {
        using var registry = new RegistryStore(RegistryHive.LocalMachine);
        if (registry.IsPrismaAccessAgentEnabled || !registry.IsGlobalProtectInstalled)
        {
            // find certificate file; throw if not exists
            var paaFilePath = Path.GetFullPath(registry.DemConfig.PrismaAccessAgentClientCertificateFilePath);
            if (!File.Exists(paaFilePath))
            {
                if (registry.IsPrismaAccessAgentEnabled)
                    throw new FileNotFoundException("Prisma Access Agent is enabled but it's certificate file '$" + paaFilePath + "' cannot be found");
                else
                    throw new FileNotFoundException("Prisma Access Agent is not enabled and GlobalProtect is not installed and the Prisma Access Agent certificate file '$" + paaFilePath + "' cannot be found");
            }
            return paaFilePath;
        }
        else
        {
            // find certificate file; throw if not exists
            var gpFilePath = Path.GetFullPath(registry.DemConfig.ClientCertificateFilePath);
            if (!File.Exists(gpFilePath))
            {
                throw new FileNotFoundException("Global Protect is enabled but it's certificate file '$" + gpFilePath + "' cannot be found");
            }
            return gpFilePath;
        }
    }

    // Open the cert file with full file sharing (read + write + delete) and copy
    // its bytes into memory. Nothing holds the file handle after this returns, so Go can
    // freely rewrite the cert on disk without competing with our reads.
    private static byte[] ReadCertificateBytesShared(string path)
    {
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        using var ms = new MemoryStream();
        fs.CopyTo(ms);
        return ms.ToArray();
    }

    internal static void EnsurePassphrasePresent(ILogger logger, string? password, string path)
    {
        // Go's API server rewrites GP-CyberResearchClient.pfx after invoking getClientCertPassword;
        // accepted passphrases may not match the new PFX. Skip loading until a real passphrase is published.
        if (string.IsNullOrEmpty(password))
        {
            logger.LogWarning("CDL client certificate passphrase (cc-id) is empty; skipping load of {path} until GP publishes a valid passphrase.", path);
            throw new InvalidOperationException($"CDL client certificate passphrase (cc-id) is empty; skipping load of '{path}' until GP publishes a valid passphrase.");
        }
    }

    /// <summary>
    /// Returns the X509Certificate2 with full cert chain. Uses PAA when
    /// <c>IsPrismaAccessAgentEnabled</c> is set or GP is not installed; otherwise GP.
    /// The on-disk file is read with shared file permissions so GP Setup can keep using it concurrently.
    /// </summary>
    /// <exception cref="FileNotFoundException">Thrown if the certificate file is not found.</exception>
    public X509Certificate2 GetClientCertificate()
    {
        var filePath = GetClientCertificatePath();
        var password = userIdProvider.GetCertificatePassword();
        EnsurePassphrasePresent(logger, password, filePath);

        logger.LogInformation("Attempting to load client certificate at path {path}.", filePath);
        var bytes = ReadCertificateBytesShared(filePath);

        try
        {
            var certificate = new X509Certificate2(bytes, password, X509KeyStorageFlags.DefaultKeySet);
            logger.LogInformation("Loaded CDL client cert via shared read ({bytes} bytes) from {path}.", bytes.Length, filePath);
            return certificate;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to load CDL client cert from {path} ({bytes} bytes); GP cert file and cc-id passphrase may be out of sync.", filePath, bytes.Length);
            throw;
        }
    }

    /// <summary>
    /// Returns all certificates in the client certificate file as a collection.
    /// </summary>
    public X509Certificate2Collection GetServerCertificateAnchors()
    {
        var filePath = GetClientCertificatePath();
        var password = userIdProvider.GetCertificatePassword();
        EnsurePassphrasePresent(logger, password, filePath);

        logger.LogInformation("Attempting to load client certificate at path {path} to retrieve anchors.", filePath);
        var anchors = new X509Certificate2Collection();
        var bytes = ReadCertificateBytesShared(filePath);
        try
        {
            // EphemeralKeySet: only the trust anchors returned to the caller need to outlive
            // this method, and we never use the leaves' private keys here.
            anchors.Import(bytes, password, X509KeyStorageFlags.EphemeralKeySet);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to load CDL cert anchors from {path} ({bytes} bytes); GP cert file and cc-id passphrase may be out of sync.", filePath, bytes.Length);
            throw;
        }

        if (anchors.IsEmpty())
        {
            throw new FileNotFoundException("No valid certificate found in file: " + filePath);
        }

        logger.LogInformation("Loaded CDL cert anchors via shared read ({bytes} bytes, {count} cert(s)) from {path}.", bytes.Length, anchors.Count, filePath);

        return new X509Certificate2Collection(anchors);
    }

    /// <summary>
    /// Splits the ADEM PFX into self-signed roots (pinned by the CustomRootTrust chain policy)
    /// and every other cert (leaf + any CA intermediates, returned as chain candidates so
    /// the chain builder can walk Leaf → Intermediate → Root).
    /// </summary>
    /// <returns>
    /// A tuple of (customRoots, chainCandidates). <c>CustomRoots</c> is intended
    /// to be passed directly to <c>X509ChainPolicy.CustomTrustStore</c> with
    /// <c>ChainTrustMode.CustomRootTrust</c>; <c>ChainCandidates</c> goes into
    /// <c>X509ChainPolicy.ExtraStore</c>.
    /// </returns>
    public (X509Certificate2Collection CustomRoots, X509Certificate2Collection ChainCandidates) GetServerTrustAnchors()
    {
        // filePath is only needed for log correlation; GetServerCertificateAnchors re-resolves it
        // and does the actual read, so the small extra registry hit is on log paths only.
        var filePath = GetClientCertificatePath();
        var allCerts = GetServerCertificateAnchors();

        var customRoots = new X509Certificate2Collection();   // self-signed → goes into CustomRootTrust pin
        var chainCandidates = new X509Certificate2Collection();  // everything else (leaf + CA intermediates)

        foreach (var cert in allCerts)
        {
            // Span.SequenceEqual on byte spans avoids allocating a byte[] per cert just for the comparison.
            if (cert.SubjectName.RawData.AsSpan().SequenceEqual(cert.IssuerName.RawData))
                customRoots.Add(cert);
            else
                chainCandidates.Add(cert);
        }

        if (customRoots.Count == 0)
            throw new InvalidOperationException($"ADEM certificate bundle '{filePath}' contains no self-signed root CA; cannot build a CustomRootTrust pin. Verify the GP/PAA CDL PFX includes the issuing root.");

        logger.LogInformation("Loaded ADEM trust anchors from {path}: {roots} root(s), {intermediates} intermediate/leaf cert(s).",
            filePath, customRoots.Count, chainCandidates.Count);

        return (customRoots, chainCandidates);
    }
}
