using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    /// The tablet on the stern that names its ship.
    public static class KwNameBoard
    {
        public const string Prefab = "KW_nameboard";

        /// The key the name is stored under in the board's ZDO.
        public const string Key = "kw_name";

        public const int Longest = 32;

        /// <summary>
        /// Stable, so every client finds the name under the same ZDO key.
        /// </summary>
        public static readonly int Hash = StringExtensionMethods.GetStableHashCode(Key);

        public const float Face = 0.05f;

        /// Where lettering goes.
        public const float TextWide = 1.3f, TextHigh = 0.24f;
        private const float HalfWide = 0.7f;

        private const float HalfHigh = 0.18f;
        private const float Point = 0.12f;
        private const float Rim = 0.045f;
        private const float Raised = 0.018f;

        private static Material stain;

        public static IEnumerable<KwDef> All()
        {
            yield return new KwDef(Prefab, "Name board", "fitting") { Shape = Board, Wood = true, Setup = Setup };
        }

        /// One line, no longer than the longest name allowed.
        public static string Clean(string text)
        {
            // Line breaks and tabs become spaces, so the name stays on one line.
            string tight = (text ?? "").Replace("\r", " ").Replace("\n", " ").Replace("\t", " ").Trim();
            // Cutting at 32 can leave a space at the end, which is trimmed again.
            return tight.Length <= Longest ? tight : tight.Substring(0, Longest).Trim();
        }

        /// A pennant: pointed at both ends.
        private static Vector2[] Outline() => new[]
        {
            new Vector2(-HalfWide - Point, 0f), new Vector2(-HalfWide, -HalfHigh), new Vector2(HalfWide, -HalfHigh),
            new Vector2(HalfWide + Point, 0f), new Vector2(HalfWide, HalfHigh), new Vector2(-HalfWide, HalfHigh),
        };

        private static void Board(MeshBuilder b) => Solid.Prism(b, Outline(), 0f, Face);

        /// A rim standing proud of the face, so the lettering is recessed rather than printed.
        private static void Frame(MeshBuilder b)
        {
            Vector2[] edge = Outline();
            Vector2[] inner = Inset(edge, Rim);
            for (int i = 0; i < edge.Length; i++)
            {
                int next = (i + 1) % edge.Length;
                Vector2[] side = { edge[i], edge[next], inner[next], inner[i] };
                // The rim is raised on both faces, 0.018 m past the front and the back.
                Solid.Prism(b, side, Face, Face + Raised);
                Solid.Prism(b, side, -Raised, 0f);
            }
        }

        /// Pulled in along the average of the two sides' inward normals, by as much again as the turn takes or the rim would not stay that wide at the point.
        public static Vector2[] Inset(Vector2[] outline, float distance)
        {
            Vector2[] grown = new Vector2[outline.Length];
            for (int i = 0; i < outline.Length; i++)
            {
                Vector2 before = outline[(i + outline.Length - 1) % outline.Length];
                Vector2 at = outline[i];
                Vector2 after = outline[(i + 1) % outline.Length];
                Vector2 turn = Inward(at - before);
                Vector2 leave = Inward(after - at);
                Vector2 direction = (turn + leave).normalized;
                // Dividing by the cosine keeps the rim its full width at corners; the 0.2 floor
                // caps a sharp point at five times the distance.
                grown[i] = at + direction * (distance / Mathf.Max(0.2f, Vector2.Dot(direction, turn)));
            }
            return grown;
        }

        /// Anticlockwise on a face that is up, so about the plane's own normal: out is +z, and that turns x towards -y.
        private static Vector2 Inward(Vector2 side) => new Vector2(-side.y, side.x).normalized;

        private static void Setup(GameObject prefab)
        {
            // The frame is its own child mesh, so it can take its darker material without changing
            // the board's.
            GameObject child = new GameObject("frame") { layer = prefab.layer };
            child.transform.SetParent(prefab.transform, false);
            MeshBuilder b = new MeshBuilder(Vector3.zero);
            Frame(b);
            child.AddComponent<MeshFilter>().sharedMesh = b.ToMesh("KW_nameboard_frame");
            MeshRenderer mr = child.AddComponent<MeshRenderer>();
            Material mat = Stain();
            if (mat != null)
            {
                mr.sharedMaterial = mat;
            }
            prefab.AddComponent<KwNameBoardPiece>();
            prefab.GetComponent<Piece>().m_description = "Hang it on the stern, its front turned out (the rotate key turns it). E on it names the ship.";
        }

        /// Its own copy with a darker colour, made once: the planks' material is shared, and darkening it would darken a hull.
        private static Material Stain()
        {
            // Returns null until the planks' material exists, and tries again next time.
            if (stain != null || KwPrefabs.Planks == null)
            {
                return stain;
            }
            stain = new Material(KwPrefabs.Planks) { name = "kw_nameboard_frame" };
            // Shaders without _Color keep the copied colour.
            if (stain.HasProperty("_Color"))
            {
                stain.color = new Color(0.42f, 0.33f, 0.26f);
            }
            return stain;
        }
    }
}
