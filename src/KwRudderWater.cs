using UnityEngine;

namespace Broadside
{
    /// <summary>
    /// The water line a rudder was built for, stored on the rudder's ZDO. NaN stands for
    /// a rudder built where no hull gave one.
    /// </summary>
    public static class KwRudderWater
    {
        public const string Key = "kw_rudder_water";
        /// <summary>
        /// Hashed once; the hash is what is stored on the ZDO, so changing Key orphans every stored
        /// value.
        /// </summary>
        private static readonly int KeyHash = Key.GetStableHashCode();

        /// <summary>The water line measured from the given height: the hull's keel plus
        /// its draught, less the height. NaN on no hull.</summary>
        public static float Over(KwBlueprint ship, float height)
        {
            // No hull parts gives NaN, which Save then refuses to store.
            if (KwBpHull.Parts(ship).Count == 0) return float.NaN;
            KwBpHull hull = KwBpHull.Measure(ship);
            return hull.Keel + KwShipTuning.Draught(hull) - height;
        }

        /// <summary>
        /// The same for a point on a dock, with the ship on the dock captured in the
        /// dock's frame and the point's height taken in that frame. NaN off a dock.
        /// </summary>
        public static float OnDock(Vector3 point)
        {
            KwBpDockInfo dock = KwBpDock.Find(point);
            if (dock == null) return float.NaN;
            var ship = KwBpDock.Ship(dock);
            // The point is moved into the dock's frame, so its height is measured the same way as
            // the captured ship's keel.
            return Over(KwBpStrays.Trim(KwBlueprint.Capture("", dock.Frame, ship)),
                (Quaternion.Inverse(dock.Frame.rotation) * (point - dock.Frame.position)).y);
        }

        /// <summary>What this rudder was built for: NaN where nothing was stored.</summary>
        public static float Of(ZDO zdo)
        {
            // NaN is the default, so a rudder that never saved reads as one built without a hull.
            return zdo == null ? float.NaN : zdo.GetFloat(KeyHash, float.NaN);
        }

        /// <summary>Stores the value, unless it is NaN or the stored one is already the
        /// same to the hundredth.</summary>
        public static void Save(ZDO zdo, float water)
        {
            // Skipping near-equal values avoids writing the ZDO again for changes under a
            // hundredth.
            if (float.IsNaN(water) || Same(Of(zdo), water)) return;
            zdo.Set(KeyHash, water);
        }

        /// <summary>
        /// Whether two stored values are the same to the hundredth.
        /// </summary>
        /// <returns>True where the values agree; NaN matches only NaN.</returns>
        public static bool Same(float a, float b)
        {
            // Plain equality would never match NaN with NaN, so NaN is checked on its own.
            return float.IsNaN(a) ? float.IsNaN(b) : Mathf.Abs(a - b) < 0.01f;
        }
    }
}
