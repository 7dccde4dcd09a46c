using System;
using System.IO;
using UnityEngine;

namespace Selrilia.VR
{
    /// <summary>
    /// Pairing trust for the headset: a per-server JWT, the server's TLS fingerprint and
    /// the tracking-authentication key, plus the colocation switch, applied BEFORE
    /// SelriliaQuestClient starts connecting.
    ///
    /// A provisioning file at Application.persistentDataPath/selrilia-provision.txt is copied
    /// into PlayerPrefs. The file is plain KEY=VALUE lines:
    ///   selrilia_token=&lt;jwt&gt;              -> token
    ///   selrilia_tls_fp=sha256:&lt;hex&gt;      -> TLS fingerprint
    ///   selrilia_tracking_key=&lt;64 hex&gt;    -> tracking key
    ///   selrilia_server=&lt;address&gt;         -> server IP
    ///   selrilia_remote=&lt;addresses&gt;       -> extra remote servers
    ///   selrilia_clear_credentials=1        -> clears token, pin, tracking key and paired servers
    ///
    /// The file is consumed (deleted) on read.
    /// </summary>
    public static class SelriliaQuestProvisioning
    {
        private const string TokenKey = "Selrilia_Jwt";
        private const string FingerprintKey = "Selrilia_Tls_Fingerprint";
        private const string TrackingKeyKey = "Selrilia_Tracking_Key";
        private const string ServerIpKey = "Selrilia_Server_IP";
        private const string ServerIdKey = "Selrilia_Server_Id";
        private const string ServerNameKey = "Selrilia_Server_Name";
        /// <summary>Extra remote servers (comma, semicolon or space separated addresses),
        /// for servers that cannot announce themselves by colocation broadcast.</summary>
        private const string RemoteServersKey = "Selrilia_Remote_Servers";
        /// <summary>Servers this headset is PAIRED with: a JSON list with one entry per
        /// server. Unlike the single-server values above (which are overwritten by the
        /// server that was paired LAST), every server this headset has paired with keeps
        /// its token/fingerprint/tracking key here, so servers can be switched without
        /// re-provisioning each one.</summary>
        private const string PairedServersKey = "Selrilia_Paired_Servers";

        /// <summary>The extra remote servers provisioned into PlayerPrefs (empty = none).</summary>
        public static string[] RemoteServers =>
            PlayerPrefs.GetString(RemoteServersKey, "")
                .Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries);

        /// <summary>Add an extra remote server address (validated as an IP) and persist.
        /// Returns false for an invalid address.</summary>
        public static bool AddRemoteServer(string address)
        {
            address = (address ?? "").Trim();
            if (!System.Net.IPAddress.TryParse(address, out _)) return false;
            // The list is rebuilt from the stored string, so an address already present is not
            // added twice. The list is still rewritten and saved.
            var list = new System.Collections.Generic.List<string>(RemoteServers);
            if (!list.Contains(address)) list.Add(address);
            PlayerPrefs.SetString(RemoteServersKey, string.Join(",", list));
            PlayerPrefs.Save();
            Debug.Log("[SelriliaProvisioning] remote server added: " + address);
            return true;
        }

        /// <summary>Remove an extra remote server address; the list is deleted once empty.</summary>
        public static void RemoveRemoteServer(string address)
        {
            // The address is compared exactly, without trimming. An address that is not in the
            // list returns before saving or logging.
            var list = new System.Collections.Generic.List<string>(RemoteServers);
            if (!list.Remove(address)) return;
            if (list.Count > 0)
                PlayerPrefs.SetString(RemoteServersKey, string.Join(",", list));
            else
                PlayerPrefs.DeleteKey(RemoteServersKey);
            PlayerPrefs.Save();
            Debug.Log("[SelriliaProvisioning] remote server removed: " + address);
        }

        // ---- paired servers registry ----
        //
        // Each server has its own address AND its own keys, so a single set of
        // single-server values cannot cover more than one server.

