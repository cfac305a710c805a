using UnityEngine;

namespace Broadside
{
    // The rig's look: mast, spars, blocks and lashings.
    public static class KwSailShapes
    {
        // When set, the booms are left off the rig and the lacing off the lashings.
        internal static bool LooseBooms;

        public static KwDef Rig(KwMastSpec mast) => new KwDef("KW_gen_sail", "Mast and sail", "sail")
        {
            Wood = true,
            Shape = b => RigShape(b, mast),
        };

        // The mast on its step, its top, and every sail's spars and blocks.
        private static void RigShape(MeshBuilder b, KwMastSpec mast)
        {
            float mastR = KwSailLayout.RadiusOf(mast.Mast);
            float top = mast.Mast;
            // A square step 0.12 wider than the mast all round and 0.15 deep.
            Solid.Box(b, new Vector3(-mastR - 0.12f, -mastR - 0.12f, 0f),
                new Vector3(mastR + 0.12f, mastR + 0.12f, 0.15f));
            // The mast starts 0.1 below the step so no gap shows, and narrows to 72 percent at the
            // top.
            KwRound.Taper(b, new Vector3(0f, 0f, -0.1f), new Vector3(0f, 0f, top), mastR, mastR * 0.72f, 8);
            KwRound.Taper(b, new Vector3(0f, 0f, top), new Vector3(0f, 0f, top + 0.07f), mastR * 0.95f, mastR * 0.95f, 8);
            var sails = KwSailLayout.Of(mast);
            for (int i = 0; i < sails.Count; i++)
            {
                var s = sails[i];
                if (s.Square)
                    Yard(b, s);
                else
                    Booms(b, s);
                // The squares share one block, drawn with the last of them.
                if (!s.Square || i == mast.Squares - 1)
                    Block(b, s.Block);
            }
            KwMastTopShapes.Shape(b, mast);
        }

        // Where the spar crosses the mast: the yard tapered out to each corner, and a ring about
        // the mast.
        private static void Yard(MeshBuilder b, KwSailLayout s)
        {
            float armLen = s.Width / 2f + 0.25f;    // past the leech, so there is a yardarm at each corner

            var axis = new Vector3(s.YardX, 0f, s.At);
            // Each arm tapers to 55 percent of the spar, one either side of the mast.
            KwRound.Taper(b, axis, axis + new Vector3(0f, armLen, 0f), s.Spar, s.Spar * 0.55f, 8);
            KwRound.Taper(b, axis, axis - new Vector3(0f, armLen, 0f), s.Spar, s.Spar * 0.55f, 8);
            // The ring sits just outside the mast, 0.6 of a spar thickness beyond its radius.
            KwRound.Ring(b, new Vector3(s.Spar * 0.5f, 0f, s.At), Vector3.forward,
                s.Radius + s.Spar * 0.6f, 0.035f, 10, 5);
        }

        // A boom, or the lacing that holds a sail to it, as a mesh of its own.
        public static Mesh Boom(KwSailLayout s, bool lacing)
        {
            var b = new MeshBuilder(Vector3.zero);
            if (lacing)
                Lace(b, s);
            else
                Spar(b, s);
            return b.ToMesh("KW_gen_sail" + (lacing ? "_lacing" : "_boom"));
        }

        // The boom runs from the mast out past the foot, tapered like the yard.
        private static void Spar(MeshBuilder b, KwSailLayout s)
        {
            // Runs aft from the mast surface to 0.2 past the foot.
            KwRound.Taper(b, new Vector3(-s.Radius, 0f, s.At), new Vector3(-s.Width - 0.2f, 0f, s.At), s.Spar, s.Spar * 0.7f, 8);
        }

