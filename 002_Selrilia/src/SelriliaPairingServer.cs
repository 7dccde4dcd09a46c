using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Selrilia.VR;
using UnityEngine;
using Protocol = Selrilia.VR.SelriliaPairingProtocol;

/// <summary>
/// The PC's end of headset pairing (UDP 7778): answers the headsets' Discover broadcasts and runs
/// the short-code exchange of SelriliaPairingProtocol. Once the user accepts the code in the window,
/// the headset gets its credentials sealed to that exchange: a JWT for the controller, the TLS pin
/// and the tracking key of the secure profile. Paired headsets are kept in
/// persistentDataPath/selrilia-paired-headsets.json.
/// </summary>
public class SelriliaPairingServer : MonoBehaviour
{
    public const int Port = 7778;

    public static SelriliaPairingServer Instance { get; private set; }

    /// <summary>One pairing attempt (one pairId). The window sees questName and code.</summary>
    public class Request
    {
        public string questName;
        /// <summary>-1 until the headset's nonce has come: only then is it shown.</summary>
        public int code = -1;
        internal uint questId;
        internal IPAddress address;
        internal byte[] pairId, questKey, sharedSecret, pcKey, pcNonce, commitment, questNonce, sealedCredentials;
        internal Protocol.Status status;
        internal DateTime expires;
    }

    [Serializable]
    public class PairedHeadset
    {
        /// <summary>The headset's client id (SelriliaQuestClient.ClientId).</summary>
        public uint id;
        public string name;
        public string pairedAt;
        public string lastAddress;
    }

    /// <summary>The file: JsonUtility needs an object around the list. The server id lives here,
    /// so a new JWT key (which moves the file to .bak) also makes a new server.</summary>
    [Serializable]
    class Store
    {
        public string serverId;
        public List<PairedHeadset> headsets = new List<PairedHeadset>();
    }

    [Serializable]
    class Claims
    {
        public string iss, sub;
        public long iat, exp;
    }

    static readonly string[] SecureFiles = { "jwt-hs256.key", "tls-fingerprint.txt", "tracking.key" };
    /// <summary>The headset gives up after 130 s; a little longer here, so its last polls still get
    /// the answer.</summary>
    static readonly TimeSpan RequestLifetime = TimeSpan.FromSeconds(150);
    /// <summary>The pairing lasts until the JWT key changes; some HS256 validators refuse a token
    /// without exp.</summary>
    const long TokenLifetimeSeconds = 10L * 365 * 24 * 3600;

    readonly object sync = new object();
    readonly List<Request> requests = new List<Request>();
    Store store;
    string storePath;
    UdpClient socket;

    public string ServerName => Environment.MachineName;
    /// <summary>Null when pairing works, otherwise why not.</summary>
    public string UnavailableReason { get; private set; }

    void Awake()
    {
        Instance = this;
        storePath = Path.Combine(Application.persistentDataPath, "selrilia-paired-headsets.json");
        Load();
        string dir = SelriliaControllerHost.SecureDir;
        string missing = dir == null ? "secure folder" : Array.Find(SecureFiles, f => !File.Exists(Path.Combine(dir, f)));
        if (missing != null)
        {
            UnavailableReason = "no secure profile (" + missing + " missing)";
            Debug.LogWarning("[SelriliaPairing] " + UnavailableReason + ": headsets cannot pair");
            return;
        }
        try
        {
            socket = new UdpClient(new IPEndPoint(IPAddress.Any, Port));
        }
        catch (SocketException e)
        {
            UnavailableReason = e.SocketErrorCode == SocketError.AddressAlreadyInUse
                ? $"UDP port {Port} is taken (another server running?)" : $"no UDP port {Port} ({e.Message})";
            Debug.LogError("[SelriliaPairing] " + UnavailableReason);
            return;
        }
        new Thread(Receive) { IsBackground = true, Name = "SelriliaPairing" }.Start();
        Debug.Log($"[SelriliaPairing] '{ServerName}' listening on UDP {Port}, {store.headsets.Count} paired headset(s)");
    }

    void OnDestroy()
    {
        // Closing ends the receive thread's blocking Receive.
        UdpClient s = socket;
        socket = null;
        s?.Close();
        if (Instance == this) Instance = null;
    }

    // --- the window's side (main thread) -------------------------------------------------------

