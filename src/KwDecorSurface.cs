using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    /// <summary>
    /// What the floor of a spot is: the layers a floor ray is cast against, and whether a hit piece
    /// counts as a floor, cached per collider.
    /// </summary>
    public static class KwDecorSurface
    {
        private const float FlatUp = 0.9f;    // a floor's face points at least this far up
        private const float Slab = 0.8f;      // taller than this is not a floor

        /// <summary>
        /// Zero means the mask has not been computed yet. If no named layer exists, the mask stays
        /// 0 and is looked up again on every call.
        /// </summary>
        private static int rayMask, pieceMask;

        public static int RayMask => rayMask != 0
            ? rayMask
            : rayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece",
                "piece_nonsolid", "terrain");

        public static int PieceMask => pieceMask != 0 ? pieceMask : pieceMask = LayerMask.GetMask("piece");

        private static readonly Dictionary<int, bool> floors = new Dictionary<int, bool>();

        public static void Forget() => floors.Clear();

        // A flat enough hit on a piece that counts as a floor; cached per collider.
        public static bool Floor(Piece piece, RaycastHit hit)
        {
            // The flatness test runs before the cache, so the cache holds only the answer about
            // the piece; a steep hit on a floor piece is still false.
            if (hit.normal.y < FlatUp) return false;
            var id = hit.collider.GetInstanceID();
            // Answers stay cached by collider instance id until Forget clears them.
            if (!floors.TryGetValue(id, out var floor)) floors[id] = floor = FloorPiece(piece, hit.collider);
            return floor;
        }

        private static bool FloorPiece(Piece piece, Collider collider) =>
            KwPierDeck.Of(piece) != null || (collider.bounds.size.y <= Slab &&
                piece.m_category != Piece.PieceCategory.Furniture && piece.m_comfort == 0 &&
                !Obstacle(piece) && !Decoration(piece) &&
                !KwDecorKeepClear.DryDock(piece.name) && Supports(piece));

        private static bool Supports(Piece piece)
        {
            var wear = piece.GetComponent<WearNTear>();
            // A piece without WearNTear counts as supporting.
            return wear == null || wear.m_supports;
        }

        public static bool Obstacle(Piece piece) => Works(piece) || Used(piece);

        // A workstation, an extension, a fire, a smelter, a fermenter, a cooking station, a beehive,
        // a ship or a cart.
        private static bool Works(Piece piece) =>
            Has<CraftingStation>(piece) || Has<StationExtension>(piece) || Has<Fireplace>(piece) ||
            Has<Smelter>(piece) || Has<Fermenter>(piece) || Has<CookingStation>(piece) ||
            Has<Beehive>(piece) || Has<Ship>(piece) || Has<Vagon>(piece);

        // A container, a bed, a door, a portal, a sign, an item stand or a ladder.
        private static bool Used(Piece piece) =>
            Has<Container>(piece) || Has<Bed>(piece) || Has<Door>(piece) || Has<TeleportWorld>(piece) ||
            Has<Sign>(piece) || Has<ItemStand>(piece) || piece.GetComponentInChildren<Ladder>() != null;

        private static bool Has<T>(Piece piece) where T : Component => piece.GetComponent<T>() != null;

        // The mod's own dockside decoration pieces, told by their name's prefix.
        public static bool Decoration(Piece piece) => piece.name.StartsWith("BS_dock_", System.StringComparison.Ordinal);

        // A piece made of wood or hardwood.
        public static bool Wood(Piece piece)
        {
            var wear = piece.GetComponent<WearNTear>();
            return wear != null && (wear.m_materialType == WearNTear.MaterialType.Wood ||
                wear.m_materialType == WearNTear.MaterialType.HardWood);
        }

        public static float Depth(Vector3 at)
        {
            var level = Floating.GetLiquidLevel(at, 0f, LiquidType.All);
            // Zero when the spot is at or above the liquid level.
            return level > at.y ? level - at.y : 0f;
        }

        // Whether the ground at a spot is painted (the paint mask's red or blue channel).
        public static bool Painted(Heightmap ground, Vector3 at)
        {
            var mask = ground.GetPaintMask(at);
            return mask.r > 0.5f || mask.b > 0.5f;
        }
    }
}
