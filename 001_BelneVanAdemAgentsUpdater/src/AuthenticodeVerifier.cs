using System.Formats.Asn1;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Logging;

namespace BelneVan.Adem.Agents.Updater;

/// <summary>
/// P/Invokes <c>WinVerifyTrust</c> with the generic Authenticode policy and pins the signer's identity:
/// the certificate subject <c>Organization</c> (O=) must be on the hardcoded allowlist and the
/// issuing CA's SHA-256 thumbprint must also be on the hardcoded allowlist. Authenticode alone
/// accepts any publisher key that validates against the OS trust store, so identity pinning
/// keeps a signature from any other publisher from being accepted as a
/// &quot;signed by BelneVan&quot; installer.
/// </summary>
internal static class AuthenticodeVerifier
{
    private static readonly Guid WintrustActionGenericVerifyV2 =
        new("00AAC56B-CD44-11D0-8CC2-00C04FC295EE");
    private static readonly HashSet<string> AllowedSubjectOrganizations =
        new(StringComparer.Ordinal)
        {
            "BelneVan, Inc",
        };
    private static readonly HashSet<string> AllowedIssuerThumbprintsSha256 =
        new(StringComparer.OrdinalIgnoreCase)
        {
            "46011EDE1C147EB2BC731A539B7C047B7EE93E48B9D3C3BA710CE132BBDFAC6B",
        };

    internal static void Verify(ILogger logger, string filePath)
    {
        WINTRUST_FILE_INFO fileInfo = new()
        {
            cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(),
            pcwszFilePath = filePath,
            hFile = IntPtr.Zero,
            pgKnownSubject = IntPtr.Zero
        };

        IntPtr pFileInfo = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_FILE_INFO>());
        try
        {
            Marshal.StructureToPtr(fileInfo, pFileInfo, false);
            try
            {
                WINTRUST_DATA wintrustData = new()
                {
                    cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>(),
                    pPolicyCallbackData = IntPtr.Zero,
                    pSIPClientData = IntPtr.Zero,
                    dwUIChoice = 2, // NONE – no UI
                    fdwRevocationChecks = 0, // NONE – no network revocation check
                    dwUnionChoice = 1, // FILE
                    pFile = pFileInfo,
                    dwStateAction = 1, // WTD_STATEACTION_VERIFY
                    hWVTStateData = IntPtr.Zero,
                    pwszURLReference = IntPtr.Zero,
                    dwProvFlags = 0x00001000, // CACHE_ONLY_URL_RETRIEVAL
                    dwUIContext = 0,
                    pSignatureSettings = IntPtr.Zero
                };

                Guid actionV2 = WintrustActionGenericVerifyV2;
                uint result = WinVerifyTrust(IntPtr.Zero, ref actionV2, ref wintrustData);

                // Always call WTD_STATEACTION_CLOSE (2) to release internal WinTrust resources.
                wintrustData.dwStateAction = 2;
                WinVerifyTrust(IntPtr.Zero, ref actionV2, ref wintrustData);

                if (result != 0)
                {
                    throw new SecurityException(
                        $"Authenticode verification failed for '{filePath}' (HRESULT 0x{result:X8}). " +
                        "The installer must carry a valid BelneVan signature.");
                }
            }
            finally
            {
                Marshal.DestroyStructure<WINTRUST_FILE_INFO>(pFileInfo);
            }
        }
        finally
        {
            Marshal.FreeHGlobal(pFileInfo);
        }

