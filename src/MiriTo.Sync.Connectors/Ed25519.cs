using System.Security.Cryptography;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace MiriTo.Sync.Connectors;

/// <summary>Ed25519 device keys: a 32-byte seed is the private key.</summary>
public static class Ed25519
{
    public static byte[] NewSeed() => RandomNumberGenerator.GetBytes(32);

    /// <summary>
    /// The seed must be 32 bytes: the key is read from offset 0.
    /// </summary>
    public static byte[] PublicKey(byte[] seed) => new Ed25519PrivateKeyParameters(seed, 0).GeneratePublicKey().GetEncoded();

    public static byte[] Sign(byte[] seed, byte[] message)
    {
        var signer = new Ed25519Signer();
        signer.Init(true, new Ed25519PrivateKeyParameters(seed, 0));
        signer.BlockUpdate(message, 0, message.Length);
        return signer.GenerateSignature();
    }

    /// <summary>False for a wrong signature, and for a key or signature of the wrong length.</summary>
    public static bool Verify(byte[] publicKey, byte[] message, byte[] signature)
    {
        // Lengths are checked first, so a wrong-sized key or signature returns false rather than
        // reaching the key constructor.
        if (publicKey.Length != Ed25519PublicKeyParameters.KeySize || signature.Length != Ed25519PrivateKeyParameters.SignatureSize)
            return false;
        var verifier = new Ed25519Signer();
        verifier.Init(false, new Ed25519PublicKeyParameters(publicKey, 0));
        verifier.BlockUpdate(message, 0, message.Length);
        return verifier.VerifySignature(signature);
    }
}

/// <summary>Base64url without padding (RFC 4648 §5), as the store sends keys and signatures.</summary>
public static class B64Url
{
    /// <summary>
    /// Bytes FB FF encode as "+/8=" in standard base64 and as "-_8" here.
    /// </summary>
    public static string Encode(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>Throws <see cref="FormatException"/> for text that is not base64url.</summary>
    public static byte[] Decode(string text)
    {
        // Standard-alphabet characters and padding are refused, so only unpadded base64url is
        // accepted.
        if (text.IndexOfAny(['+', '/', '=']) >= 0) throw new FormatException("Not base64url.");
        var s = text.Replace('-', '+').Replace('_', '/');
        // Pads back to a multiple of four: a length of 3 gets one "=", and a length of 2 gets two.
        // A length of 1 gets three, which FromBase64String rejects.
        return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
    }
}
