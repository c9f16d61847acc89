/*
 * Checks that KeeperEngine never calls its technique without a licence grant. A fake technique
 * counts its ticks, a manual clock keeps time still, and the snapshot status must show the pause
 * reason.
 */
using LogiOn.Core;

namespace LogiOn.Tests;

public sealed class KeeperEngineTests
{
    [Fact]
    public async Task Sends_nothing_to_the_technique_without_a_licence_grant()
    {
        var technique = new FakeTechnique();
        var engine = new KeeperEngine(_ => technique, new ManualClock());
        engine.Configure(new AppSettings { Technique = TechniqueKind.HidPing, IntervalSeconds = 5 });

        // No entitlement has been set yet, so this tick shows that the engine starts without a
        // grant.
        await engine.TickAsync(true);
        engine.SetEntitlement(false, "Licensing is not configured in this build.");
        await engine.TickAsync(true);

        Assert.Equal(0, technique.Ticks);
        // The reason passed to SetEntitlement appears after "Paused — ".
        Assert.Equal("Paused — Licensing is not configured in this build.", engine.Snapshot.Status);
    }

    private sealed class FakeTechnique : IKeepAwakeTechnique
    {
        public int Ticks { get; private set; }

        public Task<ProbeResult> TickAsync(CancellationToken cancellationToken)
        {
            Ticks++;
            return Task.FromResult(new ProbeResult(true, "ok"));
        }

        public ValueTask DisposeAsync() => default;
    }
}
