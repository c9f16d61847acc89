namespace RalraVel.Licensing.Tests;

public sealed class LicensingClientTests : IDisposable
{
    private readonly TestKit _kit = new();
    private readonly MemoryStore _store = new();
    private static readonly FixedClock HourAfterIssue = new(TestKit.Issued.AddHours(1));

    public void Dispose() => _kit.Dispose();

    [Fact]
    public async Task InitializeCreatesAnInstallationThatMayStartATrial()
    {
        var snapshot = await _kit.Client(_store, HourAfterIssue).InitializeAsync();

        Assert.Equal("unlicensed", snapshot.Status);
        Assert.True(snapshot.CanStartTrial);
        Assert.True(Guid.TryParse(_store.State?.DeviceId, out _));
    }

    [Fact]
    public async Task ActivateRejectsAShortKeyAndRecordsARefusedOne()
    {
        var client = _kit.Client(_store, HourAfterIssue);

        var tooShort = await client.ActivateAsync("abc");
        Assert.Equal(("Enter a valid license key.", false), (tooShort.Message, tooShort.HasLicenseKey));

        var refused = await client.ActivateAsync(" test-key-0001 ");
        Assert.Equal(("invalid_license", false, true), (refused.Status, refused.IsEntitled, refused.HasLicenseKey));
        Assert.Equal(TestKit.Key, _store.State!.LicenseKey);
    }

    [Fact]
    public async Task StartTrialIsRefusedAndCannotBeRetried()
    {
        var snapshot = await _kit.Client(_store, HourAfterIssue).StartTrialAsync();

        Assert.Equal(("trial_expired", false, false), (snapshot.Status, snapshot.IsEntitled, snapshot.CanStartTrial));
        Assert.True(_store.State!.TrialRequested);
    }

    [Fact]
    public async Task RefreshKeepsAFreshReceiptUnlessForcedAndDropsItWhenRefused()
    {
        _store.State = _kit.Activated();
        var client = _kit.Client(_store, HourAfterIssue);

        Assert.Equal("active", (await client.RefreshAsync()).Status);

        var forced = await client.RefreshAsync(force: true);
        Assert.Equal(("invalid_license", false), (forced.Status, forced.IsEntitled));
        Assert.Null(_store.State.ValidationToken);
    }

    [Fact]
    public async Task DeactivateThatIsNotConfirmedKeepsTheLicense()
    {
        _store.State = _kit.Activated();

        var snapshot = await _kit.Client(_store, HourAfterIssue).DeactivateAsync();

        Assert.Equal("Deactivation was not confirmed. Your local license has been retained.", snapshot.Message);
        Assert.True(snapshot.IsEntitled);
        Assert.Equal(TestKit.Key, _store.State!.LicenseKey);
    }

    [Theory]
    [InlineData(1, 0, null, "active")]
    [InlineData(1, 2, null, "clock_rollback")]
    [InlineData(7 * 24 + 1, 0, null, "offline_expired")]
    [InlineData(7 * 24 + 1, 0, 7, "expired")]
    public async Task SnapshotFollowsTheClockAndTheReceipt(int hoursAfterIssue, int floorAheadHours, int? licenseDays, string status)
    {
        var now = TestKit.Issued.AddHours(hoursAfterIssue);
        _store.State = _kit.Activated(licenseDays is { } days ? TestKit.Issued.AddDays(days) : null);
        _store.State.MaxObservedUtc = now.AddHours(floorAheadHours);

        var snapshot = await _kit.Client(_store, new FixedClock(now)).InitializeAsync();

        Assert.Equal((status, status == "active"), (snapshot.Status, snapshot.IsEntitled));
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
        Assert.Null(_store.State.LicenseKey);
    }
}
