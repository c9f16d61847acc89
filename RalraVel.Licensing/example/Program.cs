using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text.Json;
using RalraVel.Licensing;
using RalraVel.Licensing.Stubs;

// The verifier trusts only the public half of a key pair made for this run; nothing signs with it,
// so every answer below comes from the client's rules and the refusing server stand-in.
using var runKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
var point = runKey.ExportParameters(includePrivateParameters: false).Q;
var verifier = Es256ReceiptVerifier.FromJson(JsonSerializer.Serialize(new
{
    keys = new[] { new { kid = "example", kty = "EC", crv = "P-256", x = Base64Url.EncodeToString(point.X), y = Base64Url.EncodeToString(point.Y) } }
}));
// The client accepts only an https server URL; the stand-in handler answers in-process.
var options = new LicenseClientOptions
{
    AppId = "example-app", AppVersion = "1.0.0", RequiredEntitlement = "example", EnableTrial = true,
    ServerUri = new Uri("https://licensing.invalid"), Issuer = "https://licensing.invalid"
};
var client = new LicensingClient(options, new HttpClient(new RefusingLicenseServer()), new MemoryStateStore(), verifier);

Print("initialize", await client.InitializeAsync());
Print("start trial", await client.StartTrialAsync());
Print("activate \"abc\"", await client.ActivateAsync("abc"));
Print("activate \"exmpl-2345-6789\"", await client.ActivateAsync("exmpl-2345-6789"));
Print("refresh (force)", await client.RefreshAsync(force: true));
Print("deactivate", await client.DeactivateAsync());

static void Print(string step, LicenseSnapshot snapshot)
    => Console.WriteLine($"{step}: Status={snapshot.Status}; IsEntitled={snapshot.IsEntitled}; " +
        $"CanStartTrial={snapshot.CanStartTrial}; HasLicenseKey={snapshot.HasLicenseKey}\n    {snapshot.Message}");

sealed class MemoryStateStore : ILicenseStateStore
{
    private LicenseState? _state;

    public Task<LicenseState?> LoadAsync(CancellationToken cancellationToken) => Task.FromResult(_state);

    public Task SaveAsync(LicenseState state, CancellationToken cancellationToken)
    {
        _state = state;
        return Task.CompletedTask;
    }
}
