/*
 * Holds the record for one tracked client: its fixed client id and slot, the endpoint it last sent
 * from, its latest packet and head pose, and the locomotion, portal and motion state kept for it.
 * Public properties only read, and all setters and raw fields are internal, so only code in this
 * assembly changes a player.
 */
using System.Net;
using UnityEngine;

namespace Selrilia.VR {
    public class SelriliaTrackedPlayer {
        public uint ClientId { get; }
        public int Slot { get; }
        public IPEndPoint EndPoint { get; internal set; }
        public VRTrackingPacket LatestPacket { get; internal set; }
        public bool HasPose { get; internal set; }
        public ulong PacketsReceived { get; internal set; }
        public Vector3 HeadPosition { get; internal set; }
        public Quaternion HeadRotation { get; internal set; } = Quaternion.identity;
        public float LocomotionYaw => locomotionYaw;
        public Vector3 LocomotionOffset => locomotionOffset;
        internal VRTrackingPacket latest, previous;
        internal bool hasLatest, hasPrevious;
        internal bool snapTurnArmed = true;
        internal ulong packetsReceived;
        internal double lastReceiveSeconds;
        internal Vector3 locomotionOffset;
        internal float locomotionYaw;
        internal uint lastTeleportId;
        internal string lastViewJump;
        internal float lastViewJumpAt;
        /// <summary>
        /// portalState, portalFlags, motionLevel and motionFlags are volatile, so a write made on
        /// one thread is seen by reads on another without a lock; the other portal fields are not
        /// volatile.
        /// </summary>
        internal volatile byte portalState;
        internal Vector3 portalPosition;
        internal float portalYaw, portalRadius;
        internal volatile byte portalFlags;
        internal volatile float motionLevel;
        internal volatile byte motionFlags;
        internal Vector3 previousOffset;
        internal float previousYaw;
        internal bool hasPreviousMotion;
        internal float flashUntil;
        internal uint loggedAnchorId;
        internal SelriliaTrackedPlayer(uint clientId, int slot, IPEndPoint endPoint) {
            ClientId = clientId;
            Slot = slot;
            EndPoint = endPoint;
        }
        /// <summary>
        /// The client id is printed as eight uppercase hex digits, so client 0x1A2B shows as
        /// 00001A2B.
        /// </summary>
        public override string ToString() =>
            $"player {Slot} (client {ClientId:X8}, {EndPoint})";
    }
}
