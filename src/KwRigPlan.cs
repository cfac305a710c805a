using System;
using System.Collections.Generic;
using UnityEngine;

// Everything a ship's own ropes need, computed once per rope name and handed
// to both the ropes themselves and their preview.
namespace Broadside
{
    public sealed class KwRigPlan
    {
        /// <summary>
        /// Static, so one warning covers every plan for the rest of the game.
        /// </summary>
        private static bool warned;

        private readonly Dictionary<string, KwRigTie> ties = new Dictionary<string, KwRigTie>();

        // Every line already made fast at the side, handed along to
        // KwRigTies.Side so two ropes do not lead to the same spot.
        private readonly List<Vector3> taken = new List<Vector3>();

        // The ship is told about the sails first, so the ropes are led clear
        // of them.
        public KwRigPlan(KwRigShip ship, List<KwSailLayout> sails)
        {
            Ship = ship;
            if (ship != null && sails != null)
            {
                // Own only takes effect once per ship, so a ship built into more than one plan
                // gets its sails added once.
                ship.Own(sails);
            }
        }

        public KwRigShip Ship { get; }

        public IEnumerable<KwRigTie> Ties => ties.Values;

        public KwRigTie Side(string name, Vector3 from, Vector3 aim, KwTieKind kind)
        {
            return Ship != null
                ? Keep(name, () => Took(KwRigTies.Side(Ship, from, aim, kind, taken)))
                : null;
        }

        /// <summary>
        /// Records each side end as it is found, so later Side lookups steer away from it.
        /// </summary>
        private KwRigTie Took(KwRigTie tie)
        {
            taken.Add(tie.End);
            return tie;
        }

        public KwRigTie Down(string name, Vector3 from, Vector3 aim)
        {
            return Ship != null
                ? Keep(name, () => KwRigTies.Down(Ship, from, aim))
                : null;
        }

        public KwRigTie Mast(string name, Vector3 end, float radius)
        {
            return Ship != null
                ? Keep(name, () => KwRigTie.OnMast(end, radius, Ship.Tier))
                : null;
        }

        // A tie is looked for once per name and kept, found or not. A look
        // that throws gives no tie, with a single warning for the whole game.
        private KwRigTie Keep(string name, Func<KwRigTie> make)
        {
            if (ties.TryGetValue(name, out KwRigTie kept))
            {
                return kept;
            }

            try
            {
                // Null results are stored as well, so a name that found no tie is not tried again.
                return ties[name] = make();
            }
            catch (Exception exception)
            {
                if (!warned)
                {
                    Log.Warn(
                        $"Broadside: the rope {name} could not be tied on to its ship: {exception}"
                    );
                }

                // Set after the check, so a failed lookup still returns null even after the first
                // warning.
                warned = true;
                return null;
            }
        }
    }
}
