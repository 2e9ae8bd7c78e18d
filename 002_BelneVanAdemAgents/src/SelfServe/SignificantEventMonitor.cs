/*
 * Polls a registry hive every three seconds for four values: coaching enabled, self-service
 * enabled, whether the last portal poll is older than an allowed period, and a user ID. Run wraps
 * CheckAll in an endless retry loop, and CheckAll reads all four values through one shared store
 * per attempt and pushes them into behavior subjects. Each public observable wraps its subject in
 * DistinctUntilChanged, so a subscriber gets the latest value at once and afterwards only changes.
 * The Get methods can also be called directly, and each builds its own store from the options hive
 * when none is passed.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using BelneVan.Adem.Agents.Configuration;

using BelneVan.Adem.Agents.Core;

using System.Reactive.Linq;
using System.Reactive.Subjects;

namespace BelneVan.Adem.Agents.SelfServe;

/// <summary>
///     Contains logic for checking registry keys which indicate whether the EUC dialog or the Self Serve UI need to be launched.
/// </summary>
public sealed class SignificantEventMonitor
{
    /// <summary>
    /// Wait quoted in the error log after CheckAll fails; the same value configures the retry
    /// counter in Run.
    /// </summary>
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Pause between successive polls inside CheckAll.
    /// </summary>
    private static readonly TimeSpan CheckDelay = TimeSpan.FromSeconds(3);

    private ILogger Logger { get; }

    private MonitorOptions Options { get; }

    /// <summary>
    ///     The monitor's name.
    /// </summary>
    private static string Name => "significant-event-monitor";

    /// <summary>
    ///     Gets an observable wrapper for the <see cref="DemKeys.IsEndUserCoachingEnabled" /> registry value.
    /// </summary>
    public IObservable<bool> EndUserCoachingEnabled { get; }

    /// <summary>
    ///     Gets an observable wrapper for the <see cref="DemKeys.IsSelfServiceEnabled" /> registry value.
    /// </summary>
    public IObservable<bool> SelfServeEnabled { get; }

    /// <summary>
    ///     Gets an observable wrapper for the <see cref="GetExtendedConnectivityLoss" /> method.
    /// </summary>
    public IObservable<bool> ExtendedConnectivityLoss { get; }

    /// <summary>
    ///     Gets an observable wrapper for the <see cref="GlobalProtectKeys.UserId" /> method.
    /// </summary>
    public IObservable<string> UserId { get; }

    /// <summary>
    ///     The default time the <see cref="SignificantEventMonitor" /> the agent should allow for not having connectivity to the Strata Cloud Agent.
    /// </summary>
    public static readonly TimeSpan DefaultPortalConnectivitySuppressionPeriod = TimeSpan.FromHours(24);

    /// <summary>
    /// Starting values that subscribers see before the first poll: both features off, connectivity
    /// treated as lost, and an empty user ID.
    /// </summary>
    private readonly BehaviorSubject<bool> subjectEndUserCoachingEnabled = new(false);
    private readonly BehaviorSubject<bool> subjectSelfServeEnabled = new(false);
    private readonly BehaviorSubject<bool> subjectExtendedConnectivityLoss = new(true);
    private readonly BehaviorSubject<string> subjectUserId = new(string.Empty);

    /// <summary>
    ///     Initializes a new instance of the <see cref="SignificantEventMonitor" /> class.
    /// </summary>
    /// <param name="logger">The <see cref="ILogger{TCategoryName}" />.</param>
    /// <param name="options">The <see cref="MonitorOptions" />.</param>
    public SignificantEventMonitor(ILogger<SignificantEventMonitor> logger, MonitorOptions options)
    {
        Logger = logger;
        Options = options;
        // Each subscription first gets the subject's current value and then only values that
        // differ from the one before, so identical polls every three seconds produce no
        // notifications.
        EndUserCoachingEnabled = subjectEndUserCoachingEnabled.DistinctUntilChanged();
        SelfServeEnabled = subjectSelfServeEnabled.DistinctUntilChanged();
        ExtendedConnectivityLoss = subjectExtendedConnectivityLoss.DistinctUntilChanged();
        UserId = subjectUserId.DistinctUntilChanged();
    }

    /// <summary>
    ///     Gets whether end user coaching should be enabled.
    /// </summary>
    /// <param name="registryStore">The <see cref="RegistryStore" /> to use. Defaults to create <see cref="MonitorOptions.RegistryHive" />.</param>
    /// <returns><c>true</c> if should be enabled; otherwise <c>false</c>.</returns>
    public bool GetEndUserCoachingEnabled(RegistryStore? registryStore = null)
    {
        // A fresh store is created only for direct calls; CheckAll passes one shared store so all
        // four reads use the same instance.
        registryStore ??= new RegistryStore(Options.RegistryHive);

        // A missing value counts as disabled.
        return registryStore.Dem.IsEndUserCoachingEnabled ?? false;
    }

    /// <summary>
    ///     Gets whether self serve capabilities should be enabled.
    /// </summary>
    /// <param name="registryStore">The <see cref="RegistryStore" /> to use. Defaults to create <see cref="MonitorOptions.RegistryHive" />.</param>
    /// <returns><c>true</c> if should be enabled; otherwise <c>false</c>.</returns>
    public bool GetSelfServeEnabled(RegistryStore? registryStore = null)
    {
        registryStore ??= new RegistryStore(Options.RegistryHive);

        return registryStore.Dem.IsSelfServiceEnabled ?? false;
    }

    /// <summary>
    ///     Gets whether the Strata Cloud Agent has lost connectivity to the Prisma Access cloud for longer than the expected threshold.
    /// </summary>
    /// <param name="registryStore">The <see cref="RegistryStore" /> to use.</param>
    /// <returns><c>true</c> if loss of connectivity has exceeded the threshold otherwise <c>false</c>.</returns>
    public bool GetExtendedConnectivityLoss(RegistryStore? registryStore = null)
    {
        registryStore ??= new RegistryStore(Options.RegistryHive);

        // With no recorded poll time, connectivity is reported as lost.
        if (registryStore.Dem.LastPollTime is not DateTime lastPollTime)
        {
            return true;
        }

        // A stored period overrides the 24-hour default.
        TimeSpan portalConnectivityLossThreshold = registryStore.Dem.PortalConnectivitySuppressionPeriod ?? DefaultPortalConnectivitySuppressionPeriod;
        DateTime currentUtcTime = DateTime.UtcNow;
        // Example: last poll at 08:00 with the default 24 hours gives a deadline of 08:00 the next
        // day.
        DateTime? noPortalConnectivityThreshold = lastPollTime + portalConnectivityLossThreshold;

        // The result becomes true exactly at the deadline, because the comparison uses >=. Since
        // the sum always has a value, only the time comparison decides the result.
        return noPortalConnectivityThreshold != null && currentUtcTime >= noPortalConnectivityThreshold;
    }

    /// <summary>
    ///     Gets the GlobalProtect user ID.
    /// </summary>
    /// <param name="registryStore">An existing <see cref="RegistryStore" />.</param>
    /// <returns>Returns the GlobalProtect user ID currently configured.</returns>
    public string? GetUserId(RegistryStore? registryStore = null)
    {
        registryStore ??= new RegistryStore(Options.RegistryHive);

        return registryStore.GlobalProtect.UserId;
    }

    /// <summary>
    ///     Run the <see cref="SignificantEventMonitor" />.
    /// </summary>
    /// <param name="stoppingToken">A <see cref="CancellationToken" /> used to cancel operations.</param>
    /// <returns>A <see cref="Task" /> representing the asynchronous operation.</returns>
    public async Task Run(CancellationToken stoppingToken)
    {
        // The counter stays the same across restarts, so its state builds up over the whole life
        // of Run.
        RetryCounter counter = RetryCounter.Constant(RetryDelay);

        while (true)
        {
            try
            {
                // Awaited before every attempt, including the first.
                await counter.CheckDelay(stoppingToken);

                stoppingToken.ThrowIfCancellationRequested();

                await CheckAll(stoppingToken);
            }
            catch (Exception ex)
            {
                // The counter is incremented before the cancellation check, so it also counts the
                // attempt that ends the loop.
                counter.Increment();

                // Cancellation is the only way out of the loop. Task.Delay in CheckAll throws a
                // subclass of OperationCanceledException, so stopping during a wait also ends Run
                // here.
                if (ex is OperationCanceledException)
                {
                    throw;
                }

                // Any other exception is logged, and the loop then starts a new attempt.
                Logger.LogError(ex, "{name} caught an error and will restart in {delay} at {startTime}.", Name, RetryDelay, DateTime.UtcNow + RetryDelay);
            }
        }
    }

    private async Task CheckAll(CancellationToken stoppingToken)
    {
        // A new store is built on each restart and reused on every poll until an error ends the
        // attempt.
        using RegistryStore registryStore = new(Options.RegistryHive);

        while (true)
        {
            stoppingToken.ThrowIfCancellationRequested();

            // All four subjects are updated on every poll, and the DistinctUntilChanged wrappers
            // filter out values that have not changed.
            subjectEndUserCoachingEnabled.OnNext(GetEndUserCoachingEnabled(registryStore));
            subjectSelfServeEnabled.OnNext(GetSelfServeEnabled(registryStore));
            subjectExtendedConnectivityLoss.OnNext(GetExtendedConnectivityLoss(registryStore));
            subjectUserId.OnNext(GetUserId(registryStore));

            // Passing the token lets a cancellation end the wait at once instead of after the full
            // delay.
            await Task.Delay(CheckDelay, stoppingToken);
        }
    }

    /// <summary>
    /// The hive chosen here is used by every store the monitor creates.
    /// </summary>
    public sealed record MonitorOptions
    {
        /// <summary>
        ///     Gets or sets the registry hive the agent should use.
        /// </summary>
        public RegistryHive RegistryHive { get; init; }
    }
}
