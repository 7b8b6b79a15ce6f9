/*
 * Holds the pure rules behind a cruiser recall. They cover a sixty-second cooldown measured
 * against a clock the caller passes in, and the gate on when a recall may be used. They map
 * placement failure reasons to text for the player. They also run numeric checks on penetration
 * depth, search distance, slope and ground support, where any non-finite input fails through
 * WarpPacket.Finite.
 */
using System;
using System.Runtime.CompilerServices;
namespace CruiserRecall;
internal sealed class RecallCooldown
{
internal const int Seconds=60; double readyAt;
internal void Start(double now)=>readyAt=now+Seconds;
/// <summary>
/// Rounds up, so a partial second still shows as one: readyAt 100 and now 99.2 give ceiling(0.8) =
/// 1. Max clamps to 0 once readyAt has passed, and after Reset any non-negative clock reads 0.
/// </summary>
internal int Remaining(double now)=>(int)Math.Ceiling(Math.Max(0,readyAt-now));
internal void Reset()=>readyAt=0;
}
internal static class RecallRules
{
internal const float SpawnLift=.6f;
internal static bool CanUse(bool alive,bool outside,bool landed,bool moving,bool holding)=>alive&&outside&&landed&&!moving&&holding;
internal static string PlacementMessage(string reason)
{
    // Checks run in this order, so a reason that starts with "hazard" and also mentions a player
    // gets the hazard text. Only "hazard" must be a prefix; the other words may appear anywhere,
    // in any case.
    if(reason.StartsWith("hazard",StringComparison.OrdinalIgnoreCase))return "Hazard in the landing area.";
    if(reason.IndexOf("player",StringComparison.OrdinalIgnoreCase)>=0)return "Someone is in the landing area.";
    if(reason.IndexOf("cargo",StringComparison.OrdinalIgnoreCase)>=0)return "Cargo won't fit there.";
    if(reason.IndexOf("ground",StringComparison.OrdinalIgnoreCase)>=0||reason.IndexOf("terrain",StringComparison.OrdinalIgnoreCase)>=0)return "No suitable ground ahead.";
    return "Not enough room ahead.";
}
/// <summary>
/// Spaces, underscores and hyphens are removed first, so "Line Of_Sight" and "line-of-sight" both
/// match; null or empty names return false.
/// </summary>
internal static bool DetectionOnlyName(string? name)
=>!string.IsNullOrEmpty(name)&&name!.Replace(" ","").Replace("_","").Replace("-","").IndexOf("lineofsight",StringComparison.OrdinalIgnoreCase)>=0;
internal static bool PenetrationBlocks(bool intersects,float depth) => intersects&&(!WarpPacket.Finite(depth)||depth>.02f);
/// <summary>
/// Each attempt moves the search 1.5 further out: halfLength 2.5 at attempt 2 gives 1.5 + 2.5 + 3 =
/// 7.
/// </summary>
internal static float CentreDistance(float halfLength,int attempt) => 1.5f+halfLength+attempt*1.5f;
internal static bool SlopeAllowed(float normalY) => WarpPacket.Finite(normalY)&&normalY>=.85f;
/// <summary>
/// Ground samples must span at most 2.5 with the highest within 3 of the player's height: min 10,
/// max 11.8 and player 9 pass (span 1.8, gap 2.8).
/// </summary>
internal static bool Supported(float min,float max,float playerHeight) => WarpPacket.Finite(min)&&WarpPacket.Finite(max)&&max>=min&&max-min<=2.5f&&Math.Abs(max-playerHeight)<=3;
}
