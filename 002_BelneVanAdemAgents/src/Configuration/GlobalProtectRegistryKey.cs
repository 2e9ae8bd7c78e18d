/*
 * Timing for reading the values GlobalProtect writes into its registry area.
 */
namespace BelneVan.Adem.Agents.Configuration;

public static class GlobalProtectRegistryKey
{
    /// <summary>
    /// Delay before the prisma-access-environment value is read again, while it is missing or being watched for a change.
    /// </summary>
    public const int EnvironmentValueRetryDelayInMS = 1000;
}
