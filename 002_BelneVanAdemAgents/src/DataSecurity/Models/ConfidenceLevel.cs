/*
 * Three ordered confidence levels, from Low = 0 up to High = 2.
 */
namespace BelneVan.Adem.Agents.DataSecurity.Models;

public enum ConfidenceLevel
{
    Low,
    Medium,
    High
}
