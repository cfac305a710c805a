using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    /// The railing tool's redraw: the ship's rail pool refit over the changes,
    /// each changed railing's drawn piece swapped, and the ship's shields relaid.
    public static class KwSeaRailDraw
    {
        /// Refits the ship's rail pool (or adds one), swaps the drawn pieces while
        /// the body is drawn, and relays the shields.
        public static void Redraw(KwSeaShip ship, KwSeaChanges mine)
        {
            var pool = ship.GetComponent<KwShipRails>();
            // An existing pool is refit for the changed indices only. A missing pool is built from
            // the whole blueprint.
            if (pool != null) pool.Refit(mine.Indices());
            else pool = KwShipRails.Add(ship.transform, ship.Blueprint);
            // The drawn pieces are swapped only while the body is drawn. The pool and the shields
            // are updated either way.
            if (KwShipBody.Drawn) Looks(ship, mine, pool);
            KwShipShields.Of(ship.transform)
                .Relay(ship.Fittings, ship.Blueprint);
        }

        private static void Looks(KwSeaShip ship, KwSeaChanges mine, KwShipRails rails)
        {
            var looks = ship.Visual.GetComponent<KwShipRailLooks>() ?? Made(ship);
            if (rails != null) KwShipRailLooks.Watch(ship.transform, rails);
            foreach (var change in mine.All)
            {
                var (material, mesh, matrix) = change.New == null
                    ? ((Material)null, (Mesh)null, Matrix4x4.identity)
                    : Look(ship, change.New);
                looks.Swap(change.Old, change.New, material, mesh, matrix);
            }
        }

        private static KwShipRailLooks Made(KwSeaShip ship)
        {
            KwShipRailLooks.Keep(ship.Visual,
                new List<(KwBpPiece, Material, Mesh, Matrix4x4)>());
            return ship.Visual.GetComponent<KwShipRailLooks>();
        }

        /// A railing's drawn piece: the first baked part, the others destroyed.
        public static (Material, Mesh, Matrix4x4) Look(KwSeaShip ship, KwBpPiece piece)
        {
            var probe = new KwBpMeshSet { Keels = ship.Keels, Apart = _ => true };
            probe.Add(piece, Vector3.zero);
            // Every baked mesh after the first is destroyed here because only the first is handed
            // on.
            for (int i = 1; i < probe.Parts.Count; i++)
                Object.Destroy(probe.Parts[i].Mesh);
            return probe.Parts.Count <= 0
                ? (null, null, Matrix4x4.identity)
                : (probe.Parts[0].Material, probe.Parts[0].Mesh, probe.Parts[0].At);
        }
    }
}
