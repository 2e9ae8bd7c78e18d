/*
 * Sets up the global Serilog logger: a minimum level is read from a machine-wide registry value,
 * then output always goes to a rolling log file and optionally to console and debugger. One level
 * switch governs every sink, so that value alone decides what is written. An "off" value makes
 * Configure return early without replacing Log.Logger.
 */
using System;
using BelneVan.Adem.Agents.Configuration;
using Serilog;
using Serilog.Core;
using Serilog.Events;

namespace BelneVan.Adem.Agents.Core
{
    /// <summary>
    /// This is a functional equivalent to C++ LoggingTools.cpp
    ///
    /// This static class provides a standard means to initialize `Log`.
    /// </summary>
    public static class LoggingTools
    {
        /// <summary>
        /// Configure output to logfile in all cases.
        /// Optionally write to console and/or debug log.
        /// </summary>
        public static void Configure(string applicationName, string logfileName, bool writeToConsole, bool writeToDebug)
        {
            var config = new LoggerConfiguration()
                .Enrich.WithProperty("ApplicationName", applicationName);

            // Information is only a starting value; the registry result replaces it before any
            // sink is built.
            var levelSwitch = new LoggingLevelSwitch(LogEventLevel.Information);
            var spdlogLevel = LevelFromRegistry();
            // Null comes only from an explicit "off"; missing keys, unknown values and read errors
            // still yield a level.
            if (spdlogLevel is null)
                return; // minimum log level is set to not log, return
            levelSwitch.MinimumLevel = spdlogLevel.Value;

            // Each sink accepts Verbose and defers to the shared switch. The file rolls over at
            // 10240000 bytes and keeps 7 files.
            config.WriteTo.File(logfileName, LogEventLevel.Verbose,
                fileSizeLimitBytes: 10240000,
                outputTemplate: "[{Timestamp:yyyy-MM-dd HH:mm:ss.fff} {Level:u4}] {Message:lj}{NewLine}{Exception}",
                levelSwitch: levelSwitch,
                rollOnFileSizeLimit: true,
                shared: false,
                retainedFileCountLimit: 7);

            if (writeToConsole)
                config.WriteTo.Console(LogEventLevel.Verbose,
                    outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}",
                    levelSwitch: levelSwitch);
            if (writeToDebug)
                config.WriteTo.Debug(LogEventLevel.Verbose,
                    outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}",
                    levelSwitch: levelSwitch);

            // The logger's own minimum follows the same switch, so events below the level never
            // reach any sink.
            config.MinimumLevel.ControlledBy(levelSwitch);

            Log.Logger = config.CreateLogger();
        }

        /// <summary>
        /// This method reads the loglevel if possible, and has internal logic to handle
        /// read failures.
        /// It will only cancel logging if the registry value can be explicitly read ("off"),
        /// otherwise, the level expectation is `info`.
        /// </summary>
        /// <returns>Translated registry logging level.</returns>
        private static LogEventLevel? LevelFromRegistry()
        {
            try
            {
                // OpenSubKey returns null for an absent key; the null-conditional passes that on
                // as a null string, which maps to the default level.
                using var levelReg = Microsoft.Win32.Registry.LocalMachine.OpenSubKey($@"{RegistryStore.StaticRootKeyPath}\DEM\Config");
                var levelString = levelReg?.GetNullableString("MinimumLogLevel");
                return FromSpdLogLevel(levelString);
            }
            catch
            {
                // Any exception while reading falls back to Information rather than turning
                // logging off.
                return LogEventLevel.Information; // default
            }
        }

        /// <summary>
        /// Translate between log level semantic.
        /// </summary>
        private static LogEventLevel? FromSpdLogLevel(string? spdLogLevel)
        {
            // Only these exact names are recognised, in any letter case; "warning" or "error" fall
            // to the default.
            switch (spdLogLevel?.ToLowerInvariant() /*default to case-insensitive match, avoids having to duplicate strings*/)
            {
                case "trace":
                    return LogEventLevel.Verbose;
                case "debug":
                    return LogEventLevel.Debug;
                case "info":
                    return LogEventLevel.Information;
                case "warn":
                    return LogEventLevel.Warning;
                case "err":
                    return LogEventLevel.Error;
                case "critical":
                    return LogEventLevel.Fatal;
                case "off":
                    return null; // cancel parameters from registry
                default:
                    // Unset or unrecognised values give Debug while a debugger is attached and
                    // Information otherwise.
                    return System.Diagnostics.Debugger.IsAttached ? LogEventLevel.Debug : LogEventLevel.Information;
            }
        }
    }
}
