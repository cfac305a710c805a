/*
 * Builds a view of one ship's blueprint for window and doorway openings. It sorts each piece into
 * opening parts (pieces with a tool) or ladders, collects the decks, and binds two rule contexts,
 * "window" and "doorway". Those contexts call back into private methods that cache their results
 * per part and wall. The static Of keeps the most recently built instance and reuses it while the
 * ship and its version stay the same.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    /// A ship as the window and door rule see it: its pieces sorted into opening
    /// parts and ladders, with its waterline and its decks.
    public sealed class KwSeaOpeningShip
    {
        public KwSeaOpeningShip(KwBlueprint blueprint, KwKeelLines keels,
            float waterline, KwSeaShip ship = null)
        {
            Blueprint = blueprint; Waterline = waterline; Ship = ship;
            // Without a live ship, Version and Revision are 0; both are set before the loop
            // because Sort hands Revision to each new part.
            Version = ship == null ? 0 : ship.Version;
            Revision = ship == null ? 0 : ship.Revision;
            for (int i = 0; i < blueprint.Pieces.Count; i++)
            {
                Sort(i, blueprint.Pieces[i], keels);
            }
            Decks = KwSeaOpeningDeck.Of(blueprint);
            // Both contexts share the same caches; line caches stay apart only through the doorway
            // flag in their key.
            contexts = new KwOpeningContext[] { Made("window"), Made("doorway") };
        }

        private readonly KwOpeningContext[] contexts;
        /// <summary>
        /// Keyed by part index, wall name and doorway flag; sites with no part all use index -1 and
        /// so share one entry per wall.
        /// </summary>
        private readonly Dictionary<(int, string, bool), KwOpeningLine> lines
            = new Dictionary<(int, string, bool), KwOpeningLine>();
        private readonly Dictionary<(int, string), List<KwPartMap>> partners
            = new Dictionary<(int, string), List<KwPartMap>>();
        /// <summary>
        /// A cached null is kept and returned like any other floor value.
        /// </summary>
        private readonly Dictionary<(int, string, int, int), float?> floors
            = new Dictionary<(int, string, int, int), float?>();
        /// <summary>
        /// Holds only one ship, so switching between two ships rebuilds each time.
        /// </summary>
        private static KwSeaOpeningShip last;

        public List<KwSeaOpeningPart> Parts { get; } = new List<KwSeaOpeningPart>();
        public List<KwLadderPose> Ladders { get; } = new List<KwLadderPose>();

        public KwSeaShip Ship { get; }
        public int Version { get; }
        public int Revision { get; }
        public KwBlueprint Blueprint { get; }
        public float Waterline { get; }
        public List<KwSeaOpeningDeck> Decks { get; }

        /// The sizing for a ship, reused while the same ship keeps the same version.
        public static KwSeaOpeningShip Of(KwSeaShip ship)
        {
            // Only the version is compared, so a change of revision alone reuses the old instance.
            if (last == null || last.Ship != ship
                || last.Version != ship.Version)
            {
                last = new KwSeaOpeningShip(ship.Blueprint, ship.Keels,
                    KwShipTuning.Draught(ship.Hull), ship);
            }
            return last;
        }

        public KwSeaOpeningPart Part(int index) =>
            Parts.Find(p => p.Index == index);

        /// The rule's reads of the live ship.
        public KwOpeningWorld World() => new KwOpeningWorld
        {
            Crosses = (site, o) => KwSeaOpeningFloor.Crosses(this, site, o),
            Below = (site, o) => KwSeaOpeningFloor.Below(this, site, o),
        };

        private void Sort(int index, KwBpPiece piece, KwKeelLines keels)
        {
            var tool = KwSeaOpeningPart.ToolOf(piece);
            if (tool != null)
            {
                // A piece with a tool never goes on to the ladder check.
                Parts.Add(new KwSeaOpeningPart(index, piece, tool, keels, Revision));
                return;
            }
            // Ladder pieces whose saved length does not read are left out.
            if (piece.Prefab == "KW_gen_ladder" && KwLadder.TryLength(
                KwShipParts.Saved(piece), out float length))
            {
                Ladders.Add(new KwLadderPose(piece.Position, piece.Rotation * Vector3.up,
                    piece.Rotation * Vector3.forward, piece.Rotation * Vector3.right, length));
            }
        }

        /// One rule table bound to the ship, for one tool ("doorway" reads its
        /// lines as doorways).
        private KwOpeningContext Made(string tool) => new KwOpeningContext
        {
            Tool = tool,
            World = World(),
            Line = site => LineOf(site, tool == "doorway"),
            Floor = (site, u, z) => FloorOf(site, u, z),
            Partners = site => PartnersOf(site),
            Ladders = (site, z0, z1) => LaddersOf(site, z0, z1),
            Middle = (site, o) => Middle(site, o),
        };

        /// <summary>
        /// Sites that map to no part get key -1.
        /// </summary>
        private static int Key(KwOpeningSite site) =>
            KwSeaOpeningPart.Of(site)?.Index ?? -1;

        private KwOpeningLine LineOf(KwOpeningSite site, bool doorways)
        {
            var key = (Key(site), site.Wall, doorways);
            return lines.TryGetValue(key, out var line)
                ? line : lines[key] = new KwOpeningLine(KwSeaOpeningMaps.Line(this, site),
                    doorways);
        }

        private List<KwPartMap> PartnersOf(KwOpeningSite site)
        {
            var key = (Key(site), site.Wall);
            return partners.TryGetValue(key, out var found)
                ? found : partners[key] = KwSeaOpeningMaps.Partners(this, site);
        }

        private float? FloorOf(KwOpeningSite site, float u, float z)
        {
            var part = KwSeaOpeningPart.Of(site);
            // A site's own spec wins and is returned uncached, and a site with neither a spec nor
            // a part has no floor.
            if (site.Spec != null || part == null)
            {
                return site.Spec?.Floor;
            }
            // Positions are snapped into steps of 0.05 along u and 0.25 along z, so for example u
            // 0.12 and 0.13 both round to 2, and z 0.6 rounds to 2; nearby queries therefore reuse
            // one computed floor.
            var key = (part.Index, site.Wall, Mathf.RoundToInt(u / 0.05f), Mathf.RoundToInt(z / 0.25f));
            return floors.TryGetValue(key, out var found)
                ? found : floors[key] = KwSeaOpeningFloor.Floor(this, part, site, u, z);
        }

        private List<(float, float)> LaddersOf(KwOpeningSite site, float z0, float z1)
        {
            var spans = new List<(float, float)>();
            var part = KwSeaOpeningPart.Of(site);
            if (part == null)
            {
                return spans;
            }
            foreach (var ladder in Ladders)
            {
                // Ladders that give no span against this site are skipped; with no part, the list
                // stays empty.
                var span = KwOpeningLadders.Against(site, part.Kit, part.KitWay, ladder, z0, z1);
                if (span.HasValue) spans.Add(span.Value);
            }
            return spans;
        }

        private Vector3 Middle(KwOpeningSite site, KwOpening o)
        {
            var part = KwSeaOpeningPart.Of(site);
            // Takes the opening's point at its U, halfway up from the sill, at depth 0 on the
            // surface, turned into ship space; gives Vector3.zero when the site has no part.
            return part == null ? Vector3.zero : part.Ship(
                site.Surface.Point(o.U, o.Sill + o.Height / 2f, 0f));
        }
    }
}
