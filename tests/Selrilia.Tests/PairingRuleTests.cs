/*
 * Checks the pairing protocol end to end in memory. Each message goes through Encode and
 * TryDecode, and the PC's commitment is checked against the nonce it reveals afterwards. Both ends
 * derive the same six-digit code and the same session keys from X25519 and the two nonces, and the
 * sealed credentials open only with matching keys and pair id. The last test builds credentials
 * from a secure profile folder and checks the JWT's HMAC-SHA256 signature against its key file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Selrilia.VR;
using UnityEngine;
using Xunit;
using P = Selrilia.VR.SelriliaPairingProtocol;

/// <summary>Pairing, both ends: the datagrams, the commitment and the code, the sealed credentials and
/// the JWT they carry.</summary>
public class PairingRuleTests
{
    /// <summary>
    /// Sends a message through its wire form and back, so each test reads the fields as the other
    /// end would. Decoding the same bytes one byte short must fail first, which shows TryDecode
    /// checks the given length against the whole message.
    /// </summary>
    static P.Message RoundTrip(P.Message m)
    {
        byte[] b = P.Encode(m);
        Assert.False(P.TryDecode(b, b.Length - 1, out _));
        Assert.True(P.TryDecode(b, b.Length, out P.Message back));
        return back;
    }

    static byte[] Fixed(byte value, int count) => Enumerable.Repeat(value, count).ToArray();

    /// <summary>
    /// Decodes a base64url JWT part: '-' and '_' go back to '+' and '/', and '=' pads the length to
    /// a multiple of four. A 43-character part gets (4 - 3) % 4 = 1 pad character; a 44-character
    /// part gets (4 - 0) % 4 = 0.
    /// </summary>
    static byte[] Url(string part) =>
        Convert.FromBase64String(part.Replace('-', '+').Replace('_', '/') + new string('=', (4 - part.Length % 4) % 4));

    [Fact]
    public void CredentialsSealedByThePcOpenOnlyForThisAttempt()
    {
        byte[] pairId = P.Random(16), questPrivate = X25519.NewPrivateKey(), pcPrivate = X25519.NewPrivateKey();
        byte[] questNonce = P.Random(16), pcNonce = P.Random(16), pcKey = X25519.PublicKey(pcPrivate);
        P.Message hello = RoundTrip(new P.Message { type = P.Type.Hello, pairId = pairId, questId = 7, name = "Quest · 0007", publicKey = X25519.PublicKey(questPrivate) });
        Assert.Equal(("Quest · 0007", 7u), (hello.name, hello.questId));
        // The PC commits to its own public key, the Quest's public key and its nonce before the
        // nonce is revealed in the NonceP message below.
        P.Message commit = RoundTrip(new P.Message { type = P.Type.Commit, pairId = pairId, publicKey = pcKey, commitment = P.Commitment(pcKey, hello.publicKey, pcNonce) });
        P.Message reveal = RoundTrip(new P.Message { type = P.Type.NonceP, pairId = pairId, nonce = pcNonce });
        // The Quest's check: the commitment received must equal one recomputed from the received
        // PC key and the revealed nonce.
        Assert.True(P.SameBytes(commit.commitment, P.Commitment(commit.publicKey, hello.publicKey, reveal.nonce)));
        // Both ends compute the code from the same four inputs, so with nothing changed in transit
        // the numbers match.
        Assert.Equal(P.Code(hello.publicKey, pcKey, questNonce, pcNonce), P.Code(hello.publicKey, commit.publicKey, questNonce, reveal.nonce));

        // The newline in the server name comes back as a space, as the expected dictionary below
        // shows; the token passes unchanged.
        var values = new Dictionary<string, string> { ["selrilia_token"] = "a.b.c", ["selrilia_server_name"] = "PC\nname" };
        // The PC derives its keys from its private key and the Quest's public key, and the Quest
        // below uses its private key and the PC's public key. X25519 gives both the same shared
        // secret, so the same nonces yield the same keys.
        byte[] pcKeys = P.SessionKeys(X25519.SharedSecret(pcPrivate, hello.publicKey), questNonce, pcNonce);
        byte[] sealedValues = RoundTrip(new P.Message { type = P.Type.Result, pairId = pairId, status = P.Status.Accepted, sealedCredentials = P.Seal(pcKeys, pairId, P.EncodeCredentials(values)) }).sealedCredentials;
        byte[] questKeys = P.SessionKeys(X25519.SharedSecret(questPrivate, commit.publicKey), questNonce, reveal.nonce);
        Assert.Equal(new Dictionary<string, string> { ["selrilia_token"] = "a.b.c", ["selrilia_server_name"] = "PC name" },
            P.DecodeCredentials(P.Open(questKeys, pairId, sealedValues)));

        // A changed byte, another attempt's pair id or another nonce: nothing opens.
        byte[] tampered = (byte[])sealedValues.Clone();
        // Flipping the last bit of the sealed bytes is enough for Open to return null rather than
        // altered text.
        tampered[^1] ^= 1;
        Assert.Null(P.Open(questKeys, pairId, tampered));
        // The pair id is bound into the seal: the same keys and bytes under another pair id do not
        // open.
        Assert.Null(P.Open(questKeys, P.Random(16), sealedValues));
        // Keys derived with another Quest nonce differ, so the session keys depend on both nonces
        // as well as the shared secret.
        Assert.Null(P.Open(P.SessionKeys(X25519.SharedSecret(questPrivate, commit.publicKey), P.Random(16), pcNonce), pairId, sealedValues));
        Assert.Null(X25519.SharedSecret(questPrivate, new byte[32]));

        // Foreign datagrams and messages missing a field of their type are refused.
        Assert.False(P.TryDecode(Encoding.ASCII.GetBytes("SELRILIA-LIBRARY-STATE-00000000"), 31, out _));
        // A Commit with no commitment still encodes, but the decoder refuses it, so a receiver
        // never gets such a Commit.
        byte[] noCommitment = P.Encode(new P.Message { type = P.Type.Commit, pairId = pairId, publicKey = pcKey });
        Assert.False(P.TryDecode(noCommitment, noCommitment.Length, out _));
    }

    [Fact]
    public void AnotherNonceOrKeyBreaksTheCommitmentAndChangesTheCode()
    {
        // Fixed keys and nonces, so the codes compared are always the same ones.
        byte[] quest = X25519.PublicKey(Fixed(1, 32)), pc = X25519.PublicKey(Fixed(2, 32)), between = X25519.PublicKey(Fixed(3, 32));
        byte[] questNonce = Fixed(4, 16), pcNonce = Fixed(5, 16);
        // The reference commitment; the next two lines change only the nonce, then only the PC
        // key, swapped for the third key `between`.
        byte[] commitment = P.Commitment(pc, quest, pcNonce);
        Assert.False(P.SameBytes(commitment, P.Commitment(pc, quest, Fixed(6, 16))));
        Assert.False(P.SameBytes(commitment, P.Commitment(between, quest, pcNonce)));

        // Someone in between, with a key of their own, shows each end another code than the other end's.
        int code = P.Code(quest, pc, questNonce, pcNonce);
        Assert.NotEqual(code, P.Code(quest, between, questNonce, pcNonce));
        Assert.NotEqual(code, P.Code(between, pc, questNonce, pcNonce));
        Assert.NotEqual(code, P.Code(quest, pc, questNonce, Fixed(6, 16)));
        // FormatCode renders the code as two groups of three digits separated by a space.
        Assert.Matches("^[0-9]{3} [0-9]{3}$", P.FormatCode(code));
    }

    [Fact]
    public void TheTokenIsSignedWithTheKeyFileOfTheSecureProfile()
    {
        // The data path is set to a fresh temp folder, so the secure profile and its key files are
        // created anew on each run.
        Application.persistentDataPath = HostRun.TempDir();
        string dir = SelriliaSecureProfile.Ensure(Path.Combine(Application.persistentDataPath, "secure"));
        // Signs a token for client id 0xABCD on behalf of server id "pc-1", named "Studio PC".
        Dictionary<string, string> values = SelriliaPairingServer.Credentials(dir, "pc-1", "Studio PC", 0xABCD);
        string[] jwt = values["selrilia_token"].Split('.');
        Assert.Equal(3, jwt.Length);
        using var hmac = new HMACSHA256(File.ReadAllBytes(Path.Combine(dir, "jwt-hs256.key")));
        // The signature is HMAC-SHA256 over the ASCII text "header.payload", keyed with the raw
        // bytes of jwt-hs256.key.
        Assert.Equal(hmac.ComputeHash(Encoding.ASCII.GetBytes(jwt[0] + "." + jwt[1])), Url(jwt[2]));
        Assert.Equal("{\"alg\":\"HS256\",\"typ\":\"JWT\"}", Encoding.UTF8.GetString(Url(jwt[0])));
        // The subject is "quest-" followed by the client id as eight lowercase hex digits: 0xABCD
        // gives "0000abcd".
        Assert.StartsWith("{\"iss\":\"pc-1\",\"sub\":\"quest-0000abcd\",", Encoding.UTF8.GetString(Url(jwt[1])));
        // The TLS fingerprint and the tracking key are passed on as the files' exact text.
        Assert.Equal(File.ReadAllText(Path.Combine(dir, "tls-fingerprint.txt")), values["selrilia_tls_fp"]);
        Assert.Equal(File.ReadAllText(Path.Combine(dir, "tracking.key")), values["selrilia_tracking_key"]);
    }
}
