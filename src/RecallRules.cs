/*
 * Small decision helpers for the recall action. They gate its use, turn placement failure reasons
 * into player-facing text, match collider names, and judge overlap depth, placement distance,
 * slope and ground support; a cooldown adds Seconds to whatever clock value it is given.
 */
using System;

namespace CruiserRecall
{
    internal static class RecallRules
    {
        internal const float SpawnLift = 0.6f;

        internal static bool CanUse(bool alive, bool outside, bool landed, bool moving, bool holding)
            => alive && outside && landed && !moving && holding;

        /// <summary>
        /// Checks run in order, so a reason containing both "player" and "cargo" gets the player
        /// message, and any unmatched reason falls back to the room message; a null reason throws.
        /// </summary>
        internal static string PlacementMessage(string reason)
            => reason.IndexOf("player", StringComparison.OrdinalIgnoreCase) >= 0
                ? "Someone is in the landing area."
            : reason.IndexOf("cargo", StringComparison.OrdinalIgnoreCase) >= 0
                ? "Cargo won't fit there."
            : reason.IndexOf("ground", StringComparison.OrdinalIgnoreCase) >= 0
                || reason.IndexOf("terrain", StringComparison.OrdinalIgnoreCase) >= 0
                ? "No suitable ground ahead."
                : "Not enough room ahead.";

        internal static bool DetectionOnlyName(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            // Spaces, underscores and hyphens are stripped first, so "Line_Of Sight" and
            // "line-of-sight" both match, case-insensitively.
            string normalized = name.Replace(" ", "").Replace("_", "").Replace("-", "");
            return normalized.IndexOf("lineofsight", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Overlaps up to 0.02 deep are tolerated; a NaN or infinite depth on an intersection
        /// always blocks.
        /// </summary>
        internal static bool PenetrationBlocks(bool intersects, float depth)
            => intersects && (!WarpPacket.Finite(depth) || depth > 0.02f);

        /// <summary>
        /// Each retry moves 1.5 further out: halfLength 2 gives 3.5 at attempt 0 and 6.5 at attempt
        /// 2.
        /// </summary>
        internal static float CentreDistance(float halfLength, int attempt)
            => 1.5f + halfLength + attempt * 1.5f;

        internal static bool SlopeAllowed(float normalY)
            => WarpPacket.Finite(normalY) && normalY >= 0.85f;

        /// <summary>
        /// Example: min 0.4, max 1.2 and playerHeight 1.0 pass, since the spread is 0.8 ≤ 2.5 and
        /// the top is 0.2 from the player.
        /// </summary>
        internal static bool Supported(float min, float max, float playerHeight)
            => WarpPacket.Finite(min) && WarpPacket.Finite(max)
                && max >= min && max - min <= 2.5f
                && Math.Abs(max - playerHeight) <= 3f;
    }

    internal sealed class RecallCooldown
    {
        internal const int Seconds = 60;
        private double readyAt;

        internal void Start(double now) { readyAt = now + Seconds; }
        /// <summary>
        /// Rounds up and clamps at zero: started at 100 and queried at 130.2 gives ceil(29.8) = 30,
        /// and from 160 on gives 0.
        /// </summary>
        internal int Remaining(double now) => (int)Math.Ceiling(Math.Max(0, readyAt - now));
        internal void Reset() { readyAt = 0; }
    }
}
