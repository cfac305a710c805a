/*
 * Raises and lowers the sails of a built ship and fits the ship with its keys, cargo, anchor and
 * windlasses. KwShipSail parses its mast from Saved in Start, then on each frame moves every
 * sail's raised share towards the share the ship's speed setting calls for and poses the sail with
 * eased values. KwShipSailing.Add runs on the ship's root, needs both Ship and KwShipHydro, and
 * works out the anchor cable's lead from the first anchor piece in the blueprint. Windlasses are
 * built only when KwShipBody.Drawn holds, and only the first one receives that lead.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    /// <summary>
    /// The sails on a built ship, set by the ship's speed setting and moved towards it a little each frame.
    /// </summary>
    public sealed class KwShipSail : MonoBehaviour
    {
        /// <summary>
        /// The mast spec text; it is read once in Start, so it has to be filled in before then.
        /// </summary>
        public string Saved = "";

        /// <summary>
        /// Greatest change in a sail's share per second; going from 0 to fully up takes about 1.43
        /// seconds.
        /// </summary>
        private const float PerSecond = 0.7f;

        private Ship ship;
        private KwMastSpec mast;
        private List<KwSailLayout> sails;
        /// <summary>
        /// One share per sail, from 0 to 1; -1 marks a sail that has not been posed yet.
        /// </summary>
        private float[] stages = new float[0];
        private bool broken;

        private void Start()
        {
            ship = GetComponentInParent<Ship>();
            if (!KwMastSpec.TryParse(Saved, out var spec))
            {
                // If the spec does not parse, mast stays null and Hoist does nothing for the life
                // of the component.
                return;
            }

            mast = spec;
            sails = KwSailLayout.Of(spec);
            stages = new float[spec.Sails.Count];
            for (var i = 0; i < stages.Length; i++)
            {
                stages[i] = -1f;
            }
        }

        private void Update()
        {
            if (broken)
            {
                return;
            }

            // Set around the guarded call and cleared after it, so if anything escapes that call,
            // broken stays true and every later frame skips.
            broken = true;
            PatchGuard.Guard.Run<KwShipSail>("Broadside ship sail", s => s.Hoist(), this);
            broken = false;
        }

        private void Hoist()
        {
            if (ship == null || mast == null || sails == null)
            {
                return;
            }

            var speed = ship.GetSpeedSetting();
            for (var i = 0; i < stages.Length; i++)
            {
                var wanted = Share(mast, i, speed);
                // Sails already at their wanted share are not posed again.
                if (Mathf.Approximately(stages[i], wanted))
                {
                    continue;
                }

                // A sail still at -1 jumps straight to its share on the first pass instead of
                // sliding up from nothing.
                stages[i] = stages[i] < 0f ? wanted : Mathf.MoveTowards(stages[i], wanted, PerSecond * Time.deltaTime);
                // SmoothStep eases the linear share, so a sail starts and ends its travel slowly.
                KwSailDress.Pose(transform, sails, i, Mathf.SmoothStep(0f, 1f, stages[i]));
            }
        }

        /// <summary>
        /// What of each sail is up at this setting.
        /// </summary>
        public static float Share(KwMastSpec mast, int i, Ship.Speed speed)
        {
            var spar = mast.Upper(i);
            var square = mast.Squares > 1;
            switch (speed)
            {
                case Ship.Speed.Slow:
                    return spar ? 0f : 0.25f;
                case Ship.Speed.Half:
                    return spar ? 0f : square ? 1f : 0.5f;
                case Ship.Speed.Full:
                    return 1f;
                default:
                    return 0f;
            }
        }
    }

    /// <summary>
    /// Fits a built ship with its keys, cargo, anchor and windlasses.
    /// </summary>
    public static class KwShipSailing
    {
        public static void Add(Transform ship, KwBlueprint blueprint, KwBpHull hull)
        {
            var afloat = ship.GetComponent<Ship>();
            var sea = ship.GetComponent<KwShipHydro>();
            if (afloat == null || sea == null)
            {
                return;
            }

            // Keys and cargo are added before the anchor search, so a ship without an anchor piece
            // still gets both.
            ship.gameObject.AddComponent<KwShipKeys>();

            ship.gameObject.AddComponent<KwShipCargo>().Set(afloat, sea, hull);

            // The first piece in blueprint order whose prefab KwAnchor.Is accepts is taken as the
            // anchor's windlass.
            var piece = blueprint.Pieces.Find(p => KwAnchor.Is(p.Prefab));
            if (piece == null)
            {
                return;
            }

            var lead = Lead(blueprint, piece);
            var holder = ship.Find("ship/fittings");

            // Where the hawse is, in ship-local space, when a lead was found.
            var hawse = lead.Found ? (Vector3?)ship.InverseTransformPoint(holder.TransformPoint(piece.Position + piece.Rotation * KwMesh.ToUnity(lead.Hawse))) : null;
            var anchor = ship.gameObject.AddComponent<KwShipAnchor>();
            anchor.Set(afloat, sea, hawse);

            if (KwShipBody.Drawn)
            {
                KwShipBody.Step("Broadside ship windlass", () => Windlasses(holder, blueprint, anchor, lead));
            }
        }

        private static KwAnchorLead Lead(KwBlueprint blueprint, KwBpPiece windlass)
        {
            try
            {
                return KwAnchorPlan.For(blueprint.Pieces, windlass);
            }
            catch (System.Exception e)
            {
                // A failed plan is logged and replaced by a stowed lead, so the ship is still
                // fitted with its anchor.
                Log.Warn("Broadside anchor: no lead overboard worked out (" + e.Message + "); its cable goes over the stem head.");
                return KwAnchorLead.Stowed("its lead could not be worked out");
            }
        }

        private static void Windlasses(Transform shipHolder, KwBlueprint blueprint, KwShipAnchor anchor, KwAnchorLead lead)
        {
            KwAnchorLead first = lead;
            for (var i = 0; i < blueprint.Pieces.Count; i++)
            {
                var piece = blueprint.Pieces[i];
                if (KwAnchor.Is(piece.Prefab))
                {
                    // Each anchor piece gets a windlass, but only the first in list order gets the
                    // lead; later ones receive null.
                    KwShipWindlass.Make(KwShipParts.Copy(shipHolder, piece, "windlass"), anchor, first);
                    first = null;
                }
            }
        }
    }
}
