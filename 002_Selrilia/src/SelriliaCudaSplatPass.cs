using Selrilia.VR;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// The passes that the pipeline runs around each camera. Before the camera draws, the CUDA splat pass
/// fills the camera's view parameters and issues the plugin's render event on them, then hands the
/// splat texture to the eye's rig. After it, the depth export pass (SelriliaDepthExportFeature) writes
/// the eye's low-resolution depth for the headset's timewarp, and the eye's scene depth when splats
/// are composited against it.
/// </summary>
static class SelriliaCudaSplatPass
{
    static Material depthExport, sceneDepth;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    static void Init()
    {
        RenderPipelineManager.beginCameraRendering += OnBeginCamera;
        RenderPipelineManager.endCameraRendering += OnEndCamera;
    }

    static SelriliaStereoCameraRig RigOf(Camera cam) =>
        cam.transform.parent != null ? cam.transform.parent.GetComponent<SelriliaStereoCameraRig>() : null;

    static void OnBeginCamera(ScriptableRenderContext context, Camera cam)
    {
        SelriliaCudaSplats cuda = SelriliaCudaSplats.Instance;
        if (cuda == null || !(SelriliaStereoCameraRig.IsStreamCamera(cam) || SelriliaCudaSplats.DrawsFor(cam))) return;
        SelriliaStereoCameraRig rig = RigOf(cam);
        // Null when CUDA draws nothing for this camera: the rig then composes without splat textures.
        SelriliaCudaSplats.CameraView view = cuda.PrepareCamera(cam, rig != null && rig.exportDepth, 1f);
        if (view != null)
        {
            var cmd = new CommandBuffer { name = "SelriliaCudaSplats" };
            cmd.IssuePluginEventAndData(SelriliaCudaSplats.RenderEventFunc, SelriliaCudaSplats.EventId, SelriliaCudaSplats.CurrentParams(view));
            context.ExecuteCommandBuffer(cmd);
            cmd.Release();
        }
        if (rig != null) rig.SetCudaEye(cam, view != null ? view.color : null);
    }

    static void OnEndCamera(ScriptableRenderContext context, Camera cam)
    {
        if (SelriliaStereoCameraRig.TryGetDepthExportTarget(cam, out RenderTexture target))
        {
            if (depthExport == null) depthExport = new Material(Shader.Find("Hidden/Selrilia/DepthExport"));
            Graphics.Blit(cam.targetTexture, target, depthExport);
        }
        SelriliaStereoCameraRig rig = RigOf(cam);
        if (rig == null) return;
        // Scene depth is only worth writing while splats are composited against it.
        RenderTexture depth = SelriliaCudaSplats.DepthCompositing ? rig.SceneDepthTarget(cam) : null;
        if (depth != null)
        {
            if (sceneDepth == null) sceneDepth = new Material(Shader.Find("Hidden/Selrilia/SceneDepth"));
            Graphics.Blit(cam.targetTexture, depth, sceneDepth);
        }
        rig.SetSceneDepth(cam, depth != null);
    }
}
