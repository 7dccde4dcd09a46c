// Stand-in for the headset SDK's manager (OVRManager): the headset is present when the XR head is; the
// performance levels and the passthrough switch are kept. As in the SDK, its Update delivers the
// runtime's events (the colocation sessions discovered), so they arrive only while an OVRManager is
// live.
using UnityEngine;
using UnityEngine.XR;

public class OVRManager : MonoBehaviour
{
    public enum ProcessorPerformanceLevel { SustainedLow = 1, SustainedHigh = 2 }

    public static bool isHmdPresent => InputDevices.GetDeviceAtXRNode(XRNode.Head).isValid;
    public static ProcessorPerformanceLevel suggestedCpuPerfLevel { get; set; } = ProcessorPerformanceLevel.SustainedLow;
    public static ProcessorPerformanceLevel suggestedGpuPerfLevel { get; set; } = ProcessorPerformanceLevel.SustainedLow;

    public bool isInsightPassthroughEnabled;

    void Update() => OVRColocationSession.Poll();
}
