/*
 * Queues each sail that is not in the remade set on a component kept on the ship and hands one
 * cached step to ship.Later. Each run of that step takes one index, reschedules while more wait,
 * and re-lays and redraws that mast if a sail still stands there.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    // Relays the sails that were not remade, one per pass, each in its own turn.
    public sealed class KwSeaRigRetie : MonoBehaviour
    {
        private KwSeaShip ship;
        private readonly Queue<int> waiting = new Queue<int>();
        private System.Action step;

        public static void Queue(KwSeaShip ship, ICollection<int> remade)
        {
            if (!KwShipBody.Drawn)
            {
                return;
            }

            // Reuses the ship's existing component so repeated calls share one queue.
            KwSeaRigRetie retie = ship.GetComponent<KwSeaRigRetie>() ?? ship.gameObject.AddComponent<KwSeaRigRetie>();
            retie.ship = ship;
            for (int i = 0; i < ship.Blueprint.Pieces.Count; i++)
            {
                // The Contains check keeps an index from being queued, and so relaid, twice.
                if (ship.Blueprint.Pieces[i].Prefab == "KW_gen_sail" && !remade.Contains(i) && !retie.waiting.Contains(i))
                {
                    retie.waiting.Enqueue(i);
                }
            }
            if (retie.waiting.Count > 0)
            {
                // Caching the delegate lets every later pass reuse the same step.
                ship.Later(retie.step ?? (retie.step = retie.Next));
            }
        }

        private void Next()
        {
            if (waiting.Count == 0 || ship == null)
            {
                return;
            }

            int index = waiting.Dequeue();
            if (waiting.Count > 0)
            {
                ship.Later(step);
            }
            // The index is checked again because the blueprint can shrink or change before this
            // turn.
            KwBpPiece piece = index < ship.Blueprint.Pieces.Count ? ship.Blueprint.Pieces[index] : null;
            if (piece == null || piece.Prefab != "KW_gen_sail")
            {
                return; // the mast left (or was replaced) before its turn
            }

            KwSeaRigLayers.Retie(ship, piece);
            KwSeaRigRedraw.Rig(ship, new[] { index });
        }
    }
}
