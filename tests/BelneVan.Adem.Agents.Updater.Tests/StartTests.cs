/*
 * Runs AgentUpdater.Start through Stage.Running with the updater turned off. The tests check what
 * its background jobs do to the registry, the download folder, the service state and the portal
 * requests. Each test changes the registry while Start runs and waits for the log or the registry
 * to show the reaction. The asserts after Running check what is left once the log has gone quiet.
 * Mono.Unix supplies the owner calls.
 */
using Mono.Unix;

namespace BelneVan.Adem.Agents.Updater.Tests;

/// <summary>
/// AgentUpdater.Start and the jobs it runs until stopped: endpoints, features, environment and subtenant changes.
/// </summary>
[Collection("Registry")]
public sealed class StartTests
{
    [Fact]
    public async Task Start_SecuresTheDownloadFolder_WaitsForTheEnvironment_AndWritesTheEndpoints()
    {
        // No environment is seeded, so Start has to wait until one is written.
        await using var stage = await Stage.Create(environment: null);
        Directory.CreateDirectory(stage.DownloadPath);
        File.WriteAllText(Path.Join(stage.DownloadPath, "planted.msi"), "planted");
        // Gives the folder to user and group 1000. Changing an owner needs root, whose id 0 is the
        // owner expected after Start.
        UnixFileSystemInfo.GetFileSystemEntry(stage.DownloadPath).SetOwner(1000, 1000);
        // Full access for owner, group and others; afterwards owner and group keep full access and
        // others have none.
        File.SetUnixFileMode(stage.DownloadPath, (UnixFileMode)0b111_111_111);

        await stage.Running(stage.Configuration(updaterEnabled: false), async () =>
        {
            await Stage.WaitUntil(() => stage.Log.Text.Contains("Prisma Access environment variable is empty"));
            // Until an environment is set, no server URL is written.
            Assert.Empty(stage.Config.Server);
            stage.Set(Stage.AgentArea, "prisma-access-environment", "prod");
            await Stage.WaitUntil(() => stage.Config.Server == $"{stage.Portal.HttpsUrl}/prod/");
        });

        Assert.Equal($"{stage.Portal.HttpUrl}/appcast.xml", stage.Config.UpdaterUrl);
        Assert.Equal($"{stage.Portal.HttpsUrl}/features.json", stage.Config.FeaturesUrl);
        Assert.False(File.Exists(Path.Join(stage.DownloadPath, "planted.msi")));
        Assert.Equal(0, UnixFileSystemInfo.GetFileSystemEntry(stage.DownloadPath).OwnerUserId);
        Assert.Equal((UnixFileMode)0b111_111_000, File.GetUnixFileMode(stage.DownloadPath));
    }

    [Fact]
    public async Task Start_QueriesTheFeatures_SavesThem_AndThenStartsTheAgentService()
    {
        await using var stage = await Stage.Create();

        await stage.Running(stage.Configuration(updaterEnabled: false), () => Stage.WaitUntil(() => stage.ServiceState == "RUNNING"));

        // The seeded registry starts without an enabled features list; the query then saves the
        // two names from features.json, joined by a comma.
        Assert.Contains("No agent features are enabled", stage.Log.Text);
        Assert.Equal("adem,self-service", stage.Config.EnabledFeatures);
        // The query carries the subtenant taken from the seeded user id.
        Assert.Contains($"HTTPS GET /features.json?subtenant-id={Stage.Subtenant}", stage.Portal.Requests);
    }

    [Fact]
    public async Task EnvironmentChange_ReloadsTheUrls_ClearsTheRegistration_StopsTheAgent_AndRewritesTheEndpoints()
    {
        await using var stage = await Stage.Create();
        stage.Set(Stage.ConfigArea, "RegisteredAgainstPrismaAccessEnvironment", "prod");
        // A registration for prod, which the switch to staging is expected to remove.
        stage.Set(Stage.ConfigArea, "AgentUUID", "agent-1");

        await stage.Running(stage.Configuration(updaterEnabled: false), async () =>
        {
            await Stage.WaitUntil(() => stage.ServiceState == "RUNNING");
            // The registration survives as long as the environment stays prod.
            Assert.Equal("agent-1", stage.Get(Stage.ConfigArea, "AgentUUID"));
            stage.Set(Stage.AgentArea, "prisma-access-environment", "staging");
            // Nothing is served under staging/, so the features query for the new environment
            // fails; this log line shows that the switch has reached the query.
            await Stage.WaitUntil(() => stage.Log.Text.Contains("Failed querying agent features"));
        });

        Assert.Equal($"{stage.Portal.HttpsUrl}/staging/", stage.Config.Server);
        Assert.Equal($"{stage.Portal.HttpUrl}/staging/appcast.xml", stage.Config.UpdaterUrl);
        Assert.Equal($"{stage.Portal.HttpsUrl}/staging/features.json", stage.Config.FeaturesUrl);
        Assert.Null(stage.Get(Stage.ConfigArea, "AgentUUID"));
        Assert.Null(stage.Get(Stage.ConfigArea, "RegisteredAgainstPrismaAccessEnvironment"));
        Assert.Equal("STOPPED", stage.ServiceState);
    }

    [Fact]
    public async Task SubtenantChange_QueriesTheFeaturesAgain()
    {
        await using var stage = await Stage.Create();

        await stage.Running(stage.Configuration(updaterEnabled: false), async () =>
        {
            await Stage.WaitUntil(() => stage.Config.EnabledFeatures == "adem,self-service");
            // The file is rewritten before the user id changes, so the query that the new
            // subtenant triggers reads the one-feature list.
            File.WriteAllText(Path.Join(stage.PortalFolder, "features.json"), """{"enabledFeatures":["adem"]}""");
            stage.Set(Stage.AgentArea, "user-id", "2002:jdoe@example.com");
            await Stage.WaitUntil(() => stage.Config.EnabledFeatures == "adem");
        });

        Assert.Contains("HTTPS GET /features.json?subtenant-id=2002", stage.Portal.Requests);
    }
}
