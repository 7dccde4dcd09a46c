using UnityEngine;

namespace Selrilia.VR
{
    /// <summary>
    /// Comfort vignette tied to locomotion: when the left stick is pushed past its deadzone the
    /// view darkens toward the edges in proportion to how hard it is pushed. Vertical pushes on
    /// the right stick (free-look flight) darken as well, and snap turns flash briefly.
    ///
    /// There is no speed model, just a direct response to the same inputs the player is using,
    /// so it never lags behind what they are doing.
    ///
    /// The effect lives on a quad child of the main camera rather than the camera itself, so the
    /// camera keeps its own transform and projection untouched.
    /// </summary>
    public class SelriliaQuestComfortVignette : MonoBehaviour
    {
        [Tooltip("Vignette strength at full left stick (0 = never darkens)")]
        [Range(0f, 1f)] public float maxStrength = 0.9f;
        [Tooltip("Clear aperture at full strength, as a view angle from the center (degrees)")]
        [Range(10f, 60f)] public float minApertureDegrees = 30f;
        [Tooltip("Width of the fade to black (degrees)")]
        [Range(5f, 40f)] public float featherDegrees = 18f;
        [Tooltip("Seconds to reach / leave the target strength")]
        public float fadeInSeconds = 0.12f;
        [Tooltip("Seconds to reach / leave the target strength")]
        public float fadeOutSeconds = 0.3f;

        private const float Deadzone = 0.15f;
        private static readonly int StrengthId = Shader.PropertyToID("_Strength");
        private static readonly int ExtentId = Shader.PropertyToID("_Extent");
        private static readonly int ApertureId = Shader.PropertyToID("_Aperture");
        private static readonly int FeatherId = Shader.PropertyToID("_Feather");

        // Half extent of the quad in view space; the quad is centered on the camera's forward axis.
        private const float Distance = 1f;
        /// <summary>
        /// Equals half of the quad's 3.6 local scale at Distance 1, so the shader's extent and
        /// aperture are in tangent-of-view-angle units.
        /// </summary>
        private const float Extent = 1.8f;

        private Material material;
        private MeshRenderer quad;
        private Camera cam;
        private float strength;
        private float snapFlash;
        private SelriliaQuestClient client;

        private void Start()
        {
            Shader shader = Shader.Find("Selrilia/ComfortVignette");
            if (shader == null)
            {
                Debug.LogWarning("[SelriliaComfortVignette] shader Selrilia/ComfortVignette not found; vignette disabled");
                enabled = false;
                return;
            }
            material = new Material(shader);
            material.SetFloat(ExtentId, Extent);
        }

