/*
 * Reads the machine's MachineGuid from the local-machine registry once, at construction, and
 * exposes it as HostId after logging it; any registry error is logged and yields an empty string
 * instead.
 */
using Microsoft.Extensions.Logging;
using BelneVan.Adem.Agents.Core;

namespace BelneVan.Adem.Agents.Configuration;

/// <summary>
/// Provides the host-id.
/// </summary>
public sealed class HostIdProvider
{
    private readonly ILogger logger;

    /// <summary>Constructor.</summary>
    public HostIdProvider(ILogger<HostIdProvider> logger)
    {
        this.logger = logger;
        // The logger field must be set first, because GetMachineGuid logs through it on failure.
        HostId = GetMachineGuid();
        logger.LogInformation("Using host-id \"{HostId}\".", HostId);
    }

    /// <summary>The host-id.</summary>
    public string HostId { get; init; }

    private string GetMachineGuid()
    {
        var keyPath = @"SOFTWARE\Microsoft\Cryptography";
        var valueName = "MachineGuid";

        try
        {
            using Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(keyPath)!;
            // If the subkey is missing, OpenSubKey returns null, so key is null and the
            // empty-string fallback applies.
            return key?.GetString(valueName, () => string.Empty) ?? string.Empty;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error occurred getting host-id from {registryKey} value {registryValue}.", keyPath, valueName);
            return string.Empty;
        }
    }
}
