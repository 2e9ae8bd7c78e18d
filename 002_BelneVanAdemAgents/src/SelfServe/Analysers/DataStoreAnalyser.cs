/*
 * Gives analysers backed by a data store a blocking way to read stored snapshots in a time range.
 * Each read builds a fresh store from the factory, opens it, ensures the measurements table
 * exists, and collects all rows into an array.
 */
using BelneVan.Adem.Agents.Core;
using BelneVan.Adem.Agents.SelfServe.Analytics;
using BelneVan.Adem.Agents.SelfServe.Models;

using Microsoft.Extensions.Logging;

namespace BelneVan.Adem.Agents.SelfServe.Analysers;

public abstract class DataStoreAnalyser : Analyser
{
    protected DataStoreAnalyser(ILogger logger, Func<DataStore> dataStoreFactory) : base(logger)
    {
        this.dataStoreFactory = dataStoreFactory;
    }

    protected AnalyticMeasurementSnapshot[] ReadMeasurements(DateTime start, DateTime end)
    {
        return ReadMeasurementsAsync().ConfigureAwait(false).GetAwaiter().GetResult();

        async Task<AnalyticMeasurementSnapshot[]> ReadMeasurementsAsync()
        {
            // One three-second token covers opening, table setup and the full read, and the store
            // is disposed when the inner method returns.
            using var cts = new CancellationTokenSource(TimeoutDatabase);
            using var dataStore = dataStoreFactory();

            await dataStore.Open(cts.Token);
            await dataStore.Measurements.EnsureTableExists(cts.Token);

            return await dataStore.Measurements.Read(DateTimeRange.Create(start, end), cts.Token).ToArrayAsync();
        }
    }

    internal DataStore CreateDataStore()
    {
        return dataStoreFactory();
    }

    private static readonly TimeSpan TimeoutDatabase = TimeSpan.FromSeconds(3);

    private readonly Func<DataStore> dataStoreFactory;
}
