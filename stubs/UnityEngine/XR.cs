// Stand-in for the engine's XR input (UnityEngine.XR), XR plug-in management, the OpenXR runtime and
// the Android permissions of the headset app: on the quest program (Application.platform Android) a
// head and two Touch controllers are valid devices whose feature values the host sets; haptics are
// logged. On any other program there is no XR device.
using System;
using System.Collections.Generic;

namespace UnityEngine.XR
{
    public enum XRNode { CenterEye = 2, Head = 3, LeftHand = 4, RightHand = 5 }

    [Flags]
    public enum InputDeviceCharacteristics
    {
        HeadMounted = 1, HeldInHand = 4, TrackedDevice = 32, Controller = 64, Left = 256, Right = 512,
    }

    [Flags]
    public enum TrackingOriginModeFlags { Device = 1, Floor = 2 }

    /// <summary>A feature of a device, named as the engine names it.</summary>
    public struct InputFeatureUsage<T>
    {
        public string name { get; }
        public InputFeatureUsage(string usageName) { name = usageName; }
    }

    public static class CommonUsages
    {
        public static readonly InputFeatureUsage<bool> isTracked = new InputFeatureUsage<bool>("IsTracked");
        public static readonly InputFeatureUsage<bool> primaryButton = new InputFeatureUsage<bool>("PrimaryButton");
        public static readonly InputFeatureUsage<bool> secondaryButton = new InputFeatureUsage<bool>("SecondaryButton");
        public static readonly InputFeatureUsage<bool> menuButton = new InputFeatureUsage<bool>("MenuButton");
        public static readonly InputFeatureUsage<bool> primary2DAxisClick = new InputFeatureUsage<bool>("Primary2DAxisClick");
        public static readonly InputFeatureUsage<float> trigger = new InputFeatureUsage<float>("Trigger");
        public static readonly InputFeatureUsage<float> grip = new InputFeatureUsage<float>("Grip");
        public static readonly InputFeatureUsage<Vector2> primary2DAxis = new InputFeatureUsage<Vector2>("Primary2DAxis");
        public static readonly InputFeatureUsage<Vector3> devicePosition = new InputFeatureUsage<Vector3>("DevicePosition");
        public static readonly InputFeatureUsage<Quaternion> deviceRotation = new InputFeatureUsage<Quaternion>("DeviceRotation");
        public static readonly InputFeatureUsage<Vector3> deviceVelocity = new InputFeatureUsage<Vector3>("DeviceVelocity");
        public static readonly InputFeatureUsage<Vector3> deviceAngularVelocity = new InputFeatureUsage<Vector3>("DeviceAngularVelocity");
        public static readonly InputFeatureUsage<Quaternion> centerEyeRotation = new InputFeatureUsage<Quaternion>("CenterEyeRotation");
    }

    /// <summary>A handle on a device; the default one is not valid and reports no feature.</summary>
    public struct InputDevice
    {
        readonly Device device;
        internal InputDevice(Device device) { this.device = device; }

        public bool isValid => device != null;
        public string name => device?.name;
        public InputDeviceCharacteristics characteristics => device?.characteristics ?? 0;

        /// <summary>True with the value when the device has that feature (by name and type).</summary>
        public bool TryGetFeatureValue<T>(InputFeatureUsage<T> usage, out T value)
        {
            value = default;
            if (device == null) return false;
            lock (device.features)
            {
                if (!device.features.TryGetValue(usage.name, out object v) || !(v is T typed)) return false;
                value = typed;
                return true;
            }
        }

        /// <summary>There is no motor: the pulse is logged.</summary>
        public bool SendHapticImpulse(uint channel, float amplitude, float duration = 1f)
        {
            if (device == null) return false;
            Debug.Log(Text.Format("[xr] haptic {0}: amplitude {1:0.###} for {2:0.###} s (channel {3})", device.node, amplitude, duration, channel));
            return true;
        }
    }

    /// <summary>A device of the headset with its features' current values.</summary>
    sealed class Device
    {
        public readonly string name, node;
        public readonly InputDeviceCharacteristics characteristics;
        public readonly Dictionary<string, object> features = new Dictionary<string, object>();

        public Device(string node, string name, InputDeviceCharacteristics characteristics, Vector3 position)
        {
            (this.node, this.name, this.characteristics) = (node, name, characteristics);
            features["IsTracked"] = true;
            features["DevicePosition"] = position;
            features["DeviceRotation"] = Quaternion.identity;
            features["DeviceVelocity"] = Vector3.zero;
            features["DeviceAngularVelocity"] = Vector3.zero;
            if ((characteristics & InputDeviceCharacteristics.HeadMounted) != 0)
                features["CenterEyeRotation"] = Quaternion.identity;
            else
            {
                features["Trigger"] = 0f;
                features["Grip"] = 0f;
                features["Primary2DAxis"] = Vector2.zero;
                features["PrimaryButton"] = false;
                features["SecondaryButton"] = false;
                features["Primary2DAxisClick"] = false;
                // The Touch controllers' menu button is on the left one; the right one's is the system's.
                if ((characteristics & InputDeviceCharacteristics.Left) != 0) features["MenuButton"] = false;
            }
        }
    }

