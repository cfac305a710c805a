using System;
using UnityEngine;

namespace Broadside
{
    /// <summary>
    /// The dock's colliders: the deck and its curbs, the pilings under it,
    /// and the snap points.
    /// </summary>
    public static class KwPierBody
    {
        /// <summary>Give a dock its deck, its curbs, a piling on each side at
        /// every station, and its snap points.</summary>
        public static void Make(Transform piece, KwPierSpec spec, KwPierKind kind, KwPierGaps gaps)
        {
            // The deck box runs from the deck top down to the cap foot. A cap foot of -0.3 gives a
            // box 0.3 deep, centred at -0.15.
            var cap = -kind.CapFoot;
            Box(piece, "deck", new Vector3(0f, -cap * 0.5f, spec.Length * 0.5f), new Vector3(spec.Width, cap, spec.Length));
            Curbs(piece, spec, kind, gaps);
            for (var i = 0; i < spec.Stations; i++) Pilings(piece, spec, kind, i);
            Snaps(piece, spec);
        }

        /// <summary>The name of every curb's object.</summary>
        private const string CurbName = "bs_pier_curb";

        /// <summary>The curbs along both edges, one for each run between the
        /// gaps. Called again when the gaps change.</summary>
        public static void Curbs(Transform piece, KwPierSpec spec, KwPierKind kind, KwPierGaps gaps)
        {
            // Box names each child "bs_pier_" plus its name, so "curb" yields CurbName. The two
            // must stay in step, or old curbs are never dropped.
            Drop(piece, CurbName);
            // With a width of 4 and a curb 0.3 wide, the centre is at 1.85, so the outer face sits
            // flush with the deck's edge at 2.
            var offset = spec.Width * 0.5f - kind.Curb.x * 0.5f;
            // The curb sits on the deck top, its centre half its height above it.
            var depth = kind.Curb.y * 0.5f;
            foreach (var (side, sign) in new[] { (0, -offset), (1, offset) })
                foreach (var run in gaps.Runs(side, spec.Length))
                    Box(piece, "curb", new Vector3(sign, depth, (run.x + run.y) * 0.5f), new Vector3(kind.Curb.x, kind.Curb.y, run.y - run.x));
        }

        /// <summary>Remove the children of that name. They are deactivated and
        /// unparented first: <see cref="UnityEngine.Object.Destroy(UnityEngine.Object)"/> is deferred.</summary>
        private static void Drop(Transform piece, string name)
        {
            // The loop runs backwards because unparenting a child shifts the indices of those
            // after it.
            for (var i = piece.childCount - 1; i >= 0; i--)
            {
                var child = piece.GetChild(i).gameObject;
                if (child.name != name) continue;
                // Deactivating and unparenting takes the old colliders out at once, ahead of the
                // deferred Destroy.
                child.SetActive(false);
                child.transform.SetParent(null, false);
                UnityEngine.Object.Destroy(child);
            }
        }

        private static void Pilings(Transform piece, KwPierSpec spec, KwPierKind kind, int station)
        {
            var x = KwPierShape.PostX(spec, kind);
            var z = KwPierShape.PostZ(spec, kind, station);
            // Each station's depths are x for the left piling and y for the right.
            var top = spec.Depths[station];
            foreach (var (sign, depth) in new[] { (-x, top.x), (x, top.y) })
            {
                // The piling runs from the cap foot down to -depth. A cap foot of -0.3 and a depth
                // of 2.3 give 2.0 m.
                var h = kind.CapFoot + depth;
                // A piling shorter than 5 cm is left out.
                if (h < 0.05f) continue;
                Box(piece, "piling", new Vector3(sign, kind.CapFoot - h * 0.5f, z), new Vector3(kind.Post, h, kind.Post));
            }
        }

        private static void Box(Transform piece, string name, Vector3 centre, Vector3 size)
        {
            var child = new GameObject("bs_pier_" + name) { layer = piece.gameObject.layer };
            child.transform.SetParent(piece, false);
            var collider = child.AddComponent<BoxCollider>();
            collider.center = centre;
            collider.size = size;
        }

        /// <summary>The snap points: both edges and the middle at each end, and
        /// both edges at every inner station.</summary>
        private static void Snaps(Transform piece, KwPierSpec spec)
        {
            var side = spec.Width * 0.5f;
            foreach (var z in new[] { 0f, spec.Length })
                foreach (var x in new[] { -side, 0f, side }) Snap(piece, new Vector3(x, 0f, z));
            // Only inner stations are added here, since each end already has three points. Four
            // stations give 6 + 4 = 10 points.
            for (var i = 1; i + 1 < spec.Stations; i++) { Snap(piece, new Vector3(-side, 0f, spec.StationZ(i))); Snap(piece, new Vector3(side, 0f, spec.StationZ(i))); }
        }

        private static void Snap(Transform piece, Vector3 at)
        {
            var snap = new GameObject("$hud_snappoint_corner") { tag = "snappoint", layer = piece.gameObject.layer };
            snap.transform.SetParent(piece, false);
            snap.transform.localPosition = at;
            snap.SetActive(false);
        }

        /// <summary>Clear the cached support colliders, so that they are
        /// gathered again with the new ones.</summary>
        public static void Resupport(WearNTear wear)
        {
            // Clearing the cache makes the support colliders gathered again, this time including
            // the new ones.
            if (wear != null) wear.m_colliders = null;
        }
    }
}
