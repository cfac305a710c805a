/*
 * Builds the visible helm linkage under a rudder piece from its kit's lay and passes it, with the
 * blade, to the piece's KwRudderLinkage. Dress first takes away any earlier "link" child. For a
 * tiller it only records where the hand rests. For a line-steered lay it makes a fresh "link"
 * holder carrying the helm mesh at the lay's pivot and, for each side, a rod mesh or a two-point
 * rope from the yoke to the helm. Every position is passed through KwMesh.ToUnity and kept in a
 * KwRudderLinkParts.
 */
using UnityEngine;

namespace Broadside
{
    /// <summary>
    /// A rudder's helm linkage: the helm on its pivot and a rod or rope on
    /// each side from the yoke to it.
    /// </summary>
    public static class KwRudderLink
    {
        public const string Name = "link";
        public const string HelmName = "helm";

        private const float RopeWidth = 0.022f;

        /// Rebuilds the piece's linkage from the kit's lay; a plain rudder's
        /// old linkage is taken away.
        public static void Dress(GameObject piece, KwRudderKit kit, Transform blade)
        {
            // Clearing first keeps a re-dress from leaving two linkages. For any kind other than
            // Tiller or Lines, nothing else is built, so no "link" child remains.
            Clear(piece.transform);
            KwRudderLay lay = kit.Lay;
            // Only Tiller and Lines lays are Steered. For the other kinds, Helm stays null and the
            // side arrays keep their default entries.
            var parts = new KwRudderLinkParts { Steered = lay.Steered };
            if (lay.Kind == KwRudderHelm.Tiller)
            {
                // The tiller's hand is measured from the rudder's pivot and lowered by Drop.
                parts.Hand = KwMesh.ToUnity(lay.Grip - kit.Pivot - Drop);
            }
            else if (lay.Kind == KwRudderHelm.Lines)
            {
                Lines(Holder(piece.transform), kit, parts);
            }
            (piece.GetComponent<KwRudderLinkage>() ?? piece.AddComponent<KwRudderLinkage>()).Set(blade, parts);
        }

        /// <summary>
        /// Drop is 1 - 0.88 = 0.12 straight down, so the hand rests 0.12 below the grip height.
        /// </summary>
        private static Vector3 Drop => new Vector3(0f, 0f, KwRudderLay.GripHeight - KwRudderLay.Hand);

        private static void Clear(Transform piece)
        {
            Transform old = piece.Find(Name);
            if (old == null) return;
            // Destroy only takes effect at the end of the frame. Renaming and deactivating first
            // keeps a Find(Name) later in the same frame from returning the dying linkage.
            old.name = "link_old";
            old.gameObject.SetActive(false);
            Object.Destroy(old.gameObject);
        }

        private static Transform Holder(Transform piece)
        {
            // The holder takes the piece's layer, and each child below copies it from the holder
            // in turn.
            var link = new GameObject(Name) { layer = piece.gameObject.layer }.transform;
            link.SetParent(piece, false);
            return link;
        }

        /// The helm, then per side a rod where the tier has one and a rope
        /// otherwise, from the yoke to the pivot.
        private static void Lines(Transform link, KwRudderKit kit, KwRudderLinkParts parts)
        {
            KwRudderLay lay = kit.Lay;
            parts.Helm = Helm(link, kit);
            // For lines, the hand is measured from the helm's own pivot: the handle's 0.6 forward
            // and 0.12 down.
            parts.Hand = KwMesh.ToUnity(new Vector3(KwRudderLay.Handle, 0f, 0f) - Drop);
            for (int side = 0; side < 2; side++)
            {
                // Side 0 is the +Half side and side 1 the -Half side, and the two-slot arrays in
                // KwRudderLinkParts use the same index.
                Vector3 arm = new Vector3(0f, side == 0 ? lay.Half : -lay.Half, 0f);
                // YokeEnds are kept relative to the rudder's pivot and DeckEnds relative to the
                // helm's pivot, while the rod or rope below spans the absolute yoke and pin
                // points.
                parts.YokeEnds[side] = KwMesh.ToUnity(arm + new Vector3(0f, 0f, kit.YokeZ));
                parts.DeckEnds[side] = KwMesh.ToUnity(arm);
                Vector3 yoke = kit.Pivot + arm + new Vector3(0f, 0f, kit.YokeZ);
                Vector3 pin = lay.Pivot + arm;
                // Only one of Rods or Lines is filled for a side, depending on whether the tier
                // has a rod look; the other entry stays null.
                if (kit.Tier.Rod != null)
                    parts.Rods[side] = Rod(link, "rod" + side, kit.Tier.Rod.Value, yoke, pin);
                else
                    parts.Lines[side] = Rope(link, "line" + side, yoke, pin);
            }
        }

