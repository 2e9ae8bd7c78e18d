/*
 * Feedback states; NotAllowed is the default, followed by Unsent, Sent and Acknowledged.
 */
namespace BelneVan.Adem.Agents.DataSecurity.Models;

public enum FeedbackStatus
{
    NotAllowed,
    Unsent,
    Sent,
    Acknowledged
}
