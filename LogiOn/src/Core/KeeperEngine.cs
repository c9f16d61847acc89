/*
 * Runs a periodic keep-awake loop against a dialpad through a technique object built by the
 * injected factory, and exposes its state as immutable snapshots plus events. Settings, suspend,
 * reconnect and license changes each retire the current work by bumping a generation counter. The
 * next tick then disposes the stale driver, and results from older generations are dropped. Ticks
 * are single-flight: callers share one in-flight task. After each probe the next attempt is
 * scheduled, and five search failures in a row switch the technique off.
 */
namespace LogiOn.Core;

/// <summary>
/// Busy is true while a tick task is running; EntitlementPauseReason is null whenever
/// EntitlementAllowed is true.
/// </summary>
public sealed record KeeperSnapshot(
    TechniqueKind Technique,
    bool Suspended,
    bool Busy,
    string Status,
    DateTimeOffset? AttemptStarted,
    DateTimeOffset? LastSuccess,
    long Attempts,
    long Successes,
    long Failures,
    ProbeResult? LastResult,
    bool EntitlementAllowed=true,
    string? EntitlementPauseReason=null);

public sealed class KeeperEngine:IAsyncDisposable{
readonly Func<AppSettings,IKeepAwakeTechnique>_factory;
readonly TimeProvider _clock;
AppSettings _settings=new(){Technique=TechniqueKind.Off};
IKeepAwakeTechnique? _driver;
CancellationTokenSource? _operationCancellation;
Task _inFlight=Task.CompletedTask;
/// <summary>
/// Retire increments _generation, and each operation captures it and discards its outcome if it
/// changed; _driverGeneration marks which generation built _driver, so a mismatch means the driver
/// is stale.
/// </summary>
int _generation,_driverGeneration=-1;
bool _suspended,_disposed;
bool _entitlementAllowed;
DateTimeOffset? _entitlementUntil;
string _entitlementReason="Checking license. Open Advanced Settings to activate or start a trial.";
DateTimeOffset _nextAttempt=DateTimeOffset.MinValue;
string _status="Off — no device traffic";
DateTimeOffset? _started,_lastSuccess;
long _attempts,_successes,_failures;int _consecutiveSearchFailures;ProbeResult? _lastResult;
public event Action? Changed;
public event Action<ProbeResult>? ResultReceived;
public event Action<AppSettings>? AutomaticallyTurnedOff;

/// <summary>
/// A null expiry means the entitlement never lapses on its own.
/// </summary>
bool HasEntitlement=>_entitlementAllowed&&(_entitlementUntil is null||_clock.GetUtcNow()<_entitlementUntil);
/// <summary>
/// When entitlement was granted but has expired, the stored reason is replaced by the expiry
/// message.
/// </summary>
string PauseReason=>!_entitlementAllowed||HasEntitlement?_entitlementReason:"License access expired. Open Advanced Settings to reconnect or activate.";
string IdleStatus=>_settings.Technique==TechniqueKind.Off?"Off — no new device traffic":HasEntitlement?_suspended?"Paused while Windows is suspended":"Searching for your dialpad…":"Paused — "+PauseReason;

public KeeperEngine(Func<AppSettings,IKeepAwakeTechnique>factory,TimeProvider? timeProvider=null){
_factory=factory;_clock=timeProvider??TimeProvider.System;
}

public KeeperSnapshot Snapshot=>new(_settings.Technique,_suspended,_inFlight is {IsCompleted:false},_settings.Technique!=TechniqueKind.Off&&!HasEntitlement?"Paused — "+PauseReason:_status,_started,_lastSuccess,_attempts,_successes,_failures,_lastResult,HasEntitlement,HasEntitlement?null:PauseReason);

/// <summary>
/// Work is reset when entitlement flips, or while it is still missing but a driver or operation
/// remains; the TickAsync call then only disposes the stale driver, since TickCoreAsync returns
/// early without entitlement.
/// </summary>
public void SetEntitlement(bool allowed,string reason,DateTimeOffset? validUntil=null){if(_disposed)return;var had=HasEntitlement;_entitlementAllowed=allowed;_entitlementUntil=validUntil;_entitlementReason=reason;if(had!=HasEntitlement||!HasEntitlement&&(_driver!=null||_operationCancellation!=null)){Retire();_lastResult=null;_status=IdleStatus;if(!HasEntitlement)TickAsync(false);}Changed?.Invoke();}

public void Configure(AppSettings settings){ObjectDisposedException.ThrowIf(_disposed,this);_settings=settings.Validated();Retire();_attempts=_successes=_failures=0;_lastSuccess=null;_lastResult=null;_status=IdleStatus;Changed?.Invoke();}
public void SetSuspended(bool suspended){if(_disposed||suspended==_suspended)return;_suspended=suspended;Retire();_lastResult=null;_status=IdleStatus;Changed?.Invoke();}
public void Reconnect(){if(_disposed)return;Retire();_lastResult=null;_status=IdleStatus;Changed?.Invoke();}

/// <summary>
/// Does not dispose the driver; the next tick disposes it. Clearing _nextAttempt lets that tick run
/// at once.
/// </summary>
void Retire(){_generation++;_operationCancellation?.Cancel();_consecutiveSearchFailures=0;_nextAttempt=DateTimeOffset.MinValue;}

/// <summary>
/// An entitlement that was allowed but has timed out is first turned into an explicit denial.
/// Overlapping calls get the same task instead of starting a second probe.
/// </summary>
public Task TickAsync(bool force=false){if(!_disposed&&_entitlementAllowed&&!HasEntitlement){_entitlementAllowed=false;_entitlementReason="License access expired. Open Advanced Settings to reconnect or activate.";Retire();_lastResult=null;_status=IdleStatus;}if(!_disposed&&(_inFlight is null||_inFlight.IsCompleted)){var completion=new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);_inFlight=completion.Task;_=TickAndCompleteAsync(force,completion);}return _inFlight??Task.CompletedTask;}
/// <summary>
/// A failure is recorded only if no Retire happened meanwhile. The finally block always disposes
/// any stale driver and completes the shared task, so waiters never hang.
/// </summary>
async Task TickAndCompleteAsync(bool force,TaskCompletionSource completion){var generation=_generation;try{await TickCoreAsync(force);}catch(Exception ex){if(generation==_generation&&_settings.Technique!=TechniqueKind.Off&&HasEntitlement&&!_disposed){_status="Device operation failed";_lastResult=new ProbeResult(false,_status,ex.Message);_attempts++;_failures++;_consecutiveSearchFailures=0;_nextAttempt=_clock.GetUtcNow().AddSeconds(Math.Max(15,_settings.IntervalSeconds));ResultReceived?.Invoke(_lastResult);}}finally{try{await DisposeRetiredDriverAsync();}catch(Exception){}_started=null;completion.TrySetResult();Changed?.Invoke();}}
async Task DisposeRetiredDriverAsync(){if(_driver is not null&&_driverGeneration!=_generation){var retired=_driver;_driver=null;await retired.DisposeAsync();}}
async Task TickCoreAsync(bool force){await DisposeRetiredDriverAsync();
if(_disposed||_suspended||!HasEntitlement||_settings.Technique==TechniqueKind.Off){_status=IdleStatus;return;}
// A driver is built only when none exists, and it is reused across ticks of the same generation.
if(!force&&_clock.GetUtcNow()<_nextAttempt)return;var generation=_generation;if(_driver is null){_driver=_factory(_settings);_driverGeneration=generation;}_operationCancellation?.Dispose();_operationCancellation=new CancellationTokenSource();_started=_clock.GetUtcNow();_status="Contacting dialpad…";_attempts++;Changed?.Invoke();
ProbeResult result;try{
// Rechecked because disposing the old driver was awaited, and Retire or an entitlement change may
// have happened meanwhile.
if(generation!=_generation||!HasEntitlement||_operationCancellation.IsCancellationRequested)return;result=await _driver.TickAsync(_operationCancellation.Token);
}catch(OperationCanceledException){if(generation==_generation)_status="Request canceled";return;}catch(Exception ex){result=new ProbeResult(false,"Device operation failed",ex.Message);}finally{_operationCancellation.Dispose();_operationCancellation=null;}
// Failures wait at least 15 seconds: with IntervalSeconds 5, a success waits 5 seconds and a
// failure waits 15; with 60, both wait 60. Only failures flagged Searching add to the streak; any
// other result resets it.
if(generation!=_generation||!HasEntitlement||_disposed)return;_lastResult=result;_status=result.Summary;if(result.Success){_successes++;_lastSuccess=_clock.GetUtcNow();}else _failures++;_consecutiveSearchFailures=!result.Success&&result.Searching?_consecutiveSearchFailures+1:0;_nextAttempt=_clock.GetUtcNow().AddSeconds(result.Success?_settings.IntervalSeconds:Math.Max(15,_settings.IntervalSeconds));ResultReceived?.Invoke(result);
// Retire also resets the streak to zero, so the switch-off notice fires once per run of five
// failures.
if(generation==_generation&&_consecutiveSearchFailures>=5){_settings=_settings.SetRunning(false);Retire();_status=IdleStatus;AutomaticallyTurnedOff?.Invoke(_settings);}
}
/// <summary>
/// Waits for any in-flight tick before disposing the driver, so the driver is never disposed during
/// a probe.
/// </summary>
public async ValueTask DisposeAsync(){if(_disposed)return;_disposed=true;Retire();if(_inFlight is not null&&!_inFlight.IsCompleted)await _inFlight;if(_driver is not null){await _driver.DisposeAsync();_driver=null;}_operationCancellation?.Dispose();}
}
