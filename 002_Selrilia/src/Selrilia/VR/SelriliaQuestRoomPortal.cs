using UnityEngine;

namespace Selrilia.VR
{
    /// <summary>
    /// The room-portal billboard: while the client reports a committed room portal, a
    /// round window hovers at the reported position and yaw with the reported size.
    /// Crossing it is detected by plane math (the head moves from one side of the
    /// window's plane to the other, inside its disk), which is what <see cref="Crossed"/>
    /// reports. The window shrinks closed when the portal is withdrawn.
    /// </summary>
    public class SelriliaQuestRoomPortal : MonoBehaviour
    {
        private SelriliaQuestClient client;
        private SelriliaQuestPortalEntry entry;
        private Transform head;
        private Transform quad;
        private Material material;
        private SelriliaPortalSparks sparks;
        private bool shown;
        private bool crossed;
        private bool wasAhead;
        private bool closing;
        private bool fresh;
        private float shownAt;
        private float closeAt;
        private const float CloseSeconds = 1.5f;
        private const float OpenSeconds = 1.2f;

        // Committed geometry (only meaningful while `shown`), in the XR Origin's space.
        private Vector3 position;
        private Quaternion rotation;
        private float radius;

        private static readonly int OpenId = Shader.PropertyToID("_Open");
        private static readonly int AlphaId = Shader.PropertyToID("_Alpha");
        private static readonly int WindowId = Shader.PropertyToID("_Window");
        private static readonly int SparkId = Shader.PropertyToID("_Spark");
        private static readonly int PortalMaskId = Shader.PropertyToID("_SelriliaPortalMask");
        private static readonly int PortalPlaneId = Shader.PropertyToID("_SelriliaPortalPlane");

        /// <summary>True once the head has crossed the window INTO it.</summary>
        public bool Crossed => shown && crossed;

        /// <summary>Committed geometry in the XR Origin's space, for re-hosting the portal
        /// on another surface. False while no portal is shown, or while it is closing or
        /// already crossed.</summary>
        public bool TryGetTarget(
            out Vector3 localPosition, out Quaternion localRotation, out float diameter)
        {
            localPosition = position;
            localRotation = rotation;
            diameter = 2f * radius;
            // The out values hold the last committed geometry even when this returns false.
            return shown && !closing && !crossed;
        }

        private void Start()
        {
            client = GetComponent<SelriliaQuestClient>();
        }

