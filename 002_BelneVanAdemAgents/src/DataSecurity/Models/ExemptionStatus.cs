/*
 * Exemption states; NotAllowed is the default, followed by Unsent, Sent, Granted and Denied.
 */
namespace BelneVan.Adem.Agents.DataSecurity.Models;

public enum ExemptionStatus
{
    NotAllowed,
    Unsent,
    Sent,
    Granted,
    Denied
}
