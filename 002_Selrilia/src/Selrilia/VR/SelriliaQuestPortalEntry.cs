/*
 * Runs a portal-opening effect in front of the viewer. Begin stores the tile and target poses in
 * the head's parent space, breaks the tile into shards and starts the Open phase; Update then
 * animates the quad per phase through Place. Place also publishes the opening's world circle and
 * plane as global shader vectors. The caller feeds SetState each frame to move Hold into Widen or
 * to fade on failure, and Stop resets everything to Idle. Shards animate on their own clock,
 * independent of the portal phase.
 */
using UnityEngine;

namespace Selrilia.VR
{
    // The portal opening: the tile's picture glides from the tile to a spot in front of the
    // viewer, with window 0 (transparent) and sparks 1. Hold, then the viewer pushes through:
    // the frame widens, the sparks clear, and it closes around the player.
    public class SelriliaQuestPortalEntry : MonoBehaviour
    {
        /// <summary>
        /// Phase order: Open goes to Hold and then Widen; Open or Hold can go to Fade; Open stops
        /// at once when it lands on a room portal; Idle means nothing is shown.
        /// </summary>
        private enum Phase
        {
            Idle,
            Open,
            Hold,
            Widen,
            Fade
        }

        /// <summary>
        /// Distance along the level gaze direction at which the held frame is placed.
        /// </summary>
        private const float HoldDistance = 1.0f;
        private const float RefDistance = 0.7f;   // the depth the scene reads around itself
        /// <summary>
        /// Quad scale is the portal width times this factor, while the published mask radius uses
        /// the unscaled width.
        /// </summary>
        private const float QuadPerPortal = 1.25f;
        private const float OpenSeconds = 0.8f;
        private const float FadeSeconds = 0.4f;
        /// <summary>
        /// A Hold that never turns into Widen fades out by itself after this many seconds.
        /// </summary>
        private const float MaxHoldSeconds = 45f;
        /// <summary>
        /// SetState must report the portal as shown without a break for this long before Widen
        /// starts.
        /// </summary>
        private const float SettleSeconds = 1.0f;
        private const float WidenSeconds = 1.6f;
        private const float WidenTo = 40f;       // wide enough for the headset to pass through
        private const float ShardSeconds = 0.9f;
        private const int ShardGrid = 5;         // grid cells per side of the tile

        /// <summary>
        /// Property IDs are looked up once and shared by every instance.
        /// </summary>
        private static readonly int DepthTexId = Shader.PropertyToID("_DepthTex");
        private static readonly int DepthRefId = Shader.PropertyToID("_DepthRef");
        private static readonly int HasDepthId = Shader.PropertyToID("_HasDepth");
        private static readonly int RefDistanceId = Shader.PropertyToID("_RefDistance");
        private static readonly int OpenId = Shader.PropertyToID("_Open");
        private static readonly int AlphaId = Shader.PropertyToID("_Alpha");
        private static readonly int WindowId = Shader.PropertyToID("_Window");
        private static readonly int SparkId = Shader.PropertyToID("_Spark");
        /// <summary>
        /// These two are set globally rather than on the material, so any shader can read the
        /// opening's circle and plane.
        /// </summary>
        private static readonly int PortalMaskId = Shader.PropertyToID("_SelriliaPortalMask");
        private static readonly int PortalPlaneId = Shader.PropertyToID("_SelriliaPortalPlane");

        private Phase phase = Phase.Idle;
        private float phaseStart;
        private Transform head;
        private Transform quad;
        private Material material;
        private SelriliaPortalSparks sparks;
        /// <summary>
        /// The from* and hold* poses are in the head's parent space, not in world space.
        /// </summary>
        private Vector3 fromPosition;
        private Vector3 holdPosition;
        private Quaternion fromRotation;
        private Quaternion holdRotation;
        private float fromWidth;
        private float holdWidth;
        /// <summary>
        /// Alpha at the moment Fade began, so fading runs from the current value down to zero.
        /// </summary>
        private float fadeFrom;
        /// <summary>
        /// Negative means not currently shown; otherwise it holds the unscaled time at which shown
        /// last turned true.
        /// </summary>
        private float shownSince = -1f;
        /// <summary>
        /// When true, Begin has replaced the hold pose with the room portal's pose.
        /// </summary>
        private bool intoRoom;
        private Vector3 roomPosition;
        private Quaternion roomRotation;
        private float roomWidth;

