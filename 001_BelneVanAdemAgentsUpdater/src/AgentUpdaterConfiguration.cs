using System;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using BelneVan.Adem.Agents.Configuration;
using Serilog;
using ILogger = Microsoft.Extensions.Logging.ILogger;

namespace BelneVan.Adem.Agents.Updater;

/// <summary>
/// <para>Updater configuration.</para>
/// <para><b>Note:</b> if any of these configuration items change, the updater has to be restarted.</para>
/// </summary>
public sealed record AgentUpdaterConfiguration
{
    /// <summary>
    /// (Temporary) URL to appcast file.
    /// Temporary means this value can change as a result of the URL in Prisma Access environments changing, see <see cref="ReloadPortalUrls" />.
    /// </summary>
    public string AppcastUrl { get; set; }

    /// <summary>
    /// Local file system path to folder where downloaded appcast and installers are stored.
    /// Value is allowed to be parameterized using environment variables.
    /// </summary>
    public string DownloadPath { get; init; }

    /// <summary>
    /// Time to wait between subsequent update checks.
    /// </summary>
    public TimeSpan Period { get; init; }

    /// <summary>
    /// Timeout for appcast download.
    /// </summary>
    public TimeSpan AppCastDownloadTimeout { get; init; }

    /// <summary>
    /// Timeout for installer download.
    /// </summary>
    public TimeSpan InstallerDownloadTimeout { get; init; }

    /// <summary>
    /// Delay before retrying failed updates and appcast downloads.
    /// </summary>
    public TimeSpan UpdateRetryDelay { get; init; }

    /// <summary>
    /// (Temporary) URL to the feature flags file for agent.
    /// Temporary means this value can change as a result of the URL in Prisma Access environments changing, see <see cref="ReloadPortalUrls" />.
    /// </summary>
    public string FeaturesUrl { get; set; }

    /// <summary>
    /// (Temporary) URL to the link for sending customer profile to Prisma Access.
    /// Temporary means this value can change as a result of the URL in Prisma Access environments changing, see <see cref="ReloadPortalUrls" />.
    /// </summary>
    public string AgentPortalUrl { get; set; }

    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="appcastUrl">Value for <see cref="AppcastUrl" />.</param>
    /// <param name="downloadPath">Value for <see cref="DownloadPath" />.</param>
    /// <param name="period">Value for <see cref="Period" />.</param>
    /// <param name="appCastDownloadTimeout">Value for <see cref="AppCastDownloadTimeout" />.</param>
    /// <param name="installerDownloadTimeout">Value for <see cref="InstallerDownloadTimeout" />.</param>
    /// <param name="updateRetryDelay">Value for <see cref="UpdateRetryDelay" />.</param>
    /// <param name="featuresUrl">Value for <see cref="FeaturesUrl" />.</param>
    /// <param name="agentPortalUrl">Value for <see cref="AgentPortalUrl" />.</param>
    public AgentUpdaterConfiguration(
        string appcastUrl,
        string downloadPath,
        TimeSpan period,
        TimeSpan appCastDownloadTimeout,
        TimeSpan installerDownloadTimeout,
        TimeSpan updateRetryDelay,
        string featuresUrl,
        string agentPortalUrl)
    {
        AppcastUrl = appcastUrl;
        DownloadPath = downloadPath;
        Period = period;
        AppCastDownloadTimeout = appCastDownloadTimeout;
        InstallerDownloadTimeout = installerDownloadTimeout;
        UpdateRetryDelay = updateRetryDelay;
        FeaturesUrl = featuresUrl;
        AgentPortalUrl = agentPortalUrl;
    }

    private static string FromDefault(IConfiguration configuration, string key)
    {
        string? defaultEnvironment = configuration["DefaultPrismaAccessEnvironment"];
        if (string.IsNullOrWhiteSpace(defaultEnvironment))
        {
            Log.Information("DefaultPrismaAccessEnvironment has not been defined, falling back to prod");
            defaultEnvironment = "prod";
        }
        var envKey = $"PrismaAccessEnvironments:{defaultEnvironment}:{key}";
        string? val = configuration[envKey];
        if (string.IsNullOrWhiteSpace(val))
        {
            // Should never happen unless something really wrong with development, config file etc.
            throw new Exception($"Required value '{key}' is missing from default environment {defaultEnvironment}.");
        }
        return val;
    }

    private static string GetEnvironmentValueOrDefault(
        IConfiguration configuration,
        string key,
        RegistryStore registryStore)
    {
        if (registryStore.GlobalProtect.PrismaAccessEnvironment == string.Empty)
        {
            Log.Warning("Prisma Access environment is empty -- defaulting to {DefaultPrismaAccessEnvironment}.", configuration["DefaultPrismaAccessEnvironment"]);
            return FromDefault(configuration, key);
        }

        if (configuration.GetSection($"PrismaAccessEnvironments:{registryStore.GlobalProtect.PrismaAccessEnvironment}").Exists())
        {
            var environmentKey = $"PrismaAccessEnvironments:{registryStore.GlobalProtect.PrismaAccessEnvironment}:{key}";
            var retVal = configuration[environmentKey];

            if (string.IsNullOrWhiteSpace(retVal))
            {
                throw new Exception($"Required value '{key}' is missing from specified environment {registryStore.GlobalProtect.PrismaAccessEnvironment}.");
            }

            return retVal;
        }
        else
        {
            Log.Warning($"No configuration section for Prisma Access environment '{registryStore.GlobalProtect.PrismaAccessEnvironment}' found -- defaulting to {configuration["DefaultPrismaAccessEnvironment"]}.");
            return FromDefault(configuration, key);
        }
    }

