namespace BelneVan.Adem.Agents.Tests;

/// <summary>
/// Tests that read or write the registry stand-in run one at a time, each on its own file.
/// </summary>
[CollectionDefinition("Registry", DisableParallelization = true)]
public sealed class RegistryCollection
{
}

/// <summary>
/// Points the registry stand-in at a fresh file, seeded with the given JSON, until disposed.
/// </summary>
public sealed class TemporaryRegistry : IDisposable
{
    public string FilePath { get; } = Path.Combine(Path.GetTempPath(), $"registry-{Guid.NewGuid():N}.json");

    public TemporaryRegistry(string json = "{}")
    {
        File.WriteAllText(FilePath, json);
        Environment.SetEnvironmentVariable("BELNEVAN_REGISTRY_FILE", FilePath);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("BELNEVAN_REGISTRY_FILE", null);
        File.Delete(FilePath);
    }
}
