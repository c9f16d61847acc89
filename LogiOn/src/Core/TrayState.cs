/*
 * Turns a keeper snapshot, plus an optional application error, into the tray's activity state and
 * a detail line.
 */
namespace LogiOn.Core;
/// <summary>
/// Checks run in priority order: an application error, then Off, missing entitlement, suspension,
/// the last failure, the last success, and finally Searching when no result exists. A failed result
/// with Searching while Off gives the five-attempt stop message.
/// </summary>
public sealed record TrayState(ActivityState Activity,string Detail){public const string SearchingDetail="Use the dial once to wake it so LogiOn can keep it awake.";public string Label=>Activity.ToString();public static TrayState From(KeeperSnapshot snapshot,string? applicationError=null){if(applicationError is not null)return new(ActivityState.Error,applicationError);if(snapshot.Technique==TechniqueKind.Off)return new(ActivityState.Off,snapshot.Busy?"Finishing the last device request.":snapshot.LastResult is {Success:false,Searching:true}?"Search stopped after five attempts. Use the dial, then turn LogiOn on.":"Your dialpad can sleep on its usual timer.");if(!snapshot.EntitlementAllowed)return new(ActivityState.Paused,snapshot.EntitlementPauseReason??"Open Advanced Settings to activate or start a trial.");if(snapshot.Suspended)return new(ActivityState.Paused,"Waiting for Windows to resume.");if(snapshot.LastResult is {Success:false}r)return r.Searching?new(ActivityState.Searching,SearchingDetail):new(ActivityState.Error,r.Summary);if(snapshot.LastResult is {Success:true})return new(ActivityState.Active,"Your dialpad is responding.");return new(ActivityState.Searching,SearchingDetail);}
}
