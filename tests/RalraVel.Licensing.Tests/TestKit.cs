/*
 * Builds the fixtures shared by the licensing tests. Each TestKit owns a fresh P-256 key and hands
 * its public half to an Es256ReceiptVerifier, so only tokens naming kid "test" resolve to it.
 * Receipt gives a payload that matches the constants and Context, and Unsigned wraps it as a token
 * whose signature cannot verify. Client wires these together with a caller's store and clock.
 * FixedClock and MemoryStore let tests pin time, seed or inspect state, and force storage
 * failures.
 */
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text.Json;
using RalraVel.Licensing.Stubs;

namespace RalraVel.Licensing.Tests;

/// <summary>
/// A P-256 key made per test: its public half is trusted only by the verifier this test builds, and
/// nothing signs with its private half.
/// </summary>
internal sealed class TestKit : IDisposable
{
    public const string AppId = "test-app", Issuer = "https://licensing.invalid", Entitlement = "test";
    public const string DeviceId = "0f8fad5b-d9cb-469f-a165-70867728950e", Key = "TEST-KEY-0001";
    public static readonly DateTimeOffset Issued = new(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// Built from the same constants as Receipt and Client, so a receipt matches this context
    /// unless a test edits a field.
    /// </summary>
    public static readonly ReceiptContext Context = new(Issuer, AppId, DeviceId, Key, Entitlement);

    /// <summary>
    /// One key per TestKit instance, released in Dispose; verifiers from two kits never share a
    /// key.
    /// </summary>
    private readonly ECDsa _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    public Es256ReceiptVerifier Verifier()
    {
        // Only the public point is exported; its X and Y become the JWK x and y, under the kid the
        // token header in Unsigned also names.
        var point = _key.ExportParameters(includePrivateParameters: false).Q;
        return Es256ReceiptVerifier.FromJson(JsonSerializer.Serialize(new
        {
            keys = new[] { new { kid = "test", kty = "EC", crv = "P-256", x = Base64Url.EncodeToString(point.X), y = Base64Url.EncodeToString(point.Y) } }
        }));
    }

    /// <summary>A licence receipt for Key, issued at Issued and usable offline for seven days.</summary>
    public static Dictionary<string, object?> Receipt() => new()
    {
        ["version"] = 1, ["iss"] = Issuer, ["aud"] = AppId, ["sub"] = Guid.NewGuid(), ["deviceId"] = DeviceId,
        ["kind"] = "license", ["licenseKeyHash"] = Es256ReceiptVerifier.HashLicenseKey(Key), ["entitlements"] = new[] { Entitlement },
        ["iat"] = Issued.ToUnixTimeSeconds(), ["nbf"] = Issued.ToUnixTimeSeconds(),
        ["exp"] = Issued.AddDays(7).ToUnixTimeSeconds(), ["refreshAfter"] = Issued.AddDays(1).ToUnixTimeSeconds(),
        ["licenseExpires"] = null
    };

    /// <summary>The payload as a token naming the trusted key, with a signature that key never made.</summary>
    public static string Unsigned(Dictionary<string, object?> payload)
    {
        var header = Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(new { alg = "ES256", typ = "JWT", kid = "test" }));
        var body = Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(payload));
        // 64 bytes is the length of an ES256 signature (32 for r plus 32 for s), so the token is
        // well-formed but fails verification.
        return $"{header}.{body}.{Base64Url.EncodeToString(Enumerable.Repeat((byte)1, 64).ToArray())}";
    }

    /// <summary>A client over the refusing licence-server stand-in.</summary>
    public LicensingClient Client(MemoryStore store, TimeProvider clock) => new(
        new LicenseClientOptions
        {
            AppId = AppId, AppVersion = "1.0.0", RequiredEntitlement = Entitlement, EnableTrial = true,
            ServerUri = new Uri(Issuer), Issuer = Issuer
        },
        new HttpClient(new RefusingLicenseServer()), store, Verifier(), clock);

    public void Dispose() => _key.Dispose();
}

/// <summary>
/// Unlike ManualClock it never moves.
/// </summary>
internal sealed class FixedClock(DateTimeOffset now) : TimeProvider
{
    public override DateTimeOffset GetUtcNow() => now;
}

internal sealed class MemoryStore : ILicenseStateStore
{
    /// <summary>
    /// Public so tests can seed it before a load and read it after a save.
    /// </summary>
    public LicenseState? State;
    public bool FailLoad, FailSave;

    /// <summary>
    /// FailLoad throws from the call itself rather than returning a faulted task.
    /// </summary>
    public Task<LicenseState?> LoadAsync(CancellationToken cancellationToken)
        => FailLoad ? throw new IOException("Load failed.") : Task.FromResult(State);

    public Task SaveAsync(LicenseState state, CancellationToken cancellationToken)
    {
        // A failed save leaves State unchanged.
        if (FailSave) throw new IOException("Save failed.");
        State = state;
        return Task.CompletedTask;
    }
}
