using Microsoft.Extensions.Configuration;
using Microsoft.Win32;
using System.Reflection;

namespace BelneVan.Adem.Agents.Updater;

/// <summary>
/// Class ExecutionEnvironment captures the runtime context needed to:
/// - resolve agent binaries,
/// - read or write agent registry information,
/// - and decide how updates should be applied.
///
/// Instances are typically constructed from process configuration
/// and treated as immutable once created.
/// </summary>
public sealed record ExecutionEnvironment
{
    /// <summary>
    /// Gets the CLI directory.
    /// </summary>
    public string DemDirectory { get; }

    /// <summary>
    /// Gets the bin directory.
    /// </summary>
    public string BinDirectory { get; }

    /// <summary>
    /// Gets the registry root used by agent components
    /// (e.g. HKLM, HKCU).
    /// </summary>
    public RegistryHive RegistryHive { get; }

    /// <summary>
    /// Gets the root registry subkey under which the agent
    /// stores its configuration and state.
    /// 
    /// This value is passed to the agent application to ensure
    /// both components share the same registry namespace.
    /// </summary>
    public string DemSubKeyPath { get; }

    /// <summary>
    /// Gets the agent-specific configuration subkey path.
    /// 
    /// This is derived from <see cref="DemSubKeyPath"/> and
    /// is intended to be used directly for agent-scoped
    /// configuration and update metadata.
    /// </summary>
    public string AgentSubKeyPath => $"{DemSubKeyPath}\\Config";

    /// <summary>
    /// Gets a value indicating whether the updater is enabled.
    /// 
    /// When <c>false</c>, the updater should not perform any
    /// update actions and may only report status or remain idle.
    /// </summary>
    public bool UpdaterEnabled { get; }

    /// <summary>
    /// Gets the updater configuration.
    /// </summary>
    public AgentUpdaterConfiguration UpdaterConfig { get; init; }

    /// <summary>
    /// Gets the machine architecture of the current runtime.
    /// 
    /// Expected values: <c>"x64"</c> or <c>"arm64"</c>.
    /// Derived once at construction from <see cref="System.Reflection.Assembly"/> metadata,
    /// which reflects the build-time <c>-p:Platform</c> value and avoids the limitation of
    /// <see cref="System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture"/>
    /// returning the host CPU architecture under Prism/WOW64 emulation.
    /// </summary>
    public string Architecture { get; }

    public ExecutionEnvironment(
        string demDirectory,
        string binDirectory,
        RegistryHive registryHive,
        string demSubKeyPath,
        bool updaterEnabled,
        AgentUpdaterConfiguration updaterConfig)
    {
        DemDirectory = demDirectory;
        BinDirectory = binDirectory;
        RegistryHive = registryHive;
        DemSubKeyPath = demSubKeyPath;
        UpdaterEnabled = updaterEnabled;
        UpdaterConfig = updaterConfig;
        Architecture = DetectArchitecture();
    }

    /// <summary>
    /// Reads <c>BuildPlatform</c> from assembly metadata.
    /// MSBuild writes <c>&lt;AssemblyMetadata Include="BuildPlatform" Value="$(Platform)"/&gt;</c>
    /// into the build output, so this reflects the intended architecture rather than
    /// whatever the OS is referred to as when the process is running under translation.
    /// </summary>
    private static string DetectArchitecture()
    {
        var platform = (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly())
            .GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == "BuildPlatform")?.Value;

        return platform?.ToLowerInvariant() switch
        {
            "x64" => "x64",
            "arm64" => "arm64",
            _ => "x64"
        };
    }

    /// <summary>
    /// Creates a new instance of the <see cref="ExecutionEnvironment"/> class by reading necessary information from the provided configuration.
    /// </summary>
    /// <param name="configuration">The configuration instance from which to read the installation information.</param>
    /// <returns>A new instance of the <see cref="ExecutionEnvironment"/> class populated with the installation information.</returns>
    /// <exception cref="Exception">Thrown when a required setting is missing from the configuration.</exception>
    public static ExecutionEnvironment FromConfiguration(IConfiguration configuration)
    {
        var demDirectory = Directory.GetCurrentDirectory();
        var binDirectory = demDirectory;

        var registryHiveConfiguration = configuration["RegistryHive"];
        if (registryHiveConfiguration is null)
        {
            throw new Exception("Cannot find RegistryHive in Updater configuration");
        }
        var registryHive = Enum.Parse<RegistryHive>(registryHiveConfiguration);

        var demSubKeyPath = configuration["DemSubKeyPath"];
        if (demSubKeyPath is null)
        {
            throw new Exception("Cannot find DemSubKeyPath in Updater configuration");
        }

        var updaterEnabledConfiguration = configuration["UpdaterEnabled"];
        if (updaterEnabledConfiguration is null)
        {
            throw new Exception("Cannot find UpdaterEnabled in Updater configuration");
        }
        var updaterEnabled = bool.Parse(updaterEnabledConfiguration);

        var updaterConfiguration = AgentUpdaterConfiguration.FromConfiguration(configuration);

        return new ExecutionEnvironment(
            demDirectory,
            binDirectory,
            registryHive,
            demSubKeyPath,
            updaterEnabled,
            updaterConfiguration);
    }
}
