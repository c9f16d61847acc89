using LogiOn.Core;

namespace LogiOn.Tests;

public sealed class KeeperEngineTests
{
    private readonly ManualClock _clock = new();
    private readonly FakeTechnique _technique = new();
    private readonly KeeperEngine _engine;

    public KeeperEngineTests()
    {
        _engine = new KeeperEngine(_ => _technique, _clock);
        _engine.Configure(new AppSettings { Technique = TechniqueKind.HidPing, IntervalSeconds = 5 });
    }

    [Fact]
    public async Task Ticks_only_while_licensed_and_the_grant_ends_at_its_boundary_instant()
    {
        await _engine.TickAsync(true);
        Assert.Equal(0, _technique.Ticks);

        _engine.SetEntitlement(true, "Licensed", _clock.GetUtcNow().AddMinutes(1));
        await _engine.TickAsync(true);
        Assert.Equal(1, _technique.Ticks);

        _clock.Advance(TimeSpan.FromMinutes(1));
        Assert.False(_engine.Snapshot.EntitlementAllowed);
        Assert.StartsWith("License access expired", _engine.Snapshot.EntitlementPauseReason);
        await _engine.TickAsync(true);
        Assert.Equal(1, _technique.Ticks);
    }

    [Theory]
    [InlineData(true, 5)]
    [InlineData(false, 15)]
    public async Task Waits_the_interval_after_a_success_and_at_least_15_seconds_after_a_failure(bool success, int wait)
    {
        _technique.Result = new ProbeResult(success, success ? "ok" : "failed");
        _engine.SetEntitlement(true, "Licensed");
        await _engine.TickAsync();

        _clock.Advance(TimeSpan.FromSeconds(wait - 1));
        await _engine.TickAsync();
        Assert.Equal(1, _technique.Ticks);

        _clock.Advance(TimeSpan.FromSeconds(1));
        await _engine.TickAsync();
        Assert.Equal(2, _technique.Ticks);
    }

    [Fact]
    public async Task Five_searching_failures_turn_it_off_and_hand_out_the_settings()
    {
        _technique.Result = new ProbeResult(false, "Not found", Searching: true);
        _engine.SetEntitlement(true, "Licensed");
        AppSettings? handedOut = null;
        _engine.AutomaticallyTurnedOff += settings => handedOut = settings;

        for (var i = 0; i < 5; i++)
        {
            Assert.Null(handedOut);
            await _engine.TickAsync();
            _clock.Advance(TimeSpan.FromSeconds(15));
        }

        Assert.Equal(TechniqueKind.Off, handedOut!.Technique);
        Assert.Equal(TechniqueKind.HidPing, handedOut.PreferredTechnique);
        Assert.Equal(TechniqueKind.Off, _engine.Snapshot.Technique);
    }

    [Fact]
    public async Task Drops_a_result_that_arrives_after_a_reconnect()
    {
        var reply = new TaskCompletionSource<ProbeResult>();
        _technique.Pending = reply.Task;
        _engine.SetEntitlement(true, "Licensed");
        var tick = _engine.TickAsync();

        _engine.Reconnect();
        reply.SetResult(new ProbeResult(true, "late"));
        await tick;

        Assert.Equal(0, _engine.Snapshot.Successes);
        Assert.Null(_engine.Snapshot.LastResult);
    }

    [Fact]
    public async Task Dispose_waits_for_the_tick_in_flight_before_disposing_the_technique()
    {
        var reply = new TaskCompletionSource<ProbeResult>();
        _technique.Pending = reply.Task;
        _engine.SetEntitlement(true, "Licensed");
        _ = _engine.TickAsync();

        var disposing = _engine.DisposeAsync().AsTask();
        Assert.False(disposing.IsCompleted);
        Assert.False(_technique.Disposed);

        reply.SetResult(new ProbeResult(true, "ok"));
        await disposing;
        Assert.True(_technique.Disposed);
    }

    private sealed class FakeTechnique : IKeepAwakeTechnique
    {
        public ProbeResult Result { get; set; } = new(true, "ok");
        public Task<ProbeResult>? Pending { get; set; }
        public int Ticks { get; private set; }
        public bool Disposed { get; private set; }

        public Task<ProbeResult> TickAsync(CancellationToken cancellationToken)
        {
            Ticks++;
            return Pending ?? Task.FromResult(Result);
        }

        public ValueTask DisposeAsync()
        {
            Disposed = true;
            return default;
        }
    }
}