        VerifySignerIdentity(logger, filePath);
    }

    /// <summary>
    /// Pins the signer's identity. Two artifacts must match the hardcoded allowlists:
    /// <list type="bullet">
    /// <item>
    /// The subject <c>Organization</c> (O=) RDN; multi-valued RDNs are skipped.
    /// </item>
    /// <item>The issuing CA's SHA-256 thumbprint, captured from the chain rebuilt by <see cref="X509Chain"/>.</item>
    /// </list>
    /// Every rejection throws <see cref="SecurityException"/>.
    /// </summary>
    private static void VerifySignerIdentity(ILogger logger, string filePath)
    {
        // Reject up-front if no thumbprints are configured - never take a signature on faith.
        if (AllowedIssuerThumbprintsSha256.Count == 0)
        {
            throw new SecurityException(
                "AuthenticodeVerifier has no pinned issuer thumbprints configured; refusing to run an unverified installer.");
        }

        X509Certificate2 cert;
        try
        {
            var raw = X509Certificate.CreateFromSignedFile(filePath);
            cert = new X509Certificate2(raw);
        }
        catch (CryptographicException ex)
        {
            throw new SecurityException($"Failed to read Authenticode certificate from '{filePath}'.", ex);
        }

        using (cert)
        {
            // --- Subject Organization (O=) ---
            string? matchedOrg = null;
            foreach (var rdn in cert.SubjectName.EnumerateRelativeDistinguishedNames(reversed: true))
            {
                // An RDN (Relative Distinguished Name, RFC 5280) is a SET OF attribute-value
                // assertions; multi-valued DNs (e.g. "CN=foo+O=bar+L=baz") encode multiple
                // AttributeTypeAndValues in the same RDN. .NET gives us each RDN's raw DER;
                // OIDs: Organization (2.5.4.10, RFC 5280 §5.2.4), Common Name (2.5.4.3, RFC 5280 §5.2.3).
                var reader = new AsnReader(rdn.RawData, AsnEncodingRules.DER);
                var ava = reader.ReadSetOf();
                var value = ava.ReadEncodedValue();
                if (ava.HasData)
                {
                    continue; // more AVAs in this RDN - not supported by Authenticode subjects
                }

                var inner = new AsnReader(value, AsnEncodingRules.DER);
                var seq = inner.ReadSequence();
                var oid = seq.ReadObjectIdentifier();

                if (oid != "2.5.4.10") // Organization - Authenticode subject O must be exactly one of the allowed values
                {
                    continue;
                }

                var tag = seq.PeekTag();
                if (tag.TagClass != TagClass.Universal)
                {
                    continue;
                }

                var organization = seq.ReadCharacterString(
                    (UniversalTagNumber)tag.TagValue);
                if (organization is not null && AllowedSubjectOrganizations.Contains(organization))
                {
                    matchedOrg = organization;
                    break;
                }
            }

            if (matchedOrg is null)
            {
                throw new SecurityException(
                    $"Installer '{filePath}' is Authenticode-signed but the signer's Organization " +
                    $"is not BelneVan (subject: {cert.Subject}).");
            }

            // --- Issuing CA thumbprint ---
            // Rebuild the chain WITHOUT revocation (matching the check WinVerifyTrust ran above),
            // take chainElements[1] - the issuing CA - and pin its SHA-256 thumbprint.
            using var chain = new X509Chain();
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            var chainBuilt = chain.Build(cert);
            if (!chainBuilt || chain.ChainElements.Count < 2)
            {
                throw new SecurityException(
                    $"Could not rebuild the signing chain for '{filePath}' to identify the issuing CA " +
                    $"(elements={chain.ChainElements.Count}, " +
                    $"status=[{string.Join(", ", chain.ChainStatus.Select(s => s.Status))}]).");
            }

            var issuerCert = chain.ChainElements[1].Certificate;
            var thumbprint = issuerCert.GetCertHashString(HashAlgorithmName.SHA256);
            if (!AllowedIssuerThumbprintsSha256.Contains(thumbprint))
            {
                throw new SecurityException(
                    $"Installer '{filePath}' is signed with O='{matchedOrg}' but the issuing CA " +
                    $"is not on the pinned allowlist (issuer: {issuerCert.Subject}, sha256: {thumbprint}).");
            }

            logger.LogInformation(
                "Authenticode signer identity verified for '{filePath}': O='{org}', leaf={leafThumb}, issuer='{issuer}' ({issuerThumb}).",
                filePath,
                matchedOrg,
                cert.GetCertHashString(HashAlgorithmName.SHA256),
                issuerCert.Subject,
                thumbprint);
        }
    }

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
    private static extern uint WinVerifyTrust(IntPtr hwnd, ref Guid pgActionID, ref WINTRUST_DATA pWVTData);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WINTRUST_DATA
    {
        public uint cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public IntPtr pFile;
        public uint dwStateAction;
        public IntPtr hWVTStateData;
        public IntPtr pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public IntPtr pSignatureSettings;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WINTRUST_FILE_INFO
    {
        public uint cbStruct;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }
}
