using System;
using Meta.XR;
using UnityEngine;
using UnityEngine.Android;

namespace Selrilia.VR
{
    // The headset's left passthrough camera, for guided edges and lab captures: the latest frame's
    // texture, the pose it was taken from in world space and the normalised intrinsics.
    public class SelriliaPassthroughCamera : MonoBehaviour
    {
        const string CameraPermission = "horizonos.permission.HEADSET_CAMERA";
        // Without a first frame by then the camera counts as unavailable (it refuses to start when
        // the battery is low).
        const float FirstFrameTimeout = 5.0f;

        // Exposure to this frame's arrival, from the frame's timestamp.
        public float latencyMs;

        PassthroughCameraAccess access;
        float startedAt;

        public bool Unavailable { get; private set; }
        public bool Ready => !Unavailable && FrameCount > 0;
        public int FrameCount { get; private set; }
        // fx, fy, cx, cy divided by the sensor's width and height.
        public Vector4 Intrinsics { get; private set; }
        public Pose CapturePose { get; private set; }
        public Texture Texture => access != null ? access.GetTexture() : null;

        void Start()
        {
            if (!PassthroughCameraAccess.IsSupported)
            {
                Unavailable = true;
                Debug.LogWarning("[SelriliaPassthroughCamera] no passthrough camera on this device");
                return;
            }
            if (!Permission.HasUserAuthorizedPermission(CameraPermission))
            {
                Permission.RequestUserPermission(CameraPermission);
            }
            access = gameObject.AddComponent<PassthroughCameraAccess>();
            startedAt = Time.unscaledTime;
        }

        void Update()
        {
            if (access == null || Unavailable)
            {
                return;
            }
            if (!access.IsPlaying)
            {
                if (FrameCount == 0 && Time.unscaledTime - startedAt > FirstFrameTimeout)
                {
                    Unavailable = true;
                    Debug.LogWarning("[SelriliaPassthroughCamera] the camera did not start");
                }
                return;
            }
            if (!access.IsUpdatedThisFrame)
            {
                return;
            }
            PassthroughCameraAccess.CameraIntrinsics intrinsics = access.Intrinsics;
            Vector2Int size = intrinsics.SensorResolution;
            Intrinsics = new Vector4(intrinsics.FocalLength.x / size.x, intrinsics.FocalLength.y / size.y,
                                     intrinsics.PrincipalPoint.x / size.x, intrinsics.PrincipalPoint.y / size.y);
            CapturePose = access.GetCameraPose();
            latencyMs = (float)(DateTime.UtcNow - access.Timestamp).TotalMilliseconds;
            FrameCount++;
            if (FrameCount == 1)
            {
                Debug.Log($"[SelriliaPassthroughCamera] first frame {size.x}x{size.y}, " +
                          $"intrinsics {Intrinsics}, latency {latencyMs:F0} ms");
            }
        }
    }
}