        private void LateUpdate()
        {
            if (client == null) return;
            // Resolved lazily because Camera.main may not exist yet at Start.
            if (head == null && Camera.main != null) head = Camera.main.transform;
            if (head == null) return;
            // Searched every frame until found; a null entry means the billboard owns the portal
            // mask and plane.
            if (entry == null) entry = Object.FindAnyObjectByType<SelriliaQuestPortalEntry>();

            // Only selector 1 shows the window. Any other selector, or no portal, starts the close
            // animation.
            if (client.TryGetRoomPortal(out byte sel, out Vector3 pos,
                                        out float yaw, out float portalRadius) && sel == VRTrackingPacket.PortalOpen)
            {
                if (!shown) Show();
                closing = false;
                position = pos;
                rotation = Quaternion.Euler(0f, yaw, 0f);
                radius = portalRadius;
            }
            else if (shown && !closing)
            {
                closing = true;
                closeAt = Time.unscaledTime;
            }

            if (!shown) return;
            // Example: 0.75 s into the 1.5 s close gives 0.5, which smoothstep keeps at 0.5.
            // Opening 0.3 s of 1.2 s gives 0.25, which smoothstep turns into 0.15625.
            float openness = closing
                ? 1f - Mathf.Clamp01((Time.unscaledTime - closeAt) / CloseSeconds)
                : Mathf.Clamp01((Time.unscaledTime - shownAt) / OpenSeconds);
            openness = openness * openness * (3f - 2f * openness);    // smoothstep
            // Hidden only once fully closed; until then the window keeps updating and can still be
            // crossed.
            if (closing && openness <= 0f) { Hide(); return; }

            // The billboard follows the XR Origin (the head's parent).
            Transform origin = head.parent;
            // SetParent(origin, false) keeps the committed pose as local values in the origin's
            // space. The parent is rechecked every frame.
            if (quad.parent != origin) quad.SetParent(origin, false);
            quad.localPosition = position;
            quad.localRotation = rotation;
            // Example: radius 0.5 gives a uniform scale of 1.25.
            quad.localScale = Vector3.one * (2f * radius / 0.8f);
            material.SetFloat(OpenId, Mathf.Max(openness, 0.001f));

            // Crossing: the head changes side of the window's plane while inside the
            // window's (opening) radius. A freshly shown portal takes the current side.
            Vector3 local = quad.parent != null
                ? quad.parent.InverseTransformPoint(head.position)
                : head.position;
            // The head in the window's own frame: z > 0 is on the side the window's forward axis
            // points to.
            Vector3 toward = Quaternion.Inverse(rotation) * (local - position);
            bool ahead = toward.z > 0f;
            // The detection disk grows with openness, so a half-open window detects crossings only
            // within half the radius.
            bool inDisk = new Vector2(toward.x, toward.y).magnitude < radius * openness;
            if (fresh) { fresh = false; crossed = ahead; }
            else if (ahead != wasAhead && inDisk) crossed = ahead;
            wasAhead = ahead;

            // While a portal entry is active, it takes over: the billboard is hidden.
            bool window = entry != null && entry.Active;
            // SetActive is called only when the state actually changes.
            if (quad.gameObject.activeSelf == window)
                quad.gameObject.SetActive(!window);

            Vector3 disc = quad.position;
            Vector3 normal = quad.forward;
            // Converts the origin-space radius to world units using the x scale only. Example:
            // scale 2, radius 0.5, fully open gives a mask radius of 1.
            float s = origin != null ? origin.lossyScale.x : 1f;
            if (sparks != null)
                sparks.Set(disc, quad.rotation, radius * openness * s,
                           window || closing ? 0f : 1f);
            if (window) return;

            // Without an active entry, this billboard owns the portal mask and plane.
            Shader.SetGlobalVector(PortalMaskId,
                new Vector4(disc.x, disc.y, disc.z, radius * openness * s));
            Shader.SetGlobalVector(PortalPlaneId,
                new Vector4(normal.x, normal.y, normal.z, crossed ? 2f : 1f));
        }

        private void Show()
        {
            if (material == null)
            {
                Shader shader = Shader.Find("Selrilia/PortalEntry");
                if (shader == null) return;     // no fallback shader for a portal - try next frame
                material = new Material(shader)
                {
                    name = "SelriliaRoomPortal",
                    renderQueue = 4000,         // drawn last
                };
                material.SetFloat(WindowId, 0f);
                material.SetFloat(SparkId, 1f);
                material.SetFloat(AlphaId, 1f);
                GameObject quadGo = GameObject.CreatePrimitive(PrimitiveType.Quad);
                quadGo.name = "SplataraRoomPortal";
                // Without the collider, physics and raycasts ignore the quad.
                Object.Destroy(quadGo.GetComponent<Collider>());    // gameplay-blind
                MeshRenderer r = quadGo.GetComponent<MeshRenderer>();
                r.sharedMaterial = material;
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                r.receiveShadows = false;
                quad = quadGo.transform;
                // Created unparented; LateUpdate parents it to the head's parent.
                sparks = SelriliaPortalSparks.Create("SplataraRoomPortalSparks");
            }
            shown = true;
            // Each Show starts a new crossing: crossed is cleared and the next frame takes the
            // head's current side.
            crossed = false;
            closing = false;
            shownAt = Time.unscaledTime;
            fresh = true;
            quad.gameObject.SetActive(true);
            Debug.Log("[SelriliaRoomPortal] open");
        }

        private void Hide()
        {
            shown = false;
            crossed = false;
            if (quad != null) quad.gameObject.SetActive(false);
            if (sparks != null && quad != null)
                sparks.Set(quad.position, quad.rotation, 0.01f, 0f);
            // Release the portal plane ONLY if no active entry owns it.
            if (entry == null || !entry.Active)
                Shader.SetGlobalVector(PortalPlaneId, Vector4.zero);
            Debug.Log("[SelriliaRoomPortal] closed");
        }

        private void OnDestroy()
        {
            // The quad and sparks are not children of this object, so they are destroyed
            // explicitly.
            if (quad != null) Object.Destroy(quad.gameObject);
            if (sparks != null) Object.Destroy(sparks.gameObject);
            if (material != null) Object.Destroy(material);
        }
    }
}
