using System;
using System.Text;
using Org.BouncyCastle.Math.EC.Rfc8032;

namespace RalviLia.Services;

public static partial class UpdateChecker
{
    /// <summary>
    /// Ed25519 over the UTF-8 of <c>version + "\n" + downloadUrl + "\n" + sha256</c>, with the
    /// signature in base64 (64 bytes). Any decode or length error gives false.
    /// </summary>
    internal static bool VerifyEd25519Signature(string version, string downloadUrl, string sha256, string signature)
    {
        try
        {
            var sig = Convert.FromBase64String(signature.Trim());
            if (sig.Length != Ed25519.SignatureSize) return false;
            var msg = Encoding.UTF8.GetBytes(version + "\n" + downloadUrl + "\n" + sha256);
            return Ed25519.Verify(sig, 0, Ed25519PublicKey, 0, msg, 0, msg.Length);
        }
        catch
        {
            return false;
        }
    }
}