        private Mesh shardMesh;
        private Transform shards;
        private Material shardMaterial;
        /// <summary>
        /// shardRest keeps the unmoved triangle corners; shardVertices is rewritten each frame from
        /// them.
        /// </summary>
        private Vector3[] shardRest;
        private Vector3[] shardVertices;
        private Vector3[] shardCenter;
        private Vector3[] shardVelocity;
        private Vector3[] shardAxis;
        private float[] shardSpin;
        private Color32[] shardColors;
        /// <summary>
        /// Negative means no shard animation is running.
        /// </summary>
        private float shardStart = -1f;

        public string EntryName { get; private set; }
        public bool Active => phase != Phase.Idle;

        /// <summary>
        /// Returns false without showing anything if there is no viewer, no color texture or no
        /// PortalEntry shader; otherwise starts Open and returns true.
        /// </summary>
        public bool Begin(string entryName, Texture color, Texture depth, float nearest, Transform viewer,
            Vector3 tilePosition, Quaternion tileRotation, float tileWidth)
        {
            // An open room portal takes the frame: it lands on that opening instead.
            // None open -> plain portal.
            SelriliaQuestRoomPortal open = UnityEngine.Object.FindAnyObjectByType<SelriliaQuestRoomPortal>();
            // TryGetTarget fills the room pose and width; intoRoom is set only when a room portal
            // exists and returns true.
            intoRoom = open != null && open.TryGetTarget(out roomPosition, out roomRotation, out roomWidth);
            if (viewer == null || color == null) return false;

            // The material, quad and sparks are created together on the first successful call and
            // reused afterwards.
            if (material == null)
            {
                Shader shader = Shader.Find("Selrilia/PortalEntry");
                if (shader == null)
                {
                    Debug.LogWarning("[SelriliaPortalEntry] Selrilia/PortalEntry missing: no portal");
                    return false;
                }
                // Queue 4000 is Unity's overlay queue, so the portal draws after ordinary
                // geometry.
                material = new Material(shader) { name = "SelriliaPortalEntry", renderQueue = 4000 };
                quad = MakeRenderer("SplataraPortal", GameObject.CreatePrimitive(PrimitiveType.Quad), material);
                sparks = SelriliaPortalSparks.Create("SplataraPortalSparks");
            }

            head = viewer;
            EntryName = entryName;
            material.mainTexture = color;
            // Without depth, a black texture is bound and _HasDepth is 0, so the shader has both a
            // texture and a flag to branch on.
            material.SetTexture(DepthTexId, depth != null ? depth : Texture2D.blackTexture);
            material.SetFloat(DepthRefId, nearest);
            material.SetFloat(HasDepthId, depth != null ? 1f : 0f);
            material.SetFloat(RefDistanceId, RefDistance);

            // Positions are kept in the head's parent space, so the rig can move underneath.
            Transform parent = head.parent;
            quad.SetParent(parent, false);
            // World tile pose is converted into the parent's local space; with no parent, local
            // and world are the same.
            fromPosition = parent != null ? parent.InverseTransformPoint(tilePosition) : tilePosition;
            fromRotation = parent != null ? Quaternion.Inverse(parent.rotation) * tileRotation : tileRotation;
            fromWidth = tileWidth;

            Vector3 forward = head.forward;
            forward.y = 0f;
            // Looking almost straight up or down leaves a near-zero level vector, so world forward
            // is used instead.
            if (forward.sqrMagnitude < 0.0001f) forward = Vector3.forward;
            forward.Normalize();
            // Hold point is 1 unit ahead on the level gaze and 0.05 below head height.
            Vector3 holdWorld = head.position + forward * HoldDistance + Vector3.down * 0.05f;
            holdPosition = parent != null ? parent.InverseTransformPoint(holdWorld) : holdWorld;
            Quaternion holdWorldRotation = Quaternion.LookRotation(forward, Vector3.up);
            holdRotation = parent != null ? Quaternion.Inverse(parent.rotation) * holdWorldRotation : holdWorldRotation;

            // The frame held in front of the viewer, turned to face them.
            holdWidth = 1.4285715f;
            if (intoRoom)
            {
                // The frame lands exactly on the open room portal: same place, same size.
                holdPosition = roomPosition;
                holdRotation = roomRotation;
                holdWidth = roomWidth;
            }

            // Resetting the shown timer means the settle time counts only from reports made after
            // this Begin.
            shownSince = -1f;
            material.SetFloat(WindowId, 0f);
            material.SetFloat(SparkId, 1f);
            SetPhase(Phase.Open);
            Place(fromPosition, fromRotation, fromWidth, 0f, 1f);
            quad.gameObject.SetActive(true);
            // Shards use the world-free local tile pose and the original tile width.
            Shatter(color, fromPosition, fromRotation, tileWidth);
            Buzz(0.7f, 0.04f, false);
            Debug.Log("[SelriliaPortalEntry] open: " + entryName);
            return true;
        }

