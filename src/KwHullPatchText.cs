using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace Broadside
{
    /// What a ship records of the holes it has been patched over, in its own
    /// ZDO as "id,radius" pairs split by ';': shared by everyone on her, gone with her.
    public static class KwHullPatchText
    {
        public const string Key = "kw_hull_patches";
        public const float Slack = 0.005f;
        /// <summary>
        /// Stable hash, so every client reads the same ZDO key.
        /// </summary>
        public static readonly int Hash = Key.GetStableHashCode();

        /// <summary>
        /// Invariant culture keeps the '.' decimal, so the ',' between id and radius is never
        /// ambiguous.
        /// </summary>
        private static readonly CultureInfo Plain = CultureInfo.InvariantCulture;

        public static string Write(Dictionary<int, float> patches)
        {
            List<int> ids = new List<int>(patches.Keys);
            // Sorted so the same patches always give the same text, and the change check in Load
            // sees no false change.
            ids.Sort();
            StringBuilder text = new StringBuilder();
            foreach (int id in ids)
            {
                text.Append(text.Length > 0 ? ";" : "")
                    .Append(id.ToString(Plain)).Append(',')
                    .Append(patches[id].ToString("0.###", Plain));
            }
            return text.ToString();
        }

        public static Dictionary<int, float> Read(string text)
        {
            Dictionary<int, float> patches = new Dictionary<int, float>();
            // Malformed or empty fields are skipped; a repeated id keeps its last value.
            foreach (string field in (text ?? "").Split(';'))
            {
                string[] parts = field.Split(',');
                int id;
                float radius;
                if (parts.Length == 2
                    && int.TryParse(parts[0], NumberStyles.Integer, Plain, out id)
                    && float.TryParse(parts[1], NumberStyles.Float, Plain, out radius))
                {
                    patches[id] = radius;
                }
            }
            return patches;
        }

        /// Whether the boards lying now would stand over this hole.
        public static bool Holds(Dictionary<int, float> patches, KwHullHole hole)
        {
            float covering;
            // Slack lets the three-decimal rounding of a stored radius still hold its hole.
            return patches.TryGetValue(hole.Id, out covering)
                && hole.Radius <= covering + Slack;
        }

        /// The holes still open, and those a board shows over.
        public static void Split(
            List<KwHullHole> holes,
            Dictionary<int, float> patches,
            HashSet<int> patched,
            List<KwHullHole> leaking)
        {
            patched.Clear();
            leaking.Clear();
            foreach (KwHullHole hole in holes)
            {
                if (Holds(patches, hole))
                {
                    patched.Add(hole.Id);
                }
                else
                {
                    leaking.Add(hole);
                }
            }
        }

        /// The entries worth keeping: holes that are still there, held by a
        /// board that still covers them.
        public static Dictionary<int, float> Kept(
            List<KwHullHole> holes, Dictionary<int, float> patches)
        {
            Dictionary<int, float> kept = new Dictionary<int, float>();
            foreach (KwHullHole hole in holes)
            {
                if (Holds(patches, hole))
                {
                    kept[hole.Id] = patches[hole.Id];
                }
            }
            return kept;
        }

        /// The furthest the boards must reach over a hole, grown to what they
        /// cover, plus the margin.
        public static float Reach(KwHullHole hole, float covering, float margin)
        {
            return KwHoleShape.Of(hole.Grown(Mathf.Max(covering, hole.Radius))).Reach + margin;
        }
    }
}
