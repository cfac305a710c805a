using UnityEngine;

namespace Broadside
{
    /// <summary>The dock tool's piece, with a small wood dock as its model and icon.</summary>
    public static class KwPierToolLook
    {
        private const int Reach = 5;

        public static GameObject Make(GameObject source, CraftingStation bench)
        {
            // KwPierTool matches on this name to take over placement.
            GameObject prefab = BundlePrefabs.PrefabBench.Copy(source, "BS_tool_pier");
            KwPrefabs.Strip(prefab);

            // A small wood dock as the model.
            GameObject model = KwPierPrefabs.Model(prefab);
            var mesh = new KwPierMesh();
            // The Wood kind, so the model takes the KwPierRough path.
            KwPierShape.Build(mesh, Sample(), KwPierKinds.Wood);
            model.GetComponent<MeshFilter>().sharedMesh = mesh.ToMesh("bs_tool_pier");
            Material wood = KwPierLooks.Of(KwPierKinds.Wood);  // Null before the kind has its own, and the shared material is then kept.
            if (wood != null) { model.GetComponent<MeshRenderer>().sharedMaterial = wood; }
            KwPrefabs.Anchor(model);

            Piece piece = prefab.GetComponent<Piece>();
            KwPierPrefabs.Configure(piece, "Dock tool", bench);
            piece.m_description = KwPierWords.Description;

            piece.m_canRotate = false;
            piece.m_extraPlacementDistance = Reach;

            WearNTear wear = prefab.GetComponent<WearNTear>();
            // The same model serves every wear state, so damage never swaps the look.
            wear.m_new = model;
            wear.m_worn = model;
            wear.m_broken = model;

            wear.m_wet = null;
            wear.m_fragmentRoots = null;
            KwIcons.RenderAll(new[] { prefab });
            return prefab;
        }

        /// <summary>A fixed short dock for the tool's model.</summary>
        private static KwPierSpec Sample()
        {
            // Two stations 1.4 m apart, with 1.2 m of depth under both sides.
            return new KwPierSpec(1.4f, 1.6f, false, 7, new[] { new Vector2(1.2f, 1.2f), new Vector2(1.2f, 1.2f) });
        }

    }
}