        /// <summary>
        /// Call repeatedly; a shown=false report restarts the settle timer, so Widen needs
        /// SettleSeconds of uninterrupted shown reports.
        /// </summary>
        public void SetState(bool shown, bool failed)
        {
            if (!shown) shownSince = -1f;
            else if (shownSince < 0f) shownSince = Time.unscaledTime;

            // Widen is reachable only from Hold; for example, shown since 10.0 and now 11.0 meets
            // the 1 s settle and switches.
            if (phase == Phase.Hold && shown && Time.unscaledTime - shownSince >= SettleSeconds)
            {
                SetPhase(Phase.Widen);
            }
            else if ((phase == Phase.Open || phase == Phase.Hold) && failed)
            {
                // Failure buzzes both hands and fades, but only during Open or Hold; a failure
                // during Widen is ignored.
                Buzz(0.5f, 0.05f, true);
                Fade();
            }
        }

        // Closes the portal early by fading it out.
        public void Fade()
        {
            // Repeated calls during Fade do not restart the fade timer.
            if (phase == Phase.Idle || phase == Phase.Fade) return;
            // Reads the current alpha before StopSparks and SetPhase, so the fade starts from what
            // is on screen.
            fadeFrom = material.GetFloat(AlphaId);
            StopSparks();
            SetPhase(Phase.Fade);
        }

        private void StopSparks()
        {
            // Radius 0.01 and strength 0 leave the sparks at the quad's pose but with nothing
            // visible.
            if (sparks != null && quad != null) sparks.Set(quad.position, quad.rotation, 0.01f, 0f);
        }

        private void SetPhase(Phase value)
        {
            phase = value;
            // Unscaled time keeps every phase timing independent of Time.timeScale.
            phaseStart = Time.unscaledTime;
        }

