/*
 * Verifies signed licence receipts against a fixed table of public P-256 keys. FromJson builds
 * that table, indexed by kid, once and hands it to the private constructor. Verify then checks a
 * compact token in a fixed order: size and shape, header, trusted key, signature, and finally the
 * payload's identity, key binding, entitlement and time rules. No payload claim is read until the
 * signature over the raw text has passed. Every rejection is a ReceiptValidationException carrying
 * a ReceiptFailure category, and Verify folds parser and crypto exceptions into Malformed.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace RalraVel.Licensing;

/// <summary>Verifies ES256 compact JWT licence receipts against pinned P-256 public keys.</summary>
public sealed class Es256ReceiptVerifier : IReceiptVerifier
{
    private readonly IReadOnlyDictionary<string, ECParameters> _keys;
    private Es256ReceiptVerifier(IReadOnlyDictionary<string, ECParameters> keys) => _keys = keys;
    /// <summary>
    /// False only when the JSON's keys array was empty, in which case Verify rejects every token as
    /// UntrustedSigningKey.
    /// </summary>
    public bool IsConfigured => _keys.Count > 0;

    public static Es256ReceiptVerifier FromJson(string json)
    {
        using var document = JsonDocument.Parse(json);
        // Kids are matched exactly, so "A1" and "a1" are distinct keys.
        var keys = new Dictionary<string, ECParameters>(StringComparer.Ordinal);
        foreach (var key in document.RootElement.GetProperty("keys").EnumerateArray())
        {
            var kid = RequiredString(key, "kid");
            // A "d" member would be private key material, so any key carrying one is refused.
            if (RequiredString(key, "kty") != "EC" || RequiredString(key, "crv") != "P-256" || key.TryGetProperty("d", out _)) throw new ReceiptValidationException("Only public P-256 verification keys are accepted.", ReceiptFailure.Malformed);
            var x = Decode(RequiredString(key, "x")); var y = Decode(RequiredString(key, "y"));
            if (x.Length != 32 || y.Length != 32 || keys.ContainsKey(kid)) throw new ReceiptValidationException("Invalid or duplicate verification key.", ReceiptFailure.Malformed);
            var parameters = new ECParameters { Curve = ECCurve.NamedCurves.nistP256, Q = new ECPoint { X = x, Y = y } };
            // Creating an ECDsa imports the point, so an invalid key fails here at load time
            // instead of on the first Verify call; FromJson has no catch, so such errors propagate
            // unwrapped.
            using var ecdsa = ECDsa.Create(parameters); keys.Add(kid, parameters);
        }
        return new Es256ReceiptVerifier(keys);
    }

    public VerifiedReceipt Verify(string token, ReceiptContext context)
    {
        try
        {
            // The 16 KiB cap runs before any splitting, decoding or parsing.
            if (token.Length > 16 * 1024) throw new ReceiptValidationException("License receipt is too large.", ReceiptFailure.Malformed);
            var parts = token.Split('.'); if (parts.Length != 3) throw new ReceiptValidationException("License receipt is malformed.", ReceiptFailure.Malformed);
            using var headerDocument = JsonDocument.Parse(Decode(parts[0])); EnsureUniqueProperties(headerDocument.RootElement);
            // Both crit and b64 would change how the token must be interpreted or how its signing
            // input is built, so either one is refused outright.
            if (RequiredString(headerDocument.RootElement, "alg") != "ES256" || RequiredString(headerDocument.RootElement, "typ") != "JWT" || headerDocument.RootElement.TryGetProperty("crit", out _) || headerDocument.RootElement.TryGetProperty("b64", out _)) throw new ReceiptValidationException("Unsupported receipt signature format.", ReceiptFailure.UnsupportedSignature);
            if (!_keys.TryGetValue(RequiredString(headerDocument.RootElement, "kid"), out var parameters)) throw new ReceiptValidationException("Receipt signing key is not trusted by this app version.", ReceiptFailure.UntrustedSigningKey);
            var signature = Decode(parts[2]);
            using var ecdsa = ECDsa.Create(parameters);
            // The signature must be raw r||s with 32 bytes each, not DER. The signed bytes are the
            // original base64url header and payload text joined by a dot, never re-serialised
            // JSON.
            if (signature.Length != 64 || !ecdsa.VerifyData(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]), signature, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation)) throw new ReceiptValidationException("License receipt signature is invalid.", ReceiptFailure.InvalidSignature);

            using var payload = JsonDocument.Parse(Decode(parts[1])); var root = payload.RootElement; EnsureUniqueProperties(root);
            // Sub only has to parse as a Guid; the raw string, not a normalised Guid, is what gets
            // returned.
            if (root.GetProperty("version").GetInt32() != 1 || RequiredString(root, "iss") != context.Issuer || RequiredString(root, "aud") != context.AppId || RequiredString(root, "deviceId") != context.DeviceId || !Guid.TryParse(RequiredString(root, "sub"), out _)) throw new ReceiptValidationException("License receipt does not match this app or installation.", ReceiptFailure.IdentityMismatch);
            var kind = RequiredString(root, "kind"); var keyHash = root.GetProperty("licenseKeyHash");
            // A licence receipt needs a non-blank entered key whose hash equals licenseKeyHash. A
            // trial receipt needs a null hash and no entered key.
            if (kind == "license") { if (string.IsNullOrWhiteSpace(context.LicenseKey) || keyHash.ValueKind != JsonValueKind.String || !string.Equals(keyHash.GetString(), HashLicenseKey(context.LicenseKey), StringComparison.Ordinal)) throw new ReceiptValidationException("License receipt does not match the entered key.", ReceiptFailure.LicenseKeyMismatch); }
            else if (kind != "trial" || keyHash.ValueKind != JsonValueKind.Null || !string.IsNullOrWhiteSpace(context.LicenseKey)) throw new ReceiptValidationException("License receipt kind or key binding is invalid.", ReceiptFailure.KindMismatch);
            // A non-string item makes GetString throw InvalidOperationException, which the catch
            // below reports as Malformed.
            var entitlements = root.GetProperty("entitlements"); if (!entitlements.EnumerateArray().Any(item => item.GetString() == context.RequiredEntitlement)) throw new ReceiptValidationException("License receipt does not grant this feature.", ReceiptFailure.MissingEntitlement);
            var issued = Timestamp(root, "iat"); var notBefore = Timestamp(root, "nbf"); var expires = Timestamp(root, "exp"); var refresh = Timestamp(root, "refreshAfter");
            var licenseExpiry = root.GetProperty("licenseExpires");
            DateTimeOffset? licenseExpires = licenseExpiry.ValueKind == JsonValueKind.Null ? null : DateTimeOffset.FromUnixTimeSeconds(licenseExpiry.GetInt64());
            // Only the receipt's own timestamps are related to each other here. For example, iat 0
            // with exp 31 days later fails the 30-day cap, and a trial spanning 15 days fails the
            // 14-day cap. A nbf earlier than iat is allowed.
            if (expires <= issued || notBefore > expires || refresh < issued || refresh > expires || expires - issued > TimeSpan.FromDays(30) || (licenseExpires is { } ends && expires > ends) || (kind == "trial" && (licenseExpires is null || expires - issued > TimeSpan.FromDays(14)))) throw new ReceiptValidationException("License receipt time policy is invalid.", ReceiptFailure.TimePolicy);
            return new VerifiedReceipt(RequiredString(root, "sub"), kind, issued, notBefore, expires, refresh, licenseExpires);
        }
        catch (ReceiptValidationException) { throw; }
        catch (Exception exception) when (exception is JsonException or FormatException or InvalidOperationException or KeyNotFoundException or ArgumentException or CryptographicException) { throw new ReceiptValidationException("License receipt is malformed or cannot be verified.", ReceiptFailure.Malformed); }
    }

    public static string HashLicenseKey(string key) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key.Trim().ToUpperInvariant())));
    /// <summary>
    /// A non-integer value throws from GetInt64, and an out-of-range number throws
    /// ArgumentOutOfRangeException; Verify maps both to Malformed.
    /// </summary>
    private static DateTimeOffset Timestamp(JsonElement element, string name) => DateTimeOffset.FromUnixTimeSeconds(element.GetProperty(name).GetInt64());
    /// <summary>
    /// An empty string or JSON null counts as missing; a non-string value throws
    /// InvalidOperationException instead.
    /// </summary>
    private static string RequiredString(JsonElement element, string name) => element.GetProperty(name).GetString() is { Length: > 0 } value ? value : throw new ReceiptValidationException("Required receipt field is missing.", ReceiptFailure.Malformed);
    /// <summary>
    /// JsonDocument tolerates repeated names, so this check removes any doubt about which value a
    /// lookup sees; it covers top-level members only.
    /// </summary>
    private static void EnsureUniqueProperties(JsonElement element) { var names = new HashSet<string>(StringComparer.Ordinal); foreach (var property in element.EnumerateObject()) if (!names.Add(property.Name)) throw new ReceiptValidationException("Duplicate receipt fields are not accepted.", ReceiptFailure.Malformed); }
    private static byte[] Decode(string encoded)
    {
        // Only the unpadded base64url alphabet is accepted.
        if (encoded.Length == 0 || encoded.Any(character => !char.IsAsciiLetterOrDigit(character) && character != '-' && character != '_')) throw new ReceiptValidationException("Invalid receipt encoding.", ReceiptFailure.Malformed);
        // Padding restores a multiple of four: length 6 gets (4 - 2) % 4 = 2 '=' and length 8 gets
        // none. A length of 5 still throws FormatException.
        return Convert.FromBase64String(encoded.Replace('-', '+').Replace('_', '/') + new string('=', (4 - encoded.Length % 4) % 4));
    }
}
