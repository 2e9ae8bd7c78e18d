/*
 * Checks RegistryStore against temporary registries. The tests cover how agent status and client
 * presence choose the area that tunnel status and pre-logon state come from. They also cover how
 * strings and DWords parse into enums, UTC times, periods and flags, what missing or unparseable
 * values read as, and that writes persist, delete and reach a fresh store.
 */
using BelneVan.Adem.Agents.Configuration;
using Microsoft.Win32;
using static BelneVan.Adem.Agents.Configuration.IGlobalProtectProperties;

namespace BelneVan.Adem.Agents.Tests;

[Collection("Registry")]
public sealed class RegistryStoreTests
{
    [Theory]
    [InlineData("Enable", true, TunnelStatusType.Connected, 1)]          // agent enabled wins over GlobalProtect
    [InlineData("disable", true, TunnelStatusType.Disconnected, 2)]      // agent not enabled, GlobalProtect installed
    [InlineData(null, false, TunnelStatusType.Unknown, null)]            // neither: the agent area, which is empty
    public void SelectsTheClientAreaFromAgentStatusAndGlobalProtect(string? agentStatus, bool globalProtect, TunnelStatusType tunnel, int? logonState)
    {
        // Each fragment ends in a comma, and the DEM key always follows it, which keeps the JSON
        // valid when either fragment is empty.
        var agent = agentStatus is null ? "" : $$"""
            "SOFTWARE\\BelneVan\\Prisma Access Agent\\DEM": { "agent-status": "{{agentStatus}}", "tunnel-status": "connected" },
            "SOFTWARE\\BelneVan\\Prisma Access Agent\\PanSetup\\PreLogonState": { "LogonState": 1 },
            """;
        var other = globalProtect ? """
            "SOFTWARE\\BelneVan\\GlobalProtect\\DEM": { "tunnel-status": "disconnected" },
            "SOFTWARE\\BelneVan\\GlobalProtect\\PanSetup\\PreLogonState": { "LogonState": 2 },
            """ : "";
        using var reg = new TemporaryRegistry($$"""{ "HKEY_LOCAL_MACHINE": { {{agent}} {{other}} "SOFTWARE\\BelneVan\\DEM": {} } }""");

        using var store = new RegistryStore(RegistryHive.LocalMachine);

        // "Installed" follows only from the agent key existing, while "enabled" needs agent-status
        // to be exactly Enable.
        Assert.Equal((agentStatus is not null, agentStatus == "Enable", globalProtect),
            (store.IsPrismaAccessInstalled, store.IsPrismaAccessAgentEnabled, store.IsGlobalProtectInstalled));
        Assert.Equal(tunnel, store.GlobalProtect.TunnelStatus);
        Assert.Equal(logonState, store.PreLogonState.LogonState);
    }

    [Fact]
    public void ReadsTypedValues()
    {
        using var reg = new TemporaryRegistry("""
            { "HKEY_LOCAL_MACHINE": {
                "SOFTWARE\\BelneVan\\Prisma Access Agent\\DEM": { "tunnel-status": "connected-internal", "user-id": "alice", "prisma-access-environment": " " },
                "SOFTWARE\\BelneVan\\Prisma Access Agent\\PanSetup\\PreLogonState": { "LogonState": 4 },
                "SOFTWARE\\BelneVan\\DEM": {
                    "last-connected-time": "20240102-03:04:05.678+000",
                    "portal-connectivity-suppression-period": "90",
                    "notification-expiration-period": "01:30:00",
                    "self-service-enabled": 1,
                    "end-user-coaching-enabled": "false"
                },
                "SOFTWARE\\BelneVan\\DEM\\Config": { "Server": "localhost", "PendingRebootForInstall": 1 }
            } }
            """);

        using var store = new RegistryStore(RegistryHive.LocalMachine);

        // The hyphenated status maps to ConnectedInternal.
        Assert.Equal(TunnelStatusType.ConnectedInternal, store.GlobalProtect.TunnelStatus);
        Assert.Equal("alice", store.GlobalProtect.UserId);
        // A single space counts as present but empty, not as missing.
        Assert.Equal(PrismaAccessEnvironmentValueStatus.PresentButEmpty, store.GlobalProtect.PrismaAccessEnvironmentValueStatus);
        Assert.Equal(4, store.PreLogonState.LogonState);
        Assert.Equal(new DateTime(2024, 1, 2, 3, 4, 5, 678, DateTimeKind.Utc), store.Dem.LastPollTime);
        // Kind is checked on its own because DateTime equality ignores it; the +000 string is read
        // as UTC.
        Assert.Equal(DateTimeKind.Utc, store.Dem.LastPollTime!.Value.Kind);
        // The suppression period string is read as seconds, while the expiration period is a
        // TimeSpan string. Both give 90, in different units.
        Assert.Equal(TimeSpan.FromSeconds(90), store.Dem.PortalConnectivitySuppressionPeriod);
        Assert.Equal(TimeSpan.FromMinutes(90), store.Dem.NotificationExpirationPeriod);
        // A DWord 1 and the string "false" both parse as flags.
        Assert.True(store.Dem.IsSelfServiceEnabled);
        Assert.False(store.Dem.IsEndUserCoachingEnabled);
        // This flag reads false when absent, unlike the self-service and coaching flags, which
        // read null.
        Assert.False(store.Dem.IsUserInterfaceApplicationEnabled);
        Assert.Equal("localhost", store.DemConfig.Server);
        Assert.True(store.DemConfig.PendingRebootForInstall);
    }