        [Serializable]
        private class PairedServer
        {
            public string id;       // selrilia_server_id (may be empty for a manual-IP pairing)
            public string name;     // selrilia_server_name
            public string address;  // server IP
            public string token;    // selrilia_token
            public string fp;       // selrilia_tls_fp
            public string tracking; // selrilia_tracking_key
        }

        /// <summary>
        /// JsonUtility cannot serialize a bare top-level List, so the entries are wrapped in an
        /// object with a public "servers" field.
        /// </summary>
        [Serializable]
        private class PairedServerList
        {
            public System.Collections.Generic.List<PairedServer> servers =
                new System.Collections.Generic.List<PairedServer>();
        }

        /// <summary>
        /// Never returns null. A missing, empty or unparseable value yields an empty registry, so
        /// callers can use .servers directly.
        /// </summary>
        private static PairedServerList LoadPaired()
        {
            try
            {
                string raw = PlayerPrefs.GetString(PairedServersKey, "");
                if (raw.Length > 0)
                    return JsonUtility.FromJson<PairedServerList>(raw)
                        ?? new PairedServerList();
            }
            catch (Exception e)
            {
                Debug.LogWarning("[SelriliaProvisioning] paired servers unreadable: " + e.Message);
            }
            return new PairedServerList();
        }

        private static void SavePaired(PairedServerList list)
        {
            PlayerPrefs.SetString(PairedServersKey, JsonUtility.ToJson(list));
            PlayerPrefs.Save();
        }

        /// <summary>True if a server with this id is in the paired registry.</summary>
        public static bool IsPairedWith(string serverId)
        {
            // A null or empty id never counts as paired, so a manual-IP pairing without an id is
            // never reported here.
            return !string.IsNullOrEmpty(serverId) &&
                   LoadPaired().servers.Exists(s => s.id == serverId);
        }

        /// <summary>Ids of every server this headset has paired with.</summary>
        public static System.Collections.Generic.List<string> PairedServerIds()
        {
            return LoadPaired().servers.ConvertAll(s => s.id);
        }

        /// <summary>
        /// Make a previously paired server the ACTIVE one by copying its pairing back
        /// into the single-server slots (token, TLS fingerprint, tracking key, server IP,
        /// server id, server name). Returns false if there is no usable pairing for this server.
        /// </summary>
        public static bool Activate(string serverId, string address)
        {
            var list = LoadPaired();
            // The tracking key must pass SetKeyHex before anything is written. A rejected key
            // leaves the active single-server values as they were.
            var s = list.servers.Find(x => x.id == serverId);
            if (s == null || !VRTrackingAuth.SetKeyHex(s.tracking)) return false;
            // An empty address keeps the stored one. A different address is also written back to
            // the registry entry.
            if (!string.IsNullOrEmpty(address) && s.address != address)
            {
                s.address = address;   // addresses change (IP leases); keep the newest one
                SavePaired(list);
            }
            PlayerPrefs.SetString(TokenKey, s.token);
            PlayerPrefs.SetString(FingerprintKey, s.fp);
            PlayerPrefs.SetString(TrackingKeyKey, s.tracking);
            PlayerPrefs.SetString(ServerIpKey, s.address);
            PlayerPrefs.SetString(ServerIdKey, s.id);
            PlayerPrefs.SetString(ServerNameKey, s.name);
            PlayerPrefs.Save();
            Debug.Log("[SelriliaProvisioning] active server: '" + s.name + "' (" + s.address + ")");
            return true;
        }

