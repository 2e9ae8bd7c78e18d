/*
 * Checks that HostIdProvider reports the Cryptography key's MachineGuid as the host id, or an
 * empty string when the key is missing or the value is not a string.
 */
using BelneVan.Adem.Agents.Configuration;
using Microsoft.Extensions.Logging.Abstractions;

namespace BelneVan.Adem.Agents.Tests;

[Collection("Registry")]
public sealed class HostIdProviderTests
{
    [Theory]
    [InlineData("""{ "HKEY_LOCAL_MACHINE": { "SOFTWARE\\Microsoft\\Cryptography": { "MachineGuid": "4c4c4544-0042" } } }""", "4c4c4544-0042")]
    [InlineData("""{ "HKEY_LOCAL_MACHINE": { "SOFTWARE\\Microsoft": {} } }""", "")]                                  // no key
    [InlineData("""{ "HKEY_LOCAL_MACHINE": { "SOFTWARE\\Microsoft\\Cryptography": { "MachineGuid": 7 } } }""", "")]  // not a string: logged, empty
    public void HostIdIsTheMachineGuid(string registry, string hostId)
    {
        using var reg = new TemporaryRegistry(registry);

        Assert.Equal(hostId, new HostIdProvider(NullLogger<HostIdProvider>.Instance).HostId);
    }
}