        private void Update()
        {
            // Shards update before the Idle check, so they finish falling even after the portal
            // has stopped.
            UpdateShards();
            if (phase == Phase.Idle) return;
            if (head == null || quad == null) { Stop(); return; }
            // Time since the current phase began; every case below derives its progress from it.
            float t = Time.unscaledTime - phaseStart;
            switch (phase)
            {
                case Phase.Open:
                    float sh = Mathf.Clamp01(t / OpenSeconds);
                    // Smoothstep easing: at sh = 0.5, e = 0.25 × (3 − 1) = 0.5, with slow start
                    // and end.
                    float e = sh * sh * (3f - 2f * sh);
                    Place(Vector3.Lerp(fromPosition, holdPosition, e),
                        Quaternion.Slerp(fromRotation, holdRotation, e),
                        Mathf.Lerp(fromWidth, holdWidth, e),
                        Mathf.Clamp01(t / 0.1f),
                        Mathf.Lerp(0.08f, 1f, Mathf.Sqrt(sh)));
                    // Haptic strength rises from 0.06 to 0.26 with the eased progress; the pulse
                    // length of 1.5 frame times overlaps the next frame's call.
                    Buzz(0.06f + 0.2f * e, Time.unscaledDeltaTime * 1.5f, false);
                    if (sh >= 1f)
                    {
                        // With a room target there is no Hold or Widen: the portal stops the
                        // moment it lands.
                        if (intoRoom) { Stop(); break; }   // landed on the room portal: close
                        SetPhase(Phase.Hold);
                    }
                    break;

                case Phase.Hold:
                    Place(holdPosition, holdRotation, holdWidth, 1f, 1f);
                    // Timeout here goes through Fade, not Stop, so the frame dissolves rather than
                    // vanishing.
                    if (t > MaxHoldSeconds) Fade();
                    break;

                case Phase.Widen:
                    // The viewer is walking through: the frame widens around them, the sparks
                    // fade over the second half, then the portal closes.
                    float wh = Mathf.Clamp01(t / WidenSeconds);
                    // Cubic growth stays slow early: at wh = 0.5 the width has covered only 0.125
                    // of the way to 40.
                    Place(holdPosition, holdRotation, Mathf.Lerp(holdWidth, WidenTo, wh * wh * wh), 1f, 1f);
                    material.SetFloat(WindowId, 0f);
                    // Sparks stay full for the first half and then drop linearly: wh = 0.75 gives
                    // 0.5, wh = 1 gives 0.
                    material.SetFloat(SparkId, 1f - Mathf.Clamp01((wh - 0.5f) / 0.5f));
                    // Haptic amplitude peaks at 0.5 halfway through the widen and returns to 0.15
                    // at the end.
                    Buzz(0.15f + 0.35f * Mathf.Sin(wh * Mathf.PI), Time.unscaledDeltaTime * 1.5f, true);
                    if (wh >= 1f) Stop();
                    break;

                case Phase.Fade:
                    float f = Mathf.Clamp01(t / FadeSeconds);
                    // Alpha falls linearly to 0 over 0.4 s while the opening shrinks from 1 to
                    // 0.4.
                    material.SetFloat(AlphaId, fadeFrom * (1f - f));
                    material.SetFloat(OpenId, 1f - 0.6f * f);
                    if (f >= 1f) Stop();
                    break;
            }
        }

        /// <summary>
        /// Must run after the quad has been parented, since it sets local pose and reads world pose
        /// back out.
        /// </summary>
        private void Place(Vector3 position, Quaternion rotation, float width, float alpha, float open)
        {
            quad.localPosition = position;
            quad.localRotation = rotation;
            // Example: width 1 gives a quad scale of 1.25.
            quad.localScale = Vector3.one * (width * QuadPerPortal);
            material.SetFloat(AlphaId, alpha);
            material.SetFloat(OpenId, open);

            // World-space circle and plane of the opening, published for other shaders.
            Vector3 center = quad.position;
            Vector3 normal = quad.forward;
            // Only the parent's x lossy scale is used, so the published radius assumes uniform
            // parent scale.
            float wscale = quad.parent != null ? quad.parent.lossyScale.x : 1f;
            // The w component is the world radius: width 1, open 1, parent scale 1 gives 0.5.
            Shader.SetGlobalVector(PortalMaskId, new Vector4(center.x, center.y, center.z, 0.5f * width * open * wscale));
            Shader.SetGlobalVector(PortalPlaneId, new Vector4(normal.x, normal.y, normal.z, 1f));
            if (sparks != null)
                sparks.Set(center, quad.rotation, 0.5f * width * open * wscale, alpha * material.GetFloat(SparkId));
        }

        private void Stop()
        {
            // A zero plane vector is written when the portal stops; the mask vector is not changed
            // here.
            Shader.SetGlobalVector(PortalPlaneId, Vector4.zero);
            StopSparks();
            phase = Phase.Idle;
            EntryName = null;
            if (quad != null) quad.gameObject.SetActive(false);
        }

