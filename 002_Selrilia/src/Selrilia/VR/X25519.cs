using Org.BouncyCastle.Security;
using Curve = Org.BouncyCastle.Math.EC.Rfc7748.X25519;

namespace Selrilia.VR
{
    /// <summary>
    /// X25519 key agreement (RFC 7748) for pairing, over BouncyCastle: the engine's .NET profile
    /// has no curve of its own on every player.
    /// </summary>
    public static class X25519
    {
        public static byte[] NewPrivateKey()
        {
            var key = new byte[Curve.ScalarSize];
            Curve.GeneratePrivateKey(new SecureRandom(), key);
            return key;
        }

        public static byte[] PublicKey(byte[] privateKey)
        {
            var key = new byte[Curve.PointSize];
            Curve.GeneratePublicKey(privateKey, 0, key, 0);
            return key;
        }

        /// <summary>
        /// Null for a key of the wrong size, or a peer key of small order (the secret would be all
        /// zeros, known to anyone).
        /// </summary>
        public static byte[] SharedSecret(byte[] privateKey, byte[] peerKey)
        {
            if (privateKey?.Length != Curve.ScalarSize || peerKey?.Length != Curve.PointSize)
            {
                return null;
            }
            var secret = new byte[Curve.PointSize];
            return Curve.CalculateAgreement(privateKey, 0, peerKey, 0, secret, 0) ? secret : null;
        }
    }
}
