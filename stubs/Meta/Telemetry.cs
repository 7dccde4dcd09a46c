// Stand-in for the headset SDK's telemetry (Meta.XR.Telemetry): Send writes the event, its product
// type, its essential flag and its annotations as one log line instead of uploading them.
using System.Collections.Generic;
using System.Linq;

namespace Meta.XR.Telemetry
{
    public enum TelemetryProductType { None, VoiceSdk }

    public class UnifiedEventData
    {
        readonly string eventName;
        readonly List<KeyValuePair<string, string>> annotations = new List<KeyValuePair<string, string>>();
        public bool isEssential;
        public TelemetryProductType productType;

        public UnifiedEventData(string eventName) { this.eventName = eventName; }

        public UnifiedEventData AddAnnotation(string key, string value)
        {
            annotations.Add(new KeyValuePair<string, string>(key, value));
            return this;
        }

        public void Send() => UnityEngine.Debug.Log($"[Telemetry] {eventName} product={productType} essential={isEssential}"
            + string.Concat(annotations.Select(a => $" {a.Key}={a.Value}")));
    }
}
