using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;

namespace Selrilia.VR
{
    // Lab captures of the passthrough occlusion, one folder each under persistentDataPath/occlusion-dumps:
    // the room's occluders (occluderN.obj in their own space, their poses in occluders.json), then
    // the next refined camera frame: coarse.f32 and refined.f32 (raw floats), cam.png and meta.json.
    public class SelriliaOcclusionDump
    {
        [Serializable]
        class OccluderPose
        {
            public string name, mesh;
            public float[] localToWorld;
        }

        [Serializable]
        class OccluderPoses
        {
            public List<OccluderPose> occluders = new List<OccluderPose>();
        }

        // Pushed by the lab (adb push) to ask for a capture; the occlusion deletes it when it starts one.
        public static string RequestFile => Path.Combine(Application.persistentDataPath, "selrilia_dump_request");

        string folder;
        bool frameTaken;
        // Readbacks whose files are still to be written.
        int pending;

        // From Begin until the captured frame's files are all written.
        public bool Active { get; private set; }

        public string Begin(List<(Transform, Mesh)> occluders)
        {
            folder = Path.Combine(Application.persistentDataPath, "occlusion-dumps",
                                  DateTime.Now.ToString("yyyyMMdd-HHmmss-fff"));
            Directory.CreateDirectory(folder);
            var poses = new OccluderPoses();
            for (int i = 0; i < occluders.Count; i++)
            {
                (Transform t, Mesh mesh) = occluders[i];
                string file = $"occluder{i}.obj";
                WriteObj(Path.Combine(folder, file), t.name, mesh);
                poses.occluders.Add(new OccluderPose
                {
                    name = t.name, mesh = file, localToWorld = SelriliaOcclusionDumpMeta.Rows(t.localToWorldMatrix)
                });
            }
            File.WriteAllText(Path.Combine(folder, "occluders.json"), JsonUtility.ToJson(poses, true));
            frameTaken = false;
            Active = true;
            Debug.Log($"[SelriliaOcclusionDump] capture {folder}: {occluders.Count} occluders");
            return folder;
        }

        // Takes the first frame after Begin; the float planes follow once their readbacks complete.
        public void CaptureFrame(Material refine, RenderTexture coarse, RenderTexture refined, Texture cam,
                                 SelriliaOcclusionDumpMeta meta)
        {
            if (!Active || frameTaken)
            {
                return;
            }
            frameTaken = true;
            meta.frame = Time.frameCount;
            Texture env = Shader.GetGlobalTexture("_EnvironmentDepthTexture");
            if (env != null)
            {
                meta.envWidth = env.width;
                meta.envHeight = env.height;
            }
            meta.camWidth = cam.width;
            meta.camHeight = cam.height;
            File.WriteAllText(Path.Combine(folder, "meta.json"), JsonUtility.ToJson(meta, true));
            WritePng(cam, Path.Combine(folder, "cam.png"));
            pending = 2;
            Readback(coarse, "coarse.f32");
            Readback(refined, "refined.f32");
            Debug.Log($"[SelriliaOcclusionDump] camera frame {meta.cameraFrame} ({refine.shader.name}) " +
                      $"cam {meta.camWidth}x{meta.camHeight}, env {meta.envWidth}x{meta.envHeight}");
        }

        // The texels as the GPU holds them: row 0 is the bottom of the texture.
        void Readback(RenderTexture plane, string file)
        {
            string path = Path.Combine(folder, file);
            AsyncGPUReadback.Request(plane, 0, request =>
            {
                if (request.hasError)
                {
                    Debug.LogWarning($"[SelriliaOcclusionDump] readback of {file} failed");
                }
                else
                {
                    File.WriteAllBytes(path, request.GetData<byte>().ToArray());
                }
                if (--pending == 0)
                {
                    Active = false;
                    Debug.Log($"[SelriliaOcclusionDump] capture written to {folder}");
                }
            });
        }

        // PNG rows run top-down.
        static void WritePng(Texture source, string path)
        {
            RenderTexture rt = RenderTexture.GetTemporary(source.width, source.height, 0,
                                                          RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            Graphics.Blit(source, rt);
            RenderTexture previous = RenderTexture.active;
            RenderTexture.active = rt;
            var image = new Texture2D(source.width, source.height, TextureFormat.RGBA32, false);
            image.ReadPixels(new Rect(0, 0, source.width, source.height), 0, 0);
            image.Apply();
            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(rt);
            File.WriteAllBytes(path, image.EncodeToPNG());
            UnityEngine.Object.Destroy(image);
        }

        static void WriteObj(string path, string name, Mesh mesh)
        {
            var obj = new StringBuilder($"o {name}\n");
            foreach (Vector3 v in mesh.vertices)
            {
                obj.Append(FormattableString.Invariant($"v {v.x} {v.y} {v.z}\n"));
            }
            int[] triangles = mesh.triangles;
            for (int i = 0; i + 2 < triangles.Length; i += 3)
            {
                obj.Append($"f {triangles[i] + 1} {triangles[i + 1] + 1} {triangles[i + 2] + 1}\n");
            }
            File.WriteAllText(path, obj.ToString());
        }
    }
}
