/*
 * Immutable settings for a licensing client: app identity and required entitlement must be set,
 * while trial and server fields are optional.
 */
namespace RalraVel.Licensing;

public sealed record LicenseClientOptions
{
    public required string AppId { get; init; }
    public required string AppVersion { get; init; }
    public required string RequiredEntitlement { get; init; }
    public bool EnableTrial { get; init; }
    public Uri ServerUri { get; init; } = new("https://ralravel.com");
    /// <summary>
    /// Defaults to the same address as ServerUri, held as a string.
    /// </summary>
    public string Issuer { get; init; } = "https://ralravel.com";
}
