/*
 * Keeps a list of servers learned from UDP Announce replies and pairs with one of them. The list
 * is filled by a receive callback on a background thread and aged out in Update on the main
 * thread, and the `sync` lock guards it together with all pairing state the two threads share.
 * Choose either connects straight to a server already paired on both sides or starts a pairing:
 * Hello, NonceQ and WaitUser messages are resent every half second until a reply handled in Handle
 * moves the step on, or until the 130 s deadline fails it. SwitchIfUnreachable moves to another
 * paired server once the connection has been down for SwitchAfter seconds. Discovery goes out
 * every second while Discovering, and every two seconds while disconnected with at least one
 * stored pairing.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using UnityEngine;

namespace Selrilia.VR
{
    /// <summary>
    /// Discovers servers answering pairing beacons on the local network (and added remote
    /// addresses) and pairs with them by a code both sides must agree on.
    /// </summary>
    public class SelriliaQuestServers : MonoBehaviour
    {
        /// <summary>
        /// Marks ids of stored remote addresses that no live server answered from; Forget detects
        /// it and strips it to get the address back.
        /// </summary>
        public const string AddressPrefix = "addr:";

        /// <summary>
        /// One entry per announced server id. lastSeen is set to -1 on the receive thread, and
        /// Update replaces it with the main-thread time.
        /// </summary>
        private class Server
        {
            public string id;
            public string name;
            public IPAddress address;
            public bool pairedWithMe;
            public float lastSeen;
        }

        /// <summary>
        /// A row for the UI built by Servers(). online is true only for discovered entries, so
        /// stored remote addresses that did not answer show as offline.
        /// </summary>
        public struct ServerView
        {
            public string id;
            public string name;
            public string address;
            public bool paired;
            public bool connected;
            public bool remote;
            public bool online;
        }

        /// <summary>
        /// Hello, NonceQ and WaitUser count as in progress, and while in them Choose and automatic
        /// switching do nothing.
        /// </summary>
        public enum Step { None, Hello, NonceQ, WaitUser, Done, Failed }

        public struct Pairing
        {
            public Step step;
            public string serverName;
            public int code;
            public string failure;

            public bool InProgress => step == Step.Hello || step == Step.NonceQ || step == Step.WaitUser;
        }

        /// <summary>
        /// Seconds after its last announce that a server is dropped from the list, unless it is the
        /// pairing target.
        /// </summary>
        private const float ServerTimeout = 4f;
        private const int PairingPort = 7778;

        private readonly object sync = new object();
        private readonly List<Server> servers = new List<Server>();
        private SelriliaQuestClient client;
        private UdpClient socket;
        private float nextDiscover;
        /// <summary>
        /// -1 while connected; otherwise the unscaled time at which the disconnection timer
        /// started.
        /// </summary>
        private float disconnectedSince = -1f;
        /// <summary>
        /// Seconds disconnected before SwitchIfUnreachable looks for another paired server.
        /// </summary>
        private const float SwitchAfter = 8f;

        // One pairing at a time.
        private Step step = Step.None;
        private Server target;
        /// <summary>
        /// Per-attempt key material, regenerated in Choose each time a pairing starts.
        /// </summary>
        private byte[] pairId, privateKey, publicKey, questNonce;
        private byte[] pcKey, commitment, pcNonce;
        /// <summary>
        /// Stays -1 until NonceP arrives and the code can be derived.
        /// </summary>
        private int code = -1;
        /// <summary>
        /// Remote strings already warned about, so each non-IP entry is logged only once.
        /// </summary>
        private readonly HashSet<string> badRemotes = new HashSet<string>();
        private Dictionary<string, string> credentials;
        private string failure;
        private float nextSend;
        private float stepDeadline;
        /// <summary>
        /// Set when RunPairing first acts on Done, so received credentials are stored and applied a
        /// single time per attempt.
        /// </summary>
        private bool applied;

        public bool Discovering { get; set; }
        public event Action Paired;

        void Start()
        {
            // Prefers the client on this object and falls back to any in the scene. client may
            // stay null, and each use checks for that.
            client = GetComponent<SelriliaQuestClient>() ?? UnityEngine.Object.FindAnyObjectByType<SelriliaQuestClient>();
            try
            {
                // Port 0 lets the system pick a free port for replies, and EnableBroadcast is
                // needed for Discover's broadcast sends.
                socket = new UdpClient(new IPEndPoint(IPAddress.Any, 0)) { EnableBroadcast = true };
                // Starts the receive loop; OnReceive re-arms it after each datagram.
                socket.BeginReceive(OnReceive, null);
            }
            catch (Exception e)
            {
                Debug.LogError("[SelriliaServers] no discovery socket: " + e.Message);
            }
        }

        void OnDestroy()
        {
            // Closing ends the pending receive with ObjectDisposedException, and the null field
            // keeps OnReceive from re-arming.
            socket?.Close();
            socket = null;
        }

        /// <summary>Online servers first, local before remote, then by name.</summary>
        public List<ServerView> Servers()
        {
            var views = new List<ServerView>();
            bool connected = client != null && client.IsConnected;
            string pairedId = SelriliaQuestProvisioning.PairedServerId;
            var remote = new List<string>(SelriliaQuestProvisioning.RemoteServers);
            var paired = SelriliaQuestProvisioning.PairedServerIds();
            lock (sync)
            {
                foreach (var s in servers)
                {
                    string address = s.address?.ToString() ?? "";
                    // A server is shown as paired only when it says so and local storage also
                    // holds its id, so a pairing forgotten on either side shows as unpaired.
                    bool pairedWithMe = s.pairedWithMe && paired.Contains(s.id);
                    views.Add(new ServerView
                    {
                        id = s.id,
                        name = s.name,
                        address = address,
                        paired = pairedWithMe,
                        connected = pairedWithMe && connected && pairedId == s.id && client.serverIp == address,
                        remote = remote.Contains(address),
                        online = true,
                    });
                    // After the loop, `remote` holds only stored addresses that no discovered
                    // server answered from. These become offline rows below.
                    remote.Remove(address);
                }
            }
            foreach (var address in remote)
            {
                // Offline rows get the prefixed id so Forget can recognise them. Choose finds no
                // server with such an id and ignores them.
                views.Add(new ServerView { id = AddressPrefix + address, name = address, address = address, remote = true });
            }
            // Example: an online local "B", an online remote "A" and an offline remote "C" sort as
            // B, A, C.
            views.Sort((a, b) =>
            {
                if (a.online != b.online)
                {
                    return a.online ? -1 : 1;
                }
                if (a.remote != b.remote)
                {
                    return a.remote ? 1 : -1;
                }
                return string.Compare(a.name, b.name, StringComparison.CurrentCultureIgnoreCase);
            });
            return views;
        }

        /// <summary>Adds a remote server by address and discovers again right away.</summary>
        public bool AddAddress(string address)
        {
            // Provisioning may refuse the address. Setting nextDiscover to 0 makes the next Update
            // send a Discover at once, including a unicast to the new address, as long as
            // discovery is running.
            if (!SelriliaQuestProvisioning.AddRemoteServer(address))
            {
                return false;
            }
            nextDiscover = 0f;
            return true;
        }

        public void Forget(string serverId)
        {
            if (serverId == null)
            {
                return;
            }
            // A prefixed id stands only for a stored address, so removing that address is all
            // there is to forget.
            if (serverId.StartsWith(AddressPrefix))
            {
                SelriliaQuestProvisioning.RemoveRemoteServer(serverId.Substring(AddressPrefix.Length));
                return;
            }
            string remoteAddress = null;
            lock (sync)
            {
                remoteAddress = servers.Find(s => s.id == serverId)?.address?.ToString();
            }
            // Read before Forget clears it, to know whether the active server is the one being
            // dropped.
            bool wasCurrent = SelriliaQuestProvisioning.PairedServerId == serverId;
            SelriliaQuestProvisioning.Forget(serverId);
            if (remoteAddress != null)
            {
                // The discovered server's address is also dropped from the remote list, so it does
                // not come back as an offline row.
                SelriliaQuestProvisioning.RemoveRemoteServer(remoteAddress);
            }
            lock (sync)
            {
                var s = servers.Find(x => x.id == serverId);
                if (s != null)
                {
                    s.pairedWithMe = false;
                }
            }
            if (wasCurrent)
            {
                // Restarts the disconnection timer so that SwitchIfUnreachable waits a full
                // SwitchAfter before trying another paired server.
                disconnectedSince = Time.unscaledTime;
            }
        }

        public Pairing Current
        {
            get
            {
                lock (sync)
                {
                    // Built under the lock so the UI gets a step, code and failure that all belong
                    // to the same moment.
                    return new Pairing { step = step, serverName = target?.name ?? "", code = code, failure = failure };
                }
            }
        }

        /// <summary>Connects to a server, pairing with it first when needed.</summary>
        public void Choose(string serverId)
        {
            Server chosen;
            lock (sync)
            {
                // A pairing in progress is not interrupted; Choose does nothing until that pairing
                // ends or Dismiss is called.
                if (step == Step.Hello || step == Step.NonceQ || step == Step.WaitUser)
                {
                    return;
                }
                chosen = servers.Find(s => s.id == serverId);
            }
            if (chosen == null)
            {
                return;
            }
            // Already paired on both sides: connect directly, and clear any finished or failed
            // pairing left over.
            if (chosen.pairedWithMe && SelriliaQuestProvisioning.IsPairedWith(chosen.id))
            {
                SwitchTo(chosen, "chosen");
                lock (sync)
                {
                    step = Step.None;
                    target = null;
                }
                return;
            }
            lock (sync)
            {
                target = chosen;
                // A fresh 16-byte id, X25519 key pair and 16-byte nonce for each attempt, so
                // Handle drops replies meant for an earlier attempt because their pairId differs.
                pairId = SelriliaPairingProtocol.Random(16);
                privateKey = X25519.NewPrivateKey();
                publicKey = X25519.PublicKey(privateKey);
                questNonce = SelriliaPairingProtocol.Random(16);
                pcKey = commitment = pcNonce = null;
                code = -1;
                credentials = null;
                failure = null;
                applied = false;
                step = Step.Hello;
                // 0 makes the next Update send Hello at once.
                nextSend = 0f;
                // The whole exchange, including the user comparing the code on the PC, must end
                // within 130 s or RunPairing fails it.
                stepDeadline = Time.unscaledTime + 130f;
            }
            Debug.Log($"[SelriliaServers] pairing with '{chosen.name}' ({chosen.address})");
        }

        public void Dismiss()
        {
            lock (sync)
            {
                // Clears any step, including one in progress. Late replies are then dropped in
                // Handle because target is null.
                step = Step.None;
                target = null;
            }
        }

        private void SwitchTo(Server server, string why)
        {
            string address = server.address.ToString();
            // If provisioning refuses, nothing changes and the disconnection timer keeps running.
            if (!SelriliaQuestProvisioning.Activate(server.id, address))
            {
                return;
            }
            Debug.Log($"[SelriliaServers] connecting to '{server.name}' ({address}, {why})");
            client?.SetServerIP(address, true);
            // Gives the new server a full SwitchAfter period to connect before the next switch.
            disconnectedSince = Time.unscaledTime;
        }

        /// <summary>
        /// Switches to another paired server once the current one has been unreachable
        /// for a while; never while a pairing is in progress.
        /// </summary>
        private void SwitchIfUnreachable()
        {
            // When connected or when there is no client, the timer is cleared.
            if (client == null || client.IsConnected)
            {
                disconnectedSince = -1f;
                return;
            }
            float now = Time.unscaledTime;
            if (disconnectedSince < 0f)
            {
                disconnectedSince = now;
            }
            if (now - disconnectedSince < SwitchAfter)
            {
                return;
            }
            lock (sync)
            {
                if (step == Step.Hello || step == Step.NonceQ || step == Step.WaitUser)
                {
                    return;
                }
            }
            var paired = SelriliaQuestProvisioning.PairedServerIds();
            if (paired.Count == 0)
            {
                return;
            }
            // Prefer a server found on the local network over a remote one.
            var remote = new List<string>(SelriliaQuestProvisioning.RemoteServers);
            string current = SelriliaQuestProvisioning.PairedServerId;
            Server alternative = null;
            lock (sync)
            {
                foreach (var s in servers)
                {
                    // Candidates must be paired on both sides and have a known address.
                    if (!s.pairedWithMe || s.address == null || !paired.Contains(s.id))
                    {
                        continue;
                    }
                    // Skips the server already in use at the address the client targets; the same
                    // id at a different address is still a candidate.
                    if (s.id == current && s.address.ToString() == client.serverIp)
                    {
                        continue;
                    }
                    // Keeps the first candidate and replaces it only when it is remote and the new
                    // one is not. Example: remote R then local L gives L; local L1 then local L2
                    // gives L1.
                    if (alternative == null || (remote.Contains(alternative.address.ToString()) && !remote.Contains(s.address.ToString())))
                    {
                        alternative = s;
                    }
                }
            }
            if (alternative != null)
            {
                SwitchTo(alternative, $"'{SelriliaQuestProvisioning.PairedServerName}' unreachable for {SwitchAfter:F0} s");
            }
            else
            {
                // With no candidate the timer is back-dated so the next check comes 2 s later: now
                // - (now - 8 + 2) = 6 < 8 until 2 s pass.
                disconnectedSince = now - SwitchAfter + 2f;
            }
        }

        // -- Wire -------------------------------------------------------------------------------

        private void OnReceive(IAsyncResult ar)
        {
            // Copied once so that OnDestroy nulling the field partway through does not change the
            // socket this callback uses.
            UdpClient s = socket;
            if (s == null)
            {
                return;
            }
            // EndReceive overwrites this with the sender's endpoint.
            var from = new IPEndPoint(IPAddress.Any, 0);
            byte[] buf = null;
            try
            {
                buf = s.EndReceive(ar, ref from);
            }
            catch (ObjectDisposedException)
            {
                // The socket was closed, so the loop stops without re-arming.
                return;
            }
            catch (SocketException) { }
            try
            {
                if (buf != null && SelriliaPairingProtocol.TryDecode(buf, buf.Length, out var m))
                {
                    Handle(m, from);
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning("[SelriliaServers] " + e.Message);
            }
            try
            {
                s.BeginReceive(OnReceive, null);
            }
            catch (ObjectDisposedException) { }
        }

        /// <summary>
        /// Runs on the receive thread, and every state change it makes is under the lock.
        /// </summary>
        private void Handle(SelriliaPairingProtocol.Message m, IPEndPoint from)
        {
            lock (sync)
            {
                // An announce from any sender adds or updates the entry for that server id, and
                // the address follows the latest sender.
                if (m.type == SelriliaPairingProtocol.Type.Announce)
                {
                    var s = servers.Find(x => x.id == m.serverId);
                    if (s == null)
                    {
                        s = new Server { id = m.serverId };
                        servers.Add(s);
                    }
                    s.name = m.name;
                    s.address = from.Address;
                    s.pairedWithMe = m.paired;
                    s.lastSeen = -1f; // assigned on the main thread
                    return;
                }
                // Pairing replies count only from the target's address and with this attempt's
                // pairId; anything else is dropped without notice.
                if (target == null || pairId == null || !from.Address.Equals(target.address) || !SelriliaPairingProtocol.SameBytes(m.pairId, pairId))
                {
                    return;
                }
                switch (m.type)
                {
                    case SelriliaPairingProtocol.Type.Commit:
                        // Each reply is taken only in its matching step, so duplicates caused by
                        // resends arrive in a later step and are ignored.
                        if (step == Step.Hello)
                        {
                            pcKey = m.publicKey;
                            commitment = m.commitment;
                            step = Step.NonceQ;
                            nextSend = 0f;
                        }
                        break;
                    case SelriliaPairingProtocol.Type.NonceP:
                        if (step == Step.NonceQ)
                        {
                            // The PC sent a commitment before it saw our nonce. Recomputing it
                            // from both keys and the nonce it now reveals shows whether that nonce
                            // changed.
                            if (!SelriliaPairingProtocol.SameBytes(commitment, SelriliaPairingProtocol.Commitment(pcKey, publicKey, m.nonce)))
                            {
                                Fail("the PC's answer does not match its commitment (someone in between?)");
                                break;
                            }
                            pcNonce = m.nonce;
                            // Derived from both public keys and both nonces; the user compares it
                            // with the code shown on the PC.
                            code = SelriliaPairingProtocol.Code(publicKey, pcKey, questNonce, pcNonce);
                            step = Step.WaitUser;
                            nextSend = 0f;
                        }
                        break;
                    case SelriliaPairingProtocol.Type.Result:
                        // Status None means the PC is still waiting for the user, so polling
                        // continues.
                        if (step == Step.WaitUser && m.status != SelriliaPairingProtocol.Status.None)
                        {
                            if (m.status != SelriliaPairingProtocol.Status.Accepted)
                            {
                                Fail(m.status == SelriliaPairingProtocol.Status.Refused ? "refused on the PC" : "the PC forgot this pairing: try again");
                                break;
                            }
                            var dh = X25519.SharedSecret(privateKey, pcKey);
                            // The X25519 shared secret and both nonces give the session keys that
                            // open the sealed credentials with pairId. A null secret or a failed
                            // open leaves clear null.
                            byte[] clear = dh == null ? null : SelriliaPairingProtocol.Open(SelriliaPairingProtocol.SessionKeys(dh, questNonce, pcNonce), pairId, m.sealedCredentials);
                            if (clear == null)
                            {
                                Fail("the credentials could not be decrypted");
                                break;
                            }
                            credentials = SelriliaPairingProtocol.DecodeCredentials(clear);
                            // Credentials are only kept here; RunPairing stores and applies them
                            // on the main thread.
                            step = Step.Done;
                        }
                        break;
                }
            }
        }

        /// <summary>Caller holds the lock.</summary>
        private void Fail(string reason)
        {
            failure = reason;
            step = Step.Failed;
            Debug.LogWarning("[SelriliaServers] pairing failed: " + reason);
        }

        // -- Sending: main thread ---------------------------------------------------------------

        private void Send(SelriliaPairingProtocol.Message m, IPEndPoint to)
        {
            try
            {
                byte[] b = SelriliaPairingProtocol.Encode(m);
                socket?.Send(b, b.Length, to);
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[SelriliaServers] send to {to}: {e.Message}");
            }
        }

        /// <summary>
        /// Sends the same Discover as a global broadcast, as a broadcast on the local subnet, and
        /// by unicast to each stored remote.
        /// </summary>
        private void Discover()
        {
            var m = new SelriliaPairingProtocol.Message
            {
                type = SelriliaPairingProtocol.Type.Discover,
                questId = client != null ? client.ClientId : 0,
            };
            Send(m, new IPEndPoint(IPAddress.Broadcast, PairingPort));
            // Per-network broadcast too: some Quest networks filter the all-ones one.
            IPAddress local = LocalAddress();
            if (local != null)
            {
                byte[] d = local.GetAddressBytes();
                d[3] = 255;
                Send(m, new IPEndPoint(new IPAddress(d), PairingPort));
            }
            foreach (string r in SelriliaQuestProvisioning.RemoteServers)
            {
                // Entries that do not parse as IP addresses, such as hostnames, are skipped.
                if (IPAddress.TryParse(r, out IPAddress ip))
                {
                    Send(m, new IPEndPoint(ip, PairingPort));
                }
                else
                {
                    WarnOnceBadRemote(r);
                }
            }
        }

        /// <summary>Warns once per remote that it is not an IP: a hostname does not work.</summary>
        private void WarnOnceBadRemote(string remote)
        {
            if (badRemotes.Add(remote))
            {
                Debug.LogWarning($"[SelriliaServers] remote server '{remote}' is not an IP address: ignored");
            }
        }

        /// <summary>Outgoing interface address, guessed by routing a UDP "connection".</summary>
        private static IPAddress LocalAddress()
        {
            try
            {
                // Connecting a UDP socket sends nothing; it only picks a route, so LocalEndPoint
                // shows the interface address that would be used. Any failure returns null, and
                // Discover then skips the subnet broadcast.
                using var probe = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                probe.Connect("10.255.255.255", 1);
                return (probe.LocalEndPoint as IPEndPoint)?.Address;
            }
            catch
            {
                return null;
            }
        }

        void Update()
        {
            float now;
            Step current;
            lock (sync)
            {
                now = Time.unscaledTime;
                foreach (var s in servers)
                {
                    // Gives entries stamped -1 on the receive thread the current main-thread time.
                    if (s.lastSeen < 0f)
                    {
                        s.lastSeen = now;
                    }
                }
                // Drops servers silent for longer than ServerTimeout, but never the pairing
                // target, so its address stays available during a pairing.
                servers.RemoveAll(s => now - s.lastSeen > ServerTimeout && s != target);
                // RunPairing acts on this copy of the step and reads the live step again under the
                // lock before it sends.
                current = step;
            }
            RunPairing(current);
            SwitchIfUnreachable();
            // While disconnected with stored pairings, discovery keeps running even when the UI is
            // not discovering, so a paired server can be found again.
            bool nobodyAlive = client != null && !client.IsConnected && SelriliaQuestProvisioning.PairedServerIds().Count > 0;
            if ((Discovering || nobodyAlive) && Time.unscaledTime >= nextDiscover)
            {
                // One second while Discovering, two seconds otherwise.
                nextDiscover = Time.unscaledTime + (Discovering ? 1f : 2f);
                Discover();
            }
        }

        private void RunPairing(Step current)
        {
            if (current == Step.None)
            {
                return;
            }
            if ((current == Step.Hello || current == Step.NonceQ || current == Step.WaitUser) && Time.unscaledTime > stepDeadline)
            {
                lock (sync)
                {
                    Fail("no answer from the PC");
                }
                return;
            }
            // applied is cleared again only in Choose, so a finished attempt is stored once.
            if (current == Step.Done && !applied)
            {
                applied = true;
                Dictionary<string, string> creds;
                Server server;
                lock (sync)
                {
                    creds = credentials;
                    server = target;
                }
                // Provisioning may reject the credentials; that case fails the pairing below.
                if (creds != null && SelriliaQuestProvisioning.StorePairing(creds, server.address.ToString()))
                {
                    lock (sync)
                    {
                        server.pairedWithMe = true;
                    }
                    client?.SetServerIP(server.address.ToString(), true);
                    // The PC just paired with gets a full SwitchAfter period to connect, as in SwitchTo.
                    disconnectedSince = Time.unscaledTime;
                    Paired?.Invoke();
                }
                else
                {
                    lock (sync)
                    {
                        Fail("the PC sent incomplete credentials");
                    }
                }
                return;
            }
            if (Time.unscaledTime < nextSend)
            {
                return;
            }
            // UDP may lose packets, so the current step's message is repeated every 0.5 s until a
            // reply moves the step on.
            nextSend = Time.unscaledTime + 0.5f;
            SelriliaPairingProtocol.Message m;
            IPEndPoint to;
            lock (sync)
            {
                if (target == null)
                {
                    return;
                }
                to = new IPEndPoint(target.address, PairingPort);
                // Switches on the live step rather than `current`, so if the receive thread has
                // moved the step on since, the new step's message is sent.
                switch (step)
                {
                    case Step.Hello:
                        // The name joins the device model with the low 16 bits of the client id as
                        // four hex digits; for example, ClientId 0x12345678 gives "5678".
                        m = new SelriliaPairingProtocol.Message
                        {
                            type = SelriliaPairingProtocol.Type.Hello,
                            pairId = pairId,
                            questId = client != null ? client.ClientId : 0,
                            name = $"{SystemInfo.deviceModel} · {(client != null ? client.ClientId : 0) & 0xFFFF:X4}",
                            publicKey = publicKey,
                        };
                        break;
                    case Step.NonceQ:
                        m = new SelriliaPairingProtocol.Message { type = SelriliaPairingProtocol.Type.NonceQ, pairId = pairId, nonce = questNonce };
                        break;
                    case Step.WaitUser:
                        m = new SelriliaPairingProtocol.Message { type = SelriliaPairingProtocol.Type.Poll, pairId = pairId };
                        break;
                    // None, Done and Failed send nothing.
                    default:
                        return;
                }
            }
            Send(m, to);
        }
    }
}
