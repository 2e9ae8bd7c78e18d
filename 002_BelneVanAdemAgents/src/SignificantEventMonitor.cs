using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using BelneVan.Adem.Agents.Configuration;
using BelneVan.Adem.Agents.Core;
using System.Reactive.Subjects;
using System.Reactive.Linq;

namespace BelneVan.Adem.Agents;

/// <summary>
/// Observes host-level events which are significant to the DEM agent. These events are based on
/// registry entries and are tracked as reactive event streams.
/// </summary>
public sealed class SignificantEventMonitor
{
    public sealed record MonitorOptions
    {
        public RegistryHive RegistryHive { get; init; }
    }

    public record VpnAgentConfiguration(bool IsDefault, bool PrismaAccessAgentInstalled, bool PrismaAccessAgentEnabled, bool GlobalProtectInstalled);

    private readonly BehaviorSubject<bool> subjectEndUserCoachingEnabled = new(false);
    private readonly BehaviorSubject<bool> subjectSelfServeEnabled = new(false);
    private readonly BehaviorSubject<bool> subjectExtendedConnectivityLoss = new(true);
    private readonly BehaviorSubject<string> subjectUserId = new(string.Empty);
    private readonly BehaviorSubject<VpnAgentConfiguration> subjectVpnConfiguration = new(
        new VpnAgentConfiguration(
        IsDefault: true,
        PrismaAccessAgentInstalled: false,
        PrismaAccessAgentEnabled: false,
        GlobalProtectInstalled: false)
        );

    private ILogger Logger { get; }

    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(10);

    private static readonly TimeSpan CheckDelay = TimeSpan.FromSeconds(3);

    private static string Name => "significant-event-monitor";

    #region "Subjects"

    /// <summary>
    /// The value of the IsEndUserCoachingEnabled registry value observed as a stream. Since EndUserCoaching is a newer feature and
    /// will not have the registry setting for older client builds, this subject defaults to false.
    /// </summary>
    public IObservable<bool> EndUserCoachingEnabled { get; }

    /// <summary>
    /// The value of the IsSelfServeEnabled registry value observed as a stream. Since SelfServe is a newer feature and
    /// will not have the registry setting for older client builds, this subject defaults to false.
    /// </summary>
    public IObservable<bool> SelfServeEnabled { get; }

    /// <summary>
    /// Boolean value representing portal connectivity loss based on the last successful poll time value in the registry observed as
    /// a stream. Reports that connectivity has been lost if the agent has never polled (haven't observed a last poll time value) or
    /// if the last poll time is more than 24 hours ago.
    /// </summary>
    public IObservable<bool> ExtendedConnectivityLoss { get; }

    /// <summary>
    /// The value of the UserID registry value observed as a stream.
    /// </summary>
    public IObservable<string> UserId { get; }

    /// <summary>
    /// Whether the Prisma Access Agent is installed and enabled and whether the GlobalProtect app is installed,
    /// read from the registry and observed as a stream.
    /// </summary>
    public IObservable<VpnAgentConfiguration> VpnConfiguration { get; }

    #endregion

    /// <summary>
    /// Registry values monitored by <see cref="SignificantEventMonitor"/>.
    /// </summary>
    ///
    /// <param name="logger">Dependency-injected diagnostic logger.</param>
    public SignificantEventMonitor(ILogger<SignificantEventMonitor> logger)
    {
        Logger = logger;

        EndUserCoachingEnabled = subjectEndUserCoachingEnabled.DistinctUntilChanged();
        SelfServeEnabled = subjectSelfServeEnabled.DistinctUntilChanged();
        ExtendedConnectivityLoss = subjectExtendedConnectivityLoss.DistinctUntilChanged();
        UserId = subjectUserId.DistinctUntilChanged();
        VpnConfiguration = subjectVpnConfiguration.DistinctUntilChanged();
    }

    /// <summary>
    /// Returns true if the registry value IsEndUserCoachingEnabled is set to 1
    /// </summary>
    public bool GetEndUserCoachingEnabled(RegistryStore? registryStore = null)
    {
        if (registryStore is not null)
        {
            return registryStore.Dem.IsEndUserCoachingEnabled ?? false;
        }
        else
        {
            using RegistryStore store = new(RegistryHive.LocalMachine);
            return store.Dem.IsEndUserCoachingEnabled ?? false;
        }
    }

