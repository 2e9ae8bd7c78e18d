/*
 * Two endpoint policy kinds; PeripheralControl is the default value.
 */
namespace BelneVan.Adem.Agents.DataSecurity.Models;

public enum EndpointPolicyType
{
    PeripheralControl,
    DataInMotion
}
