// Stand-in for the headset SDK's environment depth (Meta.XR.EnvironmentDepth): supported where the
// runtime enables the depth extension (the headset). While the manager runs, each frame is a depth
// frame taken from the main camera's eyes: it sets the shader globals as the SDK does, with a blank
// depth texture (no GPU, so no depth is ever measured) and the eyes' reprojection matrices.
using UnityEngine;
using UnityEngine.XR.OpenXR;

namespace Meta.XR.EnvironmentDepth
{
    public class EnvironmentDepthManager : MonoBehaviour
    {
        static readonly int TextureId = Shader.PropertyToID("_EnvironmentDepthTexture");
        static readonly int ReprojectionId = Shader.PropertyToID("_EnvironmentDepthReprojectionMatrices");
        static readonly int ZBufferParamsId = Shader.PropertyToID("_EnvironmentDepthZBufferParams");
        /// <summary>The depth sensor's near plane; its far plane is at infinity.</summary>
        const float NearZ = 0.1f;

        public static bool IsSupported => OpenXRRuntime.IsExtensionEnabled("XR_META_environment_depth");

        /// <summary>Whether the user's hands are cut out of the depth.</summary>
        public bool RemoveHands { get; set; }
        public bool IsDepthAvailable { get; private set; }

        RenderTexture depth;
        readonly Matrix4x4[] reprojection = new Matrix4x4[2];

        void Update()
        {
            Camera cam = Camera.main;
            if (!IsSupported || cam == null) return;
            if (depth == null)
            {
                depth = new RenderTexture(320, 320, 0, RenderTextureFormat.RHalf) { name = "EnvironmentDepthTexture" };
                depth.Create();
            }
            reprojection[0] = cam.GetStereoProjectionMatrix(Camera.StereoscopicEye.Left) * cam.GetStereoViewMatrix(Camera.StereoscopicEye.Left);
            reprojection[1] = cam.GetStereoProjectionMatrix(Camera.StereoscopicEye.Right) * cam.GetStereoViewMatrix(Camera.StereoscopicEye.Right);
            Shader.SetGlobalTexture(TextureId, depth);
            Shader.SetGlobalMatrixArray(ReprojectionId, reprojection);
            // Linear depth = x / (2 d - 1 + y) for a depth sample d, with the far plane at infinity.
            Shader.SetGlobalVector(ZBufferParamsId, new Vector4(-2f * NearZ, -1f, 0f, 0f));
            IsDepthAvailable = true;
        }

        void OnDisable() => IsDepthAvailable = false;

        void OnDestroy()
        {
            if (depth != null) depth.Release();
        }
    }
}