    /// <summary>The headset's devices as the OpenXR runtime reports them on a Quest: the head at the
    /// tracking origin (eye level) and the controllers resting at hand height in front of it.</summary>
    public static class InputDevices
    {
        static readonly Device head = new Device("head", "Head Tracking - OpenXR",
            InputDeviceCharacteristics.HeadMounted | InputDeviceCharacteristics.TrackedDevice, Vector3.zero);
        static readonly Device left = new Device("left", "Oculus Touch Controller OpenXR",
            InputDeviceCharacteristics.HeldInHand | InputDeviceCharacteristics.TrackedDevice | InputDeviceCharacteristics.Controller | InputDeviceCharacteristics.Left,
            new Vector3(-0.2f, -0.5f, 0.3f));
        static readonly Device right = new Device("right", "Oculus Touch Controller OpenXR",
            InputDeviceCharacteristics.HeldInHand | InputDeviceCharacteristics.TrackedDevice | InputDeviceCharacteristics.Controller | InputDeviceCharacteristics.Right,
            new Vector3(0.2f, -0.5f, 0.3f));

        static bool Present => Application.platform == RuntimePlatform.Android;

        static Device At(XRNode node) => !Present ? null : node switch
        {
            XRNode.CenterEye or XRNode.Head => head,
            XRNode.LeftHand => left,
            XRNode.RightHand => right,
            _ => null,
        };

        public static InputDevice GetDeviceAtXRNode(XRNode node) => new InputDevice(At(node));

        public static void GetDevices(List<InputDevice> inputDevices)
        {
            inputDevices.Clear();
            if (Present) inputDevices.AddRange(new[] { new InputDevice(head), new InputDevice(left), new InputDevice(right) });
        }

        /// <summary>The devices are there from the start and stay: none connects later.</summary>
        public static event Action<InputDevice> deviceConnected { add { } remove { } }

        /// <summary>The host's hand on a device: false when the device at that node lacks the feature.</summary>
        internal static bool SetFeatureValue<T>(XRNode node, InputFeatureUsage<T> usage, T value)
        {
            Device device = At(node);
            if (device == null) return false;
            lock (device.features)
            {
                if (!(device.features.TryGetValue(usage.name, out object had) && had is T)) return false;
                device.features[usage.name] = value;
            }
            return true;
        }
    }

    /// <summary>The legacy node API: the same poses as the devices.</summary>
    public static class InputTracking
    {
        public static Vector3 GetLocalPosition(XRNode node) =>
            InputDevices.GetDeviceAtXRNode(node).TryGetFeatureValue(CommonUsages.devicePosition, out Vector3 p) ? p : Vector3.zero;
        public static Quaternion GetLocalRotation(XRNode node) =>
            InputDevices.GetDeviceAtXRNode(node).TryGetFeatureValue(CommonUsages.deviceRotation, out Quaternion q) ? q : Quaternion.identity;
    }

    /// <summary>The OpenXR input subsystem of the headset. Nothing asks for a floor origin, so it tracks
    /// from the device's origin (eye level), as the SDK's default.</summary>
    public class XRInputSubsystem
    {
        public bool running => true;
        public TrackingOriginModeFlags GetTrackingOriginMode() => TrackingOriginModeFlags.Device;
    }
}

namespace UnityEngine
{
    public static class SubsystemManager
    {
        static readonly XR.XRInputSubsystem input = new XR.XRInputSubsystem();

        /// <summary>The running subsystems of that kind: the XR input one on the headset, none elsewhere.</summary>
        public static void GetSubsystems<T>(List<T> subsystems)
        {
            subsystems.Clear();
            if (Application.platform == RuntimePlatform.Android && input is T found) subsystems.Add(found);
        }
    }
}

namespace UnityEngine.XR.Management
{
    public class XRLoader : ScriptableObject { }

    public class XRManagerSettings
    {
        static readonly XRLoader openXR = new OpenXR.OpenXRLoader();
        /// <summary>OpenXR on the headset; no loader on the desktop player.</summary>
        public XRLoader activeLoader => Application.platform == RuntimePlatform.Android ? openXR : null;
    }

    public class XRGeneralSettings
    {
        public static XRGeneralSettings Instance { get; } = new XRGeneralSettings();
        public XRManagerSettings Manager { get; } = new XRManagerSettings();
    }
}

namespace UnityEngine.XR.OpenXR
{
    public class OpenXRLoader : Management.XRLoader { }

    public static class OpenXRRuntime
    {
        /// <summary>The extensions the Quest runtime enables for the app (those the project asks about).</summary>
        public static bool IsExtensionEnabled(string extensionName) =>
            Application.platform == RuntimePlatform.Android && extensionName == "XR_META_environment_depth";
    }
}

namespace UnityEngine.Android
{
    /// <summary>The headset app's permissions are granted.</summary>
    public static class Permission
    {
        public static bool HasUserAuthorizedPermission(string permission) => true;
        /// <summary>Already granted: nothing is asked.</summary>
        public static void RequestUserPermission(string permission) { }
    }
}
