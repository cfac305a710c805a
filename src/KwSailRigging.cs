using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    // Draws what the sails are slung with.  The recipe is the maths, this only puts it on screen.
    public static class KwSailRigging
    {
        public const string RopesName = "ropes";
        public const string BoltName = "boltrope";

        // Fine for slack lines, firm for what is made fast.
        internal const float Thin = 0.028f;
        internal const float Stout = 0.04f;

        // Only what is made fast is drawn here.  What hangs with the sail is drawn with it, so it
        // does not draw itself a step behind.
        public static void Rig(Transform piece, List<KwSailLayout> sails, Material rope)
        {
            var parent = Child(piece, RopesName);
            // Lines made fast are drawn once here; the moving ones are still run through at full
            // hoist so their ties join the plan.
            var plan = KwRigState.Fresh(piece, sails);
            foreach (var line in KwRigRopes.Fixed(plan, sails))
                Line(parent, line.Name, rope, line.Width, line.Points);
            for (int i = 0; i < sails.Count; i++)
                KwRigRopes.Moving(plan, sails, i, 1f);
            // Ties are drawn after the moving lines, which add to the plan.
            KwTieLook.Draw(parent, plan.Ties, "kw_ties");
        }

        public static void Follow(Transform piece, List<KwSailLayout> sails, int i, float f, Material rope)
        {
            foreach (var line in KwRigRopes.Moving(KwRigState.Of(piece, sails), sails, i, f))
                Keep(piece, line.Name, rope, line.Points);
        }

        // Recreates a line that is not there, and moves one that is still there.
        private static void Keep(Transform piece, string name, Material rope, List<Vector3> kit)
        {
            var found = piece.Find(name);
            if (found == null)
            {
                // A recreated line is always thin, whatever width the recipe gave.
                Line(piece, name, rope, Thin, kit);
                return;
            }
            Set(found.GetComponent<LineRenderer>(), kit);
        }

        public static void Bolt(Transform cloth, KwSailLayout s, float f, Material rope)
        {
            var found = cloth.Find(BoltName);
            // Worn cloth gets no boltrope, and any left from before is removed.
            if (KwSailWear.Worn(s.Spec.Cloth))
            {
                if (found != null)
                    Object.Destroy(found.gameObject);
                return;
            }
            if (found == null)
            {
                Line(cloth, BoltName, rope, 0.022f, KwSailCanvas.Edge(s, f));
                return;
            }
            Set(found.GetComponent<LineRenderer>(), KwSailCanvas.Edge(s, f));
        }

        // A rope hanging between two points, bowed a little over its length.
        internal static List<Vector3> Sag(Vector3 a, Vector3 c)
        {
            var kit = new List<Vector3>();
            float sag = SagOf((c - a).magnitude);
            for (int i = 0; i <= 6; i++)
                kit.Add(Hanging(a, c, i / 6f, sag));
            return kit;
        }

        /// <summary>
        /// Two percent of the span: a 5 metre rope bows 0.1 metres at its middle.
        /// </summary>
        internal static float SagOf(float length) => length * 0.02f;

        internal static Vector3 Hanging(Vector3 a, Vector3 c, float t, float sag)
        {
            // 4t(1-t) is a parabola that peaks at 1 when t is 0.5, so the full sag falls midway
            // and none at the ends.
            return Vector3.Lerp(a, c, t) - new Vector3(0f, 0f, sag * 4f * t * (1f - t));
        }

        // Renamed before it is destroyed, because Object.Destroy is deferred to the end of the
        // frame and the new ropes are found by the same name.
        private static Transform Child(Transform parent, string name)
        {
            var old = parent.Find(name);
            if (old != null)
            {
                old.name = name + "_gone";
                Object.Destroy(old.gameObject);
            }
            var child = new GameObject(name) { layer = parent.gameObject.layer }.transform;
            child.SetParent(parent, false);
            return child;
        }

        internal static GameObject Line(Transform parent, string name, Material rope, float width, List<Vector3> kit)
        {
            // Takes the parent's layer so the rope renders and collides with the piece.
            var o = new GameObject(name) { layer = parent.gameObject.layer };
            o.transform.SetParent(parent, false);
            var line = o.AddComponent<LineRenderer>();
            line.useWorldSpace = false;
            // Drawn in the piece's local units, so the mast's own scale carries the rope too.
            line.widthMultiplier = width;
            line.textureMode = LineTextureMode.Tile;
            line.numCapVertices = 2;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // Without a rope material the renderer keeps its default one.
            if (rope != null)
                line.sharedMaterial = rope;
            Set(line, kit);
            return o;
        }

        internal static void Set(LineRenderer line, List<Vector3> kit)
        {
            // The point count is set first so every index that follows is in range.
            line.positionCount = kit.Count;
            for (int i = 0; i < kit.Count; i++)
                line.SetPosition(i, KwMesh.ToUnity(kit[i]));
        }
    }
}
