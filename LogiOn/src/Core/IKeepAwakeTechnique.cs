/*
 * Contract for a disposable technique whose async tick returns a ProbeResult.
 */
namespace LogiOn.Core;

public interface IKeepAwakeTechnique : IAsyncDisposable
{
    Task<ProbeResult> TickAsync(CancellationToken cancellationToken);
}
