/*
 * Reads the right trigger or, while the right hand is tracked, a held pinch. Once armed, a press
 * above 0.6 starts aiming, and each frame Aim then traces a ballistic arc to the floor until a
 * release below 0.3 sends the landing point. Each teleport goes out on the client's control
 * channel with a fresh id and again 0.1 s later. A thumb flick from hand input instead steps a
 * fixed distance along the gaze. Aiming is cancelled when movement is not allowed, when the hand
 * pointer is lost, or when input switches between hand and controller.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.XR;

namespace Selrilia.VR
{
    /// <summary>
    /// Teleport: holding the right trigger (or a pinch) draws a parabola to the floor;
    /// letting go sends the landing point to the server.
    /// </summary>
    public class SelriliaQuestTeleport : MonoBehaviour
    {
        /// <summary>
        /// Arc samples; with Step at 0.025 s this covers at most 2.25 s of flight.
        /// </summary>
        private const int MaxPoints = 90;
        /// <summary>
        /// Seconds of flight between arc samples.
        /// </summary>
        private const float Step = 0.025f;
        /// <summary>How long a pinch must be held before aiming starts.</summary>
        private const float HandHoldSeconds = 0.35f;
        /// <summary>
        /// Control channel number used for teleport messages.
        /// </summary>
        private const int TeleportControl = 7;

        /// <summary>
        /// Launch speed in m/s along the pointer's forward direction.
        /// </summary>
        public float launchSpeed = 8f;
        /// <summary>
        /// Greatest horizontal distance from the origin to the landing point that still counts as a
        /// target.
        /// </summary>
        public float maxDistance = 12f;

        private SelriliaQuestClient client;
        private readonly Vector3[] points = new Vector3[MaxPoints];
        private readonly List<XRInputSubsystem> subsystems = new List<XRInputSubsystem>();
        private Transform space;
        private LineRenderer arc;
        private LineRenderer ring;
        /// <summary>
        /// Cleared when aiming starts or when the trigger is held while moving is not allowed; only
        /// a release below 0.3 sets it again.
        /// </summary>
        private bool armed = true;
        private bool aiming;
        private bool aimingWithHand;
        private bool hasTarget;
        private Vector3 target;
        /// <summary>
        /// Ids start at 1 because id 0 in resend means nothing is pending.
        /// </summary>
        private uint nextId = 1;

        /// <summary>
        /// Pointer pose features asked of the controller first; the device pose is the fallback.
        /// </summary>
        private static readonly InputFeatureUsage<Vector3> PointerPosition = new InputFeatureUsage<Vector3>("PointerPosition");
        private static readonly InputFeatureUsage<Quaternion> PointerRotation = new InputFeatureUsage<Quaternion>("PointerRotation");
        /// <summary>
        /// The pending second copy of a teleport; default, with id 0, means none.
        /// </summary>
        private (uint id, Vector3 floorPoint, float at) resend;

        void Start()
        {
            client = GetComponent<SelriliaQuestClient>();
        }

        void Update()
        {
            var right = InputDevices.GetDeviceAtXRNode(XRNode.RightHand);
            // 0 when there is no valid controller.
            float trigger = right.isValid && right.TryGetFeatureValue(CommonUsages.trigger, out float controller) ? controller : 0f;
            bool pinching = SelriliaHandInput.Tracked(false);
            if (pinching)
            {
                // A pinch replaces the controller trigger. It must be held for HandHoldSeconds
                // before aiming starts, but while aiming any pinch counts at once.
                trigger = SelriliaHandInput.PinchHeld(false, aiming ? 0f : HandHoldSeconds) ? 1f : 0f;
            }
            bool canMove = client != null && client.IsConnected && !client.SuppressSticks && client.CanMove;
            if (!canMove && trigger > 0.6f)
            {
                armed = false; // held while moving is not allowed: no teleport until released
            }
            // A thumb flick steps along the gaze.
            if (canMove && !aiming && SelriliaHandInput.Step != 0)
            {
                StepAlongGaze(SelriliaHandInput.Step * SelriliaHandInput.StepMeters);
            }
            // The delayed second copy of the last teleport.
            if (resend.id != 0 && Time.unscaledTime >= resend.at)
            {
                Send(resend.id, resend.floorPoint);
                resend = default;
            }
            // Releasing the trigger re-arms it.
            if (trigger < 0.3f)
            {
                armed = true;
            }
            // Between 0.3 and 0.6 the trigger neither re-arms nor starts aiming, so a value
            // hovering near one threshold does not retrigger.
            if (!aiming && canMove && armed && trigger > 0.6f)
            {
                aiming = true;
                aimingWithHand = pinching;
                armed = false;
            }
            if (!aiming)
            {
                return;
            }
            // The hand pointer was lost, or aiming switched between hand and controller: cancel.
            bool lostPointer = aimingWithHand && !SelriliaHandInput.TryPointer(false, out _, out _);
            if (!canMove || lostPointer || aimingWithHand != pinching)
            {
                aiming = false;
                Show(false);
                return;
            }
            if (trigger < 0.3f)
            {
                aiming = false;
                Show(false);
                // With no target, because the landing point is out of range or the arc never
                // reached the floor, the release teleports nowhere.
                if (hasTarget)
                {
                    uint id = nextId++;
                    Send(id, target);
                    // A second copy shortly after, in case the first one is lost.
                    resend = (id, target, Time.unscaledTime + 0.1f);
                }
                return;
            }
            Aim(right, pinching);
        }

        /// <summary>
        /// Teleports a step of the given length along the gaze, flattened onto the floor.
        /// </summary>
        private void StepAlongGaze(float meters)
        {
            Camera eye = Camera.main;
            if (eye == null)
            {
                return;
            }
            // Uses the camera's pose relative to its parent and flattens it. A gaze straight up or
            // down leaves almost no horizontal part, and then no step is taken.
            Vector3 forward = eye.transform.localRotation * Vector3.forward;
            forward.y = 0f;
            if (forward.sqrMagnitude < 0.0001f)
            {
                return;
            }
            Vector3 point = eye.transform.localPosition + forward.normalized * meters;
            point.y = FloorHeight();
            uint id = nextId++;
            Send(id, point);
            // The same double send as a trigger teleport.
            resend = (id, point, Time.unscaledTime + 0.1f);
        }

        private void Aim(UnityEngine.XR.InputDevice right, bool handAim)
        {
            // Uses the camera's parent as the space for the lines, so the XR poses below can be
            // drawn as local positions.
            if (space == null && Camera.main != null)
            {
                space = Camera.main.transform.parent;
            }
            Vector3 origin;
            Quaternion rotation;
            if (handAim)
            {
                // The hand's pointer pose.
                if (!SelriliaHandInput.TryPointer(false, out origin, out rotation))
                {
                    // No pose, no landing point: a release now must not teleport to an old one.
                    hasTarget = false;
                    Show(false);
                    return;
                }
            }
            else
            {
                // Tries the pointer pose first, then the device pose; with neither there is no
                // target.
                if (!right.TryGetFeatureValue(PointerPosition, out origin) || !right.TryGetFeatureValue(PointerRotation, out rotation))
                {
                    if (!right.TryGetFeatureValue(CommonUsages.devicePosition, out origin) || !right.TryGetFeatureValue(CommonUsages.deviceRotation, out rotation))
                    {
                        hasTarget = false;
                        Show(false);
                        return;
                    }
                }
            }
            float floor = FloorHeight();
            Vector3 velocity = rotation * Vector3.forward * launchSpeed;
            Vector3 point = origin;
            int count = 0;
            hasTarget = false;
            points[count++] = point;
            Color color;
            // Steps position and velocity every 0.025 s until the floor or MaxPoints. Example:
            // aiming level at 8 m/s from 1.2 m above the floor lands after about 0.49 s, about 20
            // samples and about 3.9 m away, inside 12 m.
            while (count < MaxPoints)
            {
                Vector3 next = point + velocity * Step;
                velocity += Physics.gravity * Step;
                if (next.y <= floor)
                {
                    // t is the fraction of the last segment still above the floor; Max keeps the
                    // division from reaching zero.
                    float t = (point.y - floor) / Mathf.Max(1e-4f, point.y - next.y);
                    next = Vector3.Lerp(point, next, t);
                    points[count++] = next;
                    Vector2 flat = new Vector2(next.x - origin.x, next.z - origin.z);
                    // Only horizontal distance counts toward maxDistance.
                    hasTarget = flat.magnitude <= maxDistance;
                    target = next;
                    break;
                }
                points[count++] = next;
                point = next;
            }
            EnsureRenderers();
            Show(true);
            color = hasTarget ? new Color(0.35f, 0.85f, 1f, 0.9f) : new Color(1f, 0.35f, 0.35f, 0.7f);
            arc.startColor = arc.endColor = color;
            arc.positionCount = count;
            arc.SetPositions(points);
            // The ring is shown only when the arc reached the floor; an arc that runs out of
            // samples is drawn red with no ring.
            ring.enabled = count > 1 && points[count - 1].y <= floor + 0.001f;
            ring.startColor = ring.endColor = color;
            if (ring.enabled)
            {
                // A 0.3 m ring around the landing point.
                Vector3 centre = points[count - 1] + Vector3.up * 0.01f;
                for (int i = 0; i < ring.positionCount; i++)
                {
                    float angle = i * Mathf.PI * 2f / ring.positionCount;
                    ring.SetPosition(i, centre + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * 0.3f);
                }
            }
        }

        /// <summary>Floor height in the play area: 0 with a floor origin, otherwise head height - 1.6 m.</summary>
        private float FloorHeight()
        {
            SubsystemManager.GetSubsystems(subsystems);
            foreach (var input in subsystems)
            {
                // Any running input subsystem with a floor origin puts the floor at 0.
                if (input.running && input.GetTrackingOriginMode() == TrackingOriginModeFlags.Floor)
                {
                    return 0f;
                }
            }
            var head = InputDevices.GetDeviceAtXRNode(XRNode.Head);
            if (!head.TryGetFeatureValue(CommonUsages.devicePosition, out Vector3 position))
            {
                return 0f;
            }
            // Example: a head at 0.1 m with a device origin puts the floor at -1.5 m.
            return position.y - 1.6f;
        }

        private void Send(uint id, Vector3 floorPoint)
        {
            // With no client a teleport is silently dropped.
            if (client == null)
            {
                return;
            }
            byte[] b = SelriliaTeleport.Encode(id, floorPoint);
            client.SendControl(TeleportControl, b, b.Length);
        }

        /// <summary>Creates the arc and ring lines, drawn on top of everything.</summary>
        private void EnsureRenderers()
        {
            if (arc != null)
            {
                return;
            }
            arc = MakeLine("SelriliaTeleportArc", 0.012f, false);
            ring = MakeLine("SelriliaTeleportRing", 0.015f, true);
            ring.positionCount = 40; // points on the ring
        }

        private LineRenderer MakeLine(string name, float width, bool loop)
        {
            var o = new GameObject(name);
            // space is null if the camera had no parent, in which case the lines sit at the scene
            // root.
            o.transform.SetParent(space, false);
            var l = o.AddComponent<LineRenderer>();
            // Local positions, so points in the rig's tracking space are drawn where they are
            // computed.
            l.useWorldSpace = false;
            l.loop = loop;
            l.widthMultiplier = width;
            l.numCapVertices = 2;
            l.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            l.receiveShadows = false;
            l.sharedMaterial = SelriliaQuestUI.OnTopMaterial();
            return l;
        }

        private void Show(bool visible)
        {
            if (arc != null)
            {
                arc.enabled = visible;
            }
            // Showing leaves the ring to Aim, which decides each frame whether to enable it.
            if (ring != null && !visible)
            {
                ring.enabled = false;
            }
        }

        void OnDestroy()
        {
            // The lines are separate objects, so they are destroyed along with this component.
            if (arc != null)
            {
                Destroy(arc.gameObject);
            }
            if (ring != null)
            {
                Destroy(ring.gameObject);
            }
        }
    }
}
