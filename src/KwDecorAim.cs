/*
 * Casts from the game camera to find the point and piece a decoration is aimed at, then picks the
 * yaw it lines up to. Quick takes only the hit piece, while Full also searches nearby for a
 * building and returns an anchor. A building is a piece with WearNTear that is neither a
 * decoration nor a ship, and its forward, or its pier deck's, sets the yaw. Without one, the
 * camera heading is snapped to 15-degree steps, and every yaw is folded into a quarter turn.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    /// <summary>Where the player aims a decoration, and the yaw it lines up to.</summary>
    public static class KwDecorAim
    {
        private const float Reach = 30f;
        private const float Ray = 80f;
        private const float Snap = 15f;

        private static int mask;

        private static int Mask
        {
            get
            {
                // Zero means not built yet, so the mask is computed on first use and cached after
                // that.
                if (mask == 0)
                {
                    mask = KwDecorSurface.RayMask | LayerMask.GetMask("Water");
                }

                return mask;
            }
        }

        public static bool Find(Player player, float half, out Vector3 point, out Piece piece)
        {
            point = Vector3.zero;
            piece = null;
            Transform camera = GameCamera.instance != null ? GameCamera.instance.transform : null;

            if (camera == null || !Physics.Raycast(camera.position, camera.forward, out RaycastHit hit, Ray, Mask, QueryTriggerInteraction.Ignore))
            {
                return false;
            }

            // Larger decorations may be placed a little farther away: a half of 4 gives a reach of
            // 32.
            float reach = Reach + half / 2f;

            // Distance is measured from the player's eye, not the camera, and squares are compared
            // to avoid a square root.
            if ((hit.point - player.m_eye.position).sqrMagnitude > reach * reach)
            {
                return false;
            }

            point = hit.point;
            piece = hit.collider.GetComponentInParent<Piece>();
            return true;
        }

        public static float Quick(Piece piece)
        {
            return piece != null && Building(piece) ? Of(piece) : Heading();
        }

        public static float Full(Vector3 at, Piece piece, float half, out Vector3 anchor)
        {
            // When the hit piece is not a building, the closest building within half of the aim
            // point is used instead.
            Piece building = piece != null && Building(piece) ? piece : Nearest(at, half);
            anchor = building != null ? Anchor(building) : at;
            return building != null ? Of(building) : Heading();
        }

        private static Piece Nearest(Vector3 at, float half)
        {
            Piece.GetAllPiecesInRadius(at, half, near);
            Piece best = null;

            foreach (Piece candidate in near)
            {
                if (candidate == null || !Building(candidate))
                {
                    continue;
                }

                // Only horizontal distance decides, so a piece above or below the aim point is not
                // penalised for height.
                if (best == null || Flat(candidate.transform.position - at) < Flat(best.transform.position - at))
                {
                    best = candidate;
                }
            }

            // The list is shared and static, so it is emptied after each search.
            near.Clear();
            return best;
        }

        private static Vector3 Anchor(Piece piece)
        {
            KwPierDeck deck = KwPierDeck.Of(piece);
            // On a pier deck the anchor is the middle of the deck's start edge rather than the
            // piece's own position.
            return deck == null ? piece.transform.position : deck.Start + deck.Right * (deck.Width / 2f);
        }

        private static bool Building(Piece piece)
        {
            return piece.GetComponent<WearNTear>() != null
                && !KwDecorSurface.Decoration(piece)
                && piece.GetComponent<Ship>() == null;
        }

        private static float Of(Piece piece)
        {
            KwPierDeck deck = KwPierDeck.Of(piece);
            Vector3 forward = deck != null ? deck.Forward : piece.transform.forward;
            // Atan2(x, z) gives a yaw in degrees with 0 along +z, matching Unity's y rotation.
            return Fold(Mathf.Atan2(forward.x, forward.z) * Mathf.Rad2Deg);
        }

        /// <summary>The camera's heading, snapped to whole steps.</summary>
        private static float Heading()
        {
            Transform camera = GameCamera.instance != null ? GameCamera.instance.transform : null;
            float yaw = camera != null ? camera.eulerAngles.y : 0f;
            // A yaw of 97 gives 97 / 15 = 6.47, which rounds to 6, giving 90, and folds to 0.
            return Fold(Mathf.Round(yaw / Snap) * Snap);
        }

        private static float Fold(float yaw)
        {
            // This maps any yaw into [0, 90), so the four faces of a square layout agree: 135
            // gives 45, and -30 gives 60.
            return Mathf.Repeat(yaw, 90f);
        }

        private static float Flat(Vector3 d)
        {
            return d.x * d.x + d.z * d.z;
        }

        private static readonly List<Piece> near = new List<Piece>();
    }
}
