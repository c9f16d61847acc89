/*
 * Checks LicensingClient through TestKit, with an in-memory state store and a clock fixed one hour
 * after the kit's issue time. It covers creating an installation, activation, starting a trial,
 * refresh back-off, unconfirmed deactivation, clock rollback, invalid receipts and storage
 * failures. Each test seeds MemoryStore.State as needed, makes one client call, and asserts on the
 * returned snapshot and on what the store then holds.
 */
namespace RalraVel.Licensing.Tests;

public sealed class LicensingClientTests : IDisposable
{
    private readonly TestKit _kit = new();
    private readonly MemoryStore _store = new();
    /// <summary>
    /// The clock is static and fixed, so every test sees the same current time.
    /// </summary>
    private static readonly FixedClock HourAfterIssue = new(TestKit.Issued.AddHours(1));

    public void Dispose() => _kit.Dispose();

    [Fact]
    public async Task InitializeCreatesAnInstallationThatMayStartATrial()
    {
        var snapshot = await _kit.Client(_store, HourAfterIssue).InitializeAsync();

        Assert.Equal("unlicensed", snapshot.Status);
        Assert.True(snapshot.CanStartTrial);
        // Initialize saves a new device id in GUID form.
        Assert.True(Guid.TryParse(_store.State?.DeviceId, out _));
    }

    [Fact]
    public async Task ActivateRejectsAShortKeyAndRecordsARefusedOne()
    {
        var client = _kit.Client(_store, HourAfterIssue);

        // "abc" is refused as too short, and no key is kept.
        var tooShort = await client.ActivateAsync("abc");
        Assert.Equal(("Enter a valid license key.", false), (tooShort.Message, tooShort.HasLicenseKey));

        // The padded lower-case entry is stored as TestKit.Key, so the key is normalized and kept
        // even though it was refused.
        var refused = await client.ActivateAsync(" test-key-0001 ");
        Assert.Equal(("invalid_license", false, true), (refused.Status, refused.IsEntitled, refused.HasLicenseKey));
        Assert.Equal(TestKit.Key, _store.State!.LicenseKey);
    }

    [Fact]
    public async Task StartTrialIsRefusedAndCannotBeRetried()
    {
        var snapshot = await _kit.Client(_store, HourAfterIssue).StartTrialAsync();

        Assert.Equal(("trial_expired", false, false), (snapshot.Status, snapshot.IsEntitled, snapshot.CanStartTrial));
        // The request is recorded, so the trial cannot be requested again.
        Assert.True(_store.State!.TrialRequested);
    }

    [Fact]
    public async Task RefreshWaitsOutTheBackOffUnlessForced()
    {
        // The next attempt is due two hours after issue while the clock reads one hour, so an
        // unforced refresh must wait.
        _store.State = new LicenseState { DeviceId = TestKit.DeviceId, LicenseKey = TestKit.Key, NextAttemptUtc = TestKit.Issued.AddHours(2) };
        var client = _kit.Client(_store, HourAfterIssue);

        Assert.Equal("verification_required", (await client.RefreshAsync()).Status);
        Assert.Equal("invalid_license", (await client.RefreshAsync(force: true)).Status);
    }

    [Fact]
    public async Task DeactivateThatIsNotConfirmedKeepsTheLicense()
    {
        _store.State = new LicenseState { DeviceId = TestKit.DeviceId, LicenseKey = TestKit.Key };

        var snapshot = await _kit.Client(_store, HourAfterIssue).DeactivateAsync();

        Assert.Equal("Deactivation was not confirmed. Your local license has been retained.", snapshot.Message);
        Assert.Equal(TestKit.Key, _store.State!.LicenseKey);
    }

    [Theory]
    [InlineData(2, false, "clock_rollback")]
    [InlineData(0, true, "receipt_invalid")]
    public async Task SnapshotFollowsTheClockAndTheReceipt(int floorAheadHours, bool unsignedReceipt, string status)
    {
        _store.State = new LicenseState
        {
            DeviceId = TestKit.DeviceId, LicenseKey = TestKit.Key, MaxObservedUtc = HourAfterIssue.GetUtcNow().AddHours(floorAheadHours),
            ValidationToken = unsignedReceipt ? TestKit.Unsigned(TestKit.Receipt()) : null
        };

        var snapshot = await _kit.Client(_store, HourAfterIssue).InitializeAsync();

        Assert.Equal(status, snapshot.Status);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task StorageFailureIsReportedAndNothingIsOverwritten(bool failLoad)
    {
        _store.State = new LicenseState { DeviceId = TestKit.DeviceId };
        (_store.FailLoad, _store.FailSave) = (failLoad, !failLoad);

        var snapshot = await _kit.Client(_store, HourAfterIssue).ActivateAsync(TestKit.Key);

        Assert.Equal(("storage_error", false), (snapshot.Status, snapshot.CanStartTrial));
        // The licence key stays null whichever side failed.
        Assert.Null(_store.State.LicenseKey);
    }
}
