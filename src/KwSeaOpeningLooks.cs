using System;
using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    public static class KwSeaOpeningLooks
    {
        // The holder the parts' meshes live in, one transform down from the
        // visual.
        public const string Holder = "parts";

        /// <summary>
        /// A one-entry cache of the deck chains: the ship, its version and the list built for them.
        /// </summary>
        private static ValueTuple<KwSeaShip, int, List<ValueTuple<Vector3, Vector3, KwDef>>> decks;

        public static void Build(KwSeaShip ship)
        {
            // Runs every step at once by draining the step sequence.
            foreach (bool step in Building(ship)) { }
        }

        // The parts' meshes drawn into the holder, one part a step, for every
        // part the sea openings take. The parts are drawn in document order.
        public static IEnumerable<bool> Building(KwSeaShip ship)
        {
            if (!KwShipBody.Drawn) yield break;
            List<ValueTuple<Vector3, Vector3, KwDef>> decks = Decks(ship);
            for (int i = 0; i < ship.Blueprint.Pieces.Count; i++)
            {
                KwBpPiece piece = ship.Blueprint.Pieces[i];
                // Pieces the sea openings do not take are skipped and cost no step; the loop index
                // stays the blueprint index.
                if (!KwSeaOpeningPart.Takes(piece)) continue;
                // A copy of the index for the closure, so the step draws the part it was made for
                // even if run later.
                int at = i;
                KwShipBody.Step("Broadside sea openings", () => Draw(ship, at, piece, decks));
                yield return true;
            }
        }

        // Draws again only the parts given, a part without a piece losing its
        // meshes, and returns the milliseconds spent.
        public static double Redraw(KwSeaShip ship, List<ValueTuple<int, KwBpPiece>> parts)
        {
            if (!KwShipBody.Drawn || parts.Count == 0) return 0;
            var watch = System.Diagnostics.Stopwatch.StartNew();
            List<ValueTuple<Vector3, Vector3, KwDef>> decks = Decks(ship);
            foreach (var part in parts)
                Draw(ship, part.Item1, part.Item2 != null && KwSeaOpeningPart.Takes(part.Item2) ? part.Item2 : null, decks);
            return watch.Elapsed.TotalMilliseconds;
        }

        // The deck chains meshed from a ship's blueprint, kept for one ship
        // and version and rebuilt when either changes.
        public static List<ValueTuple<Vector3, Vector3, KwDef>> Decks(KwSeaShip ship)
        {
            // Rebuilt when the ship or its version differs, or when nothing is cached yet.
            if (decks.Item1 != ship || decks.Item2 != ship.Version || decks.Item3 == null)
                decks = new ValueTuple<KwSeaShip, int, List<ValueTuple<Vector3, Vector3, KwDef>>>(
                    ship, ship.Version, KwSole.Decks(ship.Blueprint));
            return decks.Item3;
        }

        // The renderers a part's meshes drew, whatever they stand for now.
        public static List<Renderer> Renderers(KwSeaShip ship, int index)
        {
            return KwHoleLooks.Renderers(ship.Visual, index);
        }

        // A part's meshes and the material each takes, combined on their own
        // at the origin against the ship's keels and decks.
        public static List<ValueTuple<Material, Mesh>> Meshes(KwSeaShip ship, KwBpPiece piece,
                                                              List<ValueTuple<Vector3, Vector3, KwDef>> decks)
        {
            var made = new KwBpMeshSet { Keels = ship.Keels, Decks = decks };
            made.Add(piece, Vector3.zero);
            return made.Combine("KW_ship_part");
        }

        private static void Draw(KwSeaShip ship, int index, KwBpPiece piece,
                                 List<ValueTuple<Vector3, Vector3, KwDef>> decks)
        {
            Transform holder = HolderOf(ship.Visual);
            List<KwHolePart> drawn = new List<KwHolePart>();
            if (piece != null)
            {
            List<ValueTuple<Material, Mesh>> made =
                KwSeaOpeningPrepared.Take(ship, index, piece) ?? Meshes(ship, piece, decks);
            foreach (var part in made)
            {
                Material material = part.Item1;
                Mesh mesh = part.Item2;
                drawn.Add(Part(holder, index, material, mesh));
            }
            }
            // Called even when nothing was drawn, so an empty list hands over the part index with
            // no meshes.
            KwHoleLooks.Own(ship.Visual, index, drawn);
        }

        private static KwHolePart Part(Transform holder, int index, Material material, Mesh mesh)
        {
            GameObject made = new GameObject("part" + index)
            { layer = holder.gameObject.layer };
            made.transform.SetParent(holder, false);
            MeshFilter filter = made.AddComponent<MeshFilter>();
            filter.sharedMesh = mesh;
            MeshRenderer shown = made.AddComponent<MeshRenderer>();
            shown.sharedMaterial = material;
            shown.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            KwShipMaterials.Apply(made.transform);
            return new KwHolePart(filter, mesh);
        }

        private static Transform HolderOf(Transform visual)
        {
            // The holder is made once and found by name after that, so repeated draws share one
            // holder.
            Transform existing = visual.Find(Holder);
            if (existing != null) return existing;
            Transform holder = new GameObject(Holder)
            { layer = visual.gameObject.layer }.transform;
            holder.SetParent(visual, false);
            return holder;
        }
    }
}
