using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    // One mast-top or bowsprit-tip piece's life on a floating ship: its colliders and its look.
    public static class KwSeaRigLayers
    {
        private const string SailFitting = "sail";
        private const string SpritFitting = "bowsprit";

        // Remake swaps a changed rig piece: new colliders and a new look where there are any.
        public static void Remake(KwSeaShip ship, KwSeaChange change)
        {
            // The old piece's colliders and fitting go first, so a piece rebuilt at the same index
            // never finds its predecessor's still in place.
            if (change.Old != null && KwSeaRig.Is(change.Old.Prefab))
            {
                KwMastTopColliders.Remove(ship.Colliders, change.Index);
                Gone(KwSeaRigLayers.Fitting(ship.Fittings, change.Old));
            }

            // A change that turns a rig piece into some other kind only removes; one that turns
            // another kind into a rig piece only adds.
            if (change.New != null && KwSeaRig.Is(change.New.Prefab))
            {
                Make(ship, change.New, change.Index);
            }
        }

        private static void Make(KwSeaShip ship, KwBpPiece piece, int index)
        {
            // Colliders are built whether or not the ship is drawn; only the look depends on a
            // mesh.
            KwMastTopColliders.Add(ship.Colliders, piece, index);
            if (!KwShipBody.Drawn)
            {
                return; // no mesh to lend its look
            }

            // Only sails and bowsprits carry a fitting; any other rig piece gets colliders alone.
            if (piece.Prefab == "KW_gen_sail")
            {
                KwShipFittings.Sail(ship.Fittings, piece);
            }
            else if (piece.Prefab == "KW_gen_bowsprit")
            {
                KwShipJibs.Add(ship.Fittings, ship.Blueprint, piece);
            }
        }

        // Dress gives the remade rig pieces, rudders aside, the ship's materials; their looks cast no shadow.
        public static void Dress(KwSeaShip ship, KwRigParts parts, ICollection<int> remade)
        {
            if (!KwShipBody.Drawn)
            {
                return;
            }

            foreach (KwRigPiece made in parts.Pieces)
            {
                // Only pieces rebuilt in this pass are dressed, so untouched rigging keeps the
                // materials it already has.
                if (!remade.Contains(made.Index) || made.Kind == "rudder")
                {
                    continue;
                }

                Transform look = ship.Visual.Find("rig" + made.Index);
                Transform fitting = KwSeaRigLayers.Fitting(ship.Fittings, made.Piece);
                // The look and the fitting are each optional; a missing one is skipped rather than
                // failing the other.
                if (look != null) Shadowless(look);
                if (fitting != null) KwShipMaterials.Apply(fitting);
            }
        }

        private static void Shadowless(Transform look)
        {
            KwShipMaterials.Apply(look);
            foreach (MeshRenderer mesh in look.GetComponentsInChildren<MeshRenderer>(true))
            {
                mesh.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
        }

        public static void Retie(KwSeaShip ship, KwBpPiece mast)
        {
            // The old fitting is retired before the new one is laid, so the lookup by name and
            // position cannot return the old one.
            Gone(KwSeaRigLayers.Fitting(ship.Fittings, mast));
            KwShipFittings.Sail(ship.Fittings, mast); // the rigging is laid again to the new yard
        }

        // Lays every bowsprit that was not remade again and returns their indices.
        public static List<int> Bowsprits(KwSeaShip ship, HashSet<int> remade)
        {
            List<int> untouched = new List<int>();
            for (int i = 0; i < ship.Blueprint.Pieces.Count; i++)
            {
                KwBpPiece piece = ship.Blueprint.Pieces[i];
                // A bowsprit's jib stay is laid against the whole blueprint, so every bowsprit not
                // remade is laid again after a change elsewhere.
                if (piece.Prefab != "KW_gen_bowsprit" || remade.Contains(i))
                {
                    continue;
                }

                // The index is recorded even when the ship is not drawn, so callers get the same
                // list either way.
                untouched.Add(i);
                if (KwShipBody.Drawn)
                {
                    Gone(KwSeaRigLayers.Fitting(ship.Fittings, piece));
                    KwShipJibs.Add(ship.Fittings, ship.Blueprint, piece);
                }
            }
            return untouched;
        }

        // The fitting on one piece's point.
        public static Transform Fitting(Transform fittings, KwBpPiece piece)
        {
            // Anything other than a sail or a bowsprit has no fitting, and null is returned
            // without searching.
            string name = piece.Prefab == "KW_gen_sail" ? KwSeaRigLayers.SailFitting
                : piece.Prefab == "KW_gen_bowsprit" ? KwSeaRigLayers.SpritFitting
                : null;
            if (name == null)
            {
                return null;
            }

            foreach (Transform fitting in fittings)
            {
                // Matched by name and by position within 0.01 units (0.0001 squared), so two
                // fittings of one kind are told apart by where they stand.
                if (fitting.name == name && (fitting.localPosition - piece.Position).sqrMagnitude < 0.0001f)
                {
                    return fitting;
                }
            }
            return null;
        }

        // Destroy comes later on the tick, so rename now: Find must not mistake the dying gear for work still out.
        private static void Gone(Transform fitting)
        {
            if (fitting != null)
            {
                // The suffix means Fitting no longer matches this object by name, even before
                // Destroy takes effect.
                fitting.name += "_gone";
                // Deactivated at once so it neither shows nor collides for the rest of the frame.
                fitting.gameObject.SetActive(false);
                Object.Destroy(fitting.gameObject);
            }
        }
    }
}