    /// <summary>
    /// Returns true if the registry value IsSelfServiceEnabled is set to 1
    /// </summary>
    public bool GetSelfServeEnabled(RegistryStore? registryStore = null)
    {
        if (registryStore is not null)
        {
            return registryStore.Dem.IsSelfServiceEnabled ?? false;
        }
        else
        {
            using RegistryStore store = new(RegistryHive.LocalMachine);
            return store.Dem.IsSelfServiceEnabled ?? false;
        }

    }

    /// <summary>
    /// The agent is considered to have lost portal connectivty if 24 hours has passed since the
    /// last poll time is stale.
    /// </summary>
    public static readonly TimeSpan DefaultPortalConnectivitySuppressionPeriod = TimeSpan.FromHours(24);

    /// <summary>
    /// The connectivity suppression period and last poll time are used to determine if an agent has
    /// lost connectivity. The agent is considered to have lost connectivity if the last poll
    /// time is null (never polled) or the suppression period has passed since the last poll time.
    /// </summary>
    public bool GetExtendedConnectivityLoss(RegistryStore? registryStore = null)
    {
        DateTime? lastPollTime = null;
        TimeSpan suppressionPeriod;

        if (registryStore is not null)
        {
            lastPollTime = registryStore.Dem.LastPollTime;
            suppressionPeriod = registryStore.Dem.PortalConnectivitySuppressionPeriod
                ?? DefaultPortalConnectivitySuppressionPeriod;
        }
        else
        {
            using RegistryStore store = new(RegistryHive.LocalMachine);
            lastPollTime = store.Dem.LastPollTime;
            suppressionPeriod = store.Dem.PortalConnectivitySuppressionPeriod
                ?? DefaultPortalConnectivitySuppressionPeriod;
        }

        if (lastPollTime is null)
        {
            return true;
        }

        var now = DateTime.UtcNow;
        var lastCutoff = lastPollTime + suppressionPeriod;

        if (lastCutoff is null)
        {
            return false;
        }

        return now >= lastCutoff.Value;
    }

    /// <summary>
    /// Returns the value of the UserID registry value
    /// </summary>
    public string GetUserId(RegistryStore? registryStore = null)
    {
        if (registryStore is not null)
        {
            return registryStore.GlobalProtect.UserId;
        }
        else
        {
            using RegistryStore store = new(RegistryHive.LocalMachine);
            return store.GlobalProtect.UserId;
        }
    }

    /// <summary>
    /// Reads from the registry whether the Prisma Access Agent is installed and enabled and whether
    /// the GlobalProtect app is installed.
    /// </summary>
    public VpnAgentConfiguration GetVpnAgentConfiguration()
    {
        using RegistryStore store = new(RegistryHive.LocalMachine);

        return new VpnAgentConfiguration(
            IsDefault: false,
            PrismaAccessAgentInstalled: store.IsPrismaAccessInstalled,
            PrismaAccessAgentEnabled: store.IsPrismaAccessAgentEnabled,
            GlobalProtectInstalled: store.IsGlobalProtectInstalled
            );
    }

    public async Task Run(CancellationToken stoppingToken)
    {
        RetryCounter counter = RetryCounter.Constant(RetryDelay);

        while (true)
        {
            try
            {
                await counter.CheckDelay(stoppingToken);
                stoppingToken.ThrowIfCancellationRequested();

                await CheckAll(stoppingToken);
            }
            catch (Exception e)
            {
                counter.Increment();

                // it is expected to receive a cancellation exception here if the stop token is signaled.
                if (e is OperationCanceledException) throw;

                Logger.LogError(e, "{name} caught an error and will restart in {delay} at {startTime}.", Name, RetryDelay, DateTime.Now + RetryDelay);
            }
        }
    }

    private async Task CheckAll(CancellationToken stoppingToken)
    {
        using RegistryStore store = new(RegistryHive.LocalMachine);

        while (true)
        {
            stoppingToken.ThrowIfCancellationRequested();

            subjectEndUserCoachingEnabled.OnNext(GetEndUserCoachingEnabled(store));
            subjectSelfServeEnabled.OnNext(GetSelfServeEnabled(store));
            subjectExtendedConnectivityLoss.OnNext(GetExtendedConnectivityLoss(store));
            subjectUserId.OnNext(GetUserId(store));
            subjectVpnConfiguration.OnNext(GetVpnAgentConfiguration());

            // sleep until the next loop iteration
            await Task.Delay(CheckDelay, stoppingToken);
        }
    }
}
