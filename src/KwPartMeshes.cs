namespace Broadside;

using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine;

/// Holds, keeps and hands out copies of the meshes the ship modelling builds,
/// so a ship's many parts share one build per kind and look rather than
/// building their own. The oldest entries are dropped once the stored meshes
/// pass a total vertex count.
public static class KwPartMeshes
{
    /// <summary>
    /// Total vertices across all stored meshes.
    /// </summary>
    const int Most = 1500000;

    static int vertices;

    /// A part's generated mesh, as a copy of the stored one. A mesh cut for
    /// holes is built fresh each time, and one that cannot be read is handed
    /// out as it was built.
    public static Mesh MeshFor(string tool, string saved, out KwDef def,
        System.Func<KwDef, List<Rect>> holes, KwBiomeTier tier, KwSeatAt? seat)
    {
        // Hole cuts come from a callback that the key cannot capture, so these are never stored.
        if (holes != null)
            return KwGenerated.MeshFor(tool, saved, null, out def, holes, tier, seat);
        string key = Key("mesh", tool, saved, tier, seat, false);
        if (!kept.TryGetValue(key, out Kept hit))
        {
            Mesh mesh = KwGenerated.MeshFor(tool, saved, null, out def, null, tier, seat);
            // Storing fails for a null or unreadable mesh; the mesh built is then returned
            // uncopied. An empty list is stored, so later hits return null.
            if (!Keep(key, mesh != null
                    ? new List<(Material, Mesh)> { (null, mesh) }
                    : new List<(Material, Mesh)>(), def))
                return mesh;
            hit = kept[key];
        }
        def = hit.Def;
        // A copy, so a holder destroying it leaves the stored mesh intact.
        return hit.Meshes.Count > 0 ? Copy(hit.Meshes[0].Mesh) : null;
    }

    /// The meshes around a part's openings, shut or open, each with its
    /// material; copies, so whoever holds them can let go without emptying
    /// the cache.
    public static List<(Material Material, Mesh Mesh)> Dressed(string tool, string saved,
        bool shut, KwBiomeTier tier, KwSeatAt? seat)
    {
        string key = Key("openings", tool, saved, tier, seat, shut);
        if (!kept.TryGetValue(key, out Kept hit))
        {
            List<(Material, Mesh)> meshes = KwOpeningLooks.Dressed(tool, saved, shut, tier, seat);
            if (!Keep(key, meshes, null))
                return meshes;
            hit = kept[key];
        }
        return hit.Meshes.ConvertAll(m => (m.Material, Copy(m.Mesh)));
    }

    /// The meshes of a house part with their materials, as copies.
    public static List<(Material Material, Mesh Mesh)> Looks(
        string tool, string saved, KwBiomeTier tier)
    {
        string key = Key("house", tool, saved, tier, default, false);
        if (!kept.TryGetValue(key, out Kept hit))
        {
            List<(Material, Mesh)> meshes = KwHouses.Looks(tool, saved, tier);
            if (!Keep(key, meshes.ConvertAll(m => (m.Material, m.Mesh)), null))
                return meshes;
            hit = kept[key];
        }
        return hit.Meshes.ConvertAll(m => (m.Material, Copy(m.Mesh)));
    }

    static bool Keep(string key, List<(Material Material, Mesh Mesh)> meshes, KwDef def)
    {
        if (!meshes.TrueForAll(m => m.Mesh != null && m.Mesh.isReadable))
            return false;
        var stored = new Kept(meshes, def);
        kept[key] = stored;
        order.Enqueue(key);
        vertices += stored.Vertices;
        while (vertices > Most && order.Count > 1) Forget(order.Dequeue());
        return true;
    }

    static void Forget(string key)
    {
        if (!kept.TryGetValue(key, out Kept stale)) return;
        kept.Remove(key);
        vertices -= stale.Vertices;
        // Stored meshes are only ever handed out as copies, so destroying them leaves no holder
        // with a dead mesh.
        foreach ((Material _, Mesh mesh) in stale.Meshes) Object.Destroy(mesh);
    }

    static Mesh Copy(Mesh mesh)
    {
        if (!mesh.isReadable) return mesh;
        Mesh copy = Object.Instantiate(mesh);
        copy.name = mesh.name;
        return copy;
    }

    sealed class Kept
    {
        public Kept(List<(Material, Mesh)> meshes, KwDef def) { Meshes = meshes; Def = def; }
        public List<(Material Material, Mesh Mesh)> Meshes { get; }
        public KwDef Def { get; }
        public int Vertices => Meshes.Sum(m => m.Mesh.vertexCount);
    }

    static readonly Dictionary<string, Kept> kept = new Dictionary<string, Kept>();
    static readonly Queue<string> order = new Queue<string>();

    /// The cache key: the kind, the tool, the look's tier, shut or open, the
    /// seat the part sits on and the saved string.
    static string Key(string kind, string tool, string saved, KwBiomeTier tier,
        KwSeatAt? seat, bool shut) =>
        new StringBuilder(kind).Append('|').Append(tool).Append('|').Append(tier.Id).Append('|')
            .Append(shut ? 's' : 'o').Append('|').Append(SeatKey(saved, seat)).Append('|')
            .Append(saved).ToString();

    static string SeatKey(string saved, KwSeatAt? seat)
    {
        if (!seat.HasValue) return "-";
        var key = new StringBuilder(R(seat.Value.Climb));
        // An unreadable span keys on the climb alone.
        if (!KwSpan.TryParse(saved, out KwSpan span)) return key.ToString();
        KwSeat sitting = seat.Value.Keels.Seat(seat.Value.Origin, seat.Value.Forward, span);
        if (sitting == null) return key.ToString();
        key.Append('|').Append(R(sitting.Level));
        foreach (Vector2 step in sitting.Keel ?? new List<Vector2>())
            key.Append(';').Append(R(step.x)).Append(',').Append(R(step.y));
        return key.ToString();
    }

    /// <summary>
    /// Invariant culture keeps keys the same whatever the locale's decimal mark. Four decimals make
    /// seats differing by less than that share an entry.
    /// </summary>
    static string R(float value) => value.ToString("0.0000", CultureInfo.InvariantCulture);
}
