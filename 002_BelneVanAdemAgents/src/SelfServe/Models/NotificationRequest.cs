/*
 * Asks for the notifications between Start and End under a RequestId; the constructor takes all
 * three as given, so callers must order Start and End.
 */
using System;
using System.Text.Json.Serialization;

namespace BelneVan.Adem.Agents.SelfServe.Models;

public sealed record NotificationRequest
{
    public string RequestId { get; }
    public DateTime Start { get; }
    public DateTime End { get; }

    [JsonConstructor]
    public NotificationRequest(
        string requestId,
        DateTime start,
        DateTime end)
    {
        RequestId = requestId;
        Start = start;
        End = end;
    }
}