        private void EnsureQuad()
        {
            if (cam != Camera.main)
            {
                cam = Camera.main;
            }
            // Rebuilds when Camera.main changes, because the quad must stay parented to the
            // current camera. While no main camera exists this retries every frame.
            if (cam == null || (quad != null && quad.transform.parent == cam.transform))
            {
                return;
            }

            if (quad != null)
            {
                Destroy(quad.GetComponent<MeshFilter>().sharedMesh);
                Destroy(quad.gameObject);
            }

            // Hand-built quad: a generated mesh avoids shipping a primitive asset.
            Mesh mesh = new Mesh { name = "SelriliaComfortVignetteQuad" };
            mesh.vertices = new[]
            {
                new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f),
                new Vector3(-0.5f, 0.5f, 0f), new Vector3(0.5f, 0.5f, 0f)
            };
            mesh.uv = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f) };
            // Clockwise as seen from the camera, which looks down +Z, so the front face points at
            // the viewer.
            mesh.triangles = new[] { 0, 2, 1, 2, 3, 1 };
            mesh.bounds = new Bounds(Vector3.zero, Vector3.one * 2f);

            GameObject go = new GameObject("SelriliaComfortVignette");
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>();
            go.transform.SetParent(cam.transform, false);
            go.transform.localPosition = new Vector3(0f, 0f, Distance);
            go.transform.localRotation = Quaternion.identity;
            // a unit quad at unit distance subtends 53 degrees vertical, so this scale has to
            // comfortably exceed the FOV diagonal or the corners show through the ring
            go.transform.localScale = new Vector3(3.6f, 3.6f, 1f);

            quad = go.GetComponent<MeshRenderer>();
            quad.sharedMaterial = material;
            quad.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            quad.receiveShadows = false;
            // Starts hidden; Update decides visibility each frame.
            quad.enabled = false;
        }

        private void Update()
        {
            if (material == null)
            {
                return;
            }

            EnsureQuad();
            if (quad == null)
            {
                return;
            }

            // the driver publishes what it is actually doing, which includes the auto walker,
            // the Y glide and the server's own curve shaping; without it the vignette would sit
            // dark from the moment a player merely grips a stick
            float target = 0f;
            // Looked up lazily and retried every frame until found.
            if (client == null)
            {
                client = GetComponent<SelriliaQuestClient>();
            }
            if (client != null && client.HasServerMotion)
            {
                target = Mathf.Clamp01(client.ServerMotionLevel);
                if (client.ServerMotionFlash)
                {
                    // The timer is re-armed on every frame the server reports a flash.
                    snapFlash = 0.25f;
                }
            }
            else
            {
                target = LocalStickMotion();
            }
            if (snapFlash > 0f)
            {
                snapFlash -= Time.deltaTime;
                // Forces full darkness for the 0.25 s flash, whatever the motion level.
                target = 1f;
            }

            float rate = (target > strength) ? fadeInSeconds : fadeOutSeconds;
            // The step is deltaTime / rate, so a full 0→1 swing takes rate seconds. The 0.01 floor
            // keeps a zero or negative fade time from dividing by zero.
            strength = Mathf.MoveTowards(strength, target, Time.deltaTime / Mathf.Max(0.01f, rate));

            float dim = strength * maxStrength;
            // Below this threshold the renderer is switched off, so an idle player costs no draw.
            // With maxStrength 0 it never shows.
            quad.enabled = dim > 0.002f;
            if (!quad.enabled)
            {
                return;
            }

            // Measured in the same tangent units. At zero strength the clear area spans the whole
            // quad; at full strength it shrinks to tan(30°) ≈ 0.577. Halfway it is (1.8 + 0.577) /
            // 2 ≈ 1.19. This uses strength, not dim, so maxStrength only changes darkness, never
            // the size of the opening.
            float apertureUv = Mathf.Lerp(Extent, Mathf.Tan(minApertureDegrees * Mathf.Deg2Rad), strength);
            material.SetFloat(StrengthId, dim);
            material.SetFloat(ApertureId, apertureUv);
            // The feather is the tangent gap between the aperture edge and aperture plus feather
            // angle, e.g. tan(48°) − tan(30°) ≈ 1.111 − 0.577 ≈ 0.534. It stays fixed while the
            // aperture moves.
            material.SetFloat(FeatherId,
                Mathf.Tan((minApertureDegrees + featherDegrees) * Mathf.Deg2Rad)
                - Mathf.Tan(minApertureDegrees * Mathf.Deg2Rad));
        }

        private bool snapArmed = true;

        // local-mode fallback (no server): same reading the driver uses, deadzoned
        private float LocalStickMotion()
        {
            float level = 0f;
            // locomotion lock: while wielding an ability the client keeps reading the sticks, so
            // honoring the lock here keeps the vignette from darkening during ability aiming
            bool allowed = client == null || !client.SuppressSticks;
            UnityEngine.XR.InputDevice left = UnityEngine.XR.InputDevices.GetDeviceAtXRNode(UnityEngine.XR.XRNode.LeftHand);
            if (allowed && left.isValid && left.TryGetFeatureValue(UnityEngine.XR.CommonUsages.primary2DAxis, out Vector2 stick))
            {
                // Remaps the stick so the deadzone edge gives 0 and full tilt gives 1, e.g.
                // magnitude 0.575 gives 0.5.
                level = Mathf.Clamp01((stick.magnitude - Deadzone) / (1f - Deadzone));
            }
            UnityEngine.XR.InputDevice right = UnityEngine.XR.InputDevices.GetDeviceAtXRNode(UnityEngine.XR.XRNode.RightHand);
            if (allowed && right.isValid && right.TryGetFeatureValue(UnityEngine.XR.CommonUsages.primary2DAxis, out Vector2 stickR))
            {
                // Only mostly-vertical pushes count, so a sideways snap-turn push gives only the
                // flash, not sustained darkening.
                if (Mathf.Abs(stickR.y) > Mathf.Abs(stickR.x))
                {
                    level = Mathf.Max(level, Mathf.Clamp01((Mathf.Abs(stickR.y) - Deadzone) / (1f - Deadzone)));
                }
                // snap turn: a hard sideways push, re-armed by returning to center
                if (snapArmed && Mathf.Abs(stickR.x) > 0.7f)
                {
                    snapFlash = 0.25f;
                    snapArmed = false;
                }
                else if (Mathf.Abs(stickR.x) < 0.3f)
                {
                    snapArmed = true;
                }
            }
            return level;
        }

        /// <summary>
        /// The quad and material are created at runtime, so this component destroys them.
        /// </summary>
        private void OnDestroy()
        {
            if (quad != null)
            {
                Destroy(quad.GetComponent<MeshFilter>().sharedMesh);
                Destroy(quad.gameObject);
            }
            if (material != null)
            {
                Destroy(material);
            }
        }
    }
}
