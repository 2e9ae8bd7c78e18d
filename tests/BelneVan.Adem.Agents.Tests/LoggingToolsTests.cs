/*
 * Checks that LoggingTools.Configure reads MinimumLogLevel from the DEM Config registry key. A
 * known name sets the Serilog minimum, an unknown one falls back to Information, and "off" leaves
 * the global logger in place and writes no file.
 */
using BelneVan.Adem.Agents.Core;
using Serilog;
using Serilog.Events;

namespace BelneVan.Adem.Agents.Tests;

[Collection("Registry")]
public sealed class LoggingToolsTests : IDisposable
{
    private readonly string logFile = Path.Combine(Path.GetTempPath(), $"logging-{Guid.NewGuid():N}.log");

    private static string MinimumLogLevel(string level) =>
        $$"""{ "HKEY_LOCAL_MACHINE": { "SOFTWARE\\BelneVan\\DEM\\Config": { "MinimumLogLevel": "{{level}}" } } }""";

    [Theory]
    [InlineData("WARN", LogEventLevel.Warning)]
    [InlineData("warning", LogEventLevel.Information)] // not a known name: the default
    public void ConfigureTakesTheLevelFromTheRegistry(string level, LogEventLevel expected)
    {
        using var reg = new TemporaryRegistry(MinimumLogLevel(level));

        LoggingTools.Configure("tests", logFile, writeToConsole: false, writeToDebug: false);

        // Serilog levels ascend from Verbose, so the first enabled level is the configured
        // minimum.
        Assert.Equal(expected, Enum.GetValues<LogEventLevel>().First(Log.Logger.IsEnabled));
        Log.Information("written at {level}", level);
        Log.CloseAndFlush();
        // The Information message reaches the file only when the minimum is Information or lower;
        // with WARN it is filtered out.
        Assert.Equal(expected <= LogEventLevel.Information, File.Exists(logFile) && File.ReadAllText(logFile).Contains($"written at {level}"));
    }

    [Fact]
    public void OffConfiguresNothing()
    {
        using var reg = new TemporaryRegistry(MinimumLogLevel("off"));
        var before = new LoggerConfiguration().CreateLogger();
        Log.Logger = before;

        LoggingTools.Configure("tests", logFile, writeToConsole: false, writeToDebug: false);

        Assert.Same(before, Log.Logger);
        Assert.False(File.Exists(logFile));
    }

    /// <summary>
    /// CloseAndFlush releases the file sink before the per-test log file is deleted.
    /// </summary>
    public void Dispose()
    {
        Log.CloseAndFlush();
        File.Delete(logFile);
    }
}