        /// The helm's mesh, placed at the lay's pivot.
        private static Transform Helm(Transform link, KwRudderKit kit)
        {
            Transform go = Part(link, HelmName, KwMesh.ToUnity(kit.Lay.Pivot));
            (Mesh mesh, Material[] mats) = kit.CombinedHelm(kit.Tier.Prefab + "_helm");
            go.GetComponent<MeshFilter>().sharedMesh = mesh;
            go.GetComponent<MeshRenderer>().sharedMaterials = mats;
            return go;
        }

        private static Transform Rod(Transform link, string name, KwLook look, Vector3 yoke, Vector3 deck)
        {
            Transform go = Part(link, name, KwMesh.ToUnity(yoke));
            var builder = new MeshBuilder(Vector3.zero);
            // The rod is placed at the yoke and its mesh runs along deck - yoke, so it ends at the
            // pin.
            KwRudderLinkShapes.Rod(builder, deck - yoke);
            go.GetComponent<MeshFilter>().sharedMesh = builder.ToMesh("kw_rudder_" + name);
            Material mat = KwTierMaterials.Of(look);
            // When the look has no material, the renderer keeps the one it was created with.
            if (mat != null) go.GetComponent<MeshRenderer>().sharedMaterial = mat;
            return go;
        }

        /// A child of the link, in the piece's own frame, carrying a mesh
        /// filter, a renderer and a mesh owner.
        private static Transform Part(Transform link, string name, Vector3 at)
        {
            var go = new GameObject(name) { layer = link.gameObject.layer };
            go.transform.SetParent(link, false);
            go.transform.localPosition = at;
            go.AddComponent<MeshFilter>();
            go.AddComponent<MeshRenderer>();
            go.AddComponent<KwMeshOwner>();
            return go.transform;
        }

        private static LineRenderer Rope(Transform link, string name, Vector3 yoke, Vector3 deck)
        {
            var go = new GameObject(name) { layer = link.gameObject.layer };
            go.transform.SetParent(link, false);
            var line = go.AddComponent<LineRenderer>();
            // Local space keeps the rope's two ends in the holder's frame, so the rope moves with
            // the piece.
            line.useWorldSpace = false;
            line.widthMultiplier = RopeWidth;
            line.textureMode = LineTextureMode.Tile;
            line.numCapVertices = 2;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // Sail rope is used when it is loaded, leather otherwise; if neither exists, the line
            // keeps its default material.
            Material rope = KwSailCloth.Rope != null ? KwSailCloth.Rope : KwTierMaterials.Of(KwLook.Leather);
            if (rope != null) line.sharedMaterial = rope;
            line.positionCount = 2;
            line.SetPosition(0, KwMesh.ToUnity(yoke));
            line.SetPosition(1, KwMesh.ToUnity(deck));
            return line;
        }
    }

    /// What the linkage was built from, in the piece's own frame.
    public sealed class KwRudderLinkParts
    {
        public Transform Helm { get; set; }
        public Vector3 Hand { get; set; }
        public bool Steered { get; set; }
        public Vector3[] YokeEnds { get; } = new Vector3[2];
        public Vector3[] DeckEnds { get; } = new Vector3[2];
        public LineRenderer[] Lines { get; } = new LineRenderer[2];
        public Transform[] Rods { get; } = new Transform[2];
    }
}
