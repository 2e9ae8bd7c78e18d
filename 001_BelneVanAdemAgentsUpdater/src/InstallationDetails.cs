/*
 * Pairs an agent version with its feature set in an immutable record. Instances come only from
 * Create, which wraps the private constructor, or from CreateCurrent, which reads the entry
 * assembly's version and takes its features from CreateCurrentFeatureSet.
 */
using System.Reflection;

namespace BelneVan.Adem.Agents.Updater;

/// <summary>
/// Contains details of a installation to be applied.
/// </summary>
public sealed record InstallationDetails
{
    /// <summary>
    /// Gets the version of the update.
    /// </summary>
    public Version Version { get; init; }

    /// <summary>
    /// Gets the features related to the update.
    /// </summary>
    public AgentFeatureSet FeatureSet { get; init; }

    /// <summary>
    /// Being private, this constructor leaves the static factories as the only way to build new
    /// instances.
    /// </summary>
    private InstallationDetails(Version version, AgentFeatureSet featureSet)
    {
        Version = version;
        FeatureSet = featureSet;
    }

    /// <summary>
    /// Creates a new instance of the <see cref="InstallationDetails"/> class.
    /// </summary>
    /// <param name="version">The version of the update.</param>
    /// <param name="featureSet">The features related to the update.</param>
    /// <returns>A new instance of the <see cref="InstallationDetails"/> class.</returns>
    public static InstallationDetails Create(Version version, AgentFeatureSet featureSet)
        => new(version, featureSet);

    /// <summary>
    /// Creates a new instance of the <see cref="InstallationDetails"/> class representing the currently executing service.
    /// </summary>
    /// <param name="environment">The environment in which the service is running.</param >
    /// <returns>A new instance of the <see cref="InstallationDetails"/> class representing the currently executing service.</returns>
    public static InstallationDetails CreateCurrent(ExecutionEnvironment environment)
    {
        // Any link in this chain may be null, such as a missing entry assembly, and each collapses
        // the whole expression to null.
        Version? version = Assembly.GetEntryAssembly()?.GetName()?.Version;
        if (version is null)
        {
            // Because this is a plain Exception, callers cannot catch this failure by a narrower
            // type.
            throw new Exception("Failed to retrieve the current version of the service.");
        }

        return Create(version, CreateCurrentFeatureSet(environment));
    }

    /// <summary>
    /// Every call builds the feature set from the same value, true.
    /// </summary>
    private static AgentFeatureSet CreateCurrentFeatureSet(ExecutionEnvironment environment)
        => new(true);
}
