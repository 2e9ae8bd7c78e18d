/*
 * Keeps an installed agent on the version its update feed offers, and keeps the agent's registry
 * endpoints in step with the configured environment. Start first locks down the download directory
 * and its parent. It then waits until the environment value appears in the registry, writes the
 * portal, feed and features URLs, and subscribes to ObserveForChanges until the token is
 * cancelled. ObserveForChanges starts feature and environment watchers plus a periodic pipeline in
 * which each tick cancels the previous update and runs Update. Update downloads the feed and picks
 * its highest version; on any version difference it downloads the installer, checks its SHA-256
 * checksum and Authenticode signature, and hands it to the launcher.
 */
using System.Net;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using BelneVan.Adem.Agents.Configuration;
using BelneVan.Adem.Agents.Core;
using static BelneVan.Adem.Agents.Core.FileDownloader;

namespace BelneVan.Adem.Agents.Updater;

/// <summary>
/// Entry point for the agent updater.
/// Responsible for scheduling updates according to application configuration.
/// </summary>
/// <param name="logger">
/// <see cref="ILogger"/> instance.
/// </param>
/// <param name="env">
/// <see cref="ExecutionEnvironment"/> instance.
/// </param>
/// <param name="launcher">
/// <see cref="IInstallerLauncher"/> instance.
/// </param>
/// <param name="userIdProvider">
/// <see cref="UserIdProvider"/> instance.
/// </param>
/// <param name="certificateProvider">
/// <see cref="CertificateProvider"/> instance.
/// </param>
/// <param name="subtenantIdProvider">
/// <see cref="SubtenantIdProvider"/> instance.
/// </param>
/// <param name="hostIdProvider">
/// <see cref="HostIdProvider"/> instance.
/// </param>
/// <param name="configuration">
/// <see cref="IConfiguration"/> instance.
/// </param>
public sealed class AgentUpdater(
    ILogger<AgentUpdater> logger,
    ExecutionEnvironment env,
    IInstallerLauncher launcher,
    UserIdProvider userIdProvider,
    CertificateProvider certificateProvider,
    SubtenantIdProvider subtenantIdProvider,
    HostIdProvider hostIdProvider,
    IConfiguration configuration)
{
    /// <summary>
    /// The primary-constructor parameters are copied once into these read-only properties, and the
    /// instance members go through the properties rather than the raw parameters.
    /// </summary>
    private ILogger<AgentUpdater> Logger { get; } = logger;
    private ExecutionEnvironment Env { get; } = env;
    private IInstallerLauncher Launcher { get; } = launcher;
    private UserIdProvider UserIdProvider { get; } = userIdProvider;
    private CertificateProvider CertificateProvider { get; } = certificateProvider;
    private SubtenantIdProvider SubtenantIdProvider { get; } = subtenantIdProvider;
    private HostIdProvider HostIdProvider { get; } = hostIdProvider;
    private IConfiguration Configuration { get; } = configuration;

    /// <summary>
    /// Startup variant of the endpoint sync: it writes the configured URLs unconditionally and
    /// clears registration only on a proven environment mismatch. Any exception is logged and
    /// swallowed, so Start goes on to schedule updates even if the registry write fails.
    /// </summary>
    private void SetAgentEndpointsFromEnvironment()
    {
        try
        {
            // Set Agent Portal url from Environment.json
            using var store = new RegistryStore(RegistryHive.LocalMachine);
            // Both values are logged before the comparison, so the log shows why registration was
            // or was not cleared.
            Logger.LogInformation($"The current Prisma Access environment is '{store.GlobalProtect.PrismaAccessEnvironment}'; the agent is registered against environment '{store.DemConfig.RegisteredAgainstPrismaAccessEnvironment}'.");
            // An empty registered value, for example on a first registration, does not count as a
            // mismatch, so existing registration data is kept and only the URLs below are written.
            if (!string.IsNullOrEmpty(store.DemConfig.RegisteredAgainstPrismaAccessEnvironment) &&
                store.DemConfig.RegisteredAgainstPrismaAccessEnvironment != store.GlobalProtect.PrismaAccessEnvironment)
            {
                store.DemConfig.ClearRegistrationInfo();
            }
            // The three endpoints always come from the loaded updater configuration, whether or
            // not registration was cleared above.
            store.DemConfig.Server = Env.UpdaterConfig.AgentPortalUrl;
            store.DemConfig.UpdaterUrl = Env.UpdaterConfig.AppcastUrl;
            store.DemConfig.FeaturesUrl = Env.UpdaterConfig.FeaturesUrl;
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Failed setting the agent's portal URL. The agent may not be able to register or connect successfully.");
        }
    }

    /// <summary>
    /// Runtime variant, triggered by the environment watcher. Unlike the startup variant, it
    /// compares the two values directly, so an empty registered value against a non-empty current
    /// value counts as a change. Errors are logged, not thrown, so the watcher subscription keeps
    /// running.
    /// </summary>
    private async Task SetAgentEndpointsFromEnvironmentAndClearRegistration()
    {
        try
        {
            // Set Agent Portal url from Environment.json
            using var store = new RegistryStore(RegistryHive.LocalMachine);
            // Equal values mean nothing to do; in that case the service, the registration and the
            // URLs are all left untouched.
            if (store.DemConfig.RegisteredAgainstPrismaAccessEnvironment == store.GlobalProtect.PrismaAccessEnvironment)
            {
                Logger.LogInformation($"prisma-access-environment did not change from what the agent has registered against ({store.DemConfig.RegisteredAgainstPrismaAccessEnvironment}).");
                return;
            }
            Logger.LogInformation($"Prisma Access environment (prisma-access-environment) value has changed to {store.GlobalProtect.PrismaAccessEnvironment} -- will update URLs and restart the agent.");
            // The URLs are reloaded first, and nothing else is changed unless that succeeds. A
            // failed reload therefore leaves the agent running against its old endpoints and
            // registration, not stopped with no valid URLs.
            if (!Env.UpdaterConfig.ReloadPortalUrls(Configuration, store, Logger))
            {
                Logger.LogWarning("Not clearing registration or stop services as URLs weren't successfully reloaded.");
                return;
            }
            // The order is stop service, clear registration, write the new URLs, then query
            // features. QueryFeatures restarts the service only when it gets a non-empty feature
            // set. If that query fails, the service stays stopped until a later successful query
            // from the feature timer or the subtenant watcher.
            AgentEnabledFeatures.StopAgentService(Logger);
            store.DemConfig.ClearRegistrationInfo();
            store.DemConfig.Server = Env.UpdaterConfig.AgentPortalUrl;
            store.DemConfig.UpdaterUrl = Env.UpdaterConfig.AppcastUrl;
            store.DemConfig.FeaturesUrl = Env.UpdaterConfig.FeaturesUrl;
            _ = await QueryFeatures();
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Failed setting the agent's portal URL. The agent may not be able to register or connect successfully.");
        }
    }

    /// <summary>
    /// Check whether agent updater should continue on initilization. 
    /// Waits until <code>GlobalProtectRegistryKey.PrismaAccessEnvironment</code> is found in the registry;
    /// returns false if the wait is aborted.
    /// </summary>
    /// <param name="stoppingToken"></param>
    /// <returns></returns>
    private async Task<bool> InitialPrismaAccessEnvironmentCheck(CancellationToken stoppingToken)
    {
        // One registry store is opened for the whole wait and is disposed when the method returns,
        // on either path.
        using var store = new RegistryStore(RegistryHive.LocalMachine);


        // Only the NotPresent status keeps the loop waiting. Any other status, whatever it is,
        // lets the updater proceed, and that status is logged below.
        while (store.GlobalProtect.PrismaAccessEnvironmentValueStatus is PrismaAccessEnvironmentValueStatus.NotPresent)
        {
            try
            {
                Logger.LogWarning("Prisma Access environment variable is empty. Will recheck in {delay} ms.", GlobalProtectRegistryKey.EnvironmentValueRetryDelayInMS);
                // The delay observes stoppingToken, so a service stop during the wait surfaces as
                // TaskCanceledException and is turned into a false result instead of an exception.
                await Task.Delay(GlobalProtectRegistryKey.EnvironmentValueRetryDelayInMS, stoppingToken);
            }
            catch (TaskCanceledException ex)
            {
                Logger.LogInformation(ex, "Request to abort received.");
                return false;
            }
        }
        Logger.LogInformation($"Proceeding with Prisma Access environment variable status: {store.GlobalProtect.PrismaAccessEnvironmentValueStatus}.");
        return true;
    }

    /// <summary>
    /// Start the agent updater.
    /// </summary>
    /// <param name="stoppingToken">
    /// <see cref="CancellationToken"/> indicating system activity is stopping and pending operations should be aborted if possible.
    /// </param>
    public async Task Start(CancellationToken stoppingToken)
    {
        // ensure download path parent has secure ACLs (one level up)
        var parentDirectory = System.IO.Path.GetDirectoryName(Env.UpdaterConfig.DownloadPath);
        // GetDirectoryName returns null or empty for a root path. In that case only the download
        // directory itself is secured.
        if (!string.IsNullOrEmpty(parentDirectory))
        {
            // don't purge contents (might contain other legitimate data)
            EnsureSecureDownloadDirectory(Logger, parentDirectory, purgeContentsIfOwnershipInvalid: false);
        }

        // The parent is secured first without purging, then the download directory with purging
        // allowed. EnsureSecureDownloadDirectory rethrows on failure, so Start fails before any
        // registry or update work if either directory cannot be locked down.
        EnsureSecureDownloadDirectory(Logger, Env.UpdaterConfig.DownloadPath, purgeContentsIfOwnershipInvalid: true);

        // assert that updater can continue and agent endpoints can be set
        if (await InitialPrismaAccessEnvironmentCheck(stoppingToken))
        {
            // BEFORE next scheduled action, attemp to set Agent Portal url from Environment.json
            // on first registration this should be suffice to set correct url that was NOT previously set after upgrade from 6.1.2
            // the point of doing this is to optimize the number of actions required to set the correct url on registration
            SetAgentEndpointsFromEnvironment();

            // Ensure services are running if agent enabled at service start
            AgentEnabledFeatures.StartAgentService(Logger);
            // The subscription lives until Start leaves this scope, which happens after
            // cancellation ends the wait loop below. The success callback receives Update's
            // result: true means the launcher reported an install. The next check time it logs is
            // estimated as now plus Period.
            using var observable = ObserveForChanges(stoppingToken).Subscribe(
                upgraded =>
                {
                    Logger.LogInformation(
                        upgraded ?
                        "An update has been launched - observe for further target version change or recheck in {period} at {dateTime}." :
                        "An update check is completed - observing for further target version change or recheck in {period} at {dateTime}.",
                        Env.UpdaterConfig.Period,
                        DateTime.Now + Env.UpdaterConfig.Period);
                },
                error =>
                {
                    Logger.LogCritical(
                        error,
                        "An unrecoverable error has received - updater is shutting down.");
                },
                () =>
                {
                    Logger.LogInformation("Updater is gracefully shutting down.");
                });

            // Keeps Start pending so the subscription stays alive. A cancelled delay is caught and
            // logged, and the loop condition then sees the cancelled token and exits.
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    await Task.Delay(GlobalProtectRegistryKey.EnvironmentValueRetryDelayInMS, stoppingToken);
                }
                catch (TaskCanceledException ex)
                {
                    Logger.LogInformation(ex, "Request to abort received.");
                }
            }
        }
    }

    /// <summary>
    /// Builds the update pipeline and, as a side effect, starts three watcher subscriptions that
    /// are not part of the returned observable. Those watchers stop only through the linked token
    /// source below, which follows stoppingToken.
    /// </summary>
    private IObservable<bool> ObserveForChanges(CancellationToken stoppingToken)
    {
        // Return(0) fires immediately, so the first update check happens at startup rather than
        // one Period later. Interval then ticks once per Period on the task pool.
        var periodObservable = Observable
            .Concat(
                Observable.Return(0L),
                Observable.Interval(Env.UpdaterConfig.Period, TaskPoolScheduler.Default))
            .Do(v =>
            {
                if (v != 0)
                    Logger.LogInformation("Time to check for update after waiting for {period}.", Env.UpdaterConfig.Period);
            });
        // Tasks can't be cancelled, only observables are observed to check for cancellation request, therefore a child cancellation token source has to be issued for intermediary tasks created by observables operators.
        // Each intermediary operator is fed an observable that is observed to be canceled using the token source created in second operator onwards.
        // Then, this shouldn't be possible to have more than one unsinished task - all previous should have been canceled.
        var loopCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
        // Infinite feature-refresh loop. StartWith emits right away, so features are queried at
        // startup. After that, Generate emits each next state after the wait returned by
        // GetNextFeatureWaitTime for that step, so the refresh interval can vary per iteration.
        // The linked token source ends this subscription and the two below when stoppingToken is
        // cancelled.
        Observable.Generate(
            0,
            _ => true,
            _ => _ + 1,
            i => i,
            (i) => AgentEnabledFeatures.GetNextFeatureWaitTime(Logger)).StartWith([0]).Subscribe(async _ => await QueryFeatures(), loopCancellationTokenSource.Token);
        // A subtenant id change triggers an immediate feature query, so the saved features follow
        // the new subtenant without waiting for the timer.
        AgentEnabledFeatures.ObserveSubtenantIdChange(Env, SubtenantIdProvider, Logger, loopCancellationTokenSource.Token).Subscribe(
            async _ => await QueryFeatures(), loopCancellationTokenSource.Token);

        // An environment change runs the full re-sync: reload URLs, stop the service, clear
        // registration and re-query features.
        AgentEnabledFeatures.ObservePrismaAccessEnvironmentForChange(Env, Logger, loopCancellationTokenSource.Token).Subscribe(
            async _ => await SetAgentEndpointsFromEnvironmentAndClearRegistration(), loopCancellationTokenSource.Token);


        // This source is replaced on every tick. The lambda below captures the variable, not the
        // instance, so each tick cancels whichever source was created last.
        var versionLoopCancellationTokenSource = new CancellationTokenSource();
        // Each tick cancels the token given to the previous Update and starts a new one. Switch
        // then unsubscribes from the older inner observable, so results are only ever taken from
        // the newest check. For example, if an update is still downloading when the next Period
        // elapses, its token is cancelled and Update returns false through its
        // TaskCanceledException path.
        var value = periodObservable
            .Select((_) =>
            {
                Logger.LogInformation("Timer has reached - check for agent update.");
                versionLoopCancellationTokenSource.Cancel();
                versionLoopCancellationTokenSource = new CancellationTokenSource();

                return UpdateObservable(versionLoopCancellationTokenSource.Token);
            }
            ).Switch().RetryWithDelay(
                Env.UpdaterConfig.UpdateRetryDelay,
                (error) =>
                {
                    // The predicate logs the failure with the configured retry delay and returns
                    // true for every error, so no error class stops the retries.
                    Logger.LogInformation(
                        error,
                        "Failed to update - retries in {delay} at {dateTime}.",
                        Env.UpdaterConfig.UpdateRetryDelay,
                        DateTime.Now + Env.UpdaterConfig.UpdateRetryDelay);
                    return true;
                },
                int.MaxValue);
        // Repeat takes the pipeline as a source and resubscribes to it whenever it completes, so
        // the returned sequence keeps producing update results.
        return Observable.Repeat(value);
    }

    /// <summary>
    /// Deferred wrapper: FromAsync calls Update only on subscription. Because of that, the
    /// subtenant id is read fresh for every tick, and a changed subtenant is used by the next
    /// check.
    /// </summary>
    private IObservable<bool> UpdateObservable(CancellationToken stoppingToken) => Observable.FromAsync(
        () => Update(
            Logger,
            Env,
            subtenantId: SubtenantIdProvider.GetSubtenantId(),
            HostIdProvider.HostId,
            new AgentFeatureSet(true),
            Launcher,
            stoppingToken));

    /// <summary>
    /// Fetches the feature response, persists it, and then ensures the agent service runs. It
    /// returns false without saving when the response has no enabled features or when anything
    /// throws. The callers in this class discard the result.
    /// </summary>
    private async Task<bool> QueryFeatures()
    {
        try
        {
            var features = await AgentEnabledFeatures.GetFeatureHttpResponse(Env, CertificateProvider, SubtenantIdProvider, Logger);
            // An empty enabled-features collection is treated as a failed parse. Nothing is saved,
            // and the service is not started from here.
            if (features.EnabledFeatures.IsEmpty())
            {
                Logger.LogWarning("Failed to deserialise JSON features response.");
                return false;
            }
            AgentEnabledFeatures.SaveFeatures(Logger, features);
            AgentEnabledFeatures.StartAgentService(Logger);
            return true;
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Failed querying agent features.");
            return false;
        }
    }

    /// <summary>
    /// Update agent to requested version.
    /// </summary>
    /// <param name="logger">
    /// <see cref="ILogger"/> instance.
    /// </param>
    /// <param name="env">
    /// <see cref="ExecutionEnvironment"/> instance.
    /// </param>
    /// <param name="subtenantId">
    /// Agent subtenant identifier.
    /// </param>
    /// <param name="hostId">
    /// Agent host identifier.
    /// </param>
    /// <param name="featureSet">
    /// <see cref="AgentFeatureSet"/> instance.
    /// </param>
    /// <param name="launcher">
    /// <see cref="IInstallerLauncher"/> instance.
    /// </param>
    /// <param name="stoppingToken">
    /// <see cref="CancellationToken"/> indicating system activity is stopping and pending operations should be aborted if possible.
    /// </param>
    /// <param name="currentInstallation">
    /// Version of the installed agent or null if the product should be detected.
    /// </param>
    /// <param name="authenticodeVerifier">
    /// Function of <see cref="ILogger"/> and string used to verify the X509 certificate of an MSI.
    /// Reserved for unit test and integration test purposes.
    /// </param>
    /// <returns>
    /// <see cref="Task{TResult}"/> representing the asynchronous operation.
    /// </returns>
    internal static async Task<bool> Update(
        ILogger logger,
        ExecutionEnvironment env,
        string subtenantId,
        string hostId,
        AgentFeatureSet featureSet,
        IInstallerLauncher launcher,
        CancellationToken stoppingToken,
        InstallationDetails currentInstallation = null,
        Action<ILogger, string> authenticodeVerifier = null)
    {
        // Every failure path below ends in a logged false, including cancellation, so the
        // observable pipeline only sees errors that escape this method's catch blocks.
        logger.LogInformation("Start updating agent...");
        try
        {
            // Cheap preconditions are checked first so that no network request is made when the
            // updater is disabled or the subtenant id is empty or whitespace.
            if (!env.UpdaterEnabled)
            {
                logger.LogInformation("Updater is disabled - enable it in the Environment.json.");
                return false;
            }
            if (string.IsNullOrWhiteSpace(subtenantId))
            {
                logger.LogWarning("No subtenant-id found -- aborting upgrade.");
                return false;
            }
            // Tests can pass a fixed installation; otherwise the currently installed one is
            // detected from the environment.
            currentInstallation ??= InstallationDetails.CreateCurrent(env);
            AppcastDocument appcast = null;
            try
            {
                var version = currentInstallation.Version.Revision == 0 ? $"{currentInstallation.Version.Major}.{currentInstallation.Version.Minor}.{currentInstallation.Version.Build}" : currentInstallation.Version.ToString();
                appcast = await DownloadAppcast(logger, subtenantId, hostId, version, env, stoppingToken);
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Failed to download parameterised appcast.");
                return false;
            }
            // A null item means the feed had no items, so no target version exists.
            var item = SelectInstallationItem(appcast);
            if (item is null)
            {
                logger.LogWarning("No version found in appcast to be able to proceed.");
                return false;
            }
            var updateInstallation = InstallationDetails.Create(item.Version, featureSet);
            var currentVersion = currentInstallation.Version;
            var updateVersion = item.Version;
            // Any version difference triggers an install: -1 means the target is newer, 1 means it
            // is older and so causes a downgrade. Any other result is treated as equal, and the
            // method stops before downloading.
            var compareResult = InstallerLauncher.CompareVersions(currentVersion, updateVersion);
            if (compareResult == -1)
            {
                logger.LogInformation("Upgrading from version {currentVersion} to version {targetVersion}.", currentVersion, updateVersion);
            }
            else if (compareResult == 1)
            {
                logger.LogInformation("Downgrading from version {currentVersion} to version {targetVersion}.", currentVersion, updateVersion);
            }
            else
            {
                logger.LogInformation("Current installation {current} already matches target installation {target} - no need to change.", currentInstallation, updateInstallation);
                return false;
            }
            // The order is download, checksum, signature, install. The checksum step deletes the
            // file on mismatch and throws, and the signature step runs only after it passes. The
            // launcher therefore only receives a file that passed both checks, and any failure
            // lands in the general catch below.
            var installerPathName = await DownloadInstaller(logger, env, item, false, stoppingToken);
            await ValidateChecksum(logger, item, installerPathName);
            (authenticodeVerifier ?? AuthenticodeVerifier.Verify)(logger, installerPathName);
            // The launcher's own result becomes the method result that the subscriber in Start
            // logs as launched or not.
            return await launcher.Install(currentInstallation, updateInstallation, installerPathName, stoppingToken);
        }
        catch (TaskCanceledException)
        {
            // Reached when the next tick cancels this run's token, or when a download propagates
            // its cancellation.
            logger.LogInformation("The current inflight agent update has been aborted.");
            return false;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to update agent.");
            return false;
        }
    }

    /// <summary>
    /// Downloads the feed with its query parameters into the download directory and parses it for
    /// the agent's architecture. Cancellation is logged and rethrown as is. Every other failure is
    /// logged and wrapped in a new exception, which Update turns into a false result.
    /// </summary>
    internal static async Task<AppcastDocument> DownloadAppcast(
        ILogger logger,
        string subtenantId,
        string hostId,
        string version,
        ExecutionEnvironment env,
        CancellationToken stoppingToken)
    {
        var encodedHostId = WebUtility.UrlEncode(hostId);
        var encodedVersion = WebUtility.UrlEncode(version);
        // Path.GetFileName also splits on '/', so the saved file takes the last URL segment; a
        // feed URL ending in appcast.xml is saved as appcast.xml under DownloadPath.
        var appcastName = Path.GetFileName(env.UpdaterConfig.AppcastUrl);
        // The arch parameter is added only for arm64. Other architectures send no arch value, so
        // the feed falls back to its default.
        var archParameter = env.Architecture == "arm64" ? $"&arch={env.Architecture}" : string.Empty;
        // The host id and version are URL-encoded before being placed into the query string.
        var url = $"{env.UpdaterConfig.AppcastUrl}?subtenant-id={subtenantId}&host-id={encodedHostId}&version={encodedVersion}{archParameter}";
        var appcastOutputPathName = Path.Join(env.UpdaterConfig.DownloadPath, appcastName);
        try
        {
            AgentLogUtil.LogInformation(
                logger,
                BelneVan.Dem.Protobuf.AgentLogEventType.FDDownloadStart,
                @"Start downloading appcast from '{0}' to '{1}' using HttpClient. Timeout in {2} at {3}",
                url,
                appcastOutputPathName,
                env.UpdaterConfig.AppCastDownloadTimeout,
                DateTime.Now + env.UpdaterConfig.AppCastDownloadTimeout);
            await Http.Download(
                logger,
                url,
                appcastOutputPathName,
                BelneVan.Dem.Protobuf.AgentLogEventType.FDDownloadError,
                env.UpdaterConfig.AppCastDownloadTimeout,
                stoppingToken);
            AgentLogUtil.LogInformation(
                logger,
                BelneVan.Dem.Protobuf.AgentLogEventType.FDDownloadEnd,
                "");
            // The feed is read back from the saved file rather than from the response stream. The
            // reader is disposed when the method returns.
            using var reader = new StreamReader(appcastOutputPathName);
            return await AppcastDocument.FromXml(reader, env.Architecture, stoppingToken);
        }
        catch (TaskCanceledException)
        {
            AgentLogUtil.LogInformation(
                logger,
                BelneVan.Dem.Protobuf.AgentLogEventType.FDDownloadError,
                "Canceled.");
            throw;
        }
        catch (Exception ex)
        {
            AgentLogUtil.LogError(
                logger,
                BelneVan.Dem.Protobuf.AgentLogEventType.FDDownloadError,
                ex.ToString());
            throw new Exception("Failed to download appcast.", ex);
        }
    }

    /// <summary>
    /// Returns the highest version by major, minor and build. Revision is ignored. OrderBy is
    /// stable, so among items with equal three-part versions the one listed last in the feed wins.
    /// An empty item list yields null.
    /// </summary>
    internal static AppcastDocument.Item SelectInstallationItem(AppcastDocument document) =>
        document.Items
            .OrderBy(x => x.Version.Major)
            .ThenBy(x => x.Version.Minor)
            .ThenBy(x => x.Version.Build)
            .LastOrDefault();

    /// <summary>
    /// Retrieve the name of the agent product via MSI landscape using Win32 API.
    /// </summary>
    /// <returns>
    /// The "MSI landscape" name or empty string.
    /// </returns>
    internal static string GetOriginalMsiFileName(ILogger logger)
    {
        // Walks the installed MSI products by index until one has a product name containing the
        // filter string, then returns that product's package name. Any nonzero status from an
        // enumeration or info call ends the search with an empty string.
        uint index = 0;
        while (true)
        {
            var guid = new StringBuilder(1024);
            var status = WinApi.MsiEnumProductsW(index, guid);
            if (status != 0)
            {
                logger.LogWarning("MsiEnumProductsW() failed: {status}", status);
                return string.Empty;
            }
            var value = new StringBuilder(1024);
            // valueSize is passed by ref and the call can overwrite it, so it is reset to the
            // buffer capacity before the second query below.
            int valueSize = 1024;
            status = WinApi.MsiGetProductInfoW(guid.ToString(), "ProductName", value, ref valueSize);
            if (status != 0)
            {
                logger.LogWarning("MsiGetProductInfoW() failed [1]: {status}", status);
                return string.Empty;
            }
            if (value.ToString().Contains("Access Experience"))
            {
                // Get product PackageName
                var packageName = new StringBuilder(1024);
                // Reset for the same reason as above: the previous call may have left a smaller
                // length in valueSize.
                valueSize = 1024;
                status = WinApi.MsiGetProductInfoW(guid.ToString(), "PackageName", packageName, ref valueSize);
                if (status != 0)
                {
                    logger.LogWarning("MsiGetProductInfoW() failed [2]: {status}", status);
                    return string.Empty;
                }
                return packageName.ToString();
            }
            // A product that does not match moves the search to the next index. This loop only
            // exits through one of the return statements above.
            index++;
        }
    }

    /// <summary>
    /// Downloads the installer named by the feed item into DownloadPath and returns the saved path.
    /// Cancellation is rethrown unchanged so Update can log an aborted run; other failures are
    /// wrapped.
    /// </summary>
    internal static async Task<string> DownloadInstaller(
        ILogger logger,
        ExecutionEnvironment env,
        AppcastDocument.Item item,
        bool useOriginalMsiPackageName,
        CancellationToken stoppingToken)
    {
        try
        {
            // Only the last segment of the URL path is used as the file name, so query strings
            // never become part of the local name.
            var clientFileName = Path.GetFileName(item.Url.LocalPath);
            var installerOutputPathName = Path.Join(env.UpdaterConfig.DownloadPath, clientFileName);
            var url = item.Url.ToString();

            AgentLogUtil.LogInformation(
                logger,
                BelneVan.Dem.Protobuf.AgentLogEventType.FDDownloadStart,
                @"Start downloading installer[{0}] from '{1}' to '{2}' using HttpClient. Timeout in {3} at {4}",
                item.Version,
                url,
                installerOutputPathName,
                env.UpdaterConfig.InstallerDownloadTimeout,
                DateTime.Now + env.UpdaterConfig.InstallerDownloadTimeout);
            await Http.Download(
                logger,
                url,
                installerOutputPathName,
                BelneVan.Dem.Protobuf.AgentLogEventType.FDDownloadError,
                env.UpdaterConfig.InstallerDownloadTimeout,
                stoppingToken);
            AgentLogUtil.LogInformation(
                logger,
                BelneVan.Dem.Protobuf.AgentLogEventType.FDDownloadEnd,
                "");
            // Update always passes false here. When the flag is true and a package name is found,
            // the file is renamed to that name, replacing any existing file. If no name is found,
            // the original path is still returned.
            if (useOriginalMsiPackageName)
            {
                var originalMsiFileName = GetOriginalMsiFileName(logger);
                if (originalMsiFileName.IsEmpty())
                {
                    logger.LogWarning("Failed to determine the original MSI package name.");
                }
                else
                {
                    var originalMsiPathName = Path.Join(env.UpdaterConfig.DownloadPath, originalMsiFileName);
                    File.Move(installerOutputPathName, originalMsiPathName, overwrite: true);
                    logger.LogInformation("Downloaded MSI file has been renamed from {installerOutputPathName} to {originalPackagePathName}", installerOutputPathName, originalMsiPathName);
                    installerOutputPathName = originalMsiPathName;
                }
            }
            else
            {
                logger.LogInformation("Using the default MSI name from the server.");
            }
            return installerOutputPathName;
        }
        catch (TaskCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            throw new Exception("Failed to download installer.", ex);
        }
    }

    /// <summary>
    /// Compares the file's SHA-256 with the checksum from the feed, ignoring case so hex digits in
    /// upper or lower case both match. It returns the path unchanged on success.
    /// </summary>
    internal static async Task<string> ValidateChecksum(
        ILogger logger,
        AppcastDocument.Item item,
        string installerPathName)
    {
        try
        {
            var checksum = await ChecksumSHA256Calculator.CalculateFromContent(installerPathName);
            if (StringComparer.InvariantCultureIgnoreCase.Compare(checksum, item.Checksum) != 0)
            {
                throw new Exception(
                    $"Calculated checksum {checksum} for installer at '{installerPathName}'" +
                    $" does not match the checksum from the appcast item '{item.Checksum}'.");
            }
            logger.LogInformation(
                "Calculated checksum {checksum} for installer at '{installerOutputPathName}' matches the checksum from the appcast.",
                checksum,
                installerPathName);
            return installerPathName;
        }
        catch (Exception ex)
        {
            // Any failure, whether a mismatch or an error while hashing, deletes the file so it
            // cannot be picked up later. If the delete also fails, both exceptions are kept
            // together in an AggregateException inside the rethrown error.
            try
            {
                File.Delete(installerPathName);
            }
            catch (Exception deleteEx)
            {
                ex = new AggregateException("Failed to delete installer with invalid checksum.", [ex, deleteEx]);
            }
            throw new Exception("Failed to calculate checksum from installer " + installerPathName + ".", ex);
        }
    }

    /// <summary>
    /// True only when the process token's user SID is LocalSystem. A token without a user SID gives
    /// false.
    /// </summary>
    private static bool IsRunningAsSystem()
    {
        using var currentIdentity = WindowsIdentity.GetCurrent();
        var localSystemSid = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
        return currentIdentity.User?.Equals(localSystemSid) ?? false;
    }

    /// <summary>
    /// Makes downloadPath a real directory owned by SYSTEM or Administrators, with a protected ACL
    /// granting full control only to those two principals. Any failure is logged and rethrown, so
    /// callers stop instead of using the directory.
    /// </summary>
    internal static void EnsureSecureDownloadDirectory(ILogger logger, string downloadPath, bool purgeContentsIfOwnershipInvalid)
    {
        try
        {
            var systemSid = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
            var administratorSid = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
            bool isSystem = IsRunningAsSystem();

            // Check if it already exists
            var existingInfo = new DirectoryInfo(downloadPath);
            // Refresh makes sure Exists and Attributes describe the disk as it is now, not cached
            // values.
            existingInfo.Refresh();

            if (existingInfo.Exists || File.Exists(downloadPath))
            {
                // DirectoryInfo.Exists is false for a plain file, so a file at the path is
                // detected separately and handled before any owner check.
                bool isFile = File.Exists(downloadPath) && !existingInfo.Exists;
                bool isReparsePoint = !isFile && existingInfo.Exists &&
                    existingInfo.Attributes.HasFlag(FileAttributes.ReparsePoint);

                // STAGE 1: Determine ownership validity
                bool ownershipInvalid = false;
                if (!isFile && existingInfo.Exists)
                {
                    try
                    {
                        var existingOwner = existingInfo.GetAccessControl().GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier;
                        // An owner that cannot be read as a SID, or that is neither LocalSystem
                        // nor the built-in Administrators group, marks the directory for purge or
                        // ownership reclaim.
                        ownershipInvalid = existingOwner == null ||
                                          (!existingOwner.Equals(systemSid) &&
                                           !existingOwner.Equals(administratorSid));
                    }
                    catch (Exception)
                    {
                        ownershipInvalid = true; // Can't read owner - safer to rebuild
                    }
                }

                // STAGE 2: Conditional purge or ownership reclaim
                if (isFile)
                {
                    // File can't hold browsable content - always safe to delete
                    logger.LogWarning("SECURITY: '{path}' pre-exists as file; removing.", downloadPath);
                    File.Delete(downloadPath);
                }
                else if (isReparsePoint)
                {
                    // Reparse point = symlink or junction - type mismatch
                    logger.LogWarning("SECURITY: '{path}' pre-exists as reparse point; removing.", downloadPath);
                    // Non-recursive delete removes only the link itself, not the contents of the
                    // directory it points to.
                    Directory.Delete(downloadPath, recursive: false);
                }
                else if (ownershipInvalid)
                {
                    if (purgeContentsIfOwnershipInvalid)
                    {
                        logger.LogWarning("SECURITY: '{path}' owned by untrusted SID; purging recursively (staging directory).", downloadPath);
                        try
                        {
                            // A recursive delete empties the staging directory completely; the
                            // directory is rebuilt in stage 3. Outside SYSTEM an access-denied
                            // error is tolerated, and the ACL step below then tries to take the
                            // directory over.
                            Directory.Delete(downloadPath, recursive: true);
                        }
                        catch (UnauthorizedAccessException) when (!isSystem)
                        {
                            // For test environments: delete() fails, but SetAccessControl() might still work!
                            logger.LogWarning("SECURITY: Cannot purge '{path}' (access denied); will reclaim ownership instead (test mode only).", downloadPath);
                        }
                    }
                    else
                    {
                        // Preserve contents for locations with legitimate user files or other services
                        logger.LogWarning("SECURITY: '{path}' owned by untrusted SID; taking ownership in place (purge disabled for parent directory).", downloadPath);
                    }
                }
            }

            // STAGE 3: Create or claim directory and enforce canonical ACLs + ownership
            var dirInfo = new DirectoryInfo(downloadPath);
            // Create does nothing when the directory already exists, so this covers both a fresh
            // path and one kept above.
            dirInfo.Create();

            // Build security descriptor
            var ds = new DirectorySecurity();
            // Protection removes all inherited entries, so only the two explicit rules below
            // apply. Both rules carry container and object inheritance down to every subfolder and
            // file created later.
            ds.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
            ds.AddAccessRule(new FileSystemAccessRule(
                systemSid, FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None, AccessControlType.Allow));
            ds.AddAccessRule(new FileSystemAccessRule(
                administratorSid, FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None, AccessControlType.Allow));
            ds.SetOwner(systemSid);

            // Apply ACLs with dual-path fallback
            bool ownerCheckRequired = true;
            try
            {
                // Setting the owner to SYSTEM can fail for a non-SYSTEM process. The fallback then
                // applies the same DACL without an owner and skips the owner check. When running
                // as SYSTEM, these exceptions are not caught here and reach the outer catch.
                dirInfo.SetAccessControl(ds);
            }
            catch (InvalidOperationException) when (!isSystem)
            {
                // Fallback: can't set owner explicitly, but DACL is still valid
                ownerCheckRequired = false;
                ds = new DirectorySecurity();
                ds.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
                ds.AddAccessRule(new FileSystemAccessRule(
                    systemSid, FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.None, AccessControlType.Allow));
                ds.AddAccessRule(new FileSystemAccessRule(
                    administratorSid, FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.None, AccessControlType.Allow));
                dirInfo.SetAccessControl(ds);
            }
            catch (UnauthorizedAccessException) when (!isSystem)
            {
                // Can't modify ACLs and we're not SYSTEM - assume existing ones are fine
                ownerCheckRequired = false;
                logger.LogWarning("SECURITY: Cannot modify ACLs on '{path}' (access denied); directory already secured (test mode only).", downloadPath);

                // Verify ACLs are already correct (defense in depth for test environments)
                var currentAcl = dirInfo.GetAccessControl();
                // When ACLs cannot be changed, the directory is accepted only if its existing ACL
                // already blocks inheritance; otherwise this stops with an exception.
                if (!currentAcl.AreAccessRulesProtected)
                {
                    throw new InvalidOperationException(
                        $"SECURITY: '{downloadPath}' has insecure ACLs but cannot be modified (access denied).");
                }
            }

            // STAGE 4: Final verification (defense in depth + TOCTOU detection)
            dirInfo.Refresh();

            // Capture owner for error reporting (may be null in non-SYSTEM fallback scenario)
            SecurityIdentifier currentOwner = null;
            try
            {
                currentOwner = dirInfo.GetAccessControl().GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier;
            }
            catch (Exception)
            {
                // Can't read owner - but we might not need it if ownerCheckRequired == false
            }

            // The directory is checked again after all changes. Being a reparse point always fails
            // the check, and a wrong or unreadable owner fails it only when the owner was set
            // above.
            bool badReparse = (dirInfo.Attributes.HasFlag(FileAttributes.ReparsePoint));
            bool badOwnerCheck = false;
            if (ownerCheckRequired) // only check if owner check is required for successful operation or we're running as SYSTEM (only node that can actually use ownerCheckRequired=false)
            {
                badOwnerCheck = !(currentOwner != null &&
                                   (systemSid.Equals(currentOwner) || administratorSid.Equals(currentOwner)));
            }

            if (badReparse || badOwnerCheck)
            {
                throw new InvalidOperationException(
                    $"SECURITY: '{downloadPath}' failed post-init verification " +
                    $"(reparse={badReparse}, owner={currentOwner}, ownerCheckRequired={ownerCheckRequired}). " +
                    $"Possible TOCTOU attack detected."); // Time-of-check-time-of-use security issue
            }

            logger.LogInformation("Download directory '{path}' initialized with restricted ACLs (SYSTEM + Administrators only).", downloadPath);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to initialize secure download directory '{path}'. Service cannot continue safely.", downloadPath);
            throw; // Fail fast - system is broken without this directory
        }
    }

    /// <summary>
    /// Logs the same message as the success callback in Start; the next check time is estimated as
    /// now plus Period.
    /// </summary>
    void Observer(bool upgraded)
    {
        Logger.LogInformation(
            upgraded ?
            "An update has been launched - observe for further target version change or recheck in {period} at {dateTime}." :
            "An update check is completed - observing for further target version change or recheck in {period} at {dateTime}.",
            Env.UpdaterConfig.Period,
            DateTime.Now + Env.UpdaterConfig.Period);
    }

    /// <summary>
    /// Logs the same critical message as the error callback in Start.
    /// </summary>
    void OnError(Exception error) =>
         Logger.LogCritical(
                        error,
                        "An unrecoverable error has received - updater is shutting down.");

    /// <summary>
    /// Logs the same shutdown message as the completion callback in Start.
    /// </summary>
    void OnCompleted() => Logger.LogInformation("Updater is gracefully shutting down.");
}
