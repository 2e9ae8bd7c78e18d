/*
 * Checks when InternetConnectionAnalyser turns an internet drop into a
 * DEVICE_INTERNET_DISCONNECTED incident. Each case seeds a temporary registry with a tunnel status
 * and LogonState. It puts a connected measurement in an in-memory SQLite store, measures a sample
 * whose internet state is disconnected, and asks for incident JSON. Only a disconnected tunnel
 * with LogonState 1 yields the incident.
 */
using BelneVan.Adem.Agents.Configuration;
using BelneVan.Adem.Agents.SelfServe.Analysers;
using BelneVan.Adem.Agents.SelfServe.Analytics;
using BelneVan.Adem.Agents.SelfServe.Models;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Win32;

namespace BelneVan.Adem.Agents.Tests;

[Collection("Registry")]
public sealed class InternetConnectionAnalyserTests
{
    [Theory]
    [InlineData("disconnected", 1, true)]
    [InlineData("connected", 1, false)]     // the tunnel is still up: treated as connecting
    [InlineData("disconnected", 4, false)]  // LogonState 4: treated as connecting
    public async Task InternetDropRaisesAnIncidentOnlyWhenTheTunnelIsDisconnected(string tunnelStatus, int logonState, bool incident)
    {
        using var reg = new TemporaryRegistry($$"""
            { "HKEY_LOCAL_MACHINE": {
                "SOFTWARE\\BelneVan\\GlobalProtect\\DEM": { "tunnel-status": "{{tunnelStatus}}" },
                "SOFTWARE\\BelneVan\\GlobalProtect\\PanSetup\\PreLogonState": { "LogonState": {{logonState}} }
            } }
            """);
        // The in-memory database exists only on this open connection, so every DataStore the
        // factory builds shares it with a fixed clock.
        using var connection = new SqliteConnection("Data Source=:memory:");
        connection.Open();
        var now = DateTime.UtcNow;
        Func<DataStore> dataStore = () => new DataStore(connection, TimeSpan.FromDays(1), () => now);
        var analyser = InternetConnectionAnalyser.Create(NullLoggerFactory.Instance,
            new ConnectionAnalyserConfiguration(notificationsEnabled: true, TimeSpan.FromMinutes(30)), dataStore,
            () => new RegistryStore(RegistryHive.LocalMachine));
        using (var store = dataStore())
        {
            await store.Measurements.EnsureTableExists(default);
            // Stores a connected reading from one minute before now; the new sample's disconnected
            // state is measured against this history.
            await store.Measurements.Add(AnalyticMeasurementSnapshot.Create(now.AddMinutes(-1)) with
                { InternetConnectionState = ConnectionStateType.Connected, WifiConnectionState = ConnectionStateType.Connected }, default);
        }

        var sample = new AnalyticSample(now, 10, 10, 10, "home", 90, ConnectionStateType.Connected, ConnectionStateType.Disconnected);
        var snapshot = analyser.Measure(sample, AnalyticMeasurementSnapshot.Create(now) with { WifiConnectionState = ConnectionStateType.Connected });
        var json = analyser.RaiseIncident(snapshot, new IncidentBuilder.IncidentConfig("tsg", "alice", "host", "sub"));

        Assert.Equal(ConnectionStateType.Disconnected, snapshot.InternetConnectionState);
        // A null result means no incident was raised, and ?? false counts it as such.
        Assert.Equal(incident, json?.Contains("DEVICE_INTERNET_DISCONNECTED") ?? false);
    }
}
