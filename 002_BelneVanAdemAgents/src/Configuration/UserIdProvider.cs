/*
 * Reads what GlobalProtect publishes for the agent in its registry area (IGlobalProtectProperties.Path):
 * the "cc-id" passphrase of the client certificate file, and the user-id. A user-id of the form
 * "<subtenant-id>:<user>" carries the subtenant id before its first ':'; any other form carries none,
 * and the subtenant id then comes from the client certificate (see SubtenantIdProvider).
 */
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using BelneVan.Adem.Agents.Core;

namespace BelneVan.Adem.Agents.Configuration;

public sealed class UserIdProvider(ILogger<UserIdProvider> logger)
{
    private const string CertificatePasswordValueName = "cc-id";

    /// <summary>
    /// The client certificate passphrase; empty when GlobalProtect has not published one.
    /// </summary>
    public string GetCertificatePassword()
    {
        using var store = new RegistryStore(RegistryHive.LocalMachine);
        using var key = RegistryTools.KeyFromHive(RegistryHive.LocalMachine).OpenSubKey(store.GlobalProtect.Path);
        return key?.GetNullableString(CertificatePasswordValueName) ?? string.Empty;
    }

    /// <summary>
    /// The subtenant id that the user-id carries; empty when it carries none.
    /// </summary>
    public string GetSubtenantIdFromUserId()
    {
        using var store = new RegistryStore(RegistryHive.LocalMachine);
        var userId = store.GlobalProtect.UserId;
        var separator = userId.IndexOf(':');
        if (separator <= 0)
        {
            logger.LogDebug("The user-id '{userId}' carries no subtenant-id.", userId);
            return string.Empty;
        }
        return userId[..separator].Trim();
    }
}
