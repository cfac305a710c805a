using UnityEngine;

namespace Broadside
{
    /// The sea under a trawl: its floor, the water level and the biome. Through ZoneSystem where it can
    /// tell the ground's height; through WorldGenerator otherwise.
    public static class KwTrawlSea
    {
        /// The game's sea level.
        public static float Water => ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;

        public static float Floor(Vector3 at)
        {
            // GetGroundHeight gives false where it cannot tell the height, and the generator is
            // used instead.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(at, out float height)) return height;
            // With no generator at all, the floor is taken as 100 below the water level.
            return WorldGenerator.instance == null ? Water - 100f : WorldGenerator.instance.GetHeight(at.x, at.z);
        }

        public static Heightmap.Biome Biome(Vector3 at)
            => WorldGenerator.instance == null ? Heightmap.Biome.None : WorldGenerator.instance.GetBiome(at);
    }
}
