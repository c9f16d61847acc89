using System.Security.Cryptography;
using System.Text;

namespace RalraVel.Licensing.Tests;

public sealed class Es256ReceiptVerifierTests : IDisposable
{
    private readonly TestKit _kit = new();

    public void Dispose() => _kit.Dispose();

    [Fact]
    public void AcceptsAReceiptSignedByATrustedKey()
    {
        var receipt = _kit.Verifier().Verify(_kit.Sign(TestKit.Receipt()), TestKit.Context);

        Assert.Equal(("license", TestKit.Issued.AddDays(7)), (receipt.Kind, receipt.OfflineUntilUtc));
    }

    [Theory]
    [InlineData("tampered", ReceiptFailure.InvalidSignature)]
    [InlineData("wrong-audience", ReceiptFailure.IdentityMismatch)]
    [InlineData("wrong-key-hash", ReceiptFailure.LicenseKeyMismatch)]
    [InlineData("over-long", ReceiptFailure.Malformed)]
    [InlineData("lifetime-over-30-days", ReceiptFailure.TimePolicy)]
    [InlineData("refresh-after-expiry", ReceiptFailure.TimePolicy)]
    public void RefusesReceiptsThatBreakARule(string rule, ReceiptFailure failure)
    {
        var payload = TestKit.Receipt();
        var token = _kit.Sign(payload);
        switch (rule)
        {
            case "tampered":
                payload["licenseExpires"] = null;
                payload["exp"] = TestKit.Issued.AddDays(30).ToUnixTimeSeconds();
                var parts = token.Split('.');
                token = $"{parts[0]}.{_kit.Sign(payload).Split('.')[1]}.{parts[2]}";
                break;
            case "wrong-audience": payload["aud"] = "other-app"; token = _kit.Sign(payload); break;
            case "wrong-key-hash": payload["licenseKeyHash"] = Es256ReceiptVerifier.HashLicenseKey("OTHER-KEY-0001"); token = _kit.Sign(payload); break;
            case "over-long": payload["note"] = new string('x', 16 * 1024); token = _kit.Sign(payload); break;
            case "lifetime-over-30-days": payload["exp"] = TestKit.Issued.AddDays(31).ToUnixTimeSeconds(); token = _kit.Sign(payload); break;
            case "refresh-after-expiry": payload["refreshAfter"] = TestKit.Issued.AddDays(8).ToUnixTimeSeconds(); token = _kit.Sign(payload); break;
        }

        var exception = Assert.Throws<ReceiptValidationException>(() => _kit.Verifier().Verify(token, TestKit.Context));

        Assert.Equal(failure, exception.Failure);
    }

    [Theory]
    [InlineData("TEST-KEY-0001")]
    [InlineData("  test-key-0001\t")]
    [InlineData("Test-Key-0001\n")]
    public void HashLicenseKeyHashesTheTrimmedUpperCaseKey(string entered)
        => Assert.Equal(Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("TEST-KEY-0001"))), Es256ReceiptVerifier.HashLicenseKey(entered));
}