        /// <summary>Forget a paired server (its pairing leaves the headset entirely).</summary>
        public static void Forget(string serverId)
        {
            var list = LoadPaired();
            // Saved only when an entry was actually removed.
            if (list.servers.RemoveAll(x => x.id == serverId) > 0)
                SavePaired(list);
            // The server IP key is left in place; only the credentials and the identity of the
            // active server are deleted.
            if (PairedServerId == serverId)
            {
                // Forgetting the ACTIVE server removes the whole active pairing.
                PlayerPrefs.DeleteKey(TokenKey);
                PlayerPrefs.DeleteKey(FingerprintKey);
                PlayerPrefs.DeleteKey(TrackingKeyKey);
                PlayerPrefs.DeleteKey(ServerIdKey);
                PlayerPrefs.DeleteKey(ServerNameKey);
                PlayerPrefs.Save();
                VRTrackingAuth.SetKeyHex(null);
            }
            Debug.Log("[SelriliaProvisioning] forgot server " + serverId);
        }

        private static void Remember(PairedServer server)
        {
            var list = LoadPaired();
            // Remove-then-add keeps one entry per id and moves a re-paired server to the end of
            // the list.
            list.servers.RemoveAll(x => x.id == server.id);   // newest pairing wins
            list.servers.Add(server);
            SavePaired(list);
        }

        /// <summary>
        /// An install paired BEFORE this registry existed has an active pairing but an
        /// empty registry: adopt it so every server used ends up in the list.
        /// </summary>
        private static void MigrateActivePairing()
        {
            string id = PairedServerId;
            // Adopts the active pairing only when it has an id, a token, and no registry entry
            // yet. An active pairing without an id stays out of the registry.
            if (id.Length == 0 || !IsProvisioned || IsPairedWith(id)) return;
            Remember(new PairedServer
            {
                id = id,
                name = PairedServerName,
                address = PlayerPrefs.GetString(ServerIpKey, ""),
                token = Token,
                fp = TlsFingerprint,
                tracking = PlayerPrefs.GetString(TrackingKeyKey, ""),
            });
            Debug.Log("[SelriliaProvisioning] pairing with '" + PairedServerName +
                      "' kept in the paired servers");
        }

        public static string Token => PlayerPrefs.GetString(TokenKey, "");
        public static string TlsFingerprint => PlayerPrefs.GetString(FingerprintKey, "");

        /// <summary>True when a server-issued JWT has been provisioned.</summary>
        public static bool IsProvisioned => Token.Length > 0;

        public static string PairedServerId => PlayerPrefs.GetString(ServerIdKey, "");
        public static string PairedServerName => PlayerPrefs.GetString(ServerNameKey, "");

        /// <summary>
        /// The client-side pairing importer: verifies the token/fingerprint/tracking
        /// shape, then overwrites the server IP and the whole pairing identity, so two
        /// servers' values are never combined.
        /// </summary>
        /// <param name="values">KEY=VALUE pairs in the shared pairing format
        /// (selrilia_server_id / selrilia_server_name / selrilia_token / selrilia_tls_fp /
        /// selrilia_tracking_key).</param>
        /// <param name="serverAddress">The server IP the values were delivered from.</param>
        /// <returns>False if the pairing is incomplete (nothing is stored in that case).</returns>
        public static bool StorePairing(System.Collections.Generic.IDictionary<string, string> values,
                                        string serverAddress)
        {
            // All three checks run before the first PlayerPrefs write, so a rejected pairing
            // stores nothing. The token must have exactly three dot-separated parts, e.g. "a.b.c".
            if (!values.TryGetValue("selrilia_token", out var token) ||
                token.Split('.').Length != 3) return false;
            if (!values.TryGetValue("selrilia_tls_fp", out var fp) ||
                !fp.StartsWith("sha256:")) return false;
            if (!values.TryGetValue("selrilia_tracking_key", out var tracking) ||
                !VRTrackingAuth.SetKeyHex(tracking)) return false;

            PlayerPrefs.SetString(TokenKey, token);
            PlayerPrefs.SetString(FingerprintKey, fp);
            PlayerPrefs.SetString(TrackingKeyKey, tracking);
            PlayerPrefs.SetString(ServerIpKey, serverAddress);
            // A missing id is stored as "", so a manual pairing never keeps the previous server's
            // id.
            PlayerPrefs.SetString(ServerIdKey, values.TryGetValue("selrilia_server_id", out var sid) ? sid : "");
            PlayerPrefs.SetString(ServerNameKey,
                values.TryGetValue("selrilia_server_name", out var sn) ? sn : serverAddress);
            PlayerPrefs.Save();
            // Only pairings with an id enter the registry. The name is read back from PlayerPrefs
            // so the address fallback applies.
            if (!string.IsNullOrEmpty(sid))
                Remember(new PairedServer { id = sid, name = PairedServerName,
                                            address = serverAddress, token = token,
                                            fp = fp, tracking = tracking });
            Debug.Log("[SelriliaProvisioning] Paired with '" + PairedServerName + "' (" + serverAddress + "): JWT, TLS pin and tracking key stored");
            return true;
        }

