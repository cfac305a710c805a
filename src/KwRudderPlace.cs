using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Broadside
{
    // Placing a rudder: the ghost snaps to the nearest free rudder socket on a
    // keel in reach, faces along the keel, and is fitted to the keel and the
    // water there. With no free socket in reach the placement is invalid.
    [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
    public static class KwRudderPlace
    {
        private static readonly List<Piece> Near = new List<Piece>();
        private const float Reach = 2.5f;  // How far from the ghost a socket is looked for.
        private const float Search = 16f;
        private const float Taken = 0.25f; // A socket is taken when one of our rudders already stands within this.
        private static GameObject fittedGhost;
        private static Transform fittedPoint;

        [HarmonyPostfix]
        static void Postfix(Player __instance)
        {
            PatchGuard.Guard.Run("Broadside rudder placement", Fit, __instance);
        }

        private static void Fit(Player player)
        {
            GameObject ghost = player.m_placementGhost;
            // A hidden ghost counts as nothing selected, so nothing is fitted.
            Piece selected = ghost && ghost.activeSelf ? player.GetSelectedPiece() : null;
            // A ghost already invalid for other reasons is left alone and not snapped.
            if (!selected || !KwRudder.Is(selected.name) || player.m_placementStatus != Player.PlacementStatus.Valid)
            {
                return;
            }
            Transform point = Point(ghost, out Piece keel);
            if (!point || !keel) // No free socket in reach: mark the ghost invalid.
            {
                player.m_placementStatus = Player.PlacementStatus.Invalid;
                player.SetPlacementGhostValid(false);
                return;
            }
            // Face along the keel, toward its middle.
            Vector3 facing = keel.transform.forward;
            // Flattened so the rudder stands upright on a sloped keel.
            facing.y = 0f;
            // The keel's forward may point either way along it; flip it so the rudder faces the
            // keel's middle.
            if (Vector3.Dot(KwShapeSites.Middle(keel) - point.position, facing) < 0f)
            {
                facing = -facing;
            }
            ghost.transform.SetPositionAndRotation(point.position, Quaternion.LookRotation(facing.normalized));
            Size(ghost, keel, point);
        }

        // Refitting rebuilds the mesh: do it only when the ghost or the socket
        // under it has changed.
        private static void Size(GameObject ghost, Piece keel, Transform point)
        {
            // The same ghost on the same socket keeps its fit, so the mesh is not rebuilt every
            // frame.
            if (ghost == fittedGhost && point == fittedPoint)
            {
                return;
            }
            // With no fit from the keel the standard fit is used, then given the water depth at
            // the socket.
            KwRudderFit fit = (KwRudderFit.Of(keel, point.position) ?? KwRudderFit.Standard).WithWater(KwRudderWater.OnDock(point.position));
            KwRudderTier tier = KwRudderTiers.Of(ghost);
            KwRudder.Refit(ghost, fit, tier != null ? KwRudderLayFind.Find(ghost.transform, tier, fit) : KwRudderLay.Plain);
            fittedGhost = ghost;
            fittedPoint = point;
        }

        // The nearest free rudder socket on a keel in reach, with the keel
        // that carries it.
        private static Transform Point(GameObject ghost, out Piece keel)
        {
            Near.Clear();
            // Pieces are gathered out to Search; sockets further than Reach are dropped by
            // distance later.
            Piece.GetAllPiecesInRadius(ghost.transform.position, Search, Near);
            Transform best = null;
            // Squared distances throughout; the bound shrinks to the best distance found, so the
            // nearest socket wins.
            float bound = Reach * Reach;
            keel = null;
            foreach (Piece p in Near)
            {
                if (!KwKeel.IsKeel(p))
                {
                    continue;
                }
                foreach (Transform child in p.transform)
                {
                    float d = (child.position - ghost.transform.position).sqrMagnitude;
                    // Only children named "Rudder" and tagged as snap points count as sockets.
                    if (child.name != "Rudder" || !child.CompareTag("snappoint") || d >= bound || Occupied(child.position, ghost))
                    {
                        continue;
                    }
                    best = child;
                    bound = d;
                    keel = p;
                }
            }
            return best;
        }

        // Another of our rudders, other than this ghost, already on the point.
        private static bool Occupied(Vector3 point, GameObject ghost)
        {
            // Near is the list filled in Point, so only pieces within Search of the ghost are
            // checked.
            return Near.Exists(p => p.gameObject != ghost
                && KwRudder.Is(Utils.GetPrefabName(p.gameObject))
                && (p.transform.position - point).sqrMagnitude < Taken * Taken);
        }
    }
}
