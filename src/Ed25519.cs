/*
 * Checks an Ed25519 signature (RFC 8032) for Support.Parse, handed on to BouncyCastle.
 */
namespace Blackforge;

using Rfc8032 = Org.BouncyCastle.Math.EC.Rfc8032.Ed25519;

public static class Ed25519
{
    // A key or signature of the wrong length is no good signature; Parse catches only
    // FormatException, so it gives false rather than throwing.
    public static bool Verify(byte[] publicKey, byte[] message, byte[] signature) =>
        publicKey.Length == Rfc8032.PublicKeySize && signature.Length == Rfc8032.SignatureSize
        && Rfc8032.Verify(signature, 0, publicKey, 0, message, 0, message.Length);
}
