/*
 * STAND-IN for the portal the updater talks to. It serves the files of one folder (the appcast,
 * installer files, the enabled features) over HTTP and over HTTPS, where only clients whose
 * certificate chains to its own test root are let in. At start it makes that root, a server
 * certificate for localhost and a client certificate whose subject carries the subtenant id, and
 * writes the client PFX (client certificate with its key, and the root) with its passphrase, the
 * cc-id, into the certificate folder, beside root.crt. Every request is printed and kept in Requests.
 */
using System.Collections.Concurrent;
using System.Formats.Asn1;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Server.Kestrel.Https;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Logging;

namespace BelneVan.Stubs.Portal;

public sealed class PortalServer : IAsyncDisposable
{
    private const string SubtenantIdOid = "1.3.6.1.4.1.25461.4.49.2";

    private readonly WebApplication app;

    public string HttpUrl { get; }
    public string HttpsUrl { get; }
    public string ClientCertificatePath { get; }
    public string ClientCertificatePassword { get; }
    public ConcurrentQueue<string> Requests { get; } = new();

    private PortalServer(string folder, string certificateFolder, string subtenantId, int httpPort, int httpsPort)
    {
        httpPort = httpPort == 0 ? FreePort() : httpPort;
        httpsPort = httpsPort == 0 ? FreePort() : httpsPort;
        HttpUrl = $"http://localhost:{httpPort}";
        HttpsUrl = $"https://localhost:{httpsPort}";

        var notBefore = DateTimeOffset.UtcNow.AddDays(-1);
        var notAfter = notBefore.AddYears(1);
        using var rootKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var rootRequest = new CertificateRequest("CN=BelneVan portal stand-in root", rootKey, HashAlgorithmName.SHA256);
        rootRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        rootRequest.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        var root = rootRequest.CreateSelfSigned(notBefore, notAfter);

        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("localhost");
        var serverCertificate = Issue(root, new X500DistinguishedName("CN=localhost"), "1.3.6.1.5.5.7.3.1", names.Build());

        var subject = new X500DistinguishedNameBuilder();
        subject.AddCommonName("BelneVan agent");
        subject.Add(SubtenantIdOid, subtenantId, UniversalTagNumber.UTF8String);
        using var clientCertificate = Issue(root, subject.Build(), "1.3.6.1.5.5.7.3.2", null);

        Directory.CreateDirectory(certificateFolder);
        ClientCertificatePath = Path.GetFullPath(Path.Join(certificateFolder, "client.pfx"));
        ClientCertificatePassword = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        File.WriteAllBytes(ClientCertificatePath, new X509Certificate2Collection { clientCertificate, root }.Export(X509ContentType.Pkcs12, ClientCertificatePassword)!);
        File.WriteAllText(Path.Join(certificateFolder, "cc-id"), ClientCertificatePassword);
        File.WriteAllText(Path.Join(certificateFolder, "root.crt"), root.ExportCertificatePem());

        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(kestrel =>
        {
            kestrel.ListenLocalhost(httpPort);
            kestrel.ListenLocalhost(httpsPort, listen => listen.UseHttps(https =>
            {
                https.ServerCertificate = serverCertificate;
                https.ClientCertificateMode = ClientCertificateMode.RequireCertificate;
                https.ClientCertificateValidation = (certificate, _, _) => ChainsTo(certificate, root);
            }));
        });
        app = builder.Build();
        app.Use(async (context, next) =>
        {
            var request = $"{context.Request.Scheme.ToUpperInvariant()} {context.Request.Method} {context.Request.Path}{context.Request.QueryString}";
            Requests.Enqueue(request);
            Console.WriteLine($"portal: {request}");
            await next();
        });
        app.UseStaticFiles(new StaticFileOptions
        {
            FileProvider = new PhysicalFileProvider(Path.GetFullPath(folder)),
            ServeUnknownFileTypes = true,
        });
    }

    public static async Task<PortalServer> Start(string folder, string certificateFolder, string subtenantId, int httpPort = 0, int httpsPort = 0)
    {
        var portal = new PortalServer(folder, certificateFolder, subtenantId, httpPort, httpsPort);
        await portal.app.StartAsync();
        return portal;
    }

    public async ValueTask DisposeAsync() => await app.DisposeAsync();

    private static X509Certificate2 Issue(X509Certificate2 root, X500DistinguishedName subject, string usage, X509Extension names)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest(subject, key, HashAlgorithmName.SHA256);
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid(usage)], false));
        if (names is not null)
            request.CertificateExtensions.Add(names);
        using var issued = request.Create(root, root.NotBefore, root.NotAfter, RandomNumberGenerator.GetBytes(8));
        return issued.CopyWithPrivateKey(key);
    }

    private static bool ChainsTo(X509Certificate2 certificate, X509Certificate2 root)
    {
        using var chain = new X509Chain();
        chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        chain.ChainPolicy.CustomTrustStore.Add(root);
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        return chain.Build(certificate);
    }

    private static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }
}
