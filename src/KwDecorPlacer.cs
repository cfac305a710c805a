using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    /// <summary>Lays a plan down over a few frames, holding while a ship is being aimed from, stopping when the player has gone, and paying each piece's cost.</summary>
    public static class KwDecorPlacer
    {
        private static readonly Queue<KwDecorPlan> queue = new Queue<KwDecorPlan>();
        /// <summary>
        /// At most two pieces are placed per Step.
        /// </summary>
        private const int AFrame = 2;

        private static KwDecorGrid grid;
        private static Player who;
        private static int placed;
        private static int left;

        public static bool Busy => queue.Count > 0;

        /// <summary>
        /// Starting drops anything still queued, resets the counts and opens an undo batch for the
        /// new run.
        /// </summary>
        public static void Start(Player player, List<KwDecorPlan> plans, KwDecorGrid area)
        {
            queue.Clear();
            foreach (KwDecorPlan plan in plans)
            {
                queue.Enqueue(plan);
            }

            (who, grid, placed, left) = (player, area, 0, 0);
            KwDecorUndo.Begin();
        }

        public static void Step()
        {
            // While a ship is being aimed from, queued work waits and nothing is placed.
            if (queue.Count > 0 && KwShipRiderAim.Ship != null)
            {
                return;
            }

            for (int i = 0; i < KwDecorPlacer.AFrame && queue.Count > 0; i++)
            {
                One(queue.Dequeue());
            }

            // Finish clears who, so it runs once per Start.
            if (queue.Count == 0 && who != null)
            {
                Finish();
            }
        }

        private static void One(KwDecorPlan plan)
        {
            Player player = who;
            // A missing or dead player drops the rest of the queue, and those pieces are not
            // counted as left out.
            if (player == null || player.IsDead() || grid == null)
            {
                queue.Clear();
                return;
            }

            Piece piece = plan.Kind.Piece;
            // Rules, solids and cost are tested again here because the world may have changed
            // since planning. Each failure counts as left out.
            if (!KwDecorRules.Allowed(grid, plan) || !KwDecorPlacer.Clear(plan) || !KwDecorCost.CanPay(player, new List<Piece.Requirement>(plan.Cost)))
            {
                left++;
                return;
            }

            // Only the first piece of the batch passes true as the fourth argument.
            player.PlacePiece(piece, plan.Position, plan.Rotation, placed == 0, player.NoCostCheat());
            // Newest gives null when the last piece made is not this one.
            KwDecorUndo.Placed(Newest(piece.gameObject.name, player.GetPlayerID()));
            if (!KwDecorCost.Free(player))
            {
                KwGamePay.Take(player, plan.Cost);
            }

            placed++;
        }

        /// <summary>A mooring post pushed onto a pier deck is tested by its own boxes, which let the pier itself through; everything else by the usual solids test.</summary>
        private static bool Clear(KwDecorPlan plan)
        {
            if (KwDockMooring.OnPiling(plan.Kind.Name) && plan.Slot.Pushed && KwPierDeck.Near(plan.Position, 0.05f).Count > 0)
            {
                return KwDecorMoorings.Clear(plan);
            }

            return KwDecorSolids.Clear(plan);
        }

        /// <summary>The piece made last, if it is of this prefab and by this player; otherwise nothing.</summary>
        private static Piece Newest(string prefab, long creator)
        {
            List<Piece> all = Piece.s_allPieces;
            // Only the very last piece in the list is looked at.
            Piece latest = all.Count > 0 ? all[all.Count - 1] : null;
            return latest != null && Utils.GetPrefabName(latest.gameObject) == prefab && latest.GetCreator() == creator ? latest : null;
        }

        private static void Finish()
        {
            Player player = who;
            // who is cleared first so a later Step cannot finish again.
            who = null;
            KwDecorUndo.End();
            string tail = left > 0 ? $"; {left} left out (something moved in, or not enough to pay)" : "";
            // the hint only while there is something to take back
            string undo = placed > 0 ? $"\nCtrl + Z takes them back" : "";
            player.Message(MessageHud.MessageType.Center, $"{placed} decorations placed{tail}{undo}");
        }
    }
}
