/*
 * Tests the update checker's download URL rule on fixed URLs and its Ed25519 check over version,
 * URL and hash. The signature test signs with a freshly generated key pair and temporarily writes
 * that public key into the checker's static key array through reflection.
 */
using System.Reflection;
using System.Text;
using Org.BouncyCastle.Math.EC.Rfc8032;
using Org.BouncyCastle.Security;
using RalviLia.Services;
using Xunit;

namespace RalviLia.Tests;

public class UpdateCheckerTests
{
    [Theory]
    [InlineData("https://github.com/owner/repo/releases/download/v1/RalviLia.zip", true)]
    [InlineData("https://cdn.releases.example/RalviLia.zip", true)]
    [InlineData("http://github.com/owner/RalviLia.zip", false)]
    [InlineData("https://evil-github.com/RalviLia.zip", false)]
    [InlineData("RalviLia.zip", false)]
    public void DownloadHostRule(string url, bool allowed)
    {
        // Per the cases, plain http, a host that merely ends in the same letters, and a relative
        // path are all refused.
        Assert.Equal(allowed, UpdateChecker.IsAllowedDownloadUrl(url));
    }

    [Fact]
    public void Signature_OnlyTheReleaseKeysSignatureOverVersionUrlAndHashPasses()
    {
        const string version = "2.0.0", url = "https://releases.example/RalviLia-2.0.0.zip", hash = "abc123";
        var sk = new byte[Ed25519.SecretKeySize];
        var pk = new byte[Ed25519.PublicKeySize];
        Ed25519.GeneratePrivateKey(new SecureRandom(), sk);
        Ed25519.GeneratePublicKey(sk, 0, pk, 0);
        // The signed message is version, URL and hash joined by newlines in UTF-8; any change to
        // one of the three must fail below.
        var msg = Encoding.UTF8.GetBytes(version + "\n" + url + "\n" + hash);
        var sig = new byte[Ed25519.SignatureSize];
        Ed25519.Sign(sk, 0, msg, 0, msg.Length, sig, 0);
        var good = Convert.ToBase64String(sig);

        // The key as shipped (placeholder) refuses even a well-formed signature.
        Assert.False(UpdateChecker.VerifyEd25519Signature(version, url, hash, good));

        // With the release key in place (the field's contents swapped for this test and put back).
        var key = (byte[])typeof(UpdateChecker)
            .GetField("Ed25519PublicKey", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        // The static field holds an array, so its contents can be overwritten in place. The copy
        // is restored in finally so other tests see the shipped key.
        var original = (byte[])key.Clone();
        try
        {
            pk.CopyTo(key, 0);
            Assert.True(UpdateChecker.VerifyEd25519Signature(version, url, hash, good));
            Assert.False(UpdateChecker.VerifyEd25519Signature("2.0.1", url, hash, good));
            Assert.False(UpdateChecker.VerifyEd25519Signature(version, "https://releases.example/x.zip", hash, good));
            Assert.False(UpdateChecker.VerifyEd25519Signature(version, url, "", good));
            // Malformed Base64 and a 32-byte value in place of a 64-byte signature both give
            // false.
            Assert.False(UpdateChecker.VerifyEd25519Signature(version, url, hash, "not base64!"));
            Assert.False(UpdateChecker.VerifyEd25519Signature(version, url, hash, Convert.ToBase64String(new byte[32])));
        }
        finally
        {
            original.CopyTo(key, 0);
        }
    }
}
