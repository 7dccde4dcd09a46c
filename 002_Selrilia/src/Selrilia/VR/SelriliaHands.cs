/*
 * Reads Quest hand tracking into shared static state, and separately builds hand objects drawn
 * with a cut-through material. SelriliaHandInput is created once after the first scene load on
 * Android. Its negative execution order makes its Update run before default-order scripts, so they
 * see this frame's edges. Each Update clears the one-frame edges, maps OVR tracking space into the
 * head's parent space, then polls both hands; the static getters only read the result.
 * SelriliaHandOcclusion makes two OVRHand objects under its own tracking-space root. It sets their
 * private fields before Awake, retries mesh attachment every second and logs poses every five
 * seconds.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace Selrilia.VR
{
    /// <summary>
    /// Quest hand tracking, read straight off OVRPlugin. Exposes pinch (= click / teleport),
    /// the palm menu gesture (= Menu) and thumb microgestures (swipes = turn / step / lift).
    /// A hand that holds a controller is treated as untracked.
    ///
    /// On by default (selrilia_handinput=0 to disable).
    /// </summary>
    [DefaultExecutionOrder(-200)]
    public class SelriliaHandInput : MonoBehaviour
    {
        /// <summary>
        /// Per-hand snapshot rewritten by Update each frame. lastGesture keeps the previous frame's
        /// raw microgesture value, so a gesture acts only on the frame the reported value changes.
        /// </summary>
        struct Hand
        {
            public bool tracked, rayValid, pinching, systemGesture;
            public float pinchStart;
            public Vector3 origin;
            public Quaternion rotation;
            public int lastGesture;
        }

        /// <summary>
        /// Static, so every getter reads the same pair; getters take a ref to read the struct in
        /// place.
        /// </summary>
        static readonly Hand[] hands = new Hand[2]; // 0 = left, 1 = right
        static bool menuPressed;
        /// <summary>
        /// swipeX and step are one-frame edges reset at the top of each Update; turnSign and
        /// liftSign are held until turnUntil and liftUntil pass.
        /// </summary>
        static int swipeX, step, turnSign, liftSign;
        static float turnUntil, liftUntil;
        public const float StepMeters = 1f;
        /// <summary>
        /// A horizontal swipe at 10.0 s keeps TurnAxis at its sign until 10.2 s; a left
        /// forward/back swipe keeps LiftAxis until 10.4 s.
        /// </summary>
        const float TurnPushSeconds = 0.2f;
        const float LiftPushSeconds = 0.4f;

        /// <summary>
        /// Buffers filled by ref from OVRPlugin and reused for both hands; their contents only hold
        /// the hand queried last.
        /// </summary>
        OVRPlugin.HandState state;
        OVRPlugin.HandTrackingState trackingState;
        Transform head;
        float nextLog;
        bool wasActive;

        public static bool Active => hands[0].tracked || hands[1].tracked;
        public static bool Tracked(bool left) => hands[left ? 0 : 1].tracked;
        /// <summary>
        /// A pinch counts only while the ray is valid and no system gesture runs, so pinching
        /// during the system gesture never reads as a click.
        /// </summary>
        public static bool Pinching(bool left)
        {
            ref var h = ref hands[left ? 0 : 1];
            return h.tracked && h.rayValid && h.pinching && !h.systemGesture;
        }
        /// <summary>
        /// Uses unscaled time, so a zero timeScale does not stall it. A pinch that started at 5.0 s
        /// queried at 5.6 s with seconds 0.5 returns true.
        /// </summary>
        public static bool PinchHeld(bool left, float seconds)
            => Pinching(left) && UnityEngine.Time.unscaledTime - hands[left ? 0 : 1].pinchStart >= seconds;

        /// <summary>
        /// The outputs are the last pose stored while the ray was valid, written even when the
        /// result is false; use them only on true.
        /// </summary>
        public static bool TryPointer(bool left, out Vector3 origin, out Quaternion rotation)
        {
            ref var h = ref hands[left ? 0 : 1];
            origin = h.origin;
            rotation = h.rotation;
            return h.tracked && h.rayValid && !h.systemGesture;
        }

        /// <summary>
        /// A level, not an edge: true on every frame the menu gesture or the hands' Start button is
        /// held.
        /// </summary>
        public static bool MenuPressed => menuPressed;
        /// -1 / +1 on the frame a left / right thumb swipe was seen, 0 otherwise.
        public static int SwipeX => swipeX;
        /// Right thumb forward / back swipe edge: +1 forward, -1 back, 0 none.
        public static int Step => step;
        /// Sign of the last horizontal swipe, held for a short moment after it.
        public static float TurnAxis => UnityEngine.Time.unscaledTime < turnUntil ? turnSign : 0f;

        /// Sign of the last left thumb forward / back swipe, held for a short moment after it.
        public static float LiftAxis => UnityEngine.Time.unscaledTime < liftUntil ? liftSign : 0f;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Create()
        {
            // Hand input runs only on Android. selrilia_handinput defaults to 1, so only an explicit
            // 0 turns it off.
            if (Application.platform != RuntimePlatform.Android) return;
            if (SelriliaQuestProvisioning.GetIntExtra("selrilia_handinput", 1) == 0) return;
            // Create runs once per app start, so a single instance exists; DontDestroyOnLoad keeps
            // it alive across scene changes.
            var go = new GameObject("SelriliaHandInput");
            DontDestroyOnLoad(go);
            go.AddComponent<SelriliaHandInput>();
            UnityEngine.Debug.Log("[SelriliaHands] hand input on: pinch = click / teleport, palm menu gesture = home, thumb swipes = turn / step");
        }

        void Update()
        {
            // Cleared before any early return, so a swipe is visible for exactly one frame.
            swipeX = 0;
            step = 0;
            if (head == null && Camera.main != null) head = Camera.main.transform;
            // Without a head or HMD both hands read untracked and the menu reads released; turn
            // and lift holds still run out on their own timers.
            if (head == null || !OVRManager.isHmdPresent)
            {
                hands[0].tracked = hands[1].tracked = false;
                menuPressed = false;
                return;
            }

            // headRot and headPos map OVR tracking space into the head's parent space. Applied to
            // the head pose itself they give back head.localPosition and head.localRotation, so
            // hand pointers land in that same local space, not world space.
            var c = OVRPlugin.GetNodePose(OVRPlugin.Node.Head, OVRPlugin.Step.Render).ToOVRPose();
            var headRot = head.localRotation * Quaternion.Inverse(c.orientation);
            var headPos = head.localPosition - headRot * c.position;

            bool anyMenu = false;
            OVRPlugin.SendMicrogestureHint();
            for (int i = 0; i < 2; ++i)
            {
                ref var h = ref hands[i];
                var which = i == 0 ? OVRPlugin.Hand.HandLeft : OVRPlugin.Hand.HandRight;
                // A hand holding a controller takes the untracked branch below, like a lost hand.
                bool holdingController = OVRInput.GetControllerIsInHandState(i == 0 ? OVRInput.Hand.HandLeft : OVRInput.Hand.HandRight)
                                         == OVRInput.ControllerInHandState.ControllerInHand;

                if (holdingController || !OVRPlugin.GetHandState(OVRPlugin.Step.Render, which, ref state)
                    || (state.Status & OVRPlugin.HandStatus.HandTracked) == 0)
                {
                    // Resetting lastGesture to 0 makes a gesture still reported when the hand
                    // returns count as a new change.
                    h.tracked = h.rayValid = h.pinching = h.systemGesture = false;
                    h.lastGesture = 0;
                    continue;
                }

                h.tracked = true;
                h.rayValid = (state.Status & OVRPlugin.HandStatus.InputStateValid) != 0;
                h.systemGesture = (state.Status & OVRPlugin.HandStatus.SystemGestureInProgress) != 0;

                // ORed over both hands, so either hand's menu gesture sets MenuPressed.
                anyMenu |= (state.Status & OVRPlugin.HandStatus.MenuPressed) != 0;

                bool pinch = h.rayValid && (state.Pinches & OVRPlugin.HandFingerPinch.Index) != 0;
                // pinchStart is set only on the rising edge, so PinchHeld measures from the first
                // frame of the current pinch.
                if (pinch && !h.pinching) h.pinchStart = UnityEngine.Time.unscaledTime;
                h.pinching = pinch;

                // With no valid ray the stored origin and rotation keep their last valid values.
                if (h.rayValid)
                {
                    var ray = state.PointerPose.ToOVRPose();
                    h.origin = headPos + headRot * ray.position;
                    h.rotation = headRot * ray.orientation;
                }

                // Microgestures fire once per change of the reported gesture.
                var micro = OVRPlugin.GetHandTrackingState(OVRPlugin.Step.Render, which, ref trackingState)
                            ? (int)trackingState.Microgesture : 0;
                // Both hands write swipeX; the right hand is processed last, so it wins when both
                // swipe in one frame. lastGesture is updated even during a system gesture, so a
                // gesture begun then does not fire after it ends.
                if (micro != h.lastGesture && !h.systemGesture)
                {
                    switch ((OVRPlugin.MicrogestureType)micro)
                    {
                        case OVRPlugin.MicrogestureType.SwipeLeft: swipeX = -1; break;
                        case OVRPlugin.MicrogestureType.SwipeRight: swipeX = 1; break;
                        case OVRPlugin.MicrogestureType.SwipeForward:
                        case OVRPlugin.MicrogestureType.SwipeBackward:
                            int s = micro == (int)OVRPlugin.MicrogestureType.SwipeForward ? 1 : -1;
                            // Right hand gives a one-frame step edge; left hand gives a lift held
                            // for LiftPushSeconds.
                            if (i == 1)
                            {
                                step = s;
                            }
                            else
                            {
                                liftSign = s;
                                liftUntil = UnityEngine.Time.unscaledTime + LiftPushSeconds;
                            }
                            break;
                    }
                    // Logs every non-zero gesture, including types the switch ignores.
                    if (micro > 0) UnityEngine.Debug.Log($"[SelriliaHands] {(i == 0 ? "left" : "right")} microgesture {(OVRPlugin.MicrogestureType)micro}");
                }
                h.lastGesture = micro;

            }

            // The Start button on the Hands controller also counts as menu, but only while a hand
            // is tracked.
            if (Active && OVRInput.Get(OVRInput.Button.Start, OVRInput.Controller.Hands)) anyMenu = true;
            if (anyMenu && !menuPressed) UnityEngine.Debug.Log("[SelriliaHands] menu gesture");
            menuPressed = anyMenu;
            // Each new horizontal swipe restarts the hold and replaces the direction.
            if (swipeX != 0)
            {
                turnSign = swipeX;
                turnUntil = UnityEngine.Time.unscaledTime + TurnPushSeconds;
            }
            // log on every change of hand presence, and every 10 s while hands are present
            if (Active != wasActive || UnityEngine.Time.unscaledTime >= nextLog)
            {
                if (Active != wasActive || Active)
                    UnityEngine.Debug.Log($"[SelriliaHands] input: L tracked={hands[0].tracked} ray={hands[0].rayValid} pinch={hands[0].pinching} sys={hands[0].systemGesture} | " +
                                          $"R tracked={hands[1].tracked} ray={hands[1].rayValid} pinch={hands[1].pinching} sys={hands[1].systemGesture}");
                wasActive = Active;
                // The timer advances even when nothing is logged, so the periodic log resumes ten
                // seconds after hands return.
                nextLog = UnityEngine.Time.unscaledTime + 10f;
            }
        }
    }

    /// <summary>
    /// Tracked hand meshes drawn with the Selrilia/HandCut material under their own tracking space,
    /// so the hands can cut through the scene. Logs the hands' state every few seconds.
    /// </summary>
    public class SelriliaHandOcclusion : MonoBehaviour
    {
        /// <summary>
        /// Root object for both hand objects; SetTrackingToUnity places it, and hand poses are
        /// relative to it.
        /// </summary>
        public Transform TrackingSpace { get; private set; }
        Material cutMaterial;
        OVRHand[] hands;
        float nextLog, nextAttach;

        /// <summary>
        /// If the shader is missing, the component disables itself with hands and TrackingSpace
        /// left null; OnDestroy's null checks cover that case.
        /// </summary>
        void Awake()
        {
            var shader = Shader.Find("Selrilia/HandCut");
            if (shader == null) { Debug.LogError("[SelriliaHands] shader Selrilia/HandCut not found"); enabled = false; return; }
            cutMaterial = new Material(shader) { name = "SelriliaHandCut" };
            // Created as a separate root, not a child of this object, so OnDestroy has to destroy
            // it explicitly.
            TrackingSpace = new GameObject("SelriliaHandsTrackingSpace").transform;
            hands = new[] { CreateHand(OVRHand.Hand.HandLeft), CreateHand(OVRHand.Hand.HandRight) };
        }

        OVRHand CreateHand(OVRHand.Hand which)
        {
            var go = new GameObject(which == OVRHand.Hand.HandLeft ? "SelriliaHandLeft" : "SelriliaHandRight");
            go.transform.SetParent(TrackingSpace, false);
            go.SetActive(false); // components are configured before their Awake runs
            // Renderer added before OVRHand and given the shared cut material, without shadows.
            var smr = go.AddComponent<SkinnedMeshRenderer>();
            smr.sharedMaterial = cutMaterial;
            smr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            smr.receiveShadows = false;

            var hand = go.AddComponent<OVRHand>();
            // The skeleton type is asked of the hand, so the skeleton matches the hand's side. A
            // field name that is not found only logs a warning and leaves the default.
            SetPrivate(hand, "HandType", which);
            var skeleton = go.AddComponent<OVRSkeleton>();
            SetPrivate(skeleton, "_skeletonType", ((OVRSkeleton.IOVRSkeletonDataProvider)hand).GetSkeletonType());
            SetPrivate(skeleton, "_updateRootPose", true);
            go.SetActive(true);
            return hand;
        }

        /// Adds OVRMesh and OVRMeshRenderer once the hand's skeleton is initialized. A mesh that
        /// exists but never initialized is removed, so it is added again on a later pass.
        void AttachMesh(OVRHand hand)
        {
            var skeleton = hand.GetComponent<OVRSkeleton>();
            var mesh = hand.GetComponent<OVRMesh>();
            if (mesh != null)
            {
                // An initialized mesh ends the pass, so the once-per-second retry costs little
                // after setup.
                if (mesh.IsInitialized) return;
                // Destroy is deferred to the end of the frame; on the next pass GetComponent finds
                // no OVRMesh and can add both again.
                Destroy(hand.GetComponent<OVRMeshRenderer>());
                Destroy(mesh);
                return;
            }
            if (skeleton == null || !skeleton.IsInitialized) return;
            hand.gameObject.AddComponent<OVRMesh>();
            hand.gameObject.AddComponent<OVRMeshRenderer>();
            UnityEngine.Debug.Log($"[SelriliaHands] {hand.name}: mesh attached");
        }

        static void SetPrivate(object target, string field, object value)
        {
            // Walks up from the runtime type because GetField does not return private fields
            // declared on base classes; the most derived match wins.
            for (var t = target.GetType(); t != null; t = t.BaseType)
            {
                var f = t.GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (f != null) { f.SetValue(target, value); return; }
            }
            Debug.LogWarning($"[SelriliaHands] {target.GetType().Name}.{field} not found");
        }

        public void SetTrackingToUnity(Matrix4x4 m)
        {
            // Column 3 holds the translation and m.rotation the rotation; any scale in m is
            // ignored.
            if (TrackingSpace != null) TrackingSpace.SetPositionAndRotation(m.GetColumn(3), m.rotation);
        }

        public void ShowDebugColor(bool on) { if (cutMaterial != null) cutMaterial.SetFloat("_SelriliaHandDebug", on ? 1f : 0f); }

        void Update()
        {
            // nextAttach starts at 0, so the first frame tries to attach at once, then once per
            // second.
            if (hands != null && UnityEngine.Time.unscaledTime >= nextAttach)
            {
                nextAttach = UnityEngine.Time.unscaledTime + 1f;
                foreach (var hand in hands) AttachMesh(hand);
            }

            // every 5 s
            if (hands == null || UnityEngine.Time.unscaledTime < nextLog) return;
            nextLog = UnityEngine.Time.unscaledTime + 5.0f;

            // Positions are logged relative to the main camera, or as world positions when there
            // is none.
            var head = Camera.main != null ? Camera.main.transform.position : Vector3.zero;
            string Describe(OVRHand m)
            {
                var smr = m.GetComponent<SkinnedMeshRenderer>();
                var mesh = smr != null ? smr.sharedMesh : null;
                var meshInfo = smr == null ? "no renderer"
                    : "renderer " + (smr.enabled ? "on" : "off")
                      + " mesh " + (mesh != null ? mesh.vertexCount.ToString() : "none")
                      + $" mat {(smr.sharedMaterial != null ? smr.sharedMaterial.name : "none")} "
                      + $"bounds {smr.bounds.center - head:F2}";
                var skeleton = m.GetComponent<OVRSkeleton>();
                var skeletonInfo = skeleton == null
                    ? "no skeleton"
                    : $"skeleton {skeleton.GetSkeletonType()} init={skeleton.IsInitialized}";
                return $"tracked={m.IsTracked} conf={m.HandConfidence} {skeletonInfo} root {m.transform.position - head:F2} {meshInfo}";
            }
            Debug.Log($"[SelriliaHands] L: {Describe(hands[0])} | R: {Describe(hands[1])}");

            // root, wrist bone and hand node pose, each in head-local space
            var cam = Camera.main;
            if (cam == null) return;
            foreach (var h in hands)
            {
                if (!h.IsTracked) continue;
                var skeleton = h.GetComponent<OVRSkeleton>();
                // Bones[0] is logged as the wrist; with no bones it falls back to the world
                // origin.
                var wrist = skeleton != null && skeleton.Bones != null && skeleton.Bones.Count > 0 && skeleton.Bones[0].Transform != null
                    ? skeleton.Bones[0].Transform.position : Vector3.zero;
                // The side comes from the object name suffix set in CreateHand.
                var node = h.name.EndsWith("Left") ? OVRPlugin.Node.HandLeft : OVRPlugin.Node.HandRight;
                // The node pose is in tracking space, so TrackingSpace converts it to world before
                // the head-local comparison.
                var nodeWorld = TrackingSpace.TransformPoint(OVRPlugin.GetNodePose(node, OVRPlugin.Step.Render).ToOVRPose().position);
                Debug.Log($"[SelriliaHands] {h.name} head-local: root {cam.transform.InverseTransformPoint(h.transform.position):F2} "
                    + $"wrist {cam.transform.InverseTransformPoint(wrist):F2} node {cam.transform.InverseTransformPoint(nodeWorld):F2} "
                    + $"rootRot {Quaternion.Inverse(cam.transform.rotation) * h.transform.rotation}");
            }
        }

        void OnDestroy()
        {
            // The material was created with new Material and the tracking space is a separate
            // root, so neither goes away with this component by itself.
            if (cutMaterial != null) Destroy(cutMaterial);
            if (TrackingSpace != null) Destroy(TrackingSpace.gameObject);
        }
    }
}
