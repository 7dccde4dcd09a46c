// Stand-in for the headset SDK's passthrough camera access (Meta.XR): the device's left camera, on the
// headset alone (where the XR head is). Its frames are blank 1280 x 960 images, 30 a second, taken
// from the main camera's pose a few centimetres to the left, below and ahead of the eyes, with that
// sensor's focal length and principal point; each frame's timestamp is its exposure, 30 ms back.
using System;
using UnityEngine;
using UnityEngine.XR;

namespace Meta.XR
{
    public class PassthroughCameraAccess : MonoBehaviour
    {
        public struct CameraIntrinsics
        {
            public Vector2 FocalLength;
            public Vector2 PrincipalPoint;
            public Vector2Int SensorResolution;
        }

        const int Width = 1280, Height = 960;
        const float Fps = 30f;
        static readonly Vector3 LensOffset = new Vector3(-0.032f, -0.02f, 0.06f);

        Texture2D frame;
        float startedAt;
        int lastFrame = -1, updatedIn = -1;

        public static bool IsSupported => InputDevices.GetDeviceAtXRNode(XRNode.Head).isValid;

        public bool IsPlaying => frame != null;
        public CameraIntrinsics Intrinsics => new CameraIntrinsics
        {
            FocalLength = new Vector2(866f, 866f),
            PrincipalPoint = new Vector2(Width / 2f, Height / 2f),
            SensorResolution = new Vector2Int(Width, Height),
        };
        public DateTime Timestamp { get; private set; }

        /// <summary>True in the engine frame in which a new camera frame arrived.</summary>
        public bool IsUpdatedThisFrame
        {
            get
            {
                if (frame == null) return false;
                int n = (int)((Time.unscaledTime - startedAt) * Fps);
                if (n != lastFrame && updatedIn != Time.frameCount)
                {
                    lastFrame = n;
                    updatedIn = Time.frameCount;
                    Timestamp = DateTime.UtcNow - TimeSpan.FromMilliseconds(30);
                }
                return updatedIn == Time.frameCount;
            }
        }

        void OnEnable()
        {
            frame = new Texture2D(Width, Height, TextureFormat.RGBA32, false) { name = "PassthroughCamera" };
            startedAt = Time.unscaledTime;
        }

        void OnDisable() => frame = null;

        public Texture GetTexture() => frame;

        /// <summary>The lens's pose in the world.</summary>
        public Pose GetCameraPose()
        {
            Transform head = Camera.main != null ? Camera.main.transform : transform;
            return new Pose(head.position + head.rotation * LensOffset, head.rotation);
        }
    }
}
