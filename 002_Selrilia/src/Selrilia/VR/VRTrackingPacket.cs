/*
 * Defines the binary wire format shared by headset and server. The pose structs write and read
 * themselves, VRTrackingPacket.Serialize writes a 21-byte header and then a body chosen by packet
 * type, and TryDeserialize reverses it. When VRTrackingAuth has a shared key or a per-client
 * resolver, both directions switch to SecureMagic and add an 8-byte sender time and a 16-byte
 * truncated HMAC tag. That switch is a process-wide setting, so sender and receiver must agree or
 * every packet fails on its tag or magic. The portal command and teleport helpers build and check
 * small control payloads.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace Selrilia.VR {
    [Serializable]
    public struct VRHeadPose {
        public Vector3 position;
        public Quaternion rotation;

        /// <summary>
        /// Writes 28 bytes: position x, y, z, then rotation x, y, z, w. Read must consume them in
        /// this same order.
        /// </summary>
        public void Write(BinaryWriter writer) {
            writer.Write(position.x);
            writer.Write(position.y);
            writer.Write(position.z);
            writer.Write(rotation.x);
            writer.Write(rotation.y);
            writer.Write(rotation.z);
            writer.Write(rotation.w);
        }

        /// <summary>
        /// C# evaluates constructor arguments left to right, so the seven reads fill the fields in
        /// the order Write wrote them.
        /// </summary>
        public static VRHeadPose Read(BinaryReader reader) {
            return new VRHeadPose {
                position = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()),
                rotation = new Quaternion(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle())
            };
        }
    }

    [Serializable]
    public struct VRControllerPose {
        public bool isTracked;
        public Vector3 position;
        public Quaternion rotation;
        public float trigger;
        public float grip;
        public Vector2 thumbstick;
        public uint buttonFlags;

        /// <summary>
        /// Tests for any overlap, so a mask that combines several flags returns true when just one
        /// of them is set.
        /// </summary>
        public bool HasButton(VRButtonFlags flag) => (buttonFlags & (uint)flag) != 0;

        /// <summary>
        /// The 28 pose bytes are written only when isTracked is true. A tracked controller takes 49
        /// bytes (1 + 28 + 20) and an untracked one takes 21.
        /// </summary>
        public void Write(BinaryWriter writer) {
            writer.Write(isTracked);
            if (isTracked) {
                writer.Write(position.x);
                writer.Write(position.y);
                writer.Write(position.z);
                writer.Write(rotation.x);
                writer.Write(rotation.y);
                writer.Write(rotation.z);
                writer.Write(rotation.w);
            }
            writer.Write(trigger);
            writer.Write(grip);
            writer.Write(thumbstick.x);
            writer.Write(thumbstick.y);
            writer.Write(buttonFlags);
        }

        /// <summary>
        /// An untracked controller has no pose bytes on the wire, so Read fills in a zero position
        /// and identity rotation before it reads the 20 bytes of trigger, grip, stick and buttons
        /// that are always present.
        /// </summary>
        public static VRControllerPose Read(BinaryReader reader) {
            VRControllerPose pose = new VRControllerPose {
                isTracked = reader.ReadBoolean()
            };
            if (pose.isTracked) {
                pose.position = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                pose.rotation = new Quaternion(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            } else {
                pose.position = Vector3.zero;
                pose.rotation = Quaternion.identity;
            }
            pose.trigger = reader.ReadSingle();
            pose.grip = reader.ReadSingle();
            pose.thumbstick = new Vector2(reader.ReadSingle(), reader.ReadSingle());
            pose.buttonFlags = reader.ReadUInt32();
            return pose;
        }
    }

    /// <summary>
    /// Optional packet authentication: a sender-time trailer followed by the first 16 bytes
    /// of an HMAC-SHA256 over the packet. The key is resolved per client id, else the shared key.
    /// </summary>
    public static class VRTrackingAuth {
        public const uint SecureMagic = 0x4B595332;
        /// <summary>
        /// Authentication counts as on as soon as either source of keys exists, even if the
        /// resolver returns no key for a given client.
        /// </summary>
        public static bool Enabled => key != null || ClientKeyResolver != null;
        public const int TagSize = 16;
        /// <summary>
        /// The trailer is an 8-byte sender time in Unix milliseconds followed by the 16-byte tag.
        /// </summary>
        public const int TrailerSize = 24; // senderUnixMs(8) + tag(16)

        /// <summary>
        /// Volatile, so a key set through SetKeyHex on one thread is seen by threads that sign or
        /// verify on another.
        /// </summary>
        static volatile byte[] key;
        /// <summary>
        /// Each thread keeps its own HMAC instances, so no lock is needed around ComputeHash. The
        /// dictionary compares keys by array reference, so the same key bytes held in two different
        /// arrays get two entries.
        /// </summary>
        [ThreadStatic] static Dictionary<byte[], HMACSHA256> hmacs;
        public static Func<uint, byte[]> ClientKeyResolver;
        /// <summary>
        /// The client id sits after magic (4), type (1), sequence (4) and timestamp (8): 4 + 1 + 4
        /// + 8 = 17.
        /// </summary>
        const int ClientIdOffset = 17;

        /// <summary>
        /// Null or whitespace clears the shared key and counts as success. Otherwise the trimmed
        /// text must be exactly 64 hex characters, which make 32 bytes.
        /// </summary>
        public static bool SetKeyHex(string hex) {
            if (string.IsNullOrWhiteSpace(hex)) { key = null; return true; }
            hex = hex.Trim();
            if (hex.Length != 64) return false;
            byte[] decoded = new byte[32];
            for (int i = 0; i < 32; i++) {
                if (!byte.TryParse(hex.Substring(i * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out decoded[i])) return false;
            }
            // The key is replaced only after all 32 pairs have parsed, so a bad string returns
            // false and leaves the previous key in place.
            key = decoded;
            return true;
        }

        public static long NowUnixMs => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        /// <summary>
        /// Looks up the key from the client id already written in the buffer header, falls back to
        /// the shared key, and returns null when neither exists. Because of this, Sign and Verify
        /// need the header in place before they are called.
        /// </summary>
        static HMACSHA256 Hmac(byte[] buffer) {
            byte[] k = null;
            Func<uint, byte[]> resolver = ClientKeyResolver;
            if (resolver != null) k = resolver(BitConverter.ToUInt32(buffer, ClientIdOffset));
            if (k == null) k = key;
            if (k == null) return null;
            if (hmacs == null) hmacs = new Dictionary<byte[], HMACSHA256>();
            if (!hmacs.TryGetValue(k, out HMACSHA256 h)) {
                // Once the cache holds more than 64 instances, the next new key disposes all of
                // them and starts the cache again empty.
                if (hmacs.Count > 64) {
                    foreach (HMACSHA256 old in hmacs.Values) old.Dispose();
                    hmacs.Clear();
                }
                h = new HMACSHA256(k);
                hmacs.Add(k, h);
            }
            return h;
        }

        /// <summary>
        /// Computes the HMAC over bytes [0, length), which include the sender time, and copies its
        /// first 16 bytes just after them. The buffer must have TagSize bytes of room past length.
        /// Nothing is written when no key resolves.
        /// </summary>
        internal static void Sign(byte[] buffer, int length) {
            HMACSHA256 h = Hmac(buffer);
            if (h == null) return;
            byte[] tag = h.ComputeHash(buffer, 0, length);
            Buffer.BlockCopy(tag, 0, buffer, length, TagSize);
        }

        /// <summary>
        /// Recomputes the tag over the first length bytes and compares it with the 16 bytes that
        /// follow. It returns false when no key resolves for the client id in the header.
        /// </summary>
        internal static bool Verify(byte[] buffer, int length) {
            HMACSHA256 h = Hmac(buffer);
            if (h == null) return false;
            byte[] tag = h.ComputeHash(buffer, 0, length);
            int diff = 0;
            // All 16 bytes are compared without stopping at the first difference, so how long the
            // check takes does not depend on where the tags differ.
            for (int i = 0; i < TagSize; i++) diff |= tag[i] ^ buffer[length + i];
            return diff == 0;
        }
    }

    /// <summary>
    /// Tracking, pong and control packet. Tracking packets (type 1) may carry optional
    /// trailing blocks with the calibration anchor, device status, co-location, occlusion
    /// and build information.
    /// </summary>
    [Serializable]
    public struct VRTrackingPacket {
        public const uint Magic = 0x4B595632;
        public const byte PacketTypeTracking = 1;
        public const byte PacketTypePing = 2;
        public const byte PacketTypePong = 3;

        public byte packetType;
        public uint sequenceNumber;
        public double clientTimestamp;
        public uint clientId;
        public int assignedSlot;
        /// <summary>
        /// Sent in a pong's assignedSlot when no slot is free.
        /// </summary>
        public const int SlotServerFull = -2;
        public bool hasMotion;
        public float motionLevel;
        public byte motionFlags;
        public const byte MotionFlash = 1;
        public const byte MotionCanMove = 2;
        public VRHeadPose headPose;
        public VRControllerPose leftController;
        public VRControllerPose rightController;
        public bool hasAnchor;
        public uint anchorId;
        public Vector3 anchorPosition;
        public float anchorYaw;
        public bool hasStatus;
        public sbyte batteryPercent;
        public byte statusFlags;     // bit 0 charging, bit 1 portal crossed
        public const byte StatusCharging = 1;
        public const byte StatusPortalCrossed = 2;
        public short wifiRssi;
        public short wifiLinkMbps;
        public short wifiFrequencyMHz;

        /// <summary>Co-location handshake state reported in tracking packets.</summary>
        public bool hasColoc;
        public byte colocState;
        public string colocText;
        public const byte ColocWaiting = 1;
        public const byte ColocHostPreparing = 2;
        public const byte ColocHosting = 3;
        public const byte ColocHostFailed = 4;
        public const byte ColocGuestLooking = 5;
        public const byte ColocGuestLoading = 6;
        public const byte ColocGuestNoAnchor = 7;
        public const byte ColocGuestNotLocalized = 8;
        public const byte ColocGuestJoined = 9;
        public const byte ColocGuestFailed = 10;
        /// <summary>
        /// Limits both the coloc text and the occlusion text to 96 encoded bytes, so the length
        /// always fits the one-byte prefix.
        /// </summary>
        const int MaxColocText = 96;

        /// <summary>Build number reported in tracking packets.</summary>
        public bool hasBuild;
        public ushort buildNumber;
        public bool hasOccl;
        public byte occlFlags;
        public byte occlRoomSurfaces;
        public string occlText;
        public const byte OcclSupported = 1;
        public const byte OcclPermission = 2;
        public const byte OcclDepth = 4;
        public const byte OcclEnabled = 8;
        public const byte OcclStarted = 16;

        public bool hasPortal;
        public byte portalState;
        public Vector3 portalPosition;
        public float portalYaw;
        public float portalRadius;
        public const byte PortalOff = 0;
        public const byte PortalOpen = 1;
        public byte portalFlags;
        public float portalDistance;
        public const byte PortalFlagEnabled = 1;
        public const byte PortalFlagAtHand = 2;
        public const byte PortalFlagHost = 4;
        public const byte PortalFlagShowRoom = 8;

        // Optional trailing blocks on tracking packets (anchor, status, coloc, occl, build).
        const byte BlockAnchor = 1, BlockStatus = 2, BlockColoc = 3, BlockOccl = 4, BlockBuild = 5;

        // Control packets (types 4..12) carry one length-prefixed payload.
        public const byte PacketTypeLibraryRequest = 4, PacketTypeLibraryCommand = 5, PacketTypeLibraryState = 6;

        // Type 7 teleport: 16-byte body {u32 id, float x,y,z}.
        public const byte PacketTypeTeleport = 7;

        /// <summary>Portal command packet: op byte (see SelriliaPortalCommand) and a 4-byte float value.</summary>
        public const byte PacketTypePortalCommand = 10;
        public const byte PacketTypeThumbRequest = 8, PacketTypeThumbChunk = 9;
        public const byte PacketTypeRoomScanChunk = 11, PacketTypeRoomScanAck = 12;
        /// <summary>
        /// Limits the control payload length. Serialize clamps to it, and TryDeserialize rejects
        /// any packet that claims more.
        /// </summary>
        public const int MaxControlBytes = 1100;

        public byte[] control;       // raw payload, length = bytes actually used
        public int controlLength;

        /// <summary>
        /// Types 4 through 12 inclusive count as control packets, teleport and portal command
        /// included.
        /// </summary>
        public static bool IsControl(byte type) => type >= PacketTypeLibraryRequest && type <= PacketTypeRoomScanAck;

        /// <summary>
        /// Writes the packet into `buffer` and, when authentication is enabled, appends the
        /// sender time and tag. Returns the number of bytes written.
        /// </summary>
        public int Serialize(byte[] buffer) {
            // The MemoryStream wraps the caller's fixed buffer and cannot grow, so a packet longer
            // than the buffer throws. With authentication on, the buffer also needs 24 spare bytes
            // for the trailer.
            using (MemoryStream stream = new MemoryStream(buffer))
            using (BinaryWriter writer = new BinaryWriter(stream)) {
                // Enabled is read once, so the magic and the trailer always agree even if the key
                // changes during the call.
                bool secure = VRTrackingAuth.Enabled;
                writer.Write(secure ? VRTrackingAuth.SecureMagic : Magic);
                writer.Write(packetType);
                writer.Write(sequenceNumber);
                writer.Write(clientTimestamp);
                writer.Write(clientId);

                // Example: a tracking packet with both controllers untracked and no blocks is 21 +
                // 28 + 21 + 21 = 91 bytes, or 115 with the trailer.
                if (packetType == PacketTypeTracking) {
                    headPose.Write(writer);
                    leftController.Write(writer);
                    rightController.Write(writer);
                    // Each optional block starts with its tag byte, so the reader can take blocks
                    // in any order and stop at one it does not recognise.
                    if (hasAnchor) {
                        writer.Write(BlockAnchor);
                        writer.Write(anchorId);
                        writer.Write(anchorPosition.x);
                        writer.Write(anchorPosition.y);
                        writer.Write(anchorPosition.z);
                        writer.Write(anchorYaw);
                    }
                    if (hasStatus) {
                        writer.Write(BlockStatus);
                        writer.Write(batteryPercent);
                        writer.Write(statusFlags);
                        writer.Write(wifiRssi);
                        writer.Write(wifiLinkMbps);
                        writer.Write(wifiFrequencyMHz);
                    }
                    if (hasColoc) {
                        byte[] text = Encoding.UTF8.GetBytes(colocText ?? "");
                        // Truncation counts UTF-8 bytes, not characters, and the byte count is
                        // written as the block's length prefix.
                        int n = Math.Min(text.Length, MaxColocText);
                        writer.Write(BlockColoc);
                        writer.Write(colocState);
                        writer.Write((byte)n);
                        writer.Write(text, 0, n);
                    }
                    if (hasOccl) {
                        byte[] text = Encoding.UTF8.GetBytes(occlText ?? "");
                        int n = Math.Min(text.Length, MaxColocText);
                        writer.Write(BlockOccl);
                        writer.Write(occlFlags);
                        writer.Write(occlRoomSurfaces);
                        writer.Write((byte)n);
                        writer.Write(text, 0, n);
                    }
                    if (hasBuild) {
                        writer.Write(BlockBuild);
                        writer.Write(buildNumber);
                    }
                } else if (packetType == PacketTypePong) {
                    writer.Write(assignedSlot);
                    if (hasMotion) {
                        writer.Write(motionLevel);
                        writer.Write(motionFlags);
                        // Portal data is written only inside the motion section, so hasPortal has
                        // no effect unless hasMotion is also set.
                        if (hasPortal) {
                            writer.Write(portalState);
                            writer.Write(portalPosition.x);
                            writer.Write(portalPosition.y);
                            writer.Write(portalPosition.z);
                            writer.Write(portalYaw);
                            writer.Write(portalRadius);
                            writer.Write(portalFlags);
                            writer.Write(portalDistance);
                        }
                    }
                } else if (IsControl(packetType)) {
                    // A null payload is sent as length 0. Otherwise the length sent is the smaller
                    // of controlLength and 1100.
                    int n = control != null ? Math.Min(controlLength, MaxControlBytes) : 0;
                    writer.Write((ushort)n);
                    if (n > 0) writer.Write(control, 0, n);
                }
                // Without authentication, the byte count is simply the stream position after the
                // body. Ping and unknown types carry only the header.
                if (!secure) return (int)stream.Position;

                writer.Write(VRTrackingAuth.NowUnixMs);
                // Flush pushes any buffered bytes into the stream before its position is taken as
                // the signed length and Sign reads the buffer directly.
                writer.Flush();
                int signed = (int)stream.Position;
                // The tag is written into the buffer beyond the stream's position, which is why 16
                // is added to the length returned.
                VRTrackingAuth.Sign(buffer, signed);
                return signed + VRTrackingAuth.TagSize;
            }
        }

        public static bool TryDeserialize(byte[] buffer, int length, out VRTrackingPacket packet) {
            return TryDeserialize(buffer, length, out packet, out _);
        }

        /// <summary>
        /// Returns false on a short buffer, a wrong magic, a failed tag or a read past the end.
        /// senderUnixMs is returned but not checked here.
        /// </summary>
        public static bool TryDeserialize(byte[] buffer, int length, out VRTrackingPacket packet, out long senderUnixMs) {
            packet = default;
            senderUnixMs = 0;
            // 21 bytes is the fixed header: magic, type, sequence, timestamp and client id.
            if (length < 21) return false;

            try {
                bool secure = VRTrackingAuth.Enabled;
                if (secure) {
                    // With authentication on, a packet needs at least 21 + 24 = 45 bytes.
                    if (length < 21 + VRTrackingAuth.TrailerSize) return false;
                    if (!VRTrackingAuth.Verify(buffer, length - VRTrackingAuth.TagSize)) return false;
                    // The sender time is read from the 8 bytes just before the tag.
                    senderUnixMs = BitConverter.ToInt64(buffer, length - VRTrackingAuth.TagSize - 8);
                    // Shortening length hides the trailer, so the body parse and its bounds checks
                    // stop where the trailer begins.
                    length -= VRTrackingAuth.TrailerSize;
                }
                // The stream is limited to length bytes, so a fixed-size read past that throws
                // EndOfStreamException, which the catch turns into false. A truncated head pose or
                // controller therefore rejects the whole packet.
                using (MemoryStream stream = new MemoryStream(buffer, 0, length, false))
                using (BinaryReader reader = new BinaryReader(stream)) {
                    uint expected = secure ? VRTrackingAuth.SecureMagic : Magic;
                    if (reader.ReadUInt32() != expected) return false;
                    packet.packetType = reader.ReadByte();
                    packet.sequenceNumber = reader.ReadUInt32();
                    packet.clientTimestamp = reader.ReadDouble();
                    packet.clientId = reader.ReadUInt32();

                    if (packet.packetType == PacketTypeTracking) {
                        packet.headPose = VRHeadPose.Read(reader);
                        packet.leftController = VRControllerPose.Read(reader);
                        packet.rightController = VRControllerPose.Read(reader);
                        // Each block's size is checked against the remaining bytes before any of
                        // it is read. Blocks that parsed before a short or unknown one are kept.
                        while (stream.Position < length) {
                            byte block = reader.ReadByte();
                            // The anchor block is 20 bytes: id 4, position 12 and yaw 4.
                            if (block == BlockAnchor && stream.Position + 20 <= length) {
                                packet.hasAnchor = true;
                                packet.anchorId = reader.ReadUInt32();
                                packet.anchorPosition = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                                packet.anchorYaw = reader.ReadSingle();
                            } else if (block == BlockStatus && stream.Position + 8 <= length) {
                                packet.hasStatus = true;
                                packet.batteryPercent = reader.ReadSByte();
                                packet.statusFlags = reader.ReadByte();
                                packet.wifiRssi = reader.ReadInt16();
                                packet.wifiLinkMbps = reader.ReadInt16();
                                packet.wifiFrequencyMHz = reader.ReadInt16();
                            } else if (block == BlockColoc && stream.Position + 2 <= length) {
                                byte state = reader.ReadByte();
                                int n = reader.ReadByte();
                                // ReadBytes returns fewer bytes instead of throwing, so the text
                                // length is checked here. A short text drops this block while
                                // blocks read earlier stay.
                                if (stream.Position + n > length) break;
                                packet.hasColoc = true;
                                packet.colocState = state;
                                packet.colocText = Encoding.UTF8.GetString(reader.ReadBytes(n));
                            } else if (block == BlockOccl && stream.Position + 3 <= length) {
                                byte flags = reader.ReadByte();
                                byte rooms = reader.ReadByte();
                                int n = reader.ReadByte();
                                if (stream.Position + n > length) break;
                                packet.hasOccl = true;
                                packet.occlFlags = flags;
                                packet.occlRoomSurfaces = rooms;
                                packet.occlText = Encoding.UTF8.GetString(reader.ReadBytes(n));
                            } else if (block == BlockBuild && stream.Position + 2 <= length) {
                                packet.hasBuild = true;
                                packet.buildNumber = reader.ReadUInt16();
                            } else {
                                break; // unknown/truncated block: ignore rest, keep what we read
                            }
                        }
                    } else if (packet.packetType == PacketTypePong) {
                        packet.assignedSlot = reader.ReadInt32();
                        // The pong tail is optional in stages. The motion part needs 5 bytes, the
                        // portal core 21 (state 1, position 12, yaw 4, radius 4), and the flags
                        // and distance 5 more. Shorter pongs parse with the later parts left at
                        // their defaults.
                        if (stream.Position + 5 <= length) {
                            packet.hasMotion = true;
                            packet.motionLevel = reader.ReadSingle();
                            packet.motionFlags = reader.ReadByte();
                            if (stream.Position + 21 <= length) {
                                packet.hasPortal = true;
                                packet.portalState = reader.ReadByte();
                                packet.portalPosition = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                                packet.portalYaw = reader.ReadSingle();
                                packet.portalRadius = reader.ReadSingle();
                                if (stream.Position + 5 <= length) {
                                    packet.portalFlags = reader.ReadByte();
                                    packet.portalDistance = reader.ReadSingle();
                                }
                            }
                        }
                    } else if (IsControl(packet.packetType)) {
                        int n = reader.ReadUInt16();
                        // Unlike tracking blocks, a control length that is too large or runs past
                        // the end rejects the whole packet.
                        if (n > MaxControlBytes || stream.Position + n > length) return false;
                        packet.control = reader.ReadBytes(n);
                        packet.controlLength = n;
                    }

                    // Types with no body branch, such as ping, succeed once the header is read.
                    return true;
                }
            } catch {
                // Any exception during parsing, including one from a truncated read, is reported
                // as a failed parse.
                return false;
            }
        }
    }

    /// <summary>The packet types under the names the headset client reads them by; LibraryChanged is
    /// the thumbnail chunk the library menu takes.</summary>
    public enum VRTelemetryType : byte {
        /// <summary>
        /// Each member takes its value from the matching packet type constant, so the enum and the
        /// wire values cannot drift apart.
        /// </summary>
        TrackingState = VRTrackingPacket.PacketTypeTracking, Ping = VRTrackingPacket.PacketTypePing,
        Pong = VRTrackingPacket.PacketTypePong, LibraryState = VRTrackingPacket.PacketTypeLibraryState,
        LibraryChanged = VRTrackingPacket.PacketTypeThumbChunk,
    }

    /// <summary>Portal control command payload: op byte followed by a float value.</summary>
    public static class SelriliaPortalCommand {
        public const byte Enable = 1, AtHand = 2, Distance = 3, Place = 4;
        /// <summary>
        /// Produces the 5-byte payload: the op byte, then the float in BitConverter's host byte
        /// order. On little-endian hosts this matches BinaryWriter's output.
        /// </summary>
        public static byte[] Encode(byte op, float value) {
            byte[] b = new byte[5];
            b[0] = op;
            Buffer.BlockCopy(BitConverter.GetBytes(value), 0, b, 1, 4);
            return b;
        }
        public static bool TryDecode(byte[] payload, int length, out byte op, out float value) {
            op = 0; value = 0;
            if (payload == null || length < 5) return false;
            op = payload[0];
            value = BitConverter.ToSingle(payload, 1);
            // Fails on a payload shorter than 5 bytes, an op outside 1 to 4, or a NaN value.
            // Infinity passes. When length is enough, op and value are filled in even if the
            // result is false.
            return op >= Enable && op <= Place && !float.IsNaN(value);
        }
    }

    /// <summary>Type 7 teleport body: {u32 id, float x,y,z}.</summary>
    public static class SelriliaTeleport {
        public const int Size = 16;
        /// <summary>
        /// Lays out id, x, y and z at offsets 0, 4, 8 and 12 in host byte order.
        /// </summary>
        public static byte[] Encode(uint id, Vector3 target) {
            byte[] b = new byte[Size];
            BitConverter.GetBytes(id).CopyTo(b, 0);
            BitConverter.GetBytes(target.x).CopyTo(b, 4);
            BitConverter.GetBytes(target.y).CopyTo(b, 8);
            BitConverter.GetBytes(target.z).CopyTo(b, 12);
            return b;
        }
        public static bool TryDecode(byte[] b, int length, out uint id, out Vector3 target) {
            id = 0; target = default;
            if (b == null || length < Size) return false;
            id = BitConverter.ToUInt32(b, 0);
            // Only x and z are checked, and y is unchecked. Both x and z must be finite and
            // strictly inside ±1000: x = 999.9 passes, while x = 1200 or infinity fails.
            target = new Vector3(BitConverter.ToSingle(b, 4), BitConverter.ToSingle(b, 8), BitConverter.ToSingle(b, 12));
            // Reject corrupt/hostile payloads (a NaN would poison every body position).
            return !float.IsNaN(target.x) && !float.IsNaN(target.z)
                && Mathf.Abs(target.x) < 1000f && Mathf.Abs(target.z) < 1000f;
        }
    }
}
