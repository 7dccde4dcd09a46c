namespace Meta.XR.AI.AgentBridge.Telemetry
{
    /// <summary>
    /// Constants for telemetry event names and annotation types.
    /// </summary>
    internal static class AgentBridgeTelemetryConstants
    {
        /// <summary>
        /// Event names that follow the Falco event naming convention (snake_case).
        /// </summary>
        internal static class FalcoEventName
        {
            /// <summary>
            /// Values are snake_case per the Falco convention. Renaming one changes the name events
            /// are logged under.
            /// </summary>
            public const string PromptSent = "agent_bridge_prompt_sent";
            public const string PromptCompleted = "agent_bridge_prompt_completed";
        }

        /// <summary>
        /// Annotation keys for telemetry events.
        /// </summary>
        internal static class AnnotationType
        {
            /// <summary>
            /// Keys for annotations added in SendEvent's configurator. Changing a value changes the
            /// key recorded on events.
            /// </summary>
            public const string SessionId = "session_id";
            public const string ServiceType = "service_type";
            public const string ImageCount = "image_count";
            public const string Duration = "duration";
            public const string Success = "success";
            public const string CallerId = "caller_id";
        }
    }
}
