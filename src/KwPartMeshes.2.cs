using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine;

namespace Broadside {
    // One place for a part's mesh, however it is drawn. The meshes it returns belong to the
    // caller; what is kept is kept once as a pristine copy, and the caller only ever gets
    // further copies of it.
    public static class KwPartMeshes {
        private sealed class Kept {
            public Kept(List<(Material, Mesh)> meshes, KwDef def) { Meshes = meshes; Def = def; }
            public List<(Material Material, Mesh Mesh)> Meshes { get; }
            public KwDef Def { get; }
            public int Vertices => Meshes.Sum(m => m.Mesh.vertexCount);
        }

        // One pristine copy of each shape, so the same mesh is not built again and again.
        private static readonly Dictionary<string, Kept> kept = new Dictionary<string, Kept>();
        private static readonly Queue<string> order = new Queue<string>();

        // At most this many vertices are kept: past it the oldest kept entries are let go again
        // and built fresh when asked for next.
        private const int Most = 1500000;

        // The vertices in all kept meshes.
        private static int vertices;

        // The caller owns the result. A part cut with holes is built fresh every time; any other
        // is built once and copied out.
        public static Mesh MeshFor(
            string tool, string saved, out KwDef def, System.Func<KwDef, List<Rect>> holes, KwBiomeTier tier,
            KwSeatAt? seat
        ) {
            // Holes come from a function, which cannot form part of a key, so such a part is never
            // kept.
            if (holes != null) { return KwGenerated.MeshFor(tool, saved, null, out def, holes, tier, seat); }
            string key = Key("mesh", tool, saved, tier, seat, false);
            if (!kept.TryGetValue(key, out Kept keptMesh)) {
                Mesh built = KwGenerated.MeshFor(tool, saved, null, out def, null, tier, seat);
                // A mesh that is unreadable or missing is not kept and goes back as built; the
                // caller owns it all the same.
                if (!Keep(key, built != null ? new List<(Material, Mesh)> { (null, built) } : new List<(Material, Mesh)>(), def))
                { return built; }
                keptMesh = kept[key];
            }
            def = keptMesh.Def;
            // A kept empty list remembers that the shape builds to no mesh, and gives null without
            // building again.
            return keptMesh.Meshes.Count > 0 ? Copy(keptMesh.Meshes[0].Mesh) : null;
        }

        // A part's meshes with its openings dressed, kept once and copied out.
        public static List<(Material, Mesh)> Dressed(string tool, string saved, bool shut, KwBiomeTier tier, KwSeatAt? seat) {
            string key = Key("openings", tool, saved, tier, seat, shut);
            if (!kept.TryGetValue(key, out Kept keptMesh)) {
                List<(Material, Mesh)> built = KwOpeningLooks.Dressed(tool, saved, shut, tier, seat);
                if (!Keep(key, built, null)) { return built; }
                keptMesh = kept[key];
            }
            return keptMesh.Meshes.ConvertAll(m => (m.Material, Copy(m.Mesh)));
        }

        // A house's meshes, kept once and copied out.
        public static List<(Material, Mesh)> Looks(string tool, string saved, KwBiomeTier tier) {
            string key = Key("house", tool, saved, tier, null, false);
            if (!kept.TryGetValue(key, out Kept keptMesh)) {
                List<(Material, Mesh)> built = KwHouses.Looks(tool, saved, tier);
                if (!Keep(key, built.ConvertAll(m => (m.Item1, m.Item2)), null)) { return built; }
                keptMesh = kept[key];
            }
            return keptMesh.Meshes.ConvertAll(m => (m.Material, Copy(m.Mesh)));
        }

        // Only meshes that are all there and readable are kept, since a kept mesh is only ever
        // handed out as a copy. Kept once its size is known, then the oldest entries are let go
        // while there are too many vertices.
        private static bool Keep(string key, List<(Material Material, Mesh Mesh)> meshes, KwDef def) {
            // Copy hands back the same mesh when it is unreadable, so keeping one would share it
            // with every caller and later destroy it under them.
            if (!meshes.TrueForAll(m => m.Mesh != null && m.Mesh.isReadable)) { return false; }
            Kept entry = new Kept(meshes, def);
            kept[key] = entry;
            order.Enqueue(key);
            vertices += entry.Vertices;
            // The newest entry is always kept, even when it alone is over Most.
            while (vertices > Most && order.Count > 1) { Forget(order.Dequeue()); }
            return true;
        }

        private static void Forget(string key) {
            if (!kept.TryGetValue(key, out Kept gone)) { return; }
            kept.Remove(key);
            vertices -= gone.Vertices;
            // Only kept copies are destroyed; copies handed out belong to their callers.
            foreach ((Material _, Mesh mesh) in gone.Meshes) { Object.Destroy(mesh); }
        }

        private static Mesh Copy(Mesh mesh) {
            // Only reached for readable meshes, since Keep turns away the rest.
            if (!mesh.isReadable) { return mesh; }
            Mesh copy = Object.Instantiate(mesh);
            copy.name = mesh.name;
            return copy;
        }

        // Tool, spec, biome, open or shut, and the seat name the mesh. Culture is pinned
        // because a decimal comma would split the key between two machines and nothing else.
        private static string Key(string kind, string tool, string saved, KwBiomeTier tier, KwSeatAt? seat, bool shut)
            => new StringBuilder(kind).Append('|').Append(tool).Append('|').Append(tier.Id).Append('|')
                .Append(shut ? 's' : 'o').Append('|').Append(SeatKey(saved, seat)).Append('|').Append(saved).ToString();

        private static string SeatKey(string saved, KwSeatAt? seat) {
            if (!seat.HasValue) { return "-"; }
            KwSeatAt at = seat.Value;
            StringBuilder text = new StringBuilder(R(at.Climb));
            // The seat's level and keel points go into the key only when the saved text reads as a
            // span and a seat is found.
            if (KwSpan.TryParse(saved, out KwSpan span) && at.Keels.Seat(at.Origin, at.Forward, span) is KwSeat found) {
                text.Append('|').Append(R(found.Level));
                foreach (Vector2 point in found.Keel ?? new List<Vector2>()) { text.Append(';').Append(R(point.x)).Append(',').Append(R(point.y)); }
            }
            return text.ToString();
        }

        private static string R(float value) => value.ToString("0.0000", CultureInfo.InvariantCulture);
    }
}