        // The boom, unless the foot is loose, and the hoops up the luff.
        private static void Booms(MeshBuilder b, KwSailLayout s)
        {
            if (!LooseBooms)
                Spar(b, s);
            // Hoops start 0.35 up the luff and repeat every 0.6, stopping 0.05 short of its head.
            for (float x = s.At + 0.35f; x < s.At + Luff(s) - 0.05f; x += 0.6f)
                KwRound.Ring(b, new Vector3(0f, 0f, x), Vector3.forward, s.Radius + 0.05f, 0.03f, 10, 5);
        }

        // How far up the mast the sail's luff reaches.
        public static float Luff(KwSailLayout s)
        {
            // A gaff sail's luff is only three quarters of its height; the gaff carries the rest.
            return s.Spec.Shape == 2 ? s.Height * 0.75f : s.Height;
        }

        // A block where the tack meets the mast.
        private static void Block(MeshBuilder b, Vector3 at)
        {
            Solid.Box(b, at - new Vector3(0.04f, 0.035f, 0.08f), at + new Vector3(0.04f, 0.035f, 0.08f));
            KwRound.Taper(b, at - new Vector3(0f, 0.045f, 0f), at + new Vector3(0f, 0.045f, 0f), 0.05f, 0.05f, 10);
        }

        // The lashings of each square sail onto its yard and the lacing of the others to their
        // booms, as one mesh.
        public static Mesh Lashings(System.Collections.Generic.List<KwSailLayout> sails)
        {
            var b = new MeshBuilder(Vector3.zero);
            foreach (var s in sails)
            {
                if (s.Square)
                    Bind(b, s);
                else if (!LooseBooms)
                    Lace(b, s);
            }
            return b.ToMesh("KW_gen_sail_lashings");
        }

        private static void Bind(MeshBuilder b, KwSailLayout s)
        {
            // About one turn every 0.45 of width, with at least three: a 2 metre yard takes 4.
            int turns = Mathf.Max(3, Mathf.RoundToInt(s.Width / 0.45f));
            for (int i = 0; i < turns; i++)
            {
                // Each turn sits at the middle of an equal slice, so none fall at the very ends.
                float y = -s.Width / 2f + (i + 0.5f) * s.Width / turns;
                KwRound.Ring(b, new Vector3(s.YardX, y, s.At - s.Spar * 0.35f),
                    Vector3.up, s.Spar + 0.035f, 0.013f, 8, 4);
            }
        }

        private static void Lace(MeshBuilder b, KwSailLayout s)
        {
            // Lacing starts 0.45 from the mast and steps every 0.5 out toward the clew.
            for (float x = -0.45f; x > -s.Width; x -= 0.5f)
                KwRound.Ring(b, new Vector3(x, 0f, s.At + s.Spar * 0.35f),
                    Vector3.right, s.Spar + 0.03f, 0.013f, 8, 4);
        }

        // The spar carried by a gaff sail, one unit long, as a mesh of its own.
        public static Mesh GaffSpar(KwSailLayout s)
        {
            var b = new MeshBuilder(Vector3.zero);
            KwRound.Taper(b, Vector3.zero, new Vector3(1f, 0f, 0f), s.Spar * 0.9f, s.Spar * 0.6f, 8);
            return b.ToMesh("KW_gen_sail_gaff");
        }

        // The rig and its lashings combined into one mesh.
        public static Mesh Whole(KwMastSpec mast)
        {
            var sails = KwSailLayout.Of(mast);
            var list = new System.Collections.Generic.List<CombineInstance>
            {
                new CombineInstance { mesh = KwMesh.Build(Rig(mast), false), transform = Matrix4x4.identity },
                new CombineInstance { mesh = Lashings(sails), transform = Matrix4x4.identity },
            };
            // 32-bit indices so a large combined rig does not exceed the 65535 vertex limit of
            // 16-bit ones.
            var mesh = new Mesh { name = "KW_gen_sail_whole", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
            mesh.CombineMeshes(list.ToArray());
            foreach (var c in list)
                Object.Destroy(c.mesh);
            return mesh;
        }
    }
}