    /// <summary>Requests whose code is shown on the headset and waits for an answer here.</summary>
    public List<Request> PendingRequests()
    {
        lock (sync)
        {
            DateTime now = DateTime.UtcNow;
            return requests.FindAll(r => r.code >= 0 && r.status == Protocol.Status.None && r.expires > now);
        }
    }

    public void Answer(Request request, bool accept)
    {
        lock (sync)
        {
            if (request == null || !requests.Contains(request) || request.code < 0 || request.status != Protocol.Status.None) return;
            if (accept)
            {
                try
                {
                    byte[] clear = Protocol.EncodeCredentials(Credentials(SelriliaControllerHost.SecureDir, store.serverId, ServerName, request.questId));
                    byte[] keys = Protocol.SessionKeys(request.sharedSecret, request.questNonce, request.pcNonce);
                    request.sealedCredentials = Protocol.Seal(keys, request.pairId, clear);
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                {
                    Debug.LogError("[SelriliaPairing] secure profile unreadable, pairing refused: " + e.Message);
                    accept = false;
                }
            }
            request.status = accept ? Protocol.Status.Accepted : Protocol.Status.Refused;
            if (accept)
            {
                // One entry per headset: pairing again replaces it.
                store.headsets.RemoveAll(h => h.id == request.questId);
                store.headsets.Add(new PairedHeadset
                {
                    id = request.questId,
                    name = request.questName,
                    pairedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture),
                    lastAddress = request.address.ToString(),
                });
                Save();
            }
        }
        Debug.Log($"[SelriliaPairing] '{request.questName}' {(accept ? "accepted" : "refused")}");
    }

    public List<PairedHeadset> Headsets()
    {
        lock (sync) return new List<PairedHeadset>(store.headsets);
    }

    /// <summary>The headset is no longer announced as paired. Its token stays valid until the JWT
    /// key changes.</summary>
    public void Remove(uint id)
    {
        lock (sync)
        {
            if (store.headsets.RemoveAll(h => h.id == id) == 0) return;
            Save();
        }
        Debug.Log($"[SelriliaPairing] headset {id:X8} removed");
    }

    // --- the network's side (receive thread) ---------------------------------------------------

    void Receive()
    {
        var from = new IPEndPoint(IPAddress.Any, 0);
        for (UdpClient s; (s = socket) != null;)
        {
            try
            {
                byte[] data = s.Receive(ref from);
                if (Protocol.TryDecode(data, data.Length, out Protocol.Message m) && Handle(m, from) is Protocol.Message reply)
                {
                    byte[] b = Protocol.Encode(reply);
                    s.Send(b, b.Length, from);
                }
            }
            catch (ObjectDisposedException) { return; }
            // Closed (the loop ends), or on Windows the ICMP error of an earlier reply.
            catch (SocketException) { }
            catch (Exception e) { Debug.LogWarning("[SelriliaPairing] " + e.Message); }
        }
    }

    /// <summary>The reply to one datagram, or null. Repeats of a step get the same answer, since UDP
    /// may drop either side.</summary>
    Protocol.Message Handle(Protocol.Message m, IPEndPoint from)
    {
        lock (sync)
        {
            DateTime now = DateTime.UtcNow;
            requests.RemoveAll(r => r.expires < now);
            if (m.type == Protocol.Type.Discover)
            {
                PairedHeadset known = store.headsets.Find(h => h.id == m.questId);
                if (known != null && known.lastAddress != from.Address.ToString())
                {
                    known.lastAddress = from.Address.ToString();
                    Save();
                }
                return new Protocol.Message { type = Protocol.Type.Announce, questId = m.questId, serverId = store.serverId, name = ServerName, paired = known != null };
            }
            Request r = requests.Find(x => Protocol.SameBytes(x.pairId, m.pairId));
            if (r == null && m.type == Protocol.Type.Hello) r = NewRequest(m, from.Address);
            if (r == null)
            {
                return m.type == Protocol.Type.Poll ? new Protocol.Message { type = Protocol.Type.Result, pairId = m.pairId, status = Protocol.Status.Forgotten } : null;
            }
            switch (m.type)
            {
                case Protocol.Type.Hello:
                    return new Protocol.Message { type = Protocol.Type.Commit, pairId = r.pairId, publicKey = r.pcKey, commitment = r.commitment };
                case Protocol.Type.NonceQ:
                    if (r.questNonce == null)
                    {
                        r.questNonce = m.nonce;
                        r.code = Protocol.Code(r.questKey, r.pcKey, r.questNonce, r.pcNonce);
                        Debug.Log($"[SelriliaPairing] '{r.questName}' ({r.address}) asks to pair: code {Protocol.FormatCode(r.code)}");
                    }
                    // The nonce is revealed only for the headset nonce the code was made with.
                    return Protocol.SameBytes(r.questNonce, m.nonce)
                        ? new Protocol.Message { type = Protocol.Type.NonceP, pairId = r.pairId, nonce = r.pcNonce } : null;
                case Protocol.Type.Poll:
                    return new Protocol.Message { type = Protocol.Type.Result, pairId = r.pairId, status = r.status, sealedCredentials = r.sealedCredentials };
            }
            return null;
        }
    }

