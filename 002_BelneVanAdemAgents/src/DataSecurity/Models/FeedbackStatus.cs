/*
 * Feedback states; NotApplicable is the default, followed by Pending, Sent and Acknowledged.
 */
namespace BelneVan.Adem.Agents.DataSecurity.Models;

public enum FeedbackStatus
{
    NotApplicable,
    Pending,
    Sent,
    Acknowledged
}