        // The tile breaks apart where it was drawn: its shards fly off, spin and fall.
        // Two triangles per grid cell.
        private void Shatter(Texture color, Vector3 center, Quaternion rotation, float width)
        {
            // A 5 × 5 grid with two triangles per cell gives 50 shards and 150 vertices, none
            // shared, so each triangle can move on its own.
            int shardCount = ShardGrid * ShardGrid * 2;
            if (shardMesh == null)
            {
                shardMesh = new Mesh { name = "SplataraShards" };
                shardMesh.MarkDynamic();
                shardRest = new Vector3[shardCount * 3];
                shardVertices = new Vector3[shardCount * 3];
                shardColors = new Color32[shardCount * 3];
                shardCenter = new Vector3[shardCount];
                shardVelocity = new Vector3[shardCount];
                shardAxis = new Vector3[shardCount];
                shardSpin = new float[shardCount];
                Material surface = SelriliaQuestUI.OnTopMaterial();
                // Without the on-top material, no shard renderer is built and every later Shatter
                // returns at the check below.
                if (surface == null) return;
                shardMaterial = new Material(surface) { name = "SelriliaShards" };
                GameObject holder = new GameObject("SplataraShards", typeof(MeshFilter), typeof(MeshRenderer));
                holder.GetComponent<MeshFilter>().sharedMesh = shardMesh;
                shards = MakeRenderer(holder.name, holder, shardMaterial);
            }
            if (shardMaterial == null) return;
            shardMaterial.mainTexture = color;
            // Shards live in the same parent space as the quad, so the local tile pose passed in
            // can be used directly.
            shards.SetParent(head.parent, false);
            shards.localPosition = Vector3.zero;
            shards.localRotation = Quaternion.identity;
            shards.localScale = Vector3.one;

            // Ragged grid over the tile: the inner corners are jittered each time so no two
            // breaks look the same.
            Vector2[] grid = new Vector2[36];
            // The 6 × 6 corner points span −0.5 to 0.5; only the 16 inner ones get up to 0.07 of
            // random jitter, so the outline stays square.
            for (int j = 0; j <= ShardGrid; j++)
                for (int i = 0; i <= ShardGrid; i++)
                {
                    Vector2 p = new Vector2(i / (float)ShardGrid - 0.5f, j / (float)ShardGrid - 0.5f);
                    if (i > 0 && i < ShardGrid && j > 0 && j < ShardGrid)
                        p += Random.insideUnitCircle * 0.07f;
                    grid[j * (ShardGrid + 1) + i] = p;
                }

            Vector2[] uvs = new Vector2[shardCount * 3];
            int[] triangles = new int[shardCount * 3];
            // Direction the tile's back faces, used as the shards' main push.
            Vector3 toward = rotation * Vector3.back;
            int shard = 0;
            for (int j = 0; j < ShardGrid; j++)
                for (int i = 0; i < ShardGrid; i++)
                {
                    Vector2 a = grid[j * (ShardGrid + 1) + i];
                    Vector2 b = grid[j * (ShardGrid + 1) + i + 1];
                    Vector2 c = grid[(j + 1) * (ShardGrid + 1) + i];
                    Vector2 d = grid[(j + 1) * (ShardGrid + 1) + i + 1];
                    // The diagonal alternates on a checkerboard, so neighbouring cells split the
                    // opposite way.
                    bool fold = ((i + j) & 1) == 0;
                    AddShard(shard++, fold ? new[] { a, c, d } : new[] { a, c, b }, center, rotation, width, toward, uvs);
                    AddShard(shard++, fold ? new[] { a, d, b } : new[] { b, c, d }, center, rotation, width, toward, uvs);
                }
            // Vertices are laid out triangle by triangle, so the index list is just 0, 1, 2, and
            // so on.
            for (int i = 0; i < triangles.Length; i++) triangles[i] = i;

            shardMesh.Clear();
            shardMesh.vertices = shardRest;
            shardMesh.uv = uvs;
            shardMesh.colors32 = shardColors;
            shardMesh.triangles = triangles;
            // Oversized bounds keep Unity from culling the mesh as the vertices fly away from
            // their rest positions.
            shardMesh.bounds = new Bounds(Vector3.zero, Vector3.one * 1000f);
            shardStart = Time.unscaledTime;
            shards.gameObject.SetActive(true);
        }

