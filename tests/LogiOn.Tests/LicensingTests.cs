using System.Net;
using LogiOn.Licensing;
using RalraVel.Licensing;

namespace LogiOn.Tests;

public sealed class LicensingTests : TempFolderTest
{
    private readonly ManualClock _clock = new();

    [Fact]
    public void This_build_trusts_no_signing_key_so_licensing_is_unavailable()
    {
        using var session = LicenseSession.CreateDirect(isPackaged: false);

        Assert.False(session.View.IsEntitled);
        Assert.False(session.View.Available);
        Assert.StartsWith("Licensing is not configured in this build.", session.View.Message);
    }

    [Fact]
    public async Task A_call_made_while_another_runs_is_dropped()
    {
        var server = new HeldServer();
        using var session = Session(new LicenseState { DeviceId = Guid.NewGuid().ToString() }, null, server);
        await session.InitializeAsync();

        var first = session.ActivateAsync("FIRST-KEY-0001");
        var second = session.ActivateAsync("FIRST-KEY-0001");
        Assert.True(second.IsCompleted);
        server.Release.SetResult(true);
        await first;

        Assert.Equal(1, server.Calls);
        Assert.False(session.View.Busy);
    }

    [Theory]
    [InlineData(2.1, "3 days left for trial")]
    [InlineData(1.0, "1 day left for trial")]
    [InlineData(0.2, "1 day left for trial")]
    public async Task Trial_days_left_round_up_and_never_show_below_one(double daysLeft, string message)
    {
        var state = new LicenseState { DeviceId = Guid.NewGuid().ToString(), TrialRequested = true, ValidationToken = "receipt" };
        using var session = Session(state, _clock.GetUtcNow().AddDays(daysLeft), new HeldServer());

        await session.InitializeAsync();

        Assert.True(session.View.IsTrial);
        Assert.Equal(message, session.View.Message);
    }

    [Fact]
    public void The_trial_ended_reminder_shows_once_after_an_hour_and_stays_highlighted()
    {
        var reminder = new TrialExpiryReminder();
        var expired = new LicenseView(false, false, false, false, "Trial ended", TrialExpired: true);

        Assert.False(reminder.Evaluate(expired, TimeSpan.FromMinutes(59)));
        Assert.False(reminder.Evaluate(expired with { Busy = true }, TimeSpan.FromHours(1)));
        Assert.True(reminder.Evaluate(expired, TimeSpan.FromHours(1)));
        Assert.False(reminder.Evaluate(expired, TimeSpan.FromHours(2)));
        Assert.True(reminder.Highlighted);
        Assert.False(reminder.Evaluate(expired with { IsEntitled = true }, TimeSpan.FromHours(2)));
        Assert.False(reminder.Highlighted);
    }

    [Fact]
    public async Task The_protected_state_round_trips_and_the_first_startup_is_recorded_once()
    {
        var path = Path.Combine(Folder, "state.dat");
        await new DpapiLicenseStateStore(path).SaveAsync(new LicenseState { DeviceId = "device", LicenseKey = "KEY-0001" });

        var store = new DpapiLicenseStateStore(path);
        var loaded = await store.LoadAsync();

        Assert.Equal(("device", "KEY-0001"), (loaded!.DeviceId, loaded.LicenseKey));
        Assert.Equal("KEY-0001", store.SavedLicenseKey);
        Assert.DoesNotContain("KEY-0001", System.Text.Encoding.UTF8.GetString(File.ReadAllBytes(path)));
        Assert.True(await store.TryRecordFirstStartupAsync());
        Assert.False(await new DpapiLicenseStateStore(path).TryRecordFirstStartupAsync());
    }

    private LicenseSession Session(LicenseState state, DateTimeOffset? trialEnds, HttpMessageHandler server)
    {
        var client = new LicensingClient(LicenseSession.CreateClientOptions(), new HttpClient(server), new MemoryStore(state), new TrialVerifier(_clock.GetUtcNow(), trialEnds), _clock);
        return new LicenseSession(client, clock: _clock, internetAvailable: () => true);
    }

    private sealed class MemoryStore(LicenseState state) : ILicenseStateStore
    {
        public Task<LicenseState?> LoadAsync(CancellationToken cancellationToken) => Task.FromResult<LicenseState?>(state);
        public Task SaveAsync(LicenseState saved, CancellationToken cancellationToken) { state = saved; return Task.CompletedTask; }
    }

    /// <summary>Accepts any receipt as a trial ending at the given time.</summary>
    private sealed class TrialVerifier(DateTimeOffset now, DateTimeOffset? ends) : IReceiptVerifier
    {
        public bool IsConfigured => true;
        public VerifiedReceipt Verify(string token, ReceiptContext context)
            => new("subject", "trial", now.AddDays(-1), now.AddDays(-1), now.AddDays(7), now.AddDays(1), ends);
    }

    /// <summary>Holds every request until released, then answers 503.</summary>
    private sealed class HeldServer : HttpMessageHandler
    {
        public TaskCompletionSource<bool> Release { get; } = new();
        public int Calls { get; private set; }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Calls++;
            await Release.Task;
            return new HttpResponseMessage(HttpStatusCode.ServiceUnavailable);
        }
    }
}
