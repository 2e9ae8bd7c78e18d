/*
 * Turns changes in the self-serve and end-user coaching flags and the VPN agent configuration into
 * a decision on whether the Prisma Access Agent should launch the Access Experience app. Start
 * merges the three streams, and each combined update runs FeatureSetChanged. That method stops
 * early when the agent is absent or disabled. Otherwise it opens a fresh client, checks the agent
 * version, switches the hook, and reports the outcome through PrismaAccessAgentIntegrationChanged.
 */
using System.Reactive.Linq;

using Microsoft.Extensions.Logging;

using BelneVan.Adem.Agents.SelfServe.Models;
using PANS.PrismaAccess.AgentProxyService.Client;
using PANS.PrismaAccess.AgentProxyService.Protocol;

namespace BelneVan.Adem.Agents;

public class UserInterfaceStateManager
{
    private readonly ILogger<UserInterfaceStateManager> logger;

    private readonly SignificantEventMonitor eventMonitor;

    private IDisposable eventSubscription;

    public UserInterfaceStateManager(ILogger<UserInterfaceStateManager> logger, SignificantEventMonitor eventMonitor)
    {
        this.logger = logger;
        this.eventMonitor = eventMonitor;
    }

    /// <summary>
    /// When false, updates are still evaluated and the event still fires, but the agent is never
    /// told to enable or disable the hook.
    /// </summary>
    public bool Active { get; private set; }

    /// <summary>
    /// Raised with true only after a successful connect and version check, and with false on every
    /// other finished path, including exceptions; not raised for discarded default updates.
    /// </summary>
    public event EventHandler<bool> PrismaAccessAgentIntegrationChanged;

    private void OnPrismaAccessAgentIntegrationChanged(bool enabled)
    {
        PrismaAccessAgentIntegrationChanged?.Invoke(this, enabled);
    }

    public void Start(bool active = true)
    {
        Active = active;

        // StartWith seeds each stream so CombineLatest emits as soon as any one source produces a
        // value, with missing flags counting as false. Concat runs one evaluation at a time, in
        // the order of the updates, so the last one to finish is the latest.
        eventSubscription =
            eventMonitor.SelfServeEnabled.StartWith(default(bool))
                .CombineLatest(
                    eventMonitor.EndUserCoachingEnabled.StartWith(default(bool)),
                    eventMonitor.VpnConfiguration.StartWith(new SignificantEventMonitor.VpnAgentConfiguration(true, false, false, false)),
                    (selfServeEnabled, endUserCoachingEnabled, vpnConfiguration) => new SignificantEvents(selfServeEnabled, endUserCoachingEnabled, vpnConfiguration))
                .Select(events => Observable.FromAsync(() => FeatureSetChanged(events)))
                .Concat()
                .Subscribe();
    }

    private async Task FeatureSetChanged(SignificantEvents events)
    {
        // Dropped without raising the event, so listeners keep the state they last saw.
        if (events.VpnConfiguration.IsDefault)
        {
            logger.LogDebug("Discarding default feature set update");

            return;
        }

        // Returns true only when a UI feature is on and the agent reports at least
        // MinimumPrismaAccessAgentVersion; for example, coaching on, self-serve off and a
        // supported version give true. It is reached only after the installed check below.
        async Task<bool> Evaluate(PrismaAccessAgentClient client)
        {
            if (!events.UiRequired)
            {
                return false;
            }

            if (events.VpnConfiguration.PrismaAccessAgentInstalled)
            {
                var currentPrismaAccessAgentVersion = await client.GetVersion();

                if (currentPrismaAccessAgentVersion < PrismaAccessAgentClient.MinimumPrismaAccessAgentVersion)
                {
                    logger.LogWarning("Prisma Access Agent is running version {version}, API requires minimum version {mininumPrismaAccessAgentVersion}",
                        currentPrismaAccessAgentVersion, PrismaAccessAgentClient.MinimumPrismaAccessAgentVersion);

                    return false;
                }
                else
                {
                    logger.LogInformation("Prisma Access Agent is running version {version} with API support, enabling integration", currentPrismaAccessAgentVersion);

                    return true;
                }
            }

            return false;
        }

        if (!events.VpnConfiguration.PrismaAccessAgentInstalled)
        {
            logger.LogInformation("Prisma Access Agent is not installed");

            OnPrismaAccessAgentIntegrationChanged(false);

            return;
        }

        if (!events.VpnConfiguration.PrismaAccessAgentEnabled)
        {
            logger.LogInformation("Prisma Access Agent is disabled, skipping Prisma Access Agent API communication");

            OnPrismaAccessAgentIntegrationChanged(false);

            return;
        }

        var client = new PrismaAccessAgentClient();

        client.Error += (sender, message) =>
        {
            logger.LogError("Prisma Access Agent API reported an error: {message}", message);
        };

        client.RequestSent += (sender, request) =>
        {
            logger.LogDebug("Prisma Access Agent request sent: {request}", request);
        };

        client.ResponseReceived += (sender, response) =>
        {
            logger.LogDebug("Prisma Access Agent response received: {response}", response);
        };

        try
        {
            // Any exception from Connect, the version query or the enable/disable call lands in
            // the catch and reports the integration as off.
            await client.Connect();

            if (await Evaluate(client))
            {
                if (Active)
                {
                    // Resolved against the process working directory, so it depends on where the
                    // agent was started.
                    var path = Path.Combine(Directory.GetCurrentDirectory(), "Access Experience.exe");

                    logger.LogInformation("Prisma Access Agent - Enabling Access Experience - {path}", path);

                    await client.EnableAccessExperience(path);
                }

                OnPrismaAccessAgentIntegrationChanged(true);
            }
            else
            {
                if (Active)
                {
                    logger.LogInformation("Prisma Access Agent - Disabling Access Experience");

                    await client.DisableAccessExperience();
                }

                OnPrismaAccessAgentIntegrationChanged(false);
            }
        }
        catch (Exception e)
        {
            logger.LogError("An error occurred while evaluating a feature set change: {message}", e.Message);

            OnPrismaAccessAgentIntegrationChanged(false);
        }
        finally
        {
            // Runs on every path once the client exists, even when Connect threw.
            await client.Disconnect();
        }
    }

    private record SignificantEvents(
        bool SelfServeEnabled,
        bool EndUserCoachingEnabled,
        SignificantEventMonitor.VpnAgentConfiguration VpnConfiguration)
    {
        /// <summary>
        /// For example, false and false disables the hook even when the agent version is supported.
        /// </summary>
        public bool UiRequired => SelfServeEnabled || EndUserCoachingEnabled;
    }
}
