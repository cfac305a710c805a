using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Broadside
{
    /// <summary>One panel with the openings cut through it.</summary>
    public sealed class KwOpeningWall
    {
        public KwOpeningWall(KwOpeningSurface surface, List<KwOpening> openings)
        {
            Surface = surface;
            Openings = openings;
        }
        public KwOpeningSurface Surface { get; }
        public List<KwOpening> Openings { get; }
    }

    /// <summary>The panels a save describes and the openings cut through each one.</summary>
    public static class KwOpeningSurfaces
    {
        /// <summary>
        /// Cabin tools read their own spec; any other tool but planking gives no panels, and a save
        /// without openings returns early before any parsing.
        /// </summary>
        public static List<KwOpeningWall> Of(string tool, string saved, KwSeatAt? seat = null)
        {
            var openings = KwOpeningText.Of(saved);
            if (openings.Count == 0) return new List<KwOpeningWall>();
            if (KwHouses.Owns(tool))
            {
                return KwCabinSpec.TryParse(saved, out var cabin) ? Cabin(cabin) : new List<KwOpeningWall>();
            }

            KwSpan span;
            if (tool != "planking" || KwSpan.TryParse(saved, out span) == false)
                return new List<KwOpeningWall>();
            // Planking is laid along the seated span when a seat is given, otherwise along the
            // saved span as it stands.
            var run = seat?.Seated(span) ?? span;
            return Planking(run.Stations(), openings);
        }

        public static List<KwOpeningWall> Planking(List<Station> stations, List<KwOpening> openings)
        {
            var walls = new List<KwOpeningWall>();
            Add(walls, new KwPlankSurface("p", stations, 1f), openings);
            Add(walls, new KwPlankSurface("s", stations, -1f), openings);
            return walls;
        }

        public static List<KwOpeningWall> Cabin(KwCabinSpec spec)
        {
            var walls = new List<KwOpeningWall>();
            foreach (var wall in KwCabinWalls.Of(spec)) Add(walls, new KwWallSurface(wall), spec.Openings);
            foreach (var surface in Raised(spec)) Add(walls, surface, spec.Openings);
            return walls;
        }

        /// <summary>The hull faces a cabin standing at the hull rises along, one for each side it meets.</summary>
        public static List<KwOpeningSurface> Raised(KwCabinSpec spec)
        {
            var faces = new List<KwOpeningSurface>();
            var raised = KwCabinShape.Raised(spec);
            // Faces are made only when some raised station stands more than a centimetre tall.
            if (raised.Exists(s => s.Half[1].y - s.Half[0].y > 0.01f) == false) return faces;
            if (spec.Left.AtHull) faces.Add(new KwPlankSurface("hl", raised, 1f));
            if (spec.Right.AtHull) faces.Add(new KwPlankSurface("hr", raised, -1f));
            return faces;
        }

        /// <summary>The openings that fit on the raised hull faces of a cabin.</summary>
        public static List<KwOpening> RaisedOpenings(KwCabinSpec spec)
        {
            var walls = new List<KwOpeningWall>();
            if (spec.Openings.Count > 0)
                foreach (var surface in Raised(spec)) Add(walls, surface, spec.Openings);
            return walls.ConvertAll(w => w.Openings).SelectMany(o => o).ToList();
        }

        private static void Add(List<KwOpeningWall> walls, KwOpeningSurface surface, List<KwOpening> openings)
        {
            // Only openings naming this surface's wall and clearing its outline are bound; a
            // surface left with none adds no panel.
            var cut = KwOpeningRings.Bind(surface, openings.FindAll(o => o.Wall == surface.Wall && Fits(surface, o)));
            if (cut.Count > 0) walls.Add(new KwOpeningWall(surface, cut));
        }

        /// <summary>Clear of the wall's sheer at every point of the width, the sill and the head.</summary>
        public static bool Fits(KwOpeningSurface surface, KwOpening o)
        {
            var (lo, hi) = surface.Reach;
            // The width, with a millimetre of slack each end, must stay within the surface's
            // reach.
            if (o.U0 < lo - 0.001f || o.U1 > hi + 0.001f) return false;
            foreach (float u in new[] { o.U0, o.U, o.U1 })
            {
                var (low, high) = surface.Range(u);
                // Every surface needs the sill a centimetre below the top at each of the three
                // points; cabin walls also keep sill and head inside the outline.
                if (o.Sill >= high - 0.01f || surface is KwWallSurface && (o.Sill < low - 0.001f || o.Top > high + 0.001f))
                    return false;
            }
            return true;
        }

        /// <summary>The holes one panel's buffer has to be cut for, in the face's own metres.</summary>
        public static List<List<Vector2>> Holes(List<KwOpening> openings, string wall)
        {
            // Null, not an empty list, when the wall has no openings.
            List<List<Vector2>> holes = null;
            foreach (var o in openings)
                if (o.Wall == wall) (holes ??= new List<List<Vector2>>()).Add(o.Outline(0f));
            return holes;
        }
    }
}
