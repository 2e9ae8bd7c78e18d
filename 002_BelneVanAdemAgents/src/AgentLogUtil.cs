/*
 * Extension methods that wrap each agent log call in an AgentLogEvent and write it to an ILogger
 * through two cached LoggerMessage delegates, one at Information level and one at Error level.
 * Every public method stamps a fresh event with its type and the current UTC time, fills in a
 * payload, then invokes a delegate with a null exception. Protobuf payloads are placed on the
 * event by matching their runtime type against the event's properties.
 */
using Microsoft.Extensions.Logging;
using BelneVan.Dem.Protobuf;

namespace BelneVan.Adem.Agents
{
    public static class AgentLogUtil
    {
        public static void LogInformation(this ILogger logger, AgentLogEventType type, string messageTemplate, params object[] args)
        {
            // string.Format expects indexed placeholders such as {0}, not named ones, and throws
            // FormatException when the template refers to a missing argument.
            var payload = string.Format(messageTemplate, args);

            var evt = CreateBaseLogEvent(type);
            evt.Payload = payload;

            _logInformationDelegate.Invoke(logger, evt, null);
        }

        public static void LogInformation<T>(this ILogger logger, AgentLogEventType type, T payload) where T : Google.Protobuf.IMessage
        {
            var evt = CreateBaseLogEvent(type);

            SetProtobufOneofPayload(evt, payload);

            _logInformationDelegate.Invoke(logger, evt, null);
        }

        public static void LogInformation(this ILogger logger, AgentLogEventType type, string payload = "")
        {
            var evt = CreateBaseLogEvent(type);
            if(!payload.IsEmpty())
            {
                evt.Payload = payload;
            }

            _logInformationDelegate.Invoke(logger, evt, null);
        }

        public static void LogError(this ILogger logger, AgentLogEventType type, string errorMessage)
        {
            var evt = CreateBaseLogEvent(type);
            evt.Payload = errorMessage;

            _logErrorDelegate.Invoke(logger, evt, null);
        }

        private static AgentLogEvent CreateBaseLogEvent(AgentLogEventType type)
        {
            return new AgentLogEvent
            {
                Type = type,
                Timestamp = (ulong)DateTimeOffset.UtcNow.ToUnixTimeSeconds()
            };
        }

        private static void SetProtobufOneofPayload<T>(AgentLogEvent logEvent, T payload) where T : Google.Protobuf.IMessage
        {
            // The runtime type is used rather than T, so a payload passed as a base type still
            // matches its concrete property.
            var payloadType = payload.GetType();

            var properties = typeof(AgentLogEvent).GetProperties();
            foreach (var property in properties)
            {
                // The first property with that exact type wins; if none matches, the event is
                // logged without this payload.
                if (property.PropertyType == payloadType)
                {
                    property.SetValue(logEvent, payload);
                    break;
                }
            }
        }

        /// <summary>
        /// Both delegates render the event through the {Event} placeholder, so its text form comes
        /// from AgentLogEvent's ToString.
        /// </summary>
        private static readonly Action<ILogger, AgentLogEvent, Exception> _logInformationDelegate =
            LoggerMessage.Define<AgentLogEvent>(
                LogLevel.Information,
                new EventId(101, "AgentEvent"),
                "AgentLogEvent: {Event}"
            );

        private static readonly Action<ILogger, AgentLogEvent, Exception> _logErrorDelegate =
            LoggerMessage.Define<AgentLogEvent>(
                LogLevel.Error,
                new EventId(102, "AgentEventError"),
                "AgentLogEvent: {Event}"
            );
    }
}
