using System;
using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    /// <summary>
    /// Which sides of a deck its rails run on, port, starboard or both, named against the way
    /// the hull runs where the deck is built.
    /// </summary>
    public static class KwRailBow
    {
        private const float Reach = 60f;

        public static readonly string[] Labels = { "Both", "Port", "Starboard" };
        public static readonly string[] Names = { "both", "port", "starboard" };

        private static readonly string Planking = "KW_gen_planking";
        private static readonly string Rail = "KW_gen_rail";

        /// <summary>
        /// The way the hull runs along <paramref name="way"/> at <paramref name="position"/>,
        /// read off the pieces in reach; where they do not tell, +1 or -1 by whether the camera
        /// looks along it, else 1.
        /// </summary>
        public static float Runs(Vector3 position, Vector3 way)
        {
            // Only the level part of the way counts, so a sloping drag is read the same as a flat
            // one.
            Vector3 flat = new Vector3(way.x, 0f, way.z).normalized;
            var near = new List<Piece>();
            Piece.GetAllPiecesInRadius(position, Reach, near);
            float runs = KwCabinBow.Way(near, position, flat, Middle(near, position, flat));
            // Where the nearby pieces give no way, the camera's facing decides it: ahead or level
            // counts as +1.
            if (runs == 0f && GameCamera.instance != null)
            {
                runs = Vector3.Dot(GameCamera.instance.transform.forward, flat) >= 0f ? 1f : -1f;
            }
            return runs != 0f ? runs : 1f;
        }

        /// <summary>
        /// The middle, along <paramref name="forward"/>, of the planking and rails in line with
        /// <paramref name="origin"/>; 0 where there are none.
        /// </summary>
        private static float Middle(List<Piece> near, Vector3 origin, Vector3 forward)
        {
            float min = float.MaxValue;
            float max = float.MinValue;
            foreach (Piece piece in near)
            {
                // Only planking and rails with a valid network view and a span that reads are
                // counted.
                string prefab = piece != null ? Utils.GetPrefabName(piece.gameObject) : "";
                ZNetView view = prefab == Planking || prefab == Rail ? piece.m_nview : null;
                Transform at = view != null && view.IsValid() ? piece.transform : null;
                KwSpan span;
                if (at == null || !KwCabinHull.InLine(origin, forward, at.position, at.forward)
                    || !KwSpan.TryParse(view.GetZDO().GetString("kw_span", ""), out span))
                {
                    continue;
                }
                float from = Vector3.Dot(at.position - origin, forward);
                // The piece runs the length of its span from its position, forward or back by its
                // facing.
                float to = from + Mathf.Sign(Vector3.Dot(at.forward, forward)) * span.Length;
                min = Mathf.Min(min, Mathf.Min(from, to));
                max = Mathf.Max(max, Mathf.Max(from, to));
            }
            // min is greater than max only when no piece counted, so 0 is then returned.
            return min <= max ? (min + max) / 2f : 0f;
        }

        /// <summary>The rail letters a side's name stands for, given the way the hull runs.</summary>
        public static string Letters(string name, float runs)
        {
            // Port is the left rail when the hull runs with the way and the right when it runs
            // against it; starboard is the reverse.
            if (name == Names[1])
            {
                return runs >= 0f ? "l" : "r";
            }
            if (name == Names[2])
            {
                return runs >= 0f ? "r" : "l";
            }
            // Any name but port or starboard, an unknown one included, gives rails on both sides.
            return "lr";
        }

        /// <summary>The side's name for rail letters, given the way the hull runs.</summary>
        public static string Name(string letters, float runs)
        {
            string normal = KwRailText.Normal(letters);
            if (normal == "lr")
            {
                return Names[0];
            }
            // A single letter is named by whether it agrees with the way the hull runs: "l" with
            // runs of 1 is port and with -1 is starboard.
            return (normal == "l") != (runs >= 0f) ? Names[2] : Names[1];
        }

        public static int Index(string name)
        {
            // An unknown name gives index 0, which is "Both".
            return Math.Max(0, Array.IndexOf(Names, name));
        }
    }
}
