/*
 * Checks which value UserInterfaceStateManager reports through
 * PrismaAccessAgentIntegrationChanged, and what ends up in the agent state file. The cases vary
 * agent status, feature flags, agent version and the active flag. Start seeds the registry and
 * environment, subscribes the manager and then runs the monitor in the background. Each raised
 * value goes into a blocking queue that NextChange drains one at a time. Dispose stops the monitor
 * before it removes the registry, the variables and the state file.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Win32;

namespace BelneVan.Adem.Agents.Tests;

/// <summary>
/// Runs the root SignificantEventMonitor on a seeded registry with a UserInterfaceStateManager
/// subscribed, and reads the Access Experience state the agent API stand-in keeps in its file.
/// </summary>
[Collection("Registry")]
public sealed class UserInterfaceStateManagerTests : IDisposable
{
    private readonly string stateFile = Path.Combine(Path.GetTempPath(), $"prisma-access-agent-{Guid.NewGuid():N}.txt");
    private readonly BlockingCollection<bool> changes = new();
    private readonly CancellationTokenSource stop = new();
    private TemporaryRegistry registry;
    private Task running = Task.CompletedTask;

    /// <summary>
    /// With agentStatus null the agent key is left out of the seed entirely. Otherwise its fragment
    /// ends with a comma, so it sits before the DEM key in the same object.
    /// </summary>
    private void Start(string? agentStatus, int selfService, int coaching, string version, bool active = true)
    {
        Environment.SetEnvironmentVariable("PRISMA_ACCESS_AGENT_STATE_FILE", stateFile);
        Environment.SetEnvironmentVariable("PRISMA_ACCESS_AGENT_VERSION", version);
        var agent = agentStatus is null ? "" : $$"""  "SOFTWARE\\BelneVan\\Prisma Access Agent\\DEM": { "agent-status": "{{agentStatus}}" },""";
        registry = new TemporaryRegistry($$"""
            { "HKEY_LOCAL_MACHINE": { {{agent}}
              "SOFTWARE\\BelneVan\\DEM": { "self-service-enabled": {{selfService}}, "end-user-coaching-enabled": {{coaching}} } } }
            """);

        var monitor = new SignificantEventMonitor(NullLogger<SignificantEventMonitor>.Instance);
        var manager = new UserInterfaceStateManager(NullLogger<UserInterfaceStateManager>.Instance, monitor);
        manager.PrismaAccessAgentIntegrationChanged += (_, enabled) => changes.Add(enabled);
        // The manager subscribes before the monitor runs, so its handler sees the first poll.
        manager.Start(active);
        // Task.Run keeps Start from blocking on Run, and its task is what Dispose waits on after
        // cancelling.
        running = Task.Run(() => monitor.Run(stop.Token));
    }

    private bool NextChange() =>
        changes.TryTake(out var enabled, TimeSpan.FromSeconds(10)) ? enabled : throw new TimeoutException("PrismaAccessAgentIntegrationChanged was not raised");

    /// <summary>
    /// Null means nothing was ever written to the state file; trailing newlines are trimmed so the
    /// expectations compare only the content.
    /// </summary>
    private string? State => File.Exists(stateFile) ? File.ReadAllText(stateFile).TrimEnd() : null;

    [Fact]
    public void Access_experience_follows_the_registry_features()
    {
        Start("enable", selfService: 1, coaching: 0, version: "6.3.0");

        Assert.True(NextChange());
        // Self-service is on and the agent is enabled at 6.3.0, so the file holds enabled followed
        // by the executable path in the working directory.
        Assert.Equal($"enabled\n{Path.Combine(Directory.GetCurrentDirectory(), "Access Experience.exe")}", State);

        using (var dem = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\BelneVan\DEM"))
            dem.SetValue("self-service-enabled", 0, RegistryValueKind.DWord);

        // Self-service is now off and coaching was already off, so no feature is left: false is
        // raised and the file becomes disabled.
        Assert.False(NextChange());
        Assert.Equal("disabled", State);
    }

    [Theory]
    [InlineData(null, 1, 0, "6.3.0", true, false, null)]             // agent not installed: no API call
    [InlineData("disable", 1, 0, "6.3.0", true, false, null)]        // agent disabled: no API call
    [InlineData("enable", 1, 0, "6.2.9", true, false, "disabled")]   // version below the minimum
    [InlineData("enable", 1, 0, "unreadable", true, false, null)]    // API error
    [InlineData("enable", 0, 1, "6.3.0", false, true, null)]         // not active: evaluated, agent untold
    public void Integration_is_reported_and_applied_per_case(string? agentStatus, int selfService, int coaching, string version, bool active, bool expected, string? expectedState)
    {
        // The last row expects true with self-service off and coaching on, so coaching alone also
        // enables the integration.
        Start(agentStatus, selfService, coaching, version, active);

        Assert.Equal(expected, NextChange());
        Assert.Equal(expectedState, State);
    }

    public void Dispose()
    {
        stop.Cancel();
        // Cancellation surfaces from Wait as an AggregateException; it is swallowed so the rest of
        // the cleanup still runs.
        try { running.Wait(); } catch (AggregateException) { }
        registry?.Dispose();
        Environment.SetEnvironmentVariable("PRISMA_ACCESS_AGENT_STATE_FILE", null);
        Environment.SetEnvironmentVariable("PRISMA_ACCESS_AGENT_VERSION", null);
        File.Delete(stateFile);
    }
}
