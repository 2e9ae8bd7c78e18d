/*
 * The agent's enabled features: GetFeatureHttpResponse asks the environment's FeaturesUrl which
 * features the subtenant has enabled, over HTTPS with the client certificate and with the server
 * trusted only through the custom root of the certificate file; SaveFeatures keeps the answer in
 * the registry (DemConfig.EnabledFeatures) and the agent's Windows service is started while any
 * feature is enabled and stopped on request, through the service control command. The two Observe
 * methods poll the subtenant id and the prisma-access-environment value and emit each change,
 * not the first value; a subtenant id that cannot be found is no change.
 */
using System.Net;
using System.Net.Security;
using System.Reactive.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using BelneVan.Adem.Agents.Configuration;
using BelneVan.Adem.Agents.Core;

namespace BelneVan.Adem.Agents.Updater;

/// <summary>
/// Holds no state between calls: every member is static, and each method opens its own
/// RegistryStore, HttpClient or sc.exe run and releases it before returning, so the only shared
/// values are the constant timings below.
/// </summary>
public static class AgentEnabledFeatures
{
    /// <summary>
    /// The answer of the features URL, e.g. <c>{"enabledFeatures":["adem"]}</c>.
    /// </summary>
    public sealed record FeaturesResponse(string[] EnabledFeatures);

    internal const string AgentServiceName = "BelneVanDemAgent";
    private const string ServiceControlCommand = "sc.exe";
    /// <summary>
    /// Bounds each sc.exe run through the token made in ControlAgentService; whatever Execute
    /// throws when that token fires is caught and logged there.
    /// </summary>
    private static readonly TimeSpan ServiceControlTimeout = TimeSpan.FromSeconds(30);
    /// <summary>
    /// With HttpClient.Timeout, a GetAsync that takes longer than one minute throws
    /// TaskCanceledException to the caller of GetFeatureHttpResponse.
    /// </summary>
    private static readonly TimeSpan FeatureRequestTimeout = TimeSpan.FromMinutes(1);
    /// <summary>
    /// GetNextFeatureWaitTime picks this hour while the registry holds features, and the
    /// five-minute retry period while it holds none.
    /// </summary>
    private static readonly TimeSpan FeatureQueryPeriod = TimeSpan.FromHours(1);
    private static readonly TimeSpan FeatureRetryPeriod = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan SubtenantIdPollPeriod = TimeSpan.FromSeconds(5);
    /// <summary>
    /// The 1000 ms retry delay gives one read of the prisma-access-environment per second.
    /// </summary>
    private static readonly TimeSpan EnvironmentPollPeriod = TimeSpan.FromMilliseconds(GlobalProtectRegistryKey.EnvironmentValueRetryDelayInMS);

    /// <summary>
    /// The copy keeps JsonTools.DefaultOptions unchanged and adds the source-generated
    /// FeaturesJsonTypes resolver, so FeaturesResponse is read with the generated metadata.
    /// </summary>
    private static readonly JsonSerializerOptions FeaturesJsonOptions = new(JsonTools.DefaultOptions) { TypeInfoResolver = FeaturesJsonTypes.Default };

    /// <summary>
    /// Throws instead of returning a partial answer: InvalidOperationException for a missing
    /// subtenant id or an empty body, HttpRequestException for a non-success status. Each call
    /// builds and disposes its own handler and client.
    /// </summary>
    public static async Task<FeaturesResponse> GetFeatureHttpResponse(
        ExecutionEnvironment env,
        CertificateProvider certificateProvider,
        SubtenantIdProvider subtenantIdProvider,
        ILogger logger)
    {
        var subtenantId = subtenantIdProvider.GetSubtenantId();
        if (string.IsNullOrWhiteSpace(subtenantId))
        {
            throw new InvalidOperationException("No subtenant-id found - features cannot be queried.");
        }
        // With CustomRootTrust the system root store is not used: the server chain must end in one
        // of customRoots, and chainCandidates only help to build it through ExtraStore. NoCheck
        // means no revocation lookup is made.
        var (customRoots, chainCandidates) = certificateProvider.GetServerTrustAnchors();
        var chainPolicy = new X509ChainPolicy
        {
            TrustMode = X509ChainTrustMode.CustomRootTrust,
            RevocationMode = X509RevocationMode.NoCheck,
        };
        chainPolicy.CustomTrustStore.AddRange(customRoots);
        chainPolicy.ExtraStore.AddRange(chainCandidates);
        using var handler = new SocketsHttpHandler
        {
            SslOptions = new SslClientAuthenticationOptions
            {
                ClientCertificates = new X509CertificateCollection { certificateProvider.GetClientCertificate() },
                CertificateChainPolicy = chainPolicy,
            },
        };
        using var client = new HttpClient(handler) { Timeout = FeatureRequestTimeout };

        // Spaces become '+' and reserved characters are percent-encoded, e.g. a subtenant id "a b"
        // gives "?subtenant-id=a+b". The '?' is appended directly, so FeaturesUrl is used as a
        // base without a query of its own.
        var url = $"{env.UpdaterConfig.FeaturesUrl}?subtenant-id={WebUtility.UrlEncode(subtenantId)}";
        logger.LogInformation("Querying enabled features from '{url}'.", url);
        using var response = await client.GetAsync(url);
        response.EnsureSuccessStatusCode();
        await using var stream = await response.Content.ReadAsStreamAsync();
        // A body of "null" deserialises to null and becomes the exception below, so callers never
        // see a null response.
        return await JsonTools.Deserialise<FeaturesResponse>(stream, FeaturesJsonOptions)
            ?? throw new InvalidOperationException($"Empty features response from '{url}'.");
    }

