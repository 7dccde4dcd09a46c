using System;
using Meta.XR.Telemetry;

namespace Meta.XR.AI.AgentBridge.Telemetry
{
    /// <summary>
    /// Provides methods to log telemetry for AgentBridge.
    /// </summary>
    internal static class AgentBridgeTelemetry
    {
        /// <summary>
        /// Tags the event with the VoiceSdk product type and returns the same data so calls can be
        /// chained.
        /// </summary>
        public static UnifiedEventData AddAgentBridgeContext(this UnifiedEventData eventData)
        {
            eventData.productType = TelemetryProductType.VoiceSdk;
            return eventData;
        }

        /// <summary>
        /// Send a telemetry event with the given name.
        /// </summary>
        /// <param name="eventName"> The name of the event. </param>
        /// <param name="configureEvent"> Optional configurator to add telemetry details eg: annotations. </param>
        /// <param name="isEssential"> Whether to mark it as an essential event. </param>
        /// <remarks>Use AgentBridgeTelemetryConstants when providing the eventName.</remarks>
        public static void SendEvent(string eventName, Action<UnifiedEventData> configureEvent = null,
            bool isEssential = false)
        {
            // Telemetry must never disturb the caller. Any exception from building, configuring or
            // sending the event is swallowed, and the event is dropped.
            try
            {
                UnifiedEventData eventData = new UnifiedEventData(eventName)
                {
                    isEssential = isEssential,
                };

                eventData.AddAgentBridgeContext();
                // A null configurator is skipped. If it throws, Send below is never reached.
                configureEvent?.Invoke(eventData);
                eventData.Send();
            }
            catch
            {
                // Suppress all exceptions.
            }
        }
    }
}
