/*
 * Runs two monitor classes against a seeded registry and records every value their observables
 * publish. Each test subscribes its recorders before Run and waits for the first poll to publish
 * the seeded state. It then rewrites the registry with Change, waits for a value that only the
 * change produces, cancels Run and compares the recorded sequences. The first entry of every
 * expected list is the value a monitor holds before any poll; the assertions show that this value
 * reaches a subscriber when it subscribes.
 */
using System.Reactive.Linq;
using BelneVan.Adem.Agents.Core;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Win32;
using AgentMonitor = BelneVan.Adem.Agents.SignificantEventMonitor;
using SelfServeMonitor = BelneVan.Adem.Agents.SelfServe.SignificantEventMonitor;

namespace BelneVan.Adem.Agents.Tests;

/// <summary>
/// Run polls every three seconds: the first poll publishes the seeded state, the change written
/// after it shows on the next poll, and repeated polls of the same state publish nothing.
/// </summary>
[Collection("Registry")]
public sealed class SignificantEventMonitorTests
{
    /// <summary>
    /// Upper bound for each awaited value; against a three-second poll it leaves room for three
    /// polls.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Seeds a connection one minute old. The agent test passes the period as 3600 and the
    /// self-serve test as 01:00:00. Both expect that connection not to count as an extended loss,
    /// while the two-hour-old one that Change writes does.
    /// </summary>
    private static string Seed(string period) => $$"""
        { "HKEY_LOCAL_MACHINE": {
            "SOFTWARE\\BelneVan\\Prisma Access Agent\\DEM": { "agent-status": "enable", "user-id": "alice" },
            "SOFTWARE\\BelneVan\\DEM": {
                "end-user-coaching-enabled": 1, "self-service-enabled": 0,
                "last-connected-time": "{{DateTime.UtcNow.AddMinutes(-1).ToStringPortalFormat()}}",
                "portal-connectivity-suppression-period": "{{period}}"
            }
        } }
        """;

    /// <summary>
    /// Turns self-service on, makes the last poll two hours old and changes the user.
    /// </summary>
    private static void Change()
    {
        using (var dem = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\BelneVan\DEM"))
        {
            dem.SetValue("self-service-enabled", 1, RegistryValueKind.DWord);
            dem.SetValue("last-connected-time", DateTime.UtcNow.AddHours(-2).ToStringPortalFormat(), RegistryValueKind.String);
        }

        using var agent = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\BelneVan\Prisma Access Agent\DEM");
        agent.SetValue("user-id", "bob", RegistryValueKind.String);
        agent.SetValue("agent-status", "disable", RegistryValueKind.String);
    }

    /// <summary>
    /// Subscribes before Run starts, so no published value is missed; values land in the list in
    /// the order they are published.
    /// </summary>
    private static List<T> Record<T>(IObservable<T> values)
    {
        var list = new List<T>();
        values.Subscribe(list.Add);
        return list;
    }

    [Fact]
    public async Task AgentMonitorPublishesTheRegistryStateThenOnlyChanges()
    {
        using var reg = new TemporaryRegistry(Seed("3600"));
        var monitor = new AgentMonitor(NullLogger<AgentMonitor>.Instance);
        var (coaching, selfServe, loss, user, vpn) = (Record(monitor.EndUserCoachingEnabled), Record(monitor.SelfServeEnabled),
            Record(monitor.ExtendedConnectivityLoss), Record(monitor.UserId), Record(monitor.VpnConfiguration));
        using var cts = new CancellationTokenSource();

        var run = monitor.Run(cts.Token);
        // Waits for the first poll, so the seeded state is published on its own before Change
        // alters it.
        await monitor.VpnConfiguration.FirstAsync(c => !c.IsDefault).Timeout(Wait);
        Change();
        // The disabled status is the last value Change writes, so this wait ends only after the
        // earlier writes of the change are in the registry.
        await monitor.VpnConfiguration.FirstAsync(c => !c.PrismaAccessAgentEnabled && !c.IsDefault).Timeout(Wait);
        cts.Cancel();
        // Cancelling ends Run with an OperationCanceledException or a subclass such as
        // TaskCanceledException, and ThrowsAnyAsync accepts either.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => run);

        Assert.Equal([false, true], coaching);
        Assert.Equal([false, true], selfServe);
        // Starting value true, then false because the seeded connection is one minute old, then
        // true once Change makes it two hours old, longer than the seeded period.
        Assert.Equal([true, false, true], loss);
        Assert.Equal(["", "alice", "bob"], user);
        // The starting configuration, then the seeded one, then the one after Change sets the
        // agent status to disable.
        Assert.Equal([
            new AgentMonitor.VpnAgentConfiguration(true, false, false, false),
            new AgentMonitor.VpnAgentConfiguration(false, true, true, false),
            new AgentMonitor.VpnAgentConfiguration(false, true, false, false)], vpn);
    }

    [Fact]
    public async Task SelfServeMonitorPublishesTheRegistryStateThenOnlyChanges()
    {
        // Same seed, with the period written as 01:00:00 rather than 3600.
        using var reg = new TemporaryRegistry(Seed("01:00:00"));
        var monitor = new SelfServeMonitor(NullLogger<SelfServeMonitor>.Instance,
            new SelfServeMonitor.MonitorOptions { RegistryHive = RegistryHive.LocalMachine });
        var (coaching, selfServe, loss, user) = (Record(monitor.EndUserCoachingEnabled), Record(monitor.SelfServeEnabled),
            Record(monitor.ExtendedConnectivityLoss), Record(monitor.UserId));
        using var cts = new CancellationTokenSource();

        var run = monitor.Run(cts.Token);
        await monitor.UserId.FirstAsync(id => id == "alice").Timeout(Wait);
        Change();
        // The new user is written after the DEM values, so waiting for it also waits for the DEM
        // part of the change.
        await monitor.UserId.FirstAsync(id => id == "bob").Timeout(Wait);
        cts.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => run);

        // Coaching is not touched by Change, so after its starting value it publishes only once.
        Assert.Equal([false, true], coaching);
        Assert.Equal([false, true], selfServe);
        Assert.Equal([true, false, true], loss);
        Assert.Equal(["", "alice", "bob"], user);
    }
}
