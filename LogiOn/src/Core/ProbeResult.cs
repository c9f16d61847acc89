/*
 * Outcome of one probe: success, summary, details, battery percentage and a searching flag.
 */
namespace LogiOn.Core;

public sealed record ProbeResult(bool Success,string Summary,string Details="",int? BatteryPercent=null,bool Searching=false);