    [Fact]
    public void MissingOrUnreadableValuesReadAsTheirDefaults()
    {
        using var reg = new TemporaryRegistry("""
            { "HKEY_LOCAL_MACHINE": {
                "SOFTWARE\\BelneVan\\Prisma Access Agent\\DEM": { "tunnel-status": "Connected" },
                "SOFTWARE\\BelneVan\\DEM": { "last-connected-time": "yesterday", "portal-connectivity-suppression-period": "abc" }
            } }
            """);

        using var store = new RegistryStore(RegistryHive.LocalMachine);

        // "Connected" with a capital letter reads as Unknown, so tunnel status matching is
        // case-sensitive.
        Assert.Equal(TunnelStatusType.Unknown, store.GlobalProtect.TunnelStatus);
        Assert.Equal("", store.GlobalProtect.UserId);
        Assert.Equal(PrismaAccessEnvironmentValueStatus.NotPresent, store.GlobalProtect.PrismaAccessEnvironmentValueStatus);
        Assert.Null(store.PreLogonState.LogonState);
        // Unparseable time and period strings read as null rather than throwing.
        Assert.Null(store.Dem.LastPollTime);
        Assert.Null(store.Dem.PortalConnectivitySuppressionPeriod);
        Assert.Null(store.Dem.IsSelfServiceEnabled);
        Assert.Null(store.Dem.IsEndUserCoachingEnabled);
        Assert.Equal("", store.DemConfig.Server);
        // A missing reboot flag reads false, not null.
        Assert.False(store.DemConfig.PendingRebootForInstall);
        Assert.Null(store.DemConfig.RebootRequiredSince);
    }

    [Fact]
    public void WritesReadBackAndClearRegistrationInfoKeepsTheServer()
    {
        using var reg = new TemporaryRegistry("""
            { "HKEY_LOCAL_MACHINE": { "SOFTWARE\\BelneVan\\DEM\\Config": {
                "AgentUUID": "u", "AccountID": "a", "RegisteredId": "r", "ServerRedirect": "s", "RegisteredAgainstPrismaAccessEnvironment": "prod"
            } } }
            """);
        using var store = new RegistryStore(RegistryHive.LocalMachine);
        var polled = new DateTime(2024, 5, 6, 7, 8, 9, 10, DateTimeKind.Utc);

        store.Dem.LastPollTime = polled;
        store.DemConfig.Server = "localhost";
        store.DemConfig.EnabledFeatures = "a,b";
        Assert.Equal(polled, store.Dem.LastPollTime);
        Assert.Equal("prod", store.DemConfig.RegisteredAgainstPrismaAccessEnvironment);

        // Removes the five registration values but keeps Server and EnabledFeatures. Setting
        // LastPollTime to null removes its value too.
        store.DemConfig.ClearRegistrationInfo();
        store.Dem.LastPollTime = null;

        // The raw key is read to prove the values were deleted, not merely read back as empty.
        using var config = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\BelneVan\DEM\Config")!;
        Assert.All(new[] { "AgentUUID", "AccountID", "RegisteredId", "ServerRedirect", "RegisteredAgainstPrismaAccessEnvironment" },
            name => Assert.Null(config.GetValue(name)));
        Assert.Equal("localhost", store.DemConfig.Server);
        Assert.Equal("a,b", store.DemConfig.EnabledFeatures);
        Assert.Null(store.Dem.LastPollTime);
        // A second clear, with the values already gone, must not throw.
        store.DemConfig.ClearRegistrationInfo(); // values already gone: no error
    }

    [Fact]
    public void PendingRebootAndRebootRequiredSinceRoundTrip()
    {
        using var reg = new TemporaryRegistry();
        using var store = new RegistryStore(RegistryHive.LocalMachine);

        store.DemConfig.PendingRebootForInstall = true;
        store.DemConfig.RebootRequiredSince = "20240102-03:04:05.678+000";
        // A second store reads the registry anew, so these checks show the values were written
        // rather than held in the first store.
        using (var fresh = new RegistryStore(RegistryHive.LocalMachine))
        {
            Assert.True(fresh.DemConfig.PendingRebootForInstall);
            Assert.Equal("20240102-03:04:05.678+000", fresh.DemConfig.RebootRequiredSince);
        }

        store.DemConfig.PendingRebootForInstall = false;
        store.DemConfig.RebootRequiredSince = null;
        Assert.False(store.DemConfig.PendingRebootForInstall);
        Assert.Null(store.DemConfig.RebootRequiredSince);
        using var config = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\BelneVan\DEM\Config")!;
        // The flag is stored as a DWord even when false, while setting RebootRequiredSince to null
        // deletes its value.
        Assert.Equal(RegistryValueKind.DWord, config.GetValueKind("PendingRebootForInstall"));
        Assert.Null(config.GetValue("RebootRequiredSince"));
    }
}