    /// <summary>Caller holds the lock. Null when the headset's key is unusable.</summary>
    Request NewRequest(Protocol.Message hello, IPAddress address)
    {
        // A new attempt from the same headset replaces its earlier ones.
        requests.RemoveAll(x => x.questId == hello.questId && x.address.Equals(address));
        byte[] privateKey = X25519.NewPrivateKey();
        byte[] secret = X25519.SharedSecret(privateKey, hello.publicKey);
        if (secret == null) return null;
        var r = new Request
        {
            questName = string.IsNullOrWhiteSpace(hello.name) ? "headset" : hello.name.Trim(),
            questId = hello.questId,
            address = address,
            pairId = hello.pairId,
            questKey = hello.publicKey,
            sharedSecret = secret,
            pcKey = X25519.PublicKey(privateKey),
            pcNonce = Protocol.Random(16),
            expires = DateTime.UtcNow + RequestLifetime,
        };
        r.commitment = Protocol.Commitment(r.pcKey, r.questKey, r.pcNonce);
        requests.Add(r);
        return r;
    }

    // --- credentials and the headsets file -----------------------------------------------------

    /// <summary>What SelriliaQuestProvisioning.StorePairing takes, from the secure profile.</summary>
    internal static Dictionary<string, string> Credentials(string secureDir, string serverId, string serverName, uint questId)
    {
        return new Dictionary<string, string>
        {
            ["selrilia_server_id"] = serverId,
            ["selrilia_server_name"] = serverName,
            ["selrilia_token"] = Token(File.ReadAllBytes(Path.Combine(secureDir, "jwt-hs256.key")), serverId, questId),
            ["selrilia_tls_fp"] = File.ReadAllText(Path.Combine(secureDir, "tls-fingerprint.txt")).Trim(),
            ["selrilia_tracking_key"] = File.ReadAllText(Path.Combine(secureDir, "tracking.key")).Trim(),
        };
    }

    /// <summary>
    /// A JWT (HS256) for the controller. The key is the file's bytes as written (its 64 hex
    /// characters, not their value): the controller's `key = { file = ... }` takes the file as
    /// the secret.
    /// </summary>
    static string Token(byte[] key, string serverId, uint questId)
    {
        string Part(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var claims = new Claims { iss = serverId, sub = "quest-" + questId.ToString("x8"), iat = now, exp = now + TokenLifetimeSeconds };
        string signed = Part(Encoding.UTF8.GetBytes("{\"alg\":\"HS256\",\"typ\":\"JWT\"}")) + "." + Part(Encoding.UTF8.GetBytes(JsonUtility.ToJson(claims)));
        using (var hmac = new HMACSHA256(key)) return signed + "." + Part(hmac.ComputeHash(Encoding.ASCII.GetBytes(signed)));
    }

    void Load()
    {
        try
        {
            if (File.Exists(storePath)) store = JsonUtility.FromJson<Store>(File.ReadAllText(storePath));
        }
        catch (Exception e)
        {
            Debug.LogWarning($"[SelriliaPairing] {storePath} unreadable, paired headsets reset: {e.Message}");
        }
        if (store == null) store = new Store();
        if (string.IsNullOrEmpty(store.serverId))
        {
            store.serverId = BitConverter.ToString(Protocol.Random(8)).Replace("-", "").ToLowerInvariant();
            Save();
        }
    }

    /// <summary>Caller holds the lock (or is Awake).</summary>
    void Save()
    {
        try
        {
            File.WriteAllText(storePath, JsonUtility.ToJson(store, true));
        }
        catch (Exception e)
        {
            Debug.LogError($"[SelriliaPairing] {storePath} not written: {e.Message}");
        }
    }
}
