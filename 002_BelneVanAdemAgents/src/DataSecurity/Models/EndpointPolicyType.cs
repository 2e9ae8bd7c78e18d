/*
 * Two endpoint policy kinds; Peripheral is the default value.
 */
namespace BelneVan.Adem.Agents.DataSecurity.Models;

public enum EndpointPolicyType
{
    Peripheral,
    DataInMotion
}
