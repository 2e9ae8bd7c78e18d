/*
 * Identifies which of three data security products applies; InlineDlp is the default.
 */
namespace BelneVan.Adem.Agents.DataSecurity.Models;

public enum Product
{
    InlineDlp,
    EmailDlp,
    EndpointDlp
}
