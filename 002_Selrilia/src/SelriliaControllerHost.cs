using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using UnityEngine;

/// <summary>
/// Starts the controllers from the desktop player. A Quest standalone has no
/// StreamingAssets\Controller and starts no controller: one must be running already.
///
/// Multiplayer: one controller per player slot, each with its own pipe (address, address-1, ...),
/// its own port and one headset at a time.
/// --selrilia-no-controller: a controller is running already (dev).
/// </summary>
public static class SelriliaControllerHost {
   /// <summary>
   /// Only controllers started here are listed; a controller found already serving a pipe is not
   /// tracked, so StopAll and the job object never touch it.
   /// </summary>
   static readonly List<Process> processes = new List<Process>();
   /// <summary>
   /// One job object for all started controllers, created on first use and held until the player
   /// process ends.
   /// </summary>
   static IntPtr job;

   /// <summary>Secure profile (SelriliaSecureProfile): tracking key file, pinned TLS certificate
   /// and its key. Set by --selrilia-tracking-key-file=PATH (SecureDir is its folder),
   /// otherwise created in persistentDataPath\secure.</summary>
   public static string SecureDir { get; private set; }
   public static string TrackingKeyFile { get; private set; }

   static string ControllerExe => Path.Combine(Application.streamingAssetsPath, "Controller", "controller.exe");

