using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;

namespace Broadside {
    // What a mast, a ladder or a bowsprit costs: the material list comes from the saved text
    // itself, so any length still says what it comes to. Never half a piece.
    public static class KwRigCost {
        // Masts cost at least two wood.
        private const string Wood = "Wood";
        private const int LeastMast = 2;
        private const int NestWood = 6;
        private const int TopWood = 8;
        // Square metres of sail per piece of cloth.
        private const float SailArea = 2f;

        public static List<(string Item, int Amount)> Ladder(string saved) {
            List<(string Item, int Amount)> cost = new List<(string Item, int Amount)>();
            if (KwLadder.TryLength(saved, out float length)) { cost.Add((Wood, Amount(length, 1))); }
            return cost;
        }

        // A wood per metre of mast, and for each sail its cloth per SailArea square metres; then
        // the tops.
        public static List<(string Item, int Amount)> Mast(string saved) {
            List<(string Item, int Amount)> cost = new List<(string Item, int Amount)>();
            if (!KwMastSpec.TryParse(saved, out KwMastSpec mast)) { return cost; }
            cost.Add((Wood, Amount(mast.Mast, LeastMast)));
            // Each sail's cloth is added to the list by item kind, so sails of the same cloth
            // share one entry.
            foreach (KwSailSpec sail in mast.Sails) { KwBpCost.Add(cost, KwSailCloth.Item(sail.Cloth), Amount(sail.Area / SailArea, 1)); }
            Tops(cost, mast);
            return cost;
        }

        // A nest and a top cost wood; a pennant one cloth, of the first sail's kind when it is
        // cloth, linen otherwise.
        private static void Tops(List<(string Item, int Amount)> cost, KwMastSpec mast) {
            KwMastTops tops = mast.Tops;
            KwBpCost.Add(cost, Wood, (tops.Nest ? NestWood : 0) + (tops.HasTop ? TopWood : 0));
            // Any pennant other than "cloth", or a cloth pennant on a mast with no sails, is
            // linen.
            if (tops.HasPennant) { KwBpCost.Add(cost, KwSailCloth.Item(tops.Pennant == "cloth" && mast.Sails.Count > 0 ? mast.Sails[0].Cloth : "linen"), 1); }
        }

        // The spar's length in wood and one more for each jib its stay takes, and the cloth of
        // each jib by its area.
        public static List<(string Item, int Amount)> Bowsprit(KwBlueprint blueprint, KwBpPiece piece) {
            List<(string Item, int Amount)> cost = new List<(string Item, int Amount)>();
            if (!KwBowsprit.TryParse(KwShipParts.Saved(piece), out KwBowsprit spar)) { return cost; }
            KwJibStay stay = KwJibStay.InBlueprint(blueprint, piece);
            List<KwJibCut> jibs = stay != null ? KwJibPlan.Of(spar, stay) : new List<KwJibCut>();
            // A spar costs at least two wood, plus one for each jib; without a stay there are no
            // jibs.
            cost.Add((Wood, Amount(spar.Length, 2) + jibs.Count));
            foreach (KwJibCut jib in jibs) { KwBpCost.Add(cost, KwSailCloth.Item(spar.Cloth), Amount(jib.Area / SailArea, 1)); }
            return cost;
        }

        /// <summary>
        /// The thousandth taken off keeps float noise from costing an extra piece: 3.0004 m gives
        /// 3, 3.01 m gives 4.
        /// </summary>
        private static int Amount(float share, int least) => Mathf.Max(least, Mathf.CeilToInt(share - 0.001f));
    }

    // The Broadside Blueprint Table's model: loaded from the mod's own bundle and dressed in the
    // material of the game workbench's body. What is not found is left undressed.
    public static class KwTableModel {
        private const string Bundle = "kw_bptable";
        private const string Asset = "kw_bptable";
        private const string Workbench = "piece_workbench";

        // The workbench renderer whose material the table borrows.
        private const string BodyRenderer = "high";

        // How glossy the borrowed wood is made.
        private const float Gloss = .1f;

        // How glossy the metal fittings are made.
        private const float MetalGloss = .62f;

        private static GameObject source;
        private static bool tried;

        // The model, parented to the piece on the piece's layer, dressed where rendering is
        // possible. Null when the bundle carries nothing.
        public static GameObject Wear(ZNetScene scene, GameObject piece) {
            // The static field is named in full, since the local variable shadows it.
            GameObject source = KwTableModel.Source();
            if (source == null) { return null; }
            GameObject model = UnityEngine.Object.Instantiate(source, piece.transform, false);
            model.name = "model";
            SetLayer(model.transform, piece.layer);
            // Where nothing can be rendered the model keeps its bundle's materials.
            if (KwIcons.CanRender) { KwTableModel.Dress(model, scene.GetPrefab(KwTableModel.Workbench)); }
            KwPrefabs.Anchor(model);
            return model;
        }

        // Loaded once and kept: instantiating it is a copy, not another load.
        private static GameObject Source() {
            if (tried) { return source; }
            // Set before loading, so a bundle that failed is not tried again; source stays null.
            tried = true;
            try { source = BundlePrefabs.EmbeddedBundle.Prefab(BundlePrefabs.EmbeddedBundle.Load(typeof(KwTableModel).Assembly, Bundle), Asset); }
            catch (Exception error) { Log.Warn("Broadside: the blueprint table's model did not load, it keeps its generated table: " + error.Message); }
            return source;
        }

        private static void Dress(GameObject model, GameObject workbench) {
            Material wood = BundlePrefabs.GameMaterials.Borrow(workbench, BodyRenderer);
            if (wood == null) {
                Log.Warn("Broadside: no piece_workbench body material; the blueprint table wears its bundle's placeholder.");
                return;
            }
            foreach (Renderer renderer in model.GetComponentsInChildren<Renderer>(true)) {
                renderer.sharedMaterials = Array.ConvertAll(renderer.sharedMaterials, placeholder =>
                    placeholder == null ? wood : Dressed(wood, placeholder));
            }
        }

        // The workbench's wood with the placeholder's finish and metal.
        private static Material Dressed(Material wood, Material placeholder)
            => BundlePrefabs.GameMaterials.Metal(BundlePrefabs.GameMaterials.Plain(BundlePrefabs.GameMaterials.Dress(wood, placeholder), Gloss), placeholder, MetalGloss);

        // Sets the layer on a part and everything under it.
        private static void SetLayer(Transform part, int layer) {
            part.gameObject.layer = layer;
            for (int i = 0; i < part.childCount; i++) { SetLayer(part.GetChild(i), layer); }
        }
    }
}
