/*
 * Starts the update service: Serilog through LoggingTools, handed to Microsoft.Extensions.Logging;
 * Environment.json beside the program as configuration; the classes AgentUpdater takes,
 * registered for dependency injection; then AgentUpdater.Start until Ctrl+C or SIGTERM.
 */
using System.Runtime.InteropServices;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Serilog;
using BelneVan.Adem.Agents.Configuration;
using BelneVan.Adem.Agents.Core;

namespace BelneVan.Adem.Agents.Updater;

public static class Program
{
    /// <summary>
    /// Logging is configured before the try, so a failure while building configuration or services
    /// is still logged as fatal.
    /// </summary>
    public static async Task Main()
    {
        LoggingTools.Configure("BelneVan.Adem.Agents.Updater", "belnevan_dem_update_service.log", writeToConsole: true, writeToDebug: false);
        try
        {
            // With optional: false, a missing Environment.json throws at Build and ends Main
            // through the fatal log and rethrow.
            var configuration = new ConfigurationBuilder()
                .SetBasePath(AppContext.BaseDirectory)
                .AddJsonFile("Environment.json", optional: false)
                .Build();

            // Every class is a singleton, so AgentUpdater and its providers share one instance
            // each. await using disposes them after Start returns.
            await using var services = new ServiceCollection()
                .AddLogging(builder => builder.AddSerilog())
                .AddSingleton<IConfiguration>(configuration)
                .AddSingleton(ExecutionEnvironment.FromConfiguration(configuration))
                .AddSingleton<IInstallerLauncher, InstallerLauncher>()
                .AddSingleton<UserIdProvider>()
                .AddSingleton<CertificateProvider>()
                .AddSingleton<SubtenantIdProvider>()
                .AddSingleton<HostIdProvider>()
                .AddSingleton<AgentUpdater>()
                .BuildServiceProvider();

            using var stopping = new CancellationTokenSource();
            // Setting Cancel keeps the process from being ended at once on Ctrl+C or SIGTERM.
            // Start instead sees the cancelled token and can wind down. Disposing the registration
            // removes the SIGTERM handler.
            Console.CancelKeyPress += (_, e) => { e.Cancel = true; stopping.Cancel(); };
            using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, context => { context.Cancel = true; stopping.Cancel(); });

            await services.GetRequiredService<AgentUpdater>().Start(stopping.Token);
        }
        catch (Exception ex)
        {
            Log.Fatal(ex, "The updater has stopped on an error.");
            throw;
        }
        finally
        {
            // Runs on both the normal and the failing path, so buffered log events are written
            // before the process ends.
            await Log.CloseAndFlushAsync();
        }
    }
}
