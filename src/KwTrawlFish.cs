/*
 * Chooses a fish prefab name for a biome by a weighted roll over a fixed table, and makes any fish
 * that KwTrawlDead marks count as out of water. Pick scales the clamped roll by the summed weights
 * and walks the entries, subtracting each weight until the remainder falls inside one.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    /// Each biome's catch: the fish prefabs found there, weighted by how common they are, picked by a roll.
    public static class KwTrawlFish
    {
        public static bool Has(Heightmap.Biome biome) => Mix.ContainsKey(biome);

        public static string Pick(Heightmap.Biome biome, float roll)
        {
            if (!Mix.TryGetValue(biome, out (string, int)[] mix)) return null;

            int total = 0;
            foreach ((string _, int weight) in mix) total += weight;

            // Meadows totals 10: a roll of 0.7 gives 7, which passes Fish1's 6 leaving 1, and so
            // lands on Fish2.
            float at = Mathf.Clamp01(roll) * total;
            foreach ((string fish, int weight) in mix)
            {
                if (at < weight) return fish;
                at -= weight;
            }
            // A roll of exactly 1 makes the position equal the total, which no entry holds, so the
            // last entry is the fallback.
            return mix[mix.Length - 1].Item1;
        }

        private static readonly Dictionary<Heightmap.Biome, (string, int)[]> Mix = new Dictionary<Heightmap.Biome, (string, int)[]>
        {
            [Heightmap.Biome.Meadows] = new[] { ("Fish1", 6), ("Fish2", 4) },
            [Heightmap.Biome.BlackForest] = new[] { ("Fish2", 4), ("Fish1", 3), ("Fish5", 3) },
            [Heightmap.Biome.Swamp] = new[] { ("Fish6", 1) },
            [Heightmap.Biome.Plains] = new[] { ("Fish7", 5), ("Fish2", 3), ("Fish1", 2) },
            [Heightmap.Biome.Ocean] = new[] { ("Fish3", 4), ("Fish8", 4), ("Fish12", 2) },
            [Heightmap.Biome.Mistlands] = new[] { ("Fish9", 7), ("Fish12", 3) },
            [Heightmap.Biome.DeepNorth] = new[] { ("Fish10", 1) },
            [Heightmap.Biome.AshLands] = new[] { ("Fish11", 1) },
        };
    }

    /// A fish brought up by a trawl is dead, so it counts as out of water.
    [HarmonyLib.HarmonyPatch(typeof(Fish), "IsOutOfWater")]
    public static class KwTrawlFishDry
    {
        [HarmonyLib.HarmonyPostfix]
        private static void Postfix(Fish __instance, ref bool __result)
        {
            // This only ever turns false into true; a fish already out of water stays so.
            if (!__result && KwTrawlDead.Is(__instance)) __result = true;
        }
    }
}
