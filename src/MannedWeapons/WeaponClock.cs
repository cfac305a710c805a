using UnityEngine;

namespace MannedWeapons
{
    /// <summary>The game's network clock, handed around as a tick count.</summary>
    internal static class WeaponClock
    {
        /// <summary>Network ticks now, or zero before the network is up.</summary>
        public static long Now() => ZNet.instance != null ? ZNet.instance.GetTime().Ticks : 0;

        /// <summary>Seconds from a stamp to now, capped at 9999; an unset stamp reads as 9999.</summary>
        public static float Since(long ticks) => ticks > 0 ? Mathf.Min(9999f, (Now() - ticks) / 1e7f) : 9999f;
    }
}
