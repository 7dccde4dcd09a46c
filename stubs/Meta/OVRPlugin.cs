// Stand-in for the headset SDK's device interface (OVRPlugin, OVRInput, OVRPose): the device of this
// machine, read through the engine's XR input. Node poses are those of the XR head and controllers,
// given in the runtime's right-handed tracking space (z toward the viewer), so ToOVRPose flips them
// into the engine's space as the SDK does. A hand is tracked only while the host says so (its `hand`
// command: the pointer pose, the index pinch's strength, the menu gesture, one microgesture at a time);
// then it has put its controller down. The buttons are the XR controllers' buttons.
using UnityEngine;
using UnityEngine.XR;

public static class OVRPlugin
{
    public enum Node { HandLeft = 3, HandRight = 4, Head = 9 }
    public enum Step { Render = -1 }
    public enum Hand { None = -1, HandLeft = 0, HandRight = 1 }

    [System.Flags]
    public enum HandStatus
    {
        HandTracked = 1 << 0,
        InputStateValid = 1 << 1,
        SystemGestureInProgress = 1 << 6,
        MenuPressed = 1 << 8,
    }

    [System.Flags]
    public enum HandFingerPinch { Index = 1 << 1 }

    public enum MicrogestureType { Invalid = -1, NoGesture = 0, SwipeLeft = 1, SwipeRight = 2, SwipeForward = 3, SwipeBackward = 4, ThumbTap = 5 }

    public struct Vector3f { public float x, y, z; }
    public struct Quatf { public float x, y, z, w; }

    public struct Posef
    {
        public Quatf Orientation;
        public Vector3f Position;
    }

    /// <summary>A class in the SDK: GetHandState fills the caller's instance.</summary>
    public class HandState
    {
        public HandStatus Status;
        public HandFingerPinch Pinches;
        public Posef PointerPose;
    }

    public struct HandTrackingState
    {
        public MicrogestureType Microgesture;
    }

    /// <summary>A hand that the host tracks: its pointer pose in the engine's tracking space.</summary>
    internal sealed class TrackedHand
    {
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
        public float pinch;
        public bool menu;
        /// <summary>Reported once, then none.</summary>
        public MicrogestureType gesture;
    }

    /// <summary>Left and right; null while untracked.</summary>
    internal static readonly TrackedHand[] hands = new TrackedHand[2];
    /// <summary>The runtime reports the index pinch from this strength on.</summary>
    internal const float PinchStrength = 0.5f;

    static Posef ToPosef(Vector3 p, Quaternion q) => new Posef
    {
        Orientation = new Quatf { x = -q.x, y = -q.y, z = q.z, w = q.w },
        Position = new Vector3f { x = p.x, y = p.y, z = -p.z },
    };

    static TrackedHand Of(Hand hand) => hand == Hand.None ? null : hands[(int)hand];

    /// <summary>The XR device's pose (a tracked hand's own); identity where there is no device.</summary>
    public static Posef GetNodePose(Node nodeId, Step stepId)
    {
        if (nodeId != Node.Head && Of(nodeId == Node.HandLeft ? Hand.HandLeft : Hand.HandRight) is TrackedHand h) return ToPosef(h.position, h.rotation);
        InputDevice device = InputDevices.GetDeviceAtXRNode(nodeId == Node.Head ? XRNode.CenterEye
            : nodeId == Node.HandLeft ? XRNode.LeftHand : XRNode.RightHand);
        if (!device.TryGetFeatureValue(CommonUsages.devicePosition, out Vector3 p)) p = Vector3.zero;
        if (!device.TryGetFeatureValue(CommonUsages.deviceRotation, out Quaternion q)) q = Quaternion.identity;
        return ToPosef(p, q);
    }

