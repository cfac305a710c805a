using UnityEngine;

namespace Broadside
{
    /// <summary>
    /// Where the strips a dock's mesh is textured from lie in its material's
    /// atlas: the timbers and boards every atlas has, and for wood the narrow
    /// planks, the poles and the ropes too. Pixel units, counted from the top.
    /// </summary>
    public sealed class KwPierAtlas
    {
        /// <summary>
        /// The atlas is this many pixels square; At divides by it.
        /// </summary>
        public const int Size = 1024;
        /// <summary>
        /// Each strip is half the atlas wide, so its corner x is 0 or 512.
        /// </summary>
        public const int Length = 512;
        /// <summary>
        /// TileMiddle adds 8, which is half a tile.
        /// </summary>
        public const int Tile = 16;
        public const int Ends = 64;
        public const float Density = 43f;

        private KwPierAtlas(KwPierStrips timbers, KwPierStrips boards)
        {
            Timbers = timbers;
            Boards = boards;
        }

        /// <summary>The atlas a material lays its planks from.</summary>
        public static KwPierAtlas Of(KwPierKind kind)
        {
            // Kinds are matched by reference. Any kind other than core wood or fine wood uses the
            // wood atlas.
            return ReferenceEquals(kind, KwPierKinds.CoreWood) ? CoreWood
                : ReferenceEquals(kind, KwPierKinds.FineWood) ? FineWood
                : Wood;
        }

        /// <summary>The timbers and boards every atlas has.</summary>
        public KwPierStrips Timbers { get; }
        public KwPierStrips Boards { get; }

        /// <summary>The strips of the narrow planks and of the poles; null
        /// where the atlas has none.</summary>
        public KwPierStrips Narrow { get; private set; }
        public KwPierStrips Poles { get; private set; }

        /// <summary>The strips of the ropes; null where the atlas has none.</summary>
        public KwPierStrips Ropes { get; private set; }

        /// <summary>The strips a family is laid from: its own, or the boards
        /// or the timbers where the atlas lacks them.</summary>
        public KwPierStrips Family(int family)
        {
            // Family 1 is timbers, 2 narrow planks, 3 poles and 4 ropes. Any other number gets the
            // boards.
            return family == 2 ? Narrow ?? Boards
                : family == 3 ? Poles ?? Timbers
                : family == 4 ? Ropes ?? Timbers
                : family == 1 ? Timbers : Boards;
        }

        /// <summary>Whether the atlas has a family's own strips. Timbers and
        /// boards always have theirs, the rest only where they are set.</summary>
        public bool Has(int family)
        {
            // This is true for families 1 and 0 and for any unknown number.
            return family == 2 ? Narrow != null
                : family == 3 ? Poles != null
                : family == 4 ? Ropes != null
                : true;
        }

        /// <summary>The UVs of a pixel on the atlas, its y counted from the top.</summary>
        public static Vector2 At(float x, float y) => new Vector2(x / Size, 1f - y / Size);

        /// <summary>The middle of tile n in the top row, at n * <see cref="Tile"/>.</summary>
        public static Vector2 TileMiddle(int tile) => new Vector2(tile * Tile + 8f, 8f);

        /// <summary>The wood atlas, with narrow planks, poles and ropes as well.</summary>
        private static readonly KwPierAtlas Wood = new KwPierAtlas(
            new KwPierStrips(top: 16, height: 8, rows: 20, across: 0.2f),
            new KwPierStrips(top: 640, height: 12, rows: 32, across: 0.28f))
        {
            Poles = new KwPierStrips(top: 176, height: 24, rows: 8, across: 1f),
            Ropes = new KwPierStrips(top: 368, height: 8, rows: 2, across: 1f),
            Narrow = new KwPierStrips(top: 384, height: 8, rows: 32, across: 0.186f),
        };

        /// <summary>
        /// Each atlas's families sit back to back and end at 1024. In the wood atlas: timbers 16 +
        /// 20·8 = 176, poles to 368, ropes to 384, narrow to 640, boards 640 + 32·12 = 1024. Here:
        /// 16 + 32·8 = 272, and 272 + 94·8 = 1024.
        /// </summary>
        private static readonly KwPierAtlas FineWood = new KwPierAtlas(
            new KwPierStrips(top: 16, height: 8, rows: 32, across: 0.2f),
            new KwPierStrips(top: 272, height: 8, rows: 94, across: 0.18f));

        /// <summary>
        /// Here 16 + 12·32 = 400, and 400 + 52·12 = 1024.
        /// </summary>
        private static readonly KwPierAtlas CoreWood = new KwPierAtlas(
            new KwPierStrips(top: 16, height: 32, rows: 12, across: 0.75f),
            new KwPierStrips(top: 400, height: 12, rows: 52, across: 0.3f));
    }
}
