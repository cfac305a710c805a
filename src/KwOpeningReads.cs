/*
 * Keeps static caches for the opening tools. Per-piece reads are kept by instance id and reused
 * while the piece's saved "kw_span" string is unchanged. Ship data (pieces, opened pieces,
 * ladders, lines, partners and floors) is rebuilt only when the docked ship's signature changes.
 * Ship triggers Refresh, and Clear resets each context's World to Crosses alone. The next Context
 * call then adds the water test for all contexts. Forget drops everything and forces a refresh on
 * the next Ship call.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    // Caches each part's walls and cuts, and the docked ship's pieces, which are looked up again at most once a second.
    public static class KwOpeningReads
    {
        /// <summary>
        /// Every is the full refresh period; Missed is the shorter retry when the asked part is not
        /// on the ship.
        /// </summary>
        const float Every = 1f, Missed = 0.5f;
        static float next, retry;
        /// <summary>
        /// Signature of the ship the caches were built from.
        /// </summary>
        static int key;
        static bool docked, watered;
        static readonly Dictionary<int, Read> reads = new Dictionary<int, Read>();
        static readonly List<Piece> ship = new List<Piece>();
        static readonly List<Piece> opened = new List<Piece>();
        static readonly List<Piece> ladders = new List<Piece>();
        static readonly HashSet<int> members = new HashSet<int>();
        static readonly Dictionary<(int, string, bool), KwOpeningLine> lines = new Dictionary<(int, string, bool), KwOpeningLine>();
        static readonly Dictionary<(int, string), List<KwPartMap>> partners = new Dictionary<(int, string), List<KwPartMap>>();
        static readonly Dictionary<(int, string, int, int), float?> floors = new Dictionary<(int, string, int, int), float?>();

        sealed class Read
        {
            public Read(string saved, List<KwOpeningSite> walls, List<KwOpeningWall> cut) { Saved = saved; Walls = walls; Cut = cut; }
            public string Saved { get; }
            public List<KwOpeningSite> Walls { get; }
            public List<KwOpeningWall> Cut { get; }
        }

        public static List<KwOpeningSite> Walls(Piece piece)
        {
            Read read = ReadOf(piece);
            return read != null ? read.Walls : new List<KwOpeningSite>();
        }
        public static List<KwOpeningWall> Cut(Piece piece)
        {
            Read read = ReadOf(piece);
            return read != null ? read.Cut : new List<KwOpeningWall>();
        }

        static Read ReadOf(Piece piece)
        {
            string tool = KwOpeningHull.ToolOf(piece);
            if (tool == null) return null;
            ZDO zdo = piece.m_nview.GetZDO();
            string saved = zdo.GetString("kw_span", "");
            int id = piece.GetInstanceID();
            Read read;
            // A changed saved string means the part was edited, so its walls and cuts are rebuilt.
            if (reads.TryGetValue(id, out read) && read.Saved == saved) return read;
            read = new Read(saved, KwOpeningAim.Walls(tool, saved, KwBiomeTiers.Of(zdo), piece), KwOpeningSurfaces.Of(tool, saved, KwSeatAt.World(piece.transform)));
            reads[id] = read;
            return read;
        }

        static readonly KwOpeningContext[] contexts = { Made("window"), Made("doorway") };

        // The tool's context; the water test is added the first time one is asked for after a reset.
        public static KwOpeningContext Context(string tool)
        {
            // Unknown tools fall back to the window context.
            KwOpeningContext context = Array.Find(contexts, c => c.Tool == tool) ?? contexts[0];
            // Water rebuilds the worlds of all contexts, not only this one.
            if (!watered) Water(context);
            return context;
        }

        public static List<Piece> Ship(Piece part, Vector3 at)
        {
            bool known = docked && members.Contains(part.GetInstanceID());
            // Refreshes when the period has run out, or sooner for a part not yet known once the
            // retry time has passed.
            if (Time.time >= next || (!known && Time.time >= retry))
            {
                Refresh(at);
                known = docked && members.Contains(part.GetInstanceID());
            }
            // Null means the part is not on a docked ship.
            return known ? ship : null;
        }

        public static List<Piece> Opened { get { return opened; } }

        public static List<Piece> Ladders { get { return ladders; } }

        public static KwSeaOpeningShip Sea { get; private set; }

        public static void Use(KwSeaOpeningShip sea) { Sea = sea; }

        public static void Forget()
        {
            // Zero times force a refresh on the next Ship call. An empty ship's signature is also
            // 0, so it keeps the caches just cleared.
            next = retry = 0f;
            key = 0;
            Clear();
            KwOpeningRowShown.Forget();
        }

        static void Refresh(Vector3 at)
        {
            next = Time.time + Every;
            retry = Time.time + Missed;
            KwBpDockInfo dock = KwBpDock.Find(at);
            // The piece list is refilled on every refresh, even when the caches are kept.
            ship.Clear();
            if (dock != null) ship.AddRange(KwBpDock.Ship(dock));
            docked = dock != null;
            int signature = Signature();
            // An unchanged signature keeps every cache.
            if (signature == key) return;
            key = signature;
            Clear();
            members.Clear();
            // Ladders are listed by prefab and nothing else; other pieces are listed as opened if
            // they have cuts.
            foreach (Piece piece in ship) Sort(piece);
        }

        static void Sort(Piece piece)
        {
            members.Add(piece.GetInstanceID());
            if (Utils.GetPrefabName(piece.gameObject) == LadderPrefab) { ladders.Add(piece); return; }
            if (Cut(piece).Count > 0) opened.Add(piece);
        }

        static int Signature()
        {
            // Starts from the piece count and adds each uid's hash times 16777619, wrapping on
            // overflow. Since it is a sum, the order of the pieces does not matter.
            int signature = ship.Count;
            foreach (Piece piece in ship)
                if (piece != null && piece.m_nview != null && piece.m_nview.GetZDO() != null)
                    signature = unchecked(signature + piece.m_nview.GetZDO().m_uid.GetHashCode() * 16777619);
            return signature;
        }

        static void Clear()
        {
            opened.Clear();
            ladders.Clear();
            lines.Clear();
            partners.Clear();
            floors.Clear();
            watered = false;
            // Drops the water test and clears watered, so the next Context call adds it back.
            foreach (KwOpeningContext context in contexts) context.World = new KwOpeningWorld { Crosses = KwOpeningRays.Crosses };
            // Reads are not tied to the ship; past 400 entries they are all dropped.
            if (reads.Count > 400) reads.Clear();
        }

        static void Water(KwOpeningContext context)
        {
            watered = true;
            // Water comes from the first ship piece; Below stays null when there is no ship.
            KwOpeningWater water = ship.Count > 0 && ship[0] != null ? KwOpeningWater.Of(ship[0]) : null;
            foreach (KwOpeningContext each in contexts)
                each.World = new KwOpeningWorld
                {
                    Crosses = KwOpeningRays.Crosses,
                    Below = water != null ? new Func<KwOpeningSite, KwOpening, bool>(water.Below) : null
                };
        }

        static KwOpeningContext Made(string tool)
        {
            return new KwOpeningContext
            {
                Tool = tool,
                World = new KwOpeningWorld { Crosses = KwOpeningRays.Crosses },
                Line = delegate(KwOpeningSite site) { return LineOf(site, tool == "doorway"); },
                Floor = FloorOf,
                Partners = PartnersOf,
                Ladders = KwOpeningLadders.Along,
                Middle = delegate(KwOpeningSite site, KwOpening o)
                {
                    return site.Piece != null ? KwOpeningHull.World(site.Piece, site.Surface.Point(o.U, o.Sill + o.Height / 2f, 0f)) : Vector3.zero;
                }
            };
        }

        static KwOpeningLine LineOf(KwOpeningSite site, bool doorways)
        {
            (int, string, bool) id = (site.Piece != null ? site.Piece.GetInstanceID() : 0, site.Wall, doorways);
            KwOpeningLine line;
            if (!lines.TryGetValue(id, out line))
            {
                List<KwPartMap> maps;
                // A part that is not planked, or has no piece, forms a line of its own under an
                // identity map.
                if (!site.Planking || site.Piece == null) maps = new List<KwPartMap> { KwPartMap.Same(site) };
                else maps = KwOpeningHull.Line(site, ship);
                lines[id] = line = new KwOpeningLine(maps, doorways);
            }
            return line;
        }

        static List<KwPartMap> PartnersOf(KwOpeningSite site)
        {
            (int, string) id = (site.Piece != null ? site.Piece.GetInstanceID() : 0, site.Wall);
            List<KwPartMap> found;
            if (!partners.TryGetValue(id, out found))
                partners[id] = found = site.Piece != null ? KwOpeningHull.Partners(site, ship) : new List<KwPartMap>();
            return found;
        }

        static float? FloorOf(KwOpeningSite site, float u, float z)
        {
            // Spec and pieceless sites are not cached.
            if (site.Spec != null || site.Piece == null) return KwOpeningRays.Floor(site, u, z);
            (int, string, int, int) key = (site.Piece.GetInstanceID(), site.Wall, Mathf.RoundToInt(u / 0.05f), Mathf.RoundToInt((z / 0.25f)));
            float? floor;
            if (!floors.TryGetValue(key, out floor)) floors[key] = floor = KwOpeningRays.Floor(site, u, z);
            return floor;
        }

        static readonly string LadderPrefab = "KW_gen_ladder";
    }
}