        /// <summary>
        /// Colocation switch: ON by default. It is turned off with the selrilia_coloc intent
        /// extra (selrilia_coloc=0).
        /// </summary>
        public static bool ColocationEnabled => PlayerPrefs.GetInt(ColocationKey, 1) != 0;
        private const string ColocationKey = "Selrilia_Coloc";

        /// <summary>
        /// Static, so provisioning is applied once per process. A file written after the first
        /// Apply is not read until the next launch.
        /// </summary>
        private static bool applied;

        /// <summary>Apply provisioning from the activity intent extras and, if present,
        /// the provisioning file. Idempotent; call before connecting.</summary>
        public static void Apply()
        {
            if (applied) return;
            applied = true;

            // Clearing runs before the file and the extras, so credentials delivered in the same
            // launch survive it. The server id and name go with the credentials, so new ones are
            // never kept under the old server; the server IP and remote list are not cleared.
            if (GetIntExtra("selrilia_clear_credentials", 0) == 1)
            {
                PlayerPrefs.DeleteKey(TokenKey);
                PlayerPrefs.DeleteKey(FingerprintKey);
                PlayerPrefs.DeleteKey(TrackingKeyKey);
                PlayerPrefs.DeleteKey(PairedServersKey);
                PlayerPrefs.DeleteKey(ServerIdKey);
                PlayerPrefs.DeleteKey(ServerNameKey);
                Debug.Log("[SelriliaProvisioning] Credentials cleared");
            }
            // The file is read first and the extras afterwards, so an extra overrides the same key
            // from the file.
            bool changed = ConsumeProvisioningFile();     // extras stored afterwards override the file
            changed |= StoreExtra("selrilia_token", TokenKey);
            changed |= StoreExtra("selrilia_tls_fp", FingerprintKey);
            changed |= StoreExtra("selrilia_tracking_key", TrackingKeyKey);
            changed |= StoreExtra("selrilia_server", ServerIpKey);
            changed |= StoreExtra("selrilia_remote", RemoteServersKey);
            // "none" REMOVES the extra remote server list.
            if (PlayerPrefs.GetString(RemoteServersKey, "").Trim().ToLowerInvariant() == "none")
                PlayerPrefs.DeleteKey(RemoteServersKey);
            if (RemoteServers.Length > 0)
                Debug.Log("[SelriliaProvisioning] remote servers: " + string.Join(", ", RemoteServers));
            // Any non-negative value is stored. Only 0 turns colocation off, because
            // ColocationEnabled tests != 0.
            int coloc = GetIntExtra("selrilia_coloc", -1);   // -1 = not provisioned
            if (coloc >= 0)
            {
                PlayerPrefs.SetInt(ColocationKey, coloc);
                changed = true;
            }
            if (changed) PlayerPrefs.Save();
            // Before anything reads the paired servers: an older pairing has an active
            // token but an empty registry.
            MigrateActivePairing();
            Debug.Log("[SelriliaProvisioning] colocation " + (ColocationEnabled ? "on" : "off") +
                      ", " + $"{PairedServerIds().Count} paired server(s)");

            // Without a valid tracking key, tracking frames stay unsigned.
            if (!VRTrackingAuth.SetKeyHex(PlayerPrefs.GetString(TrackingKeyKey, "")))
            {
                Debug.LogError("[SelriliaProvisioning] Invalid tracking key (expected 64 hex characters); tracking stays unsigned");
                VRTrackingAuth.SetKeyHex(null);
            }
            Debug.Log("[SelriliaProvisioning] JWT " + (IsProvisioned ? "present" : "absent (dev Basic login)")
                      + ", TLS pin " + (TlsFingerprint.Length > 0 ? "present" : "absent (no video connection)")
                      + ", tracking " + (VRTrackingAuth.Enabled ? "signed" : "unsigned"));
        }

