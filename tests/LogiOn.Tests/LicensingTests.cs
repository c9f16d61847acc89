/*
 * Checks LicenseSession and its parts in this build. No signing key is trusted, so licensing
 * reports itself unavailable. A call made during another is dropped, the trial-ended reminder
 * follows its timing, and the DPAPI-protected state file round-trips. One ManualClock serves the
 * session tests, and HeldStore keeps a load pending until the test releases it.
 */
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
        // Mono has no ECDsa, so the library's verifier here trusts no key, as this build's does; the
        // held load of the protected state keeps the first call running.
        var store = new HeldStore();
        var client = new LicensingClient(LicenseSession.CreateClientOptions(), new HttpClient(), store, Es256ReceiptVerifier.FromJson("""{"keys": []}"""), _clock);
        using var session = new LicenseSession(client, clock: _clock, internetAvailable: () => true);

        // The first call stays pending inside HeldStore.LoadAsync until Release is set.
        var first = session.InitializeAsync();
        var second = session.InitializeAsync(startTrialIfFirstLaunch: true);
        // The second call must complete at once instead of queuing behind the first.
        Assert.True(second.IsCompleted);
        // Releasing with null lets the first call finish as if no state were saved.
        store.Release.SetResult(null);
        await first;

        // Busy must clear once the only running call ends.
        Assert.False(session.View.Busy);
    }

    [Fact]
    public void The_trial_ended_reminder_shows_once_after_an_hour_and_stays_highlighted()
    {
        var reminder = new TrialExpiryReminder();
        var expired = new LicenseView(false, false, false, false, "Trial ended", TrialExpired: true);

        // 59 minutes is short of the one-hour threshold.
        Assert.False(reminder.Evaluate(expired, TimeSpan.FromMinutes(59)));
        // A busy view holds the reminder back even after an hour.
        Assert.False(reminder.Evaluate(expired with { Busy = true }, TimeSpan.FromHours(1)));
        Assert.True(reminder.Evaluate(expired, TimeSpan.FromHours(1)));
        // The reminder has already been shown, so a later evaluation does not show it again, but
        // the highlight stays.
        Assert.False(reminder.Evaluate(expired, TimeSpan.FromHours(2)));
        Assert.True(reminder.Highlighted);
        // Entitlement clears the highlight.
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
        // The file must not contain the key as plain UTF-8 text.
        Assert.DoesNotContain("KEY-0001", System.Text.Encoding.UTF8.GetString(File.ReadAllBytes(path)));
        Assert.True(await store.TryRecordFirstStartupAsync());
        // A fresh instance over the same file sees the recorded first startup, so the record
        // persists on disk.
        Assert.False(await new DpapiLicenseStateStore(path).TryRecordFirstStartupAsync());
    }

    /// <summary>Holds the load of the protected state until released.</summary>
    private sealed class HeldStore : ILicenseStateStore
    {
        public TaskCompletionSource<LicenseState?> Release { get; } = new();
        /// <summary>
        /// The cancellation token is ignored, so only Release ends the load.
        /// </summary>
        public Task<LicenseState?> LoadAsync(CancellationToken cancellationToken) => Release.Task;
        public Task SaveAsync(LicenseState state, CancellationToken cancellationToken) => Task.CompletedTask;
    }
}