    /// <summary>
    /// Reloads configurable URLs based on the prisma access environment.
    /// </summary>
    /// <param name="configuration">Root configurations.</param>
    /// <param name="registryStore">Registry.</param>
    /// <param name="logger">Logger.</param>
    /// <returns>Boolean for if values were updated.</returns>
    public bool ReloadPortalUrls(
        IConfiguration configuration,
        RegistryStore registryStore,
        ILogger logger)
    {
        if (registryStore.GlobalProtect.PrismaAccessEnvironmentValueStatus != PrismaAccessEnvironmentValueStatus.PresentButEmpty)
        {
            FeaturesUrl = GetEnvironmentValueOrDefault(configuration, "FeaturesUrl", registryStore);
            AgentPortalUrl = GetEnvironmentValueOrDefault(configuration, "AgentPortalUrl", registryStore);
            AppcastUrl = GetEnvironmentValueOrDefault(configuration, "AppcastUrl", registryStore);
            return true;
        }
        else
        {
            logger.LogWarning("Prisma Access environment value is empty, did not reload URLs,");
        }
        return false;
    }

    /// <summary>
    /// Gets configuration from <see cref="IConfiguration" /> object.
    /// </summary>
    /// <param name="configuration">Configuration.</param>
    /// <returns><see cref="AgentUpdaterConfiguration" />.</returns>
    /// <exception cref="Exception">On a missing required setting or a period that is too short for the timeouts.</exception>
    public static AgentUpdaterConfiguration FromConfiguration(IConfiguration configuration)
    {
        using var registryStore = new RegistryStore(RegistryHive.LocalMachine);

        string appcastUrl = GetEnvironmentValueOrDefault(configuration, "AppcastUrl", registryStore);

        string downloadPath = configuration["DownloadPath"] ??
                              // Should never happen unless something really wrong with development, config file etc.
                              throw new Exception("Required value 'DownloadPath is missing from configuration.");

        // Allow env substitution in config directly
        downloadPath = Environment.ExpandEnvironmentVariables(downloadPath);

        string? periodText = configuration["Period"];
        if (!TimeSpan.TryParse(periodText, out TimeSpan period))
        {
            period = TimeSpan.FromMinutes(30);
            if (periodText == null)
            {
                Log.Warning("Value {name} is missing from configuration. Using default ({default})", nameof(Period), period);
            }
            else
            {
                Log.Warning("Unable to parse {name} value \"{text}\" is malformed in configuration. Using default ({default})", nameof(Period), periodText, period);
            }
        }

        var featuresUrl = GetEnvironmentValueOrDefault(configuration, "FeaturesUrl", registryStore);

        var agentPortalUrl = GetEnvironmentValueOrDefault(configuration, "AgentPortalUrl", registryStore);

        string? appCastDownloadTimeoutText = configuration["AppCastDownloadTimeout"];
        if (!TimeSpan.TryParse(appCastDownloadTimeoutText, out TimeSpan appCastDownloadTimeout))
        {
            appCastDownloadTimeout = TimeSpan.FromMinutes(5);
            if (appCastDownloadTimeoutText == null)
            {
                Log.Warning("Value {name} is missing from configuration. Using default ({default})", nameof(AppCastDownloadTimeout), appCastDownloadTimeout);
            }
            else
            {
                Log.Warning("Unable to parse {name} value \"{text}\" is malformed in configuration. Using default ({default})", nameof(AppCastDownloadTimeout), appCastDownloadTimeoutText, appCastDownloadTimeout);
            }
        }

        string? installerDownloadTimeoutText = configuration["InstallerDownloadTimeout"];
        if (!TimeSpan.TryParse(installerDownloadTimeoutText, out TimeSpan installerDownloadTimeout))
        {
            installerDownloadTimeout = TimeSpan.FromMinutes(20);
            if (installerDownloadTimeoutText == null)
            {
                Log.Warning("Value {name} is missing from configuration. Using default ({default})", nameof(InstallerDownloadTimeout), installerDownloadTimeout);
            }
            else
            {
                Log.Warning("Unable to parse {name} value \"{text}\" is malformed in configuration. Using default ({default})", nameof(InstallerDownloadTimeout), installerDownloadTimeoutText, installerDownloadTimeout);
            }
        }

        string? updateRetryDelayText = configuration["UpdateRetryDelay"];
        if (!TimeSpan.TryParse(updateRetryDelayText, out TimeSpan updateRetryDelay))
        {
            updateRetryDelay = TimeSpan.FromSeconds(10);
            if (updateRetryDelayText == null)
            {
                Log.Warning("Value {name} is missing from configuration. Using default ({default})", nameof(UpdateRetryDelay), updateRetryDelay);
            }
            else
            {
                Log.Warning("Unable to parse {name} value \"{text}\" is malformed in configuration. Using default ({default})", nameof(UpdateRetryDelay), updateRetryDelayText, updateRetryDelay);
            }
        }

        if (period < (appCastDownloadTimeout + installerDownloadTimeout + TimeSpan.FromMinutes(1)))
        {
            throw new Exception($"The period ({period}) should be at least 1 minute longer than the appcast timeout + the installer timeout ({appCastDownloadTimeout + installerDownloadTimeout})");
        }

        return new AgentUpdaterConfiguration(appcastUrl, downloadPath, period, appCastDownloadTimeout, installerDownloadTimeout, updateRetryDelay, featuresUrl, agentPortalUrl);
    }
}
