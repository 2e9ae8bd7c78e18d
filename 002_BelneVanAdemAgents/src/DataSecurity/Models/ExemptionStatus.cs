/*
 * Exemption states; NotApplicable is the default, followed by Pending, Sent, Granted and Denied.
 */
namespace BelneVan.Adem.Agents.DataSecurity.Models;

public enum ExemptionStatus
{
    NotApplicable,
    Pending,
    Sent,
    Granted,
    Denied
}
