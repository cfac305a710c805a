using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    // The hung anchor, drawn: the fairlead's meshes on the windlass, and the cable that
    // runs from the windlass out through the fairlead.
    //
    // The wooden chock gets the deck planks of the hull's tier; the steel gets the metal
    // of that tier; the pipe's throat gets black metal.
    public static class KwAnchorLook
    {
        public const string FairleadName = "kw_fairlead";
        public const string CableName = "kw_cable";

        // The metal of the fittings by the biome of the hull's tier.
        private static readonly Dictionary<string, KwLook> Metals = new()
        {
            { "meadows", KwLook.Planks }, { "blackforest", KwLook.Bronze },
            { "swamp", KwLook.Iron }, { "mountains", KwLook.Silver },
            { "plains", KwLook.BlackMetal }, { "mistlands", KwLook.BlackMetal },
            { "ashlands", KwLook.Flametal },
        };

        // The chock or pipe, the arm and the eye, built from the plan.
        public static GameObject Fairlead(Transform windlass, KwAnchorLead lead)
        {
            // The fairlead takes the windlass's layer.
            GameObject holder = new GameObject(FairleadName) { layer = windlass.gameObject.layer };
            // The local pose is kept, because the meshes are built in windlass-local coordinates.
            holder.transform.SetParent(windlass, false);

            MeshBuilder wood = new MeshBuilder(Vector3.zero), metal = new MeshBuilder(Vector3.zero),
                dark = new MeshBuilder(Vector3.zero);
            KwAnchorLeadShapes.Draw(lead, wood, metal, dark);

            KwBiomeTier tier = KwBiomeTiers.Of(lead.Spot.Hull.Piece.Data);
            Part(holder.transform, "wood", wood, KwBiomeLooks.For(KwPart.Deck, tier) ?? KwPrefabs.Planks);
            Part(holder.transform, "metal", metal, KwTierMaterials.Of(Metals.TryGetValue(tier.Id, out KwLook look) ? look : KwLook.Iron));
            // The chock never draws into `dark`, so the throat part is added only for a pipe.
            if (lead.Spot.Pipe) Part(holder.transform, "throat", dark, KwTierMaterials.Of(KwLook.BlackMetal));
            return holder;
        }

        private static void Part(Transform holder, string name, MeshBuilder b, Material material)
        {
            GameObject go = new GameObject(name) { layer = holder.gameObject.layer };
            go.transform.SetParent(holder, false);
            go.AddComponent<MeshFilter>().sharedMesh = b.ToMesh("kw_fairlead_" + name);
            MeshRenderer mr = go.AddComponent<MeshRenderer>();
            // With no material, the renderer keeps its default.
            if (material != null) mr.sharedMaterial = material;
        }

        // The cable, a line in world space under the windlass.
        public static LineRenderer Cable(Transform windlass)
        {
            GameObject holder = new GameObject(CableName) { layer = windlass.gameObject.layer };
            holder.transform.SetParent(windlass, false);
            LineRenderer line = holder.AddComponent<LineRenderer>();
            // The positions are world space, which is why Set converts the kit points with
            // TransformPoint.
            line.useWorldSpace = true;
            line.widthMultiplier = 0.045f;
            line.textureMode = LineTextureMode.Tile;
            line.numCapVertices = 2;
            line.numCornerVertices = 2;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            if (KwSailCloth.Rope != null) line.sharedMaterial = KwSailCloth.Rope;
            return line;
        }

        public static void Set(LineRenderer line, Transform windlass, List<Vector3> kit, Vector3? last = null)
        {
            // There is one extra position for `last`. That point is already in world space and is
            // set as given.
            line.positionCount = kit.Count + (last != null ? 1 : 0);
            for (int i = 0; i < kit.Count; i++) line.SetPosition(i, windlass.TransformPoint(kit[i].ToUnity()));
            if (last is Vector3 end) line.SetPosition(kit.Count, end);
        }

        // Where the anchor hangs by the plan, and where it goes when stowed.
        public static void Hang(Transform anchor, KwAnchorLead lead)
            => anchor.SetLocalPositionAndRotation(lead.Ring.ToUnity(), Quaternion.LookRotation(lead.Stock.ToUnity(), lead.Up.ToUnity()));

        public static void Stow(Transform anchor)
            => anchor.SetLocalPositionAndRotation(KwAnchor.Stowed.ToUnity(), Quaternion.identity);
    }
}
