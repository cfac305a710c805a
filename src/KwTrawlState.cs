using UnityEngine;

namespace Broadside
{
    /// The winch's shared state, kept on its ZDO: the step, when it began, the catch and the fare.
    /// The time within a step is read off the server's clock, so every peer draws the same moment.
    public static class KwTrawlState
    {
        public const string StepKey = "bs_trawl_state";
        public const string AtKey = "bs_trawl_at";
        public const string CatchKey = "bs_trawl_catch";
        public const string PartKey = "bs_trawl_part";
        public const string FareKey = "bs_trawl_fare";

        public static readonly int StepHash = "bs_trawl_state".GetStableHashCode();
        public static readonly int AtHash = "bs_trawl_at".GetStableHashCode();
        public static readonly int CatchHash = "bs_trawl_catch".GetStableHashCode();
        public static readonly int PartHash = "bs_trawl_part".GetStableHashCode();
        public static readonly int FareHash = "bs_trawl_fare".GetStableHashCode();

        /// <summary>
        /// Clamps stored ints into the enums' ranges: 0..4 for steps, 0..6 for fares. A missing key
        /// reads as 0.
        /// </summary>
        public static KwTrawlStep Step(ZDO zdo) => (KwTrawlStep)Mathf.Clamp(zdo.GetInt(StepHash, 0), 0, 4);
        public static KwTrawlFare Fare(ZDO zdo) => (KwTrawlFare)Mathf.Clamp(zdo.GetInt(FareHash, 0), 0, 6);

        public static float Since(ZDO zdo)
        {
            long began = zdo.GetLong(AtHash, 0L);
            // 0 means no step has begun, and reads as no time passed.
            if (began == 0L || ZNet.instance == null) return 0f;
            // Ticks are 100 ns, so dividing by 1e7 gives seconds. Max keeps a clock behind the
            // start from going negative.
            return Mathf.Max(0f, (float)((ZNet.instance.GetTime().Ticks - began) / 1e7));
        }

        /// Whether the net is in the water: casting, out or hauling.
        public static bool InWater(KwTrawlStep step) => step == KwTrawlStep.Casting || step == KwTrawlStep.Out || step == KwTrawlStep.Hauling;

        public static void Begin(ZDO zdo, KwTrawlStep step)
        {
            zdo.Set(StepHash, (int)step);
            // Writes 1 rather than 0, since 0 reads as never begun.
            zdo.Set(AtHash, ZNet.instance != null ? ZNet.instance.GetTime().Ticks : 1L);
        }

        public static void Fares(ZDO zdo, KwTrawlFare fare)
        {
            // Writes only when the value differs.
            if (Fare(zdo) != fare) zdo.Set(FareHash, (int)fare);
        }

        public static int Count(ZDO zdo)
        {
            string all = zdo.GetString(CatchHash, "");
            if (all.Length == 0) return 0;
            int count = 1;
            // The count is the commas plus one. Count and Catch both split on commas, so fish
            // names must not contain one.
            foreach (char c in all) count += c == ',' ? 1 : 0;
            return count;
        }

        /// The catch as a fresh list of fish prefab names.
        public static System.Collections.Generic.List<string> Catch(ZDO zdo)
        {
            string all = zdo.GetString(CatchHash, "");
            return all.Length == 0 ? new System.Collections.Generic.List<string>() : new System.Collections.Generic.List<string>(all.Split(','));
        }

        /// <summary>
        /// Each fish is appended, so the string grows with every catch until Empty.
        /// </summary>
        public static void Add(ZDO zdo, string fish) => zdo.Set(CatchHash, zdo.GetString(CatchHash, "") is string all && all.Length > 0 ? all + "," + fish : fish);

        public static void Empty(ZDO zdo)
        {
            zdo.Set(CatchHash, "");
            // Emptying also zeroes the part value.
            zdo.Set(PartHash, 0f);
        }
    }
}
