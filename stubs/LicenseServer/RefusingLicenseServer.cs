// Stand-in for the RalraVel licence server, which this machine cannot reach: an in-process
// handler for POST /api/v1/licensing/{activate,trials/start,check,deactivate}. It checks the JSON
// body each request carries and always refuses: it never issues a receipt and never confirms a
// deactivation. A malformed body or an unknown path gets 400 with status invalid_request.
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace RalraVel.Licensing.Stubs;

public sealed class RefusingLicenseServer : HttpMessageHandler
{
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // trials/start carries no licence key; the other three carry the entered key.
        var (status, withKey) = request.RequestUri?.AbsolutePath switch
        {
            "/api/v1/licensing/activate" or "/api/v1/licensing/check" => ("invalid_license", true),
            "/api/v1/licensing/trials/start" => ("trial_expired", false),
            "/api/v1/licensing/deactivate" => ("not_activated", true),
            _ => ((string?)null, false)
        };
        var body = request.Content is null ? "" : await request.Content.ReadAsStringAsync(cancellationToken);
        return request.Method == HttpMethod.Post && status is not null && IsWellFormed(body, withKey)
            ? Refuse(HttpStatusCode.OK, status)
            : Refuse(HttpStatusCode.BadRequest, "invalid_request");
    }

    private static bool IsWellFormed(string body, bool withKey)
    {
        try
        {
            using var document = JsonDocument.Parse(body);
            var root = document.RootElement;
            return root.ValueKind == JsonValueKind.Object && Text(root, "appId") is not null && Text(root, "appVersion") is not null &&
                Guid.TryParse(Text(root, "installationId"), out _) && (Text(root, "licenseKey") is not null) == withKey;
        }
        catch (JsonException) { return false; }
    }

    private static string? Text(JsonElement element, string name)
        => element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String &&
            !string.IsNullOrWhiteSpace(value.GetString()) ? value.GetString() : null;

    private static HttpResponseMessage Refuse(HttpStatusCode code, string status)
        => new(code) { Content = JsonContent.Create(new { valid = false, status }) };
}
