/*
 * Exercises the secure profile on the PC side and the pairing store on the headset side.
 * SelriliaSecureProfile.Ensure creates or repairs a folder holding the TLS certificate and key, a
 * fingerprint, a config, a JWT key and a tracking key, and it regenerates only what a missing file
 * requires. The tests read those files back with the .NET crypto classes.
 * SelriliaQuestProvisioning keeps one pairing per server id, switches between pairings with
 * Activate and drops one with Forget. Every test points Application.persistentDataPath at a
 * temporary folder, and the tracking key is cleared afterwards because VRTrackingAuth is reached
 * through static members.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Selrilia.VR;
using UnityEngine;
using Xunit;

/// <summary>The secure profile that the PC keeps and the provisioning that the headset applies.</summary>
public class SecureTests : IDisposable
{
    /// <summary>
    /// A single temporary folder serves the whole class. Each test's constructor assigns it again,
    /// and this folder is where the paired-headset list is looked for.
    /// </summary>
    static readonly string Data = HostRun.TempDir();
    const string TrackingKey = "ffeeddccbbaa99887766554433221100ffeeddccbbaa99887766554433221100";

    public SecureTests() => Application.persistentDataPath = Data;
    /// <summary>
    /// Passing null clears any key that a stored pairing may have set, so VRTrackingAuth.Enabled
    /// does not carry over into the next test.
    /// </summary>
    public void Dispose() => VRTrackingAuth.SetKeyHex(null);

    [Fact]
    public void SecureProfileFilesAreBoundTogetherAndRegeneratedAsAPair()
    {
        // Made under a culture whose calendar is not the Gregorian one, it is still valid now.
        var culture = CultureInfo.CurrentCulture;
        // Only the current culture is switched, and the try/finally restores it, so later tests
        // run under the culture they started with.
        CultureInfo.CurrentCulture = new CultureInfo("th-TH");
        string dir;
        try { dir = SelriliaSecureProfile.Ensure(Path.Combine(HostRun.TempDir(), "secure")); }
        finally { CultureInfo.CurrentCulture = culture; }
        string certPath = Path.Combine(dir, "server_cert.pem");
        var cert = X509Certificate2.CreateFromPemFile(certPath, Path.Combine(dir, "server_key.pem"));
        Assert.True(cert.HasPrivateKey);
        Assert.InRange(DateTime.Now, cert.NotBefore, cert.NotAfter);
        // The fingerprint format, traced: SHA-256 of the certificate's DER bytes gives 32 bytes,
        // each written as two lowercase hex digits and joined by colons. That makes 64 + 31 = 95
        // characters after the sha256: prefix.
        Assert.Equal("sha256:" + string.Join(":", Array.ConvertAll(SHA256.HashData(cert.RawData), b => b.ToString("x2"))),
            File.ReadAllText(Path.Combine(dir, "tls-fingerprint.txt")));
        Assert.Contains($"tls_cert = \"{certPath}\"", File.ReadAllText(Path.Combine(dir, "selrilia_secure.toml")));
        // The key file must be 64 characters long, the same length as TrackingKey above.
        Assert.Equal(64, File.ReadAllText(Path.Combine(dir, "tracking.key")).Length);

        // A lost key brings a new certificate with it; the JWT and tracking keys stay.
        string jwt = File.ReadAllText(Path.Combine(dir, "jwt-hs256.key"));
        File.Delete(Path.Combine(dir, "server_key.pem"));
        SelriliaSecureProfile.Ensure(dir);
        // Only the certificate is read here, because comparing raw bytes needs no private key.
        Assert.NotEqual(cert.RawData, X509Certificate2.CreateFromPem(File.ReadAllText(certPath)).RawData);
        Assert.Equal(jwt, File.ReadAllText(Path.Combine(dir, "jwt-hs256.key")));

        // A new JWT key resets the paired headsets, keeping the old list as .bak.
        string paired = Path.Combine(Data, "selrilia-paired-headsets.json");
        // A minimal list is written so that the .bak check can compare its content exactly.
        File.WriteAllText(paired, "{\"headsets\":[]}");
        File.Delete(Path.Combine(dir, "jwt-hs256.key"));
        SelriliaSecureProfile.Ensure(dir);
        Assert.False(File.Exists(paired));
        Assert.Equal("{\"headsets\":[]}", File.ReadAllText(paired + ".bak"));
        Assert.NotEqual(jwt, File.ReadAllText(Path.Combine(dir, "jwt-hs256.key")));
    }

    [Fact]
    public void PairingsAreCheckedKeptPerServerAndForgotten()
    {
        var values = new Dictionary<string, string>
        {
            ["selrilia_server_id"] = "pc-1", ["selrilia_server_name"] = "Studio PC", ["selrilia_token"] = "h.p.s",
            ["selrilia_tls_fp"] = "sha256:aa", ["selrilia_tracking_key"] = TrackingKey,
        };
        // A token with only two dot-separated parts is refused, and so is a two-character tracking
        // key. A pairing therefore needs a three-part token and a full-length key.
        Assert.False(SelriliaQuestProvisioning.StorePairing(new Dictionary<string, string>(values) { ["selrilia_token"] = "h.p" }, "127.0.0.2"));
        Assert.False(SelriliaQuestProvisioning.StorePairing(new Dictionary<string, string>(values) { ["selrilia_tracking_key"] = "12" }, "127.0.0.2"));
        Assert.True(SelriliaQuestProvisioning.StorePairing(values, "127.0.0.2"));
        // A second server id adds a second pairing, and the token shows that the one stored last
        // becomes active.
        Assert.True(SelriliaQuestProvisioning.StorePairing(new Dictionary<string, string>(values) { ["selrilia_server_id"] = "pc-2", ["selrilia_token"] = "x.y.z" }, "127.0.0.3"));
        Assert.Equal("x.y.z", SelriliaQuestProvisioning.Token);

        // Activate by server id brings back pc-1's token and name. An id that was never stored
        // returns false.
        Assert.True(SelriliaQuestProvisioning.Activate("pc-1", "127.0.0.4"));
        Assert.Equal(("h.p.s", "Studio PC"), (SelriliaQuestProvisioning.Token, SelriliaQuestProvisioning.PairedServerName));
        Assert.False(SelriliaQuestProvisioning.Activate("pc-9", ""));

        // Forgetting the active server empties the token and turns tracking auth off, while pc-2's
        // pairing stays.
        SelriliaQuestProvisioning.Forget("pc-1");
        Assert.Equal("", SelriliaQuestProvisioning.Token);
        Assert.False(VRTrackingAuth.Enabled);
        Assert.False(SelriliaQuestProvisioning.IsPairedWith("pc-1"));
        Assert.True(SelriliaQuestProvisioning.IsPairedWith("pc-2"));

        // "nowhere" is refused, while an address padded with spaces is accepted and listed without
        // them.
        Assert.False(SelriliaQuestProvisioning.AddRemoteServer("nowhere"));
        Assert.True(SelriliaQuestProvisioning.AddRemoteServer(" 127.0.0.5 "));
        Assert.Contains("127.0.0.5", SelriliaQuestProvisioning.RemoteServers);
    }
}
