/*
 * Three disposition states; Unsatisfied is listed first, so it is the default.
 */
namespace BelneVan.Adem.Agents.DataSecurity.Models;

public enum Disposition
{
    Unsatisfied,
    Satisfied,
    Pending
}