    public static void SaveFeatures(ILogger logger, FeaturesResponse features)
    {
        using var store = new RegistryStore(Microsoft.Win32.RegistryHive.LocalMachine);
        // ["adem","x"] is stored as "adem,x". An empty array is stored as "", which
        // StartAgentService and GetNextFeatureWaitTime read as no features enabled.
        store.DemConfig.EnabledFeatures = string.Join(",", features.EnabledFeatures);
        logger.LogInformation("Saved enabled features '{features}'.", store.DemConfig.EnabledFeatures);
    }

    /// <summary>
    /// Starts the agent service when the registry holds enabled features.
    /// </summary>
    public static void StartAgentService(ILogger logger)
    {
        // The block closes the store before sc.exe runs, so the registry is not held open for up
        // to the 30-second service command.
        using (var store = new RegistryStore(Microsoft.Win32.RegistryHive.LocalMachine))
        {
            if (store.DemConfig.EnabledFeatures.IsEmpty())
            {
                logger.LogInformation("No agent features are enabled - the agent service {service} is not started.", AgentServiceName);
                return;
            }
        }
        ControlAgentService(logger, "start");
    }

    /// <summary>
    /// Unlike StartAgentService, stopping does not look at the saved features.
    /// </summary>
    public static void StopAgentService(ILogger logger) => ControlAgentService(logger, "stop");

    /// <summary>
    /// Never throws. Failures to run the command are logged as errors, and a non-success return is
    /// logged as a warning. It blocks the calling thread until sc.exe ends or the timeout fires.
    /// </summary>
    private static void ControlAgentService(ILogger logger, string action)
    {
        try
        {
            using var timeout = new CancellationTokenSource(ServiceControlTimeout);
            var result = ShellExecutor.Execute(ServiceControlCommand, timeout.Token, true, action, AgentServiceName).GetAwaiter().GetResult();
            if (result.Succeeded)
            {
                logger.LogInformation("Agent service {service}: {action} requested. {output}", AgentServiceName, action, result.Output.Trim());
            }
            else
            {
                logger.LogWarning("Agent service {service}: {action} returned {code}. {output}", AgentServiceName, action, result.ReturnCode, result.Output.Trim());
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to {action} the agent service {service}.", action, AgentServiceName);
        }
    }

    /// <summary>
    /// The features are queried again after an hour, or after a few minutes while none are saved.
    /// </summary>
    public static TimeSpan GetNextFeatureWaitTime(ILogger logger)
    {
        using var store = new RegistryStore(Microsoft.Win32.RegistryHive.LocalMachine);
        // For example, an empty EnabledFeatures value gives 5 minutes, while "adem" gives 1 hour.
        var wait = store.DemConfig.EnabledFeatures.IsEmpty() ? FeatureRetryPeriod : FeatureQueryPeriod;
        logger.LogInformation("Next query of the enabled features in {wait}.", wait);
        return wait;
    }

    /// <summary>
    /// Blank reads are dropped before DistinctUntilChanged, so a gap does not reset it. Reads "",
    /// "A", "A", "", "B" pass A, A, B, then A, B, and after Skip(1) only B is emitted.
    /// </summary>
    public static IObservable<string> ObserveSubtenantIdChange(
        ExecutionEnvironment env,
        SubtenantIdProvider subtenantIdProvider,
        ILogger logger,
        CancellationToken stoppingToken) =>
        Poll(SubtenantIdPollPeriod, subtenantIdProvider.GetSubtenantId, stoppingToken)
            .Where(subtenantId => !string.IsNullOrWhiteSpace(subtenantId)) // none found is no change
            .DistinctUntilChanged()
            .Skip(1)
            .Do(subtenantId => logger.LogInformation("The subtenant-id has changed to '{subtenantId}'.", subtenantId));

    /// <summary>
    /// A failed read becomes null and is filtered out, so it neither ends the sequence nor counts
    /// as a change. Reads "x", failure, "x" emit nothing.
    /// </summary>
    public static IObservable<string> ObservePrismaAccessEnvironmentForChange(
        ExecutionEnvironment env,
        ILogger logger,
        CancellationToken stoppingToken) =>
        Poll(EnvironmentPollPeriod, () =>
            {
                try
                {
                    using var store = new RegistryStore(env.RegistryHive);
                    return store.GlobalProtect.PrismaAccessEnvironment;
                }
                catch (Exception ex)
                {
                    logger.LogWarning(ex, "Failed to read the prisma-access-environment - ignored.");
                    return null;
                }
            }, stoppingToken)
            .Where(environment => environment is not null)
            .DistinctUntilChanged()
            .Skip(1)
            .Do(environment => logger.LogInformation("The prisma-access-environment has changed to '{environment}'.", environment));

    /// <summary>
    /// Each subscription starts its own timer, and its first read is immediate. Cancellation is
    /// seen only at the next tick, so completion can come up to one period later. An exception
    /// thrown by read ends the sequence with that error.
    /// </summary>
    private static IObservable<string> Poll(TimeSpan period, Func<string> read, CancellationToken stoppingToken) =>
        Observable.Timer(TimeSpan.Zero, period)
            .TakeWhile(_ => !stoppingToken.IsCancellationRequested)
            .Select(_ => read());
}

[JsonSerializable(typeof(AgentEnabledFeatures.FeaturesResponse))]
internal partial class FeaturesJsonTypes : JsonSerializerContext;
