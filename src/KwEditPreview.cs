using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    // The ship as it would be with the changed lines made, without making it:
    // one mesh per material, built through what builds the real pieces, shown
    // until something changes or the window closes. Kept apart from KwPreview,
    // which shows a tool's own preview while one is being set up.
    public static class KwEditPreview
    {
        // How far around the ship decks are looked for
        private const float DeckReach = 60f;

        private static readonly int SpanHash = "kw_span".GetStableHashCode();
        private static readonly string DeckPrefab = "KW_gen_deck";
        private static readonly List<Mesh> meshes = new List<Mesh>();
        private static GameObject shown;
        private static string key = "";

        public static void Show(string next, List<KwEditPlan> plans, string tool)
        {
            // The same key with the preview still shown means nothing has changed, so no meshes
            // are rebuilt.
            if (next == key && shown != null) return;
            Clear();

            // Everything is built around the first plan's piece, the clicked part; with that piece
            // gone there is no preview.
            var anchor = plans.Count > 0 && plans[0].Target.Piece != null ? plans[0].Target.Piece.transform : null;
            if (anchor == null) return;

            // The key is set only once an anchor exists, so a failed show is tried again on the
            // next change.
            key = next;
            shown = new GameObject("KwEditPreview");
            shown.transform.position = anchor.position;
            foreach (var (material, mesh) in Looks(plans, anchor.position, tool))
                Part(material, mesh);
        }

        public static void Clear()
        {
            key = "";
            if (shown != null)
                Object.Destroy(shown);
            shown = null;
            // The meshes are made for the preview and owned by it, so they are destroyed with it
            // and not left behind.
            foreach (var mesh in meshes)
                if (mesh != null)
                    Object.Destroy(mesh);
            meshes.Clear();
        }

        // The meshes of every planned part, each built where its piece stands
        // plus its shift; planking is built over the decks nearby, and deck holes
        // are read from the piece that stands there
        private static List<(Material, Mesh)> Looks(List<KwEditPlan> plans, Vector3 anchor, string tool)
        {
            var placed = new Dictionary<KwBpPiece, Transform>();
            var meshes = new KwBpMeshSet { Shut = true, Keels = KwKeelLines.World() };
            // Holes come from the standing piece of the same part, so the preview cuts the holes
            // the real deck has.
            meshes.DeckHoles = (piece, def) => placed.TryGetValue(piece, out var standing) && standing != null
                ? KwDeckHoles.For(standing, def) : new List<Rect>();
            if (tool == "planking")
                meshes.Decks = Decks(anchor);

            foreach (var plan in plans)
            {
                var target = plan.Target.Piece;
                if (target == null) continue;
                var piece = new KwBpPiece(Utils.GetPrefabName(target.gameObject), target.transform.position + plan.Shift, target.transform.rotation, Data(plan));
                // Keyed by the built piece, so the hole lookup finds the transform the piece was
                // built from.
                placed[piece] = target.transform;
                meshes.Add(piece, anchor);
            }

            return meshes.Combine("KW_edit_preview");
        }

        private static List<KwBpValue> Data(KwEditPlan plan)
        {
            return new List<KwBpValue>
            {
                new KwBpValue(SpanHash, plan.Text),
                new KwBpValue(KwBiomeTiers.Hash, (plan.Tier ?? plan.Target.Tier).Id),
            };
        }

        // The decks near the ship, each with its position, facing and deck
        // definition
        private static List<(Vector3, Vector3, KwDef)> Decks(Vector3 near)
        {
            var decks = new List<(Vector3, Vector3, KwDef)>();
            var around = new List<Piece>();
            Piece.GetAllPiecesInRadius(near, DeckReach, around);
            foreach (var piece in around)
            {
                var data = piece != null && Utils.GetPrefabName(piece.gameObject) == DeckPrefab ? piece.GetComponent<ZNetView>()?.GetZDO() : null;
                // Decks whose saved line does not parse are left out, not treated as empty.
                if (data != null && KwSpan.TryParse(data.GetString("kw_span", ""), out var span))
                    decks.Add((piece.transform.position, piece.transform.forward, span.Def("deck")));
            }
            return decks;
        }

        private static void Part(Material material, Mesh mesh)
        {
            meshes.Add(mesh);
            var part = new GameObject(material.name);
            part.transform.SetParent(shown.transform, false);
            part.AddComponent<MeshFilter>().sharedMesh = mesh;
            part.AddComponent<MeshRenderer>().sharedMaterial = material;
        }
    }
}