    /// <summary>False while the hand is not tracked, and the state is left as it was; else the caller's
    /// instance is filled (made first when it has none).</summary>
    public static bool GetHandState(Step stepId, Hand hand, ref HandState handState)
    {
        if (!(Of(hand) is TrackedHand h)) return false;
        handState ??= new HandState();
        handState.Status = HandStatus.HandTracked | HandStatus.InputStateValid | (h.menu ? HandStatus.MenuPressed : 0);
        handState.Pinches = h.pinch >= PinchStrength ? HandFingerPinch.Index : 0;
        handState.PointerPose = ToPosef(h.position, h.rotation);
        return true;
    }

    public static bool GetHandTrackingState(Step stepId, Hand hand, ref HandTrackingState handTrackingState)
    {
        if (!(Of(hand) is TrackedHand h)) return false;
        handTrackingState.Microgesture = h.gesture;
        h.gesture = MicrogestureType.NoGesture;
        return true;
    }

    /// <summary>Tells the runtime that microgestures are wanted this frame; accepted.</summary>
    public static bool SendMicrogestureHint() => true;
}

/// <summary>A pose in the engine's space.</summary>
public struct OVRPose
{
    public Vector3 position;
    public Quaternion orientation;
}

public static class OVRExtensions
{
    /// <summary>From the runtime's right-handed space into the engine's: z is negated, and with it the
    /// rotation's x and y.</summary>
    public static OVRPose ToOVRPose(this OVRPlugin.Posef p) => new OVRPose
    {
        position = new Vector3(p.Position.x, p.Position.y, -p.Position.z),
        orientation = new Quaternion(-p.Orientation.x, -p.Orientation.y, p.Orientation.z, p.Orientation.w),
    };
}

/// <summary>Buttons of the Touch controllers (the XR controllers' buttons); the tracked hands have none.</summary>
public static class OVRInput
{
    [System.Flags]
    public enum Button { Start = 0x00000100 }

    [System.Flags]
    public enum RawButton { X = 0x00000100, Y = 0x00000200 }

    [System.Flags]
    public enum Controller { None = 0, LTouch = 0x01, LHand = 0x20, RHand = 0x40, Hands = LHand | RHand, All = ~None }

    public enum Hand { None = OVRPlugin.Hand.None, HandLeft = OVRPlugin.Hand.HandLeft, HandRight = OVRPlugin.Hand.HandRight }

    public enum ControllerInHandState { NoHand = 0, ControllerInHand = 1, ControllerNotInHand = 2 }

    /// <summary>Start is the left controller's menu button.</summary>
    public static bool Get(Button virtualMask, Controller controllerMask) =>
        (virtualMask & Button.Start) != 0 && Pressed(controllerMask, Controller.LTouch, XRNode.LeftHand, CommonUsages.menuButton);

    /// <summary>X and Y are the left controller's primary and secondary buttons.</summary>
    public static bool Get(RawButton rawMask, Controller controllerMask) =>
        (rawMask & RawButton.X) != 0 && Pressed(controllerMask, Controller.LTouch, XRNode.LeftHand, CommonUsages.primaryButton)
        || (rawMask & RawButton.Y) != 0 && Pressed(controllerMask, Controller.LTouch, XRNode.LeftHand, CommonUsages.secondaryButton);

    static bool Pressed(Controller mask, Controller controller, XRNode node, InputFeatureUsage<bool> button) =>
        (mask & controller) != 0 && InputDevices.GetDeviceAtXRNode(node).TryGetFeatureValue(button, out bool down) && down;

    /// <summary>A hand holds its controller while the controller is there and the hand is not tracked.</summary>
    public static ControllerInHandState GetControllerIsInHandState(Hand hand) =>
        hand != Hand.None && OVRPlugin.hands[(int)hand] != null ? ControllerInHandState.ControllerNotInHand
        : hand != Hand.None && InputDevices.GetDeviceAtXRNode(hand == Hand.HandLeft ? XRNode.LeftHand : XRNode.RightHand).isValid
            ? ControllerInHandState.ControllerInHand : ControllerInHandState.NoHand;
}