   /// <summary>
   /// Runs before the first scene loads, so SecureDir and TrackingKeyFile are set before
   /// EnsureRunning can be called.
   /// </summary>
   [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
   static void Init() {
      // If the argument is given more than once, the last one wins; surrounding quotes are trimmed
      // and the path is made absolute.
      foreach (string arg in Environment.GetCommandLineArgs()) {
         if (arg.StartsWith("--selrilia-tracking-key-file=", StringComparison.Ordinal)) {
            TrackingKeyFile = Path.GetFullPath(arg["--selrilia-tracking-key-file=".Length..].Trim('"'));
         }
      }
      // With an explicit key file no profile is generated, so selrilia_secure.toml must already sit
      // next to that file.
      if (TrackingKeyFile != null) {
         SecureDir = Path.GetDirectoryName(TrackingKeyFile);
         return;
      }
      // If Ensure throws, SecureDir stays null and EnsureRunning starts no controller.
      try {
         SecureDir = SelriliaSecureProfile.Ensure(Path.Combine(Application.persistentDataPath, "secure"));
         TrackingKeyFile = Path.Combine(SecureDir, "tracking.key");
      } catch (Exception e) {
         UnityEngine.Debug.LogError($"[SelriliaControllerHost] secure profile not created: {e.Message}");
      }
   }

   /// <summary>One controller for each player 0 = <paramref name="address"/>, N = address-N.</summary>
   public static void EnsureRunning(string address, int players) {
      if (Array.IndexOf(Environment.GetCommandLineArgs(), "--selrilia-no-controller") >= 0) return;
      // Controllers already started by this player are kept
      if (processes.Count > 0) return;
      if (!File.Exists(ControllerExe)) {
         UnityEngine.Debug.LogWarning($"[SelriliaControllerHost] {ControllerExe} missing: start controller.exe by hand");
         return;
      }
      string secureConfig = SecureDir != null ? Path.Combine(SecureDir, "selrilia_secure.toml") : null;
      if (secureConfig == null || !File.Exists(secureConfig)) {
         UnityEngine.Debug.LogError($"[SelriliaControllerHost] no selrilia_secure.toml in {SecureDir}: controller not started");
         return;
      }
      string runDir = Path.Combine(Application.persistentDataPath, "run");
      string logsDir = Path.Combine(Application.persistentDataPath, "Logs");
      Directory.CreateDirectory(runDir);
      Directory.CreateDirectory(logsDir);
      // Read once; each slot gets its own rewritten copy, and this file is left as it is.
      string baseText = File.ReadAllText(secureConfig);
      Application.quitting += StopAll;

      var pending = new List<string>();
      // A player count below 1 still starts slot 0. Slot 2 gets pipe address-2, port 8082 and
      // run\controller-2.toml.
      for (int i = 0; i < Mathf.Max(1, players); i++) {
         string pipe = i == 0 ? address : $"{address}-{i}";
         // A slot whose pipe is already served gets no config, log or process, and is not waited
         // for.
         if (PipeExists(pipe)) { UnityEngine.Debug.Log($"[SelriliaControllerHost] a controller already serves {pipe}: kept"); continue; }
         string config = Path.Combine(runDir, $"controller-{i}.toml");
         File.WriteAllText(config, SlotConfig(baseText, pipe, 8080 + i));
         // A controller that failed to start is not waited for.
         if (Start(config, Path.Combine(logsDir, $"controller-{i}.log"), runDir)) pending.Add(pipe);
      }

      // Wait only for the controllers we started, up to 10 s.
      var waited = Stopwatch.StartNew();
      // Blocks the calling thread for up to 10 s: each pass checks every pending pipe with a 1 ms
      // wait, then sleeps 50 ms.
      while (pending.Count > 0 && waited.ElapsedMilliseconds < 10000) {
         pending.RemoveAll(PipeExists);
         if (pending.Count > 0) { System.Threading.Thread.Sleep(50); }
      }
      if (pending.Count > 0) {
         UnityEngine.Debug.LogError($"[SelriliaControllerHost] no controller pipe after 10 s: {string.Join(", ", pending)}");
         return;
      }
      UnityEngine.Debug.Log($"[SelriliaControllerHost] {processes.Count} controller(s) ready in {waited.ElapsedMilliseconds} ms");
   }

   /// <summary>One controller per pipe: its own port, and the pipe in the toml.</summary>
   static string SlotConfig(string text, string pipe, int port) {
      // Backslashes are doubled for a TOML basic string: \\.\pipe\x is written as \\\\.\\pipe\\x.
      string pipeToml = $"external_worker_pipe = \"{pipe.Replace(@"\", @"\\")}\"";
      // Removes these keys from every section, not only [kycontroller], so the insert below leaves
      // no duplicate key.
      text = Regex.Replace(text, @"(?m)^\s*(port|tray|external_worker_pipe)\s*=.*\r?\n?", "");
      // Inserts the three keys after the first [kycontroller] header only; without that header the
      // text comes back with the keys removed and none added.
      return new Regex(@"(?m)^\[kycontroller\][ \t]*\r?$").Replace(
         text, $"[kycontroller]\n{pipeToml}\nport = {port}\ntray = false", 1);
   }

   static bool Start(string config, string logPath, string workDir) {
      StreamWriter log = null;
      try {
         // Each start truncates this slot's previous log.
         log = new StreamWriter(logPath, false, new System.Text.UTF8Encoding(false)) { AutoFlush = true };
         var p = new Process {
            StartInfo = new ProcessStartInfo(ControllerExe, $"--config \"{config}\"") {
               UseShellExecute = false, CreateNoWindow = true,
               RedirectStandardOutput = true, RedirectStandardError = true,
               WorkingDirectory = workDir,
            },
            EnableRaisingEvents = true,
         };
         // Output callbacks run on pool threads, so writes are serialized on the writer. Null Data
         // marks the end of a stream. Write errors are dropped so that a closed log never throws
         // on those threads.
         DataReceivedEventHandler copy = (_, e) => {
            if (e.Data == null) return;
            try { lock (log) { log.WriteLine(e.Data); } } catch (Exception) { }
         };
         p.OutputDataReceived += copy;
         p.ErrorDataReceived += copy;
         // The log is closed when the controller exits, so a later start of the slot can open it.
         p.Exited += (_, _) => { lock (log) { log.Dispose(); } };
         p.Start();
         // Reading must begin after Start. Unread redirected output fills its pipe and blocks the
         // controller's writes.
         p.BeginOutputReadLine();
         p.BeginErrorReadLine();
         // Needs the process handle, so it can only run after Start.
         AddToJob(p);
         processes.Add(p);
         UnityEngine.Debug.Log($"[SelriliaControllerHost] controller started ({Path.GetFileName(config)}, log {logPath})");
         return true;
      } catch (Exception e) {
         log?.Dispose();
         UnityEngine.Debug.LogError($"[SelriliaControllerHost] controller not started: {e.Message}");
         return false;
      }
   }

   /// <summary>
   /// Runs on quit. A process that already exited or can't be killed is skipped; the job object
   /// covers crashes.
   /// </summary>
   static void StopAll() {
      foreach (Process p in processes) {
         try { if (!p.HasExited) p.Kill(); } catch (Exception) { }
      }
      processes.Clear();
   }

   /// <summary>The pipe exists when WaitNamedPipe succeeds, or when it times out
   /// (ERROR_SEM_TIMEOUT = 121: every instance is busy).</summary>
   static bool PipeExists(string pipe) {
      // The same string goes to the toml, so it must be a full \\.\pipe\ name. SetLastError = true
      // makes the error read right after the call valid; any other error, such as no such pipe,
      // means absent.
      return WaitNamedPipe(pipe, 1) || Marshal.GetLastWin32Error() == 121;
   }

   [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
   static extern bool WaitNamedPipe(string name, uint timeout);

   /// <summary>The controller dies with Unity even on a crash: KILL_ON_JOB_CLOSE.</summary>
   static void AddToJob(Process process) {
      try {
         // The kill-on-close limit is set once, when the job is created; later controllers only
         // join it.
         if (job == IntPtr.Zero) {
            job = CreateJobObject(IntPtr.Zero, null);
            var info = new JobExtendedLimits { basic = new JobBasicLimits { limitFlags = 0x2000 } };
            // The size passed must match the native structure, so the field order and widths of
            // the structs below must not change.
            SetInformationJobObject(job, 9, ref info, Marshal.SizeOf<JobExtendedLimits>());
         }
         AssignProcessToJobObject(job, process.Handle);
      } catch (Exception e) {
         UnityEngine.Debug.LogWarning($"[SelriliaControllerHost] job object: {e.Message} (the controller outlives a crash)");
      }
   }

   [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
   static extern IntPtr CreateJobObject(IntPtr attributes, string name);
   [DllImport("kernel32.dll")]
   static extern bool SetInformationJobObject(IntPtr job, int infoClass, ref JobExtendedLimits info, int size);
   [DllImport("kernel32.dll")]
   static extern bool AssignProcessToJobObject(IntPtr job, IntPtr process);

   /// <summary>
   /// Field order matches the native basic limit structure. UIntPtr fields are pointer-sized, so
   /// the struct size differs between 32- and 64-bit players.
   /// </summary>
   struct JobBasicLimits {
      public long perProcessUserTimeLimit, perJobUserTimeLimit;
      public uint limitFlags;
      public UIntPtr minimumWorkingSetSize, maximumWorkingSetSize;
      public uint activeProcessLimit;
      public UIntPtr affinity;
      public uint priorityClass, schedulingClass;
   }
   struct JobExtendedLimits {
      public JobBasicLimits basic;
      /// <summary>
      /// The six I/O counters come before the memory limits; dropping them shifts every later
      /// field.
      /// </summary>
      public ulong readOps, writeOps, otherOps, readBytes, writeBytes, otherBytes;
      public UIntPtr processMemoryLimit, jobMemoryLimit, peakProcessMemoryUsed, peakJobMemoryUsed;
   }
}

/// <summary>Secure profile of the controller: JWT key of the session cookie, TLS certificate pinned
/// by the Quest, tracking key, and configuration bound to these files. Missing files are created (the
/// certificate in memory, no openssl); a new JWT key resets the paired headsets.</summary>
public static class SelriliaSecureProfile {
   /// <summary>Ensures the secure profile of the <paramref name="dir"/> slot (created if needed) and
   /// returns its path.</summary>
   public static string Ensure(string dir) {
      Directory.CreateDirectory(dir);
      string jwtKey = Path.Combine(dir, "jwt-hs256.key");
      string cert = Path.Combine(dir, "server_cert.pem");
      string key = Path.Combine(dir, "server_key.pem");
      string trackingKey = Path.Combine(dir, "tracking.key");
      // A new JWT key invalidates every session cookie signed with the old one, so the pairing
      // list is moved to .bak first.
      if (!File.Exists(jwtKey)) {
         string paired = Path.Combine(Application.persistentDataPath, "selrilia-paired-headsets.json");
         if (File.Exists(paired)) {
            File.Copy(paired, paired + ".bak", true);
            File.Delete(paired);
            UnityEngine.Debug.Log("[SelriliaSecureProfile] new JWT key: paired headsets reset (selrilia-paired-headsets.json.bak)");
         }
         WriteSecret(jwtKey, RandomHex(32));
      }
      if (!File.Exists(trackingKey)) {
         // Raw key for the tracking stream sent to the headset
         WriteSecret(trackingKey, RandomHex(32));
      }
      // Both files are regenerated if either one is missing, so the key always matches the
      // certificate.
      if (!File.Exists(cert) || !File.Exists(key)) {
         // Key pair created in memory when missing, no openssl
         var timer = Stopwatch.StartNew();
         SelfSignedCertificate(out byte[] certDer, out byte[] pkcs8);
         WriteSecret(key, Pem("PRIVATE KEY", pkcs8));
         WriteSecret(cert, Pem("CERTIFICATE", certDer));
         UnityEngine.Debug.Log($"[SelriliaSecureProfile] new TLS certificate in {timer.ElapsedMilliseconds} ms (headsets must pair again)");
      }
      // Recomputed from the file on disk at each launch, so it follows a certificate replaced by
      // hand.
      WriteSecret(Path.Combine(dir, "tls-fingerprint.txt"), Fingerprint(cert));
      // SlotConfig later overrides port, tray and external_worker_pipe for each slot.
      WriteSecret(Path.Combine(dir, "selrilia_secure.toml"), Config(jwtKey, cert, key));
      return dir;
   }

   /// <summary>Configuration of the controller, rewritten at each launch.</summary>
   static string Config(string jwtKey, string cert, string key) {
    // Forward slashes keep the paths clear of TOML escape handling in basic strings.
    string P(string path) => path.Replace(@"\", "/");
    return
 $@"# Generated by the player (SelriliaSecureProfile): rewritten at each launch.

[kycontroller]
external_worker_pipe = ""\\\\.\\pipe\\selrilia-unity""
tls_cert = ""{P(cert)}""
tls_key = ""{P(key)}""
# The Quest pins tls_cert on HTTPS; the QUIC session then trusts the hash of this short-lived certificate
webtransport_gen_certificate = true
# One headset at a time per controller (player slot)
multi_client = false

[kycontroller.security]
trusted_origins = []
same_site = true

[kycontroller.auth.basic]
enabled = false
logins = []

[kycontroller.auth.jwt]
enabled = true
algorithm = ""HS256""
key = {{ file = ""{P(jwtKey)}"" }}

[kycontroller.auth.oidc]
enabled = false
";
   }

   /// <summary>
   /// 32 bytes give 64 lowercase hex characters.
   /// </summary>
   static string RandomHex(int bytes) {
      var buf = new byte[bytes];
      using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) {
         rng.GetBytes(buf);
      }
      return Hex(buf, "");
   }

   /// <summary>Hex representation of the bytes, with an optional separator.</summary>
   static string Hex(byte[] bytes, string separator) {
      return string.Join(separator, Array.ConvertAll(bytes, (b) => b.ToString("x2")));
   }

   /// <summary>SHA-256 fingerprint of the certificate DER, as colon-separated hex.</summary>
   static string Fingerprint(string certPem) {
      // Strips the BEGIN/END lines and all whitespace, leaving the base64 of the DER. The result
      // is "sha256:" followed by 32 colon-separated hex pairs.
      var base64 = Regex.Replace(File.ReadAllText(certPem), "-----[^-]+-----|\\s", "");
      using (var sha = SHA256.Create()) {
         return "sha256:" + Hex(sha.ComputeHash(Convert.FromBase64String(base64)), ":");
      }
   }

   static string Pem(string label, byte[] der) {
      var pem = new System.Text.StringBuilder("-----BEGIN " + label + "-----\n");
      string base64 = Convert.ToBase64String(der);
      // 64-character lines. A 1,190-byte DER gives 1,588 base64 characters: 24 full lines and one
      // line of 52.
      for (int i = 0; i < base64.Length; i += 64) {
         pem.Append(base64, i, Math.Min(64, base64.Length - i)).Append('\n');
      }
      return pem.Append("-----END " + label + "-----\n").ToString();
   }

   /// <summary>Written as UTF-8 without a byte order mark.</summary>
   static void WriteSecret(string path, string text) {
      File.WriteAllText(path, text, new System.Text.UTF8Encoding(false));
   }

   /// <summary>DER of the self-signed certificate and of the PKCS#8 key, both RSA 2048.</summary>
   static void SelfSignedCertificate(out byte[] certDer, out byte[] pkcs8) {
      var rsa = new System.Security.Cryptography.RSACryptoServiceProvider(2048);
      // Keeps the key out of the Windows key container, so it exists only in memory and in the PEM
      // written by Ensure.
      rsa.PersistKeyInCsp = false;
      using (rsa) {
         RSAParameters key = rsa.ExportParameters(true);
         var serial = new byte[16];
         using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) {
            rng.GetBytes(serial);
         }
         serial[0] &= 0x7f; // positive integer

         byte[] signatureAlg = Seq(OidSha256Rsa, Null);
         byte[] name = Seq(Der(0x31, Seq(OidCommonName,
            Der(0x0c, System.Text.Encoding.UTF8.GetBytes("Branenia Cloud Renderer")))));
         // notBefore is set one day back, so a headset whose clock runs slightly behind still
         // accepts the certificate.
         DateTime now = DateTime.UtcNow.AddDays(-1);
         byte[] validity = Seq(Time(now), Time(now.AddYears(20)));
         byte[] spki = Seq(Seq(OidRsa, Null), BitString(Seq(Int(key.Modulus), Int(key.Exponent))));
         byte[] san = Der(0xA3, Seq(Seq(OidSubjectAltName, Der(0x04, Seq(
            Der(0x82, System.Text.Encoding.ASCII.GetBytes("localhost")),
            Der(0x87, new byte[] { 127, 0, 0, 1 }))))));

         // The version field [0] holds 2 (v3), which the extensions field [3] requires. Issuer and
         // subject are the same name, as in any self-signed certificate.
         byte[] tbs = Seq(Der(0xA0, Int(new byte[] { 2 })), Int(serial), signatureAlg, name, validity, name, spki, san);
         // Signs the encoded TBS bytes. signatureAlg must be identical inside the TBS and in the
         // outer sequence.
         byte[] signature = rsa.SignData(tbs, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
         certDer = Seq(tbs, signatureAlg, BitString(signature));

         // PrivateKeyInfo PKCS#8, RSAPrivateKey PKCS#1
         byte[] pkcs1 = Seq(Int(new byte[] { 0 }), Int(key.Modulus), Int(key.Exponent), Int(key.D),
            Int(key.P), Int(key.Q), Int(key.DP), Int(key.DQ), Int(key.InverseQ));
         // Version 0, then the algorithm, then the PKCS#1 key wrapped in an OCTET STRING.
         pkcs8 = Seq(Int(new byte[] { 0 }), Seq(OidRsa, Null), Der(0x04, pkcs1));
      }
   }

   /// <summary>
   /// yyMMddHHmmss plus Z in the Gregorian calendar, so the caller must pass a UTC time.
   /// </summary>
   static byte[] Time(DateTime t) => Der(0x17, System.Text.Encoding.ASCII.GetBytes(t.ToString("yyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture) + "Z"));
   static byte[] BitString(byte[] bytes) {
      // The leading byte is the unused-bit count, always 0 here because whole bytes are wrapped.
      var v = new byte[bytes.Length + 1];
      Buffer.BlockCopy(bytes, 0, v, 1, bytes.Length);
      return Der(0x03, v);
   }

   /// <summary>
   /// Minimal positive DER INTEGER from big-endian bytes: leading zeros are dropped but one byte is
   /// kept, and 0x00 is prepended when the top bit is set. 00 00 80 gives 02 02 00 80; 00 gives 02
   /// 01 00.
   /// </summary>
   static byte[] Int(byte[] value) {
      int i = 0;
      while (i < value.Length - 1 && value[i] == 0) i++;
      bool pad = (value[i] & 0x80) != 0;
      var v = new byte[value.Length - i + (pad ? 1 : 0)];
      Buffer.BlockCopy(value, i, v, pad ? 1 : 0, value.Length - i);
      return Der(0x02, v);
   }

   static byte[] Seq(params byte[][] items) {
      using (var ms = new MemoryStream()) {
         foreach (byte[] item in items) ms.Write(item, 0, item.Length);
         return Der(0x30, ms.ToArray());
      }
   }

   static byte[] Der(byte tag, byte[] content) {
      using (var ms = new MemoryStream()) {
         ms.WriteByte(tag);
         int n = content.Length;
         if (n < 0x80) { ms.WriteByte((byte)n); }
         else {
            // Long-form length in 1 to 3 bytes, enough for contents under 16 MiB. 300 bytes gives
            // 82 01 2C.
            int octets = n > 0xffff ? 3 : n > 0xff ? 2 : 1;
            ms.WriteByte((byte)(0x80 | octets));
            for (int i = octets - 1; i >= 0; i--) ms.WriteByte((byte)(n >> (8 * i)));
         }
         ms.Write(content, 0, content.Length);
         return ms.ToArray();
      }
   }

   static readonly byte[] OidRsa = { 0x06, 0x09, 42, 134, 72, 134, 247, 13, 1, 1, 1 };
   static readonly byte[] OidSha256Rsa = { 0x06, 0x09, 42, 134, 72, 134, 247, 13, 1, 1, 11 };
   static readonly byte[] OidCommonName = { 0x06, 0x03, 85, 4, 3 };
   static readonly byte[] OidSubjectAltName = { 0x06, 0x03, 85, 29, 17 };
   static readonly byte[] Null = { 0x05, 0x00 };
}
