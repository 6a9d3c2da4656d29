/*
 * Checks that TokenVerifier.Verify returns null for a well-formed token, a base64url payload and
 * signature joined by a dot, when the ECDSA P-256 signature comes from a freshly generated key.
 */
using System.Security.Cryptography;
using System.Text;
using SwiftPack.Views;
using Xunit;

namespace SwiftPack.Tests;

public class TokenVerifierTests
{
    [Fact]
    public void Token_SignedWithAnotherKey_IsRejected()
    {
        byte[] payload = Encoding.UTF8.GetBytes(
            "{\"u\":\"someone@example.com\",\"sid\":\"instance-1\",\"te\":\"2099-01-01\",\"day\":\"2026-01-01\",\"iat\":1767225600,\"lt\":\"Paid\"}");
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        byte[] signature = key.SignData(payload, HashAlgorithmName.SHA256);

        Assert.Null(LicenseClient.TokenVerifier.Verify(B64Url(payload) + "." + B64Url(signature)));
    }

    /// <summary>
    /// Strips the padding and swaps + and / for - and _.
    /// </summary>
    private static string B64Url(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