        private static bool ConsumeProvisioningFile()
        {
            string path = Path.Combine(Application.persistentDataPath, "selrilia-provision.txt");
            if (!File.Exists(path)) return false;
            // Set by the clear line or by any recognised key with a non-empty value, and used by
            // Apply to decide whether to save.
            bool changed = false;
            try
            {
                foreach (var line in File.ReadAllLines(path))
                {
                    int eq = line.IndexOf('=');
                    // Skips lines without '=' and lines that start with '=' (empty key). The split
                    // is at the first '=', so "k=a=b" gives the value "a=b".
                    if (eq <= 0) continue;
                    string key = line.Substring(0, eq).Trim();
                    string value = line.Substring(eq + 1).Trim();
                    // The clear line acts at its position in the file: values from earlier lines
                    // are removed, later lines still apply.
                    if (key == "selrilia_clear_credentials" && value == "1")
                    {
                        PlayerPrefs.DeleteKey(TokenKey);
                        PlayerPrefs.DeleteKey(FingerprintKey);
                        PlayerPrefs.DeleteKey(TrackingKeyKey);
                        PlayerPrefs.DeleteKey(PairedServersKey);
                        PlayerPrefs.DeleteKey(ServerIdKey);
                        PlayerPrefs.DeleteKey(ServerNameKey);
                        changed = true;
                        Debug.Log("[SelriliaProvisioning] Credentials cleared");
                        continue;
                    }
                    string storageKey = key switch
                    {
                        "selrilia_token" => TokenKey,
                        "selrilia_tls_fp" => FingerprintKey,
                        "selrilia_tracking_key" => TrackingKeyKey,
                        "selrilia_server" => ServerIpKey,
                        "selrilia_remote" => RemoteServersKey,
                        _ => null,
                    };
                    // An empty value such as "selrilia_token=" is ignored, so it never erases a
                    // stored value.
                    if (storageKey != null && value.Length > 0)
                    {
                        // Stored unvalidated. The tracking key is checked later in Apply, and the
                        // token is never checked here.
                        PlayerPrefs.SetString(storageKey, value);
                        changed = true;
                    }
                }
                Debug.Log("[SelriliaProvisioning] Provisioning file consumed");
            }
            catch (Exception e)
            {
                Debug.LogError("[SelriliaProvisioning] Cannot read provisioning file: " + e.Message);
            }
            finally
            {
                // The file is deleted even after a read error. A failed delete is swallowed, which
                // leaves the file to be read again on the next launch.
                try { File.Delete(path); } catch { }
            }
            return changed;
        }

        private static bool StoreExtra(string extra, string pref)
        {
            string v = GetStringExtra(extra);
            if (string.IsNullOrEmpty(v)) return false;
            // Stored trimmed. A null or empty extra leaves the stored value untouched.
            PlayerPrefs.SetString(pref, v.Trim());
            return true;
        }

        // ---- intent extras (not read in this build: null / the default) ----

        private static string GetStringExtra(string key)
        {
            return null;
        }

        internal static int GetIntExtra(string key, int def)
        {
            return def;
        }
    }
}