        private void AddShard(int shard, Vector2[] corners, Vector3 center, Quaternion rotation, float width,
            Vector3 toward, Vector2[] uvs)
        {
            Vector2 around = (corners[0] + corners[1] + corners[2]) / 3f;
            Vector3 point = center + rotation * new Vector3(around.x * width, around.y * width, 0f);
            shardCenter[shard] = point;
            Vector3 outward = rotation * ((Vector3)around.normalized);
            shardVelocity[shard] = outward * Random.Range(0.25f, 0.7f)
                + toward * Random.Range(0.3f, 0.8f)
                + Vector3.up * Random.Range(0f, 0.4f);
            shardAxis[shard] = Random.onUnitSphere;
            shardSpin[shard] = Random.Range(180f, 720f);
            for (int v = 0; v < 3; v++)
            {
                int index = shard * 3 + v;
                // Corners in −0.5..0.5 are scaled by width and turned into the tile's pose around
                // its center.
                shardRest[index] = center + rotation * new Vector3(corners[v].x, corners[v].y, 0f) * width;
                // Shifting by 0.5 maps the corner range onto 0..1 texture space, so each shard
                // shows its own piece of the picture.
                uvs[index] = corners[v] + new Vector2(0.5f, 0.5f);
                // A light blue-white tint; only the alpha is changed later, during the fall.
                shardColors[index] = new Color32(225, 240, 255, 255);
            }
        }

        private void UpdateShards()
        {
            // Runs only between a Shatter and the end of the 0.9 s animation.
            if (shardStart < 0f || shards == null) return;
            float t = Time.unscaledTime - shardStart;
            if (t >= ShardSeconds)
            {
                shardStart = -1f;
                shards.gameObject.SetActive(false);
                return;
            }
            // Alpha falls with the square of progress: t = 0.45 s gives 255 × (1 − 0.25) ≈ 191.
            byte alpha = (byte)(255f * (1f - t / ShardSeconds * (t / ShardSeconds)));
            // Gravity-like drop shared by all shards: 1.25 × t² downward, which is 0.3 at t ≈ 0.49
            // s.
            Vector3 push = 1.25f * t * t * Vector3.down;    // falling
            for (int shard = 0; shard < shardCenter.Length; shard++)
            {
                Quaternion spin = Quaternion.AngleAxis(shardSpin[shard] * t, shardAxis[shard]);
                Vector3 point = shardCenter[shard] + shardVelocity[shard] * t + push;
                for (int v = 0; v < 3; v++)
                {
                    int index = shard * 3 + v;
                    // Each corner rotates about its shard's centroid by spin × t degrees, and then
                    // the centroid moves.
                    shardVertices[index] = point + spin * (shardRest[index] - shardCenter[shard]);
                    shardColors[index].a = alpha;
                }
            }
            shardMesh.vertices = shardVertices;
            shardMesh.colors32 = shardColors;
        }

        private static Transform MakeRenderer(string name, GameObject go, Material sharedMaterial)
        {
            go.name = name;
            Collider collider = go.GetComponent<Collider>();
            // Quad primitives come with a collider, which is removed so the portal cannot block
            // anything.
            if (collider != null) Destroy(collider);
            MeshRenderer renderer = go.GetComponent<MeshRenderer>();
            renderer.sharedMaterial = sharedMaterial;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            go.SetActive(false);
            return go.transform;
        }

        private static void Buzz(float amplitude, float seconds, bool bothHands)
        {
            UnityEngine.XR.InputDevice right = UnityEngine.XR.InputDevices.GetDeviceAtXRNode(UnityEngine.XR.XRNode.RightHand);
            // Haptic channel 0 is used; a missing or invalid controller is skipped.
            if (right.isValid) right.SendHapticImpulse(0u, amplitude, seconds);
            if (!bothHands) return;
            UnityEngine.XR.InputDevice left = UnityEngine.XR.InputDevices.GetDeviceAtXRNode(UnityEngine.XR.XRNode.LeftHand);
            if (left.isValid) left.SendHapticImpulse(0u, amplitude, seconds);
        }

        private void OnDestroy()
        {
            // Everything created at runtime is destroyed with the component: the objects, both
            // materials and the mesh.
            if (quad != null) Destroy(quad.gameObject);
            if (shards != null) Destroy(shards.gameObject);
            if (sparks != null) Destroy(sparks.gameObject);
            if (material != null) Destroy(material);
            if (shardMaterial != null) Destroy(shardMaterial);
            if (shardMesh != null) Destroy(shardMesh);
        }
    }
}
