using System;
using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    public static class KwSeaOpeningGhost
    {
        /// <summary>
        /// Stands a preview of a part as it will look after this edit, hiding the part's own
        /// renderers while it shows.
        /// </summary>
        public static void Stand(KwPartCut cut, KwSeaOpeningPart part, bool all, float open,
                                 List<GameObject> stood, Action<Renderer> off)
        {
            KwSeaShip ship = KwOpeningReads.Sea?.Ship;
            string text = cut.Site.Text(cut.Openings);
            // With no ship, no text for the openings, or the hull not yet drawn, nothing is stood
            // and nothing is recorded.
            if (ship == null || text == null || !KwShipBody.Drawn) return;

            GameObject root = new GameObject("KW_opening_ghost")
            { layer = ship.Visual.gameObject.layer };
            root.transform.SetParent(ship.Visual, false);
            stood.Add(root);

            // The part as it will stand with this edit, shown by the hull's own
            // part meshes rather than by a built piece, so the preview costs no
            // ZNetView.
            KwBpPiece asText = KwSeaPiece.With(part.Piece, text, null);
            Body(root.transform, ship, part.Index, asText);

            // With all set, every opening's leaf is shown; otherwise only the openings the cut is
            // showing.
            string keeps = all ? text
                : cut.Site.Text(cut.Shown.ConvertAll(s => s.Item2));
            if (keeps != null) Leaves(root.transform, part, cut.Site, keeps, open);

            // Remembered so that Keep re-reads the very piece it stood.
            standing.Add((ship, part.Index, asText, all));
            Conceal(ship, part.Index, all, off);
        }

        // The parts stood, for Keep to conceal and keep prepared.
        private static readonly List<ValueTuple<KwSeaShip, int, KwBpPiece, bool>> standing
            = new List<ValueTuple<KwSeaShip, int, KwBpPiece, bool>>();

        // Keeps each stood part's own renderers hidden and its prepared mesh
        // fresh; false once a ship is gone.
        public static bool Keep(Action<Renderer> off)
        {
            foreach (var stood in standing)
            {
                KwSeaShip ship = stood.Item1;
                int index = stood.Item2;
                KwBpPiece piece = stood.Item3;
                bool all = stood.Item4;
                // Any gone ship stops the whole pass and reports false, leaving later entries
                // untouched.
                if (ship == null) return false;
                Conceal(ship, index, all, off);
                // Touching the prepared meshes each pass keeps them ready for the very piece the
                // preview stood.
                KwSeaOpeningPrepared.Touch(ship, index, piece);
            }
            return true;
        }

        /// <summary>
        /// Clears the list of stood parts; the preview objects themselves stay in the stood list
        /// passed to Stand.
        /// </summary>
        public static void Forget() { standing.Clear(); }

        // The part as it stands with this edit, drawn from its prepared
        // meshes, each with the material it takes.
        private static void Body(Transform root, KwSeaShip ship, int index, KwBpPiece piece)
        {
            foreach (var part in KwSeaOpeningPrepared.For(ship, index, piece))
            {
                GameObject made = new GameObject("body")
                { layer = root.gameObject.layer };
                made.transform.SetParent(root, false);
                made.AddComponent<MeshFilter>().sharedMesh = part.Item2;
                MeshRenderer shown = made.AddComponent<MeshRenderer>();
                shown.sharedMaterial = part.Item1;
                // The preview casts no shadow, like the parts drawn in KwSeaOpeningLooks.
                shown.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
            KwShipMaterials.Apply(root);
        }

        // The boards standing in the holes as stood, wrapped like a real
        // opening's leaves.
        private static void Leaves(Transform root, KwSeaOpeningPart part, KwOpeningSite site,
                                   string text, float open)
        {
            Transform leaves = new GameObject("leaves")
            { layer = root.gameObject.layer }.transform;
            leaves.SetParent(root, false);
            // The plane this part stands on in the mesh's own space, whatever
            // seat a plank wall posed on when it was cut.
            leaves.SetLocalPositionAndRotation(part.Piece.Position, part.Piece.Rotation);
            KwOpeningGhostLooks.Leaves(leaves, site, text, open, part.Seat);
        }

        private static void Conceal(KwSeaShip ship, int index, bool all, Action<Renderer> off)
        {
            KwSeaOpeningLooks.Renderers(ship, index).ForEach(r => off(r));
            // The fitted openings are hidden only when the preview shows every leaf; otherwise
            // they stay in view.
            Transform shown = all ? ship.Fittings.Find("openings" + index) : null;
            if (shown != null)
                foreach (Renderer r in shown.GetComponentsInChildren<Renderer>())
                    off(r);
        }
    }
}
