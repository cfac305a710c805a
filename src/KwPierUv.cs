using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    /// <summary>
    /// Deals texture strips to the mesh: each call picks a strip (material family) and one of its variants, avoiding recent repeats, and places side, round and end faces inside the atlas.
    /// </summary>
    public sealed class KwPierUv
    {
        public const int Boards = 0, Timbers = 1, Narrow = 2, Poles = 3, Ropes = 4;  // strip (material) indices; `Narrow` falls back to `Boards` where the atlas has no dedicated strip.

        /// <summary>
        /// Holds only while no strip has 1000 or more variants; timber variant 5 reads as 1005.
        /// </summary>
        private const int Code = 1000;          // one call reads as strip * `Code` + index.

        private const float NarrowBelow = 0.21f;
        private const float Inset = 0.1f;
        private const float Margin = 2f;
        private readonly KwPierAtlas atlas;
        private readonly System.Random random;
        private Vector3 current;
        /// <summary>
        /// One list per strip constant, so a family index must be 0 to 4.
        /// </summary>
        private readonly List<int>[] recent = { new List<int>(), new List<int>(), new List<int>(), new List<int>(), new List<int>() };

        private KwPierUv(KwPierAtlas atlas, int seed)
        {
            this.atlas = atlas;
            // Mixed from the seed so this stream does not repeat the shape's own Random(seed).
            random = new System.Random(seed * 7919 + 1013);
        }

        /// <summary>The longest piece a timber is cut into, in metres.</summary>
        public float Run { get { return 4f; } }

        public static KwPierUv For(KwPierKind kind, int seed) { return new KwPierUv(KwPierAtlas.Of(kind), seed); }

        /// <summary>Deck planking; the two-argument form uses the narrow strip for thin boards where the atlas has one.</summary>
        public Vector3 Board(float length) { return Pick(Boards, length, 0f); }
        public Vector3 Board(float length, float width) { return Pick(width < NarrowBelow && atlas.Has(Narrow) ? Narrow : Boards, length, width); }

        /// <summary>Curbs, joists, caps and square pilings alike.</summary>
        public Vector3 Timber(float length) { return Pick(Timbers, length, 0f); }

        /// <summary>A pole: its own strip where the atlas has one, timber otherwise.</summary>
        public Vector3 Pole(float length) { return Pick(atlas.Has(Poles) ? Poles : Timbers, length, 0f); }

        /// <summary>Rope: its own strip where the atlas has one, timber otherwise.</summary>
        public Vector3 Rope(float length) { return Pick(atlas.Has(Ropes) ? Ropes : Timbers, length, 0f); }

        /// <summary>
        /// Atlas position on a side face: `along` and `across` in metres within the strip `place` was dealt, across measured against the piece's width (or the strip's when none was given).
        /// </summary>
        public Vector2 Side(float along, float across, Vector3 place)
        {
            (KwPierStrips strip, Vector2 corner) = Strip(place);
            float cross = place.z > 0f ? place.z : strip.Across;
            // Inset and the 0.2 leave a 0.1 border at both edges of the strip's height.
            return KwPierAtlas.At(corner.x + (place.y + along) * 43f, corner.y + Inset + Mathf.Clamp01(across / cross) * (strip.Height - 0.2f));
        }

        /// <summary>Atlas position on a round face: `around` runs 0..1 across the strip.</summary>
        public Vector2 Round(float around, float along, Vector3 place)
        {
            (KwPierStrips strip, Vector2 corner) = Strip(place);
            return KwPierAtlas.At(corner.x + (place.y + along) * 43f, corner.y + Inset + Mathf.Clamp01(around) * (strip.Height - 0.2f));
        }

        /// <summary>
        /// Atlas position on an end face, in an end tile picked from the last dealt strip, its variant and its offset.
        /// </summary>
        public Vector2 End(float x, float y)
        {
            // Reads the last Pick, so an end face takes its tile from whatever was dealt just
            // before it.
            int index = Mathf.RoundToInt(current.x), strip = index / Code;
            int variants = strip == Timbers ? 0 : strip == Boards ? 31 : strip * 13;
            // `% 64` keeps the tile index between 0 and 63.
            Vector2 tile = KwPierAtlas.TileMiddle((index % Code * 7 + Mathf.FloorToInt(current.y * 43f) + variants) % 64);
            return KwPierAtlas.At(tile.x + InTile(x), tile.y - InTile(y));
        }

        /// <summary>Metres to texels inside an end tile, clamped to stay within it.</summary>
        private static float InTile(float metres) { return Mathf.Clamp(metres * 43f, -7.9f, 7.9f); }

        /// <summary>The index the last dealt coordinate carried, and the same strip's corner to answer it in.</summary>
        private (KwPierStrips, Vector2) Strip(Vector3 place)
        {
            int index = Mathf.RoundToInt(place.x);
            KwPierStrips strip = atlas.Family(index / Code);
            // Clamped so an index from a larger family still lands on a real variant.
            return (strip, strip.Corner(Mathf.Clamp(index % Code, 0, strip.Count - 1)));
        }

        /// <summary>How many recent variants each family avoids repeating. Indexed by strip constant.</summary>
        private static readonly int[] Apart = { 8, 4, 8, 3, 1 };

        private Vector3 Pick(int family, float length, float across)
        {
            KwPierStrips strip = atlas.Family(family);
            List<int> apart = recent[family];
            int index = random.Next(strip.Count);
            while (apart.Contains(index)) { index = random.Next(strip.Count); }
            apart.Add(index);
            // Capped at Count - 1, so at least one variant is always free and the loop above ends.
            // With a single variant, the list empties after every pick.
            if (apart.Count > Mathf.Min(Apart[family], strip.Count - 1)) { apart.RemoveAt(0); }

            // A random start along the strip that still leaves room for the piece.
            float run = Mathf.Max(0f, 11.860465f - length);
            float offset = Mathf.Floor((float)random.NextDouble() * run * 43f) / 43f;
            return current = new Vector3(family * Code + index, offset, across);
        }
    }
}
