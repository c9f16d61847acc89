/*
 * Checks that Es256ReceiptVerifier refuses receipts that break a rule and how it hashes licence
 * keys, using TestKit for payloads, contexts and the verifier.
 */
using System.Security.Cryptography;
using System.Text;

namespace RalraVel.Licensing.Tests;

public sealed class Es256ReceiptVerifierTests : IDisposable
{
    private readonly TestKit _kit = new();

    public void Dispose() => _kit.Dispose();

    [Theory]
    [InlineData("unsigned", ReceiptFailure.InvalidSignature)]
    [InlineData("over-long", ReceiptFailure.Malformed)]
    public void RefusesReceiptsThatBreakARule(string rule, ReceiptFailure failure)
    {
        var payload = TestKit.Receipt();
        // Both payloads are unsigned, yet the 16 KiB note must report Malformed, so size is
        // checked before the signature.
        if (rule == "over-long") payload["note"] = new string('x', 16 * 1024);

        var exception = Assert.Throws<ReceiptValidationException>(() => _kit.Verifier().Verify(TestKit.Unsigned(payload), TestKit.Context));

        Assert.Equal(failure, exception.Failure);
    }

    [Theory]
    [InlineData("  Test-key-0001\t")]
    public void HashLicenseKeyHashesTheTrimmedUpperCaseKey(string entered)
        => Assert.Equal(Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("TEST-KEY-0001"))), Es256ReceiptVerifier.HashLicenseKey(entered));
}
