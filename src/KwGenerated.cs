using UnityEngine;

namespace Broadside;

/// <summary>A plank or rib grown to the shape in its ZDO. No duplication messages: Valheim sends
/// the saved data to every client inside the instantiation and the ZNetView runs Awake, and later
/// when a view enters range, all before Start.</summary>
public sealed class KwGenerated : MonoBehaviour
{
    /// <summary>Planks, decks, rails and ribs standing now, to wake when the keel changes.</summary>
    private static readonly System.Collections.Generic.List<KwGenerated> Hulls = new();

    /// <summary>
    /// Read by planks being grown; holds only keels whose Start has run and whose OnDestroy has
    /// not.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<KwGenerated> LoadedKeels => Keels;

    /// <summary>Raised keels, so a plank being grown can see what its bottom has to piece on to.</summary>
    private static readonly System.Collections.Generic.List<KwGenerated> Keels = new();

    // The kind is chosen in the editor, the shape lives in the ZDO.
    public string Tool = "planking";
    /// <summary>
    /// The ZDO string key the saved shape lives under; KwHouses reads the same "kw_span" literal,
    /// so the two must change together.
    /// </summary>
    public const string Key = "kw_span";

    private UnityEngine.Mesh mesh;
    private UnityEngine.Mesh solid;

    /// <summary>When this grown part is a raised deck; its floor planks follow it down to sit on it.</summary>
    private bool lowDeck;

    private void Start()
    {
        // Guard.Run takes the build first, so the mesh exists before neighbours are woken below.
        PatchGuard.Guard.Run("Broadside generated part", Build);
        if (Tool is "deck" or "planking" or "rail" or "rib") Hulls.Add(this);
        if (Tool == "keel")
        {
            Keels.Add(this);
            // A new keel wakes parts within 20 m, since their planks piece on to it and may have
            // been built before it arrived.
            Refit(transform.position, 20f);
        }
        // Read once here and kept, because OnDestroy has to know whether to wake the floor planks
        // again after the ZDO is gone.
        lowDeck = Tool == "deck" && KwSoleDock.Low(GetComponent<ZNetView>()?.GetZDO()?.GetString(Key, ""));
        if (lowDeck) Refloor(transform.position, 30f);
        // Disabled so Update runs only when Wake switches the part back on; each wake then costs
        // one rebuild.
        enabled = false;
    }

    private void Update()
    {
        // Cleared before building, so a build that fails inside the guard still runs only once per
        // wake.
        enabled = false;
        PatchGuard.Guard.Run("Broadside generated part", Build);   // the keel catches up if the piece lands after it
    }

    /// <summary>After a cut the holes are already right; only the decks over them rebuild.</summary>
    public static void Recut(UnityEngine.Vector3 point, float reach) => Wake(point, reach, only: "deck");

    /// <summary>A keel moved: every part near it rebuilds.</summary>
    public static void Refit(UnityEngine.Vector3 point, float reach) => Wake(point, reach, only: null);

    /// <summary>A raised deck moved: only the floor planks for it rebuild, nothing else reads its height.</summary>
    public static void Refloor(UnityEngine.Vector3 point, float reach) => Wake(point, reach, "planking");

    /// <summary>
    /// The reach is compared squared: with reach 20, a part 15 m away (225 &lt; 400) wakes and one
    /// 25 m away (625) does not. A null only wakes every kind in the list; keels and sails are
    /// never in it.
    /// </summary>
    private static void Wake(UnityEngine.Vector3 point, float reach, string only)
    {
        foreach (var b in Hulls)
            if (b != null && (only == null || b.Tool == only) && (b.transform.position - point).sqrMagnitude < reach * reach)
                b.enabled = true;
    }

    private void Build()
    {
        var nv = GetComponent<ZNetView>();
        var zdo = nv != null ? nv.GetZDO() : null;
        // Houses build themselves wholly; when KwHouses takes the tool, nothing below runs.
        if (zdo != null && KwHouses.Build(transform, Tool, zdo)) return;
        KwDef read = null;
        var built = zdo == null ? null : MeshFor(Tool, zdo.GetString(Key, ""), transform, out read, null, KwBiomeTiers.Of(zdo));
        if (built == null) return;
        // Snap points are only redone when the keel spec parsed; otherwise the old ones stay.
        if (Tool == "keel" && read != null) Snaps(read);
        if (Tool == "sail") KwSailDress.Dress(transform, zdo.GetString(Key, ""));
        else KwSailRig.Rerig(transform.position, 30f);
        // The collider gets its own mesh only where the def has boards; otherwise the look mesh
        // serves as collider too.
        Wear(built, read?.Boards != null ? KwMesh.Build(read, solid: true) : null);
        // The planks are seated against the world's keel lines from this transform, then the sole
        // deck is laid on those seats.
        if (Tool == "planking" && read != null && KwSpan.TryParse(zdo.GetString(Key, ""), out var planks))
            KwSoleDock.Lay(transform, new KwSeatAt(KwKeelLines.World(), transform.position, transform.forward).Seated(planks), read.Stations, KwBiomeTiers.Of(zdo));
        KwBiomeDress.Apply(gameObject, zdo, Tool);
        KwPartLooks.Built(gameObject, Tool, zdo.GetString(Key, ""), read, KwBiomeTiers.Of(zdo));
    }

    private void Wear(UnityEngine.Mesh made, UnityEngine.Mesh hard)
    {
        var model = transform.Find("model");
        model.GetComponent<UnityEngine.MeshFilter>().sharedMesh = made;
        model.GetComponent<UnityEngine.MeshCollider>().sharedMesh = hard ?? made;
        // The old meshes are destroyed only after the filter and collider point at the new ones,
        // so neither shows a destroyed mesh.
        Let();   (mesh, solid) = (made, hard);
    }

    /// <param name="at">The live plank, seats read from it. By hand the seats are left where they lie.</param>
    public static UnityEngine.Mesh MeshFor(string tool, string saved, UnityEngine.Transform at,
        out KwDef def, System.Func<KwDef, System.Collections.Generic.List<UnityEngine.Rect>> holes = null,
        KwBiomeTier tier = null, KwSeatAt? seat = null)
    {
        def = null;
        // Ladders and caps set no def, so the caller gets a null def for them.
        if (tool is "ladder" or "cap") return tool == "ladder" ? KwLadder.Build(saved) : Cap(saved);
        // Houses also leave the def null; a missing tier falls back to Meadows.
        if (KwHouses.Owns(tool)) return KwHouses.Whole(tool, saved, tier ?? KwBiomeTiers.Meadows);
        if (tool == "keel") def = KwKeelSpec.TryParse(saved, out var k) ? KwKeel.Custom(k) : null;
        else if (tool == "rib") def = KwRibs.TryRead(saved, out var kind, out var frame)
            ? KwRibs.Custom(kind, frame, Climb(at, seat)) : null;
        else if (tool == "sail") def = KwMastSpec.TryParse(saved, out var mast) ? KwSailShapes.Rig(mast) : null;
        else if (tool == "bowsprit") def = KwBowsprit.TryParse(saved, out var sprit) ? sprit.Def() : null;
        else def = SpanDef(tool, saved, at, seat);
        // Holes and boards must go into the def before KwMesh.Build reads it.
        if (def != null && tool == "deck") Deck(def, at, holes, tier);
        var made = def != null ? KwMesh.Build(def, solid: false) : null;
        // Shifted only for a live plank; a preview or seat-built plank keeps the mesh as made.
        if (made != null && at != null && tool == "planking") KwPlankShift.Apply(made, at);
        return made;
    }

    /// <summary>How far the keel climbs where the part stands: read from the live part, else
    /// from its seat, else none.</summary>
    private static float Climb(UnityEngine.Transform at, KwSeatAt? seat) =>
        at != null ? KwKeelLines.World().Climb(at.position) : seat?.Climb ?? 0f;

    /// <summary>
    /// Null when the cap spec does not parse.
    /// </summary>
    private static UnityEngine.Mesh Cap(string saved) => KwCapSpec.TryParse(saved, out var c) ? KwCapMesh.Of(c) : null;

    /// <param name="at">The plank that stands it up, gripped where its own ends are; without it
    /// the seat, if any, places the span.</param>
    private static KwDef SpanDef(string tool, string saved, UnityEngine.Transform at, KwSeatAt? seat)
    {
        // A rail that parses as a roof rail takes that shape; any other rail falls through to a
        // plain span.
        if (tool == "rail" && KwRoofRail.TryParse(saved, out var roof)) return KwRoofRailShape.Def(roof);
        if (!KwSpan.TryParse(saved, out var span)) return null;
        // The live transform wins over the seat; with neither, the span stands as saved.
        var live = at != null ? KwSpanEnds.Live(span, at) : seat?.Seated(span) ?? span;
        return live.Def(tool);
    }

    private static void Deck(KwDef def, UnityEngine.Transform at, System.Func<KwDef, System.Collections.Generic.List<UnityEngine.Rect>> holes, KwBiomeTier tier)
    {
        // Holes come from the live deck when there is one, else from the supplied function; with
        // neither the deck is left uncut.
        if (at != null || holes != null) def.Holes.AddRange(at != null ? KwDeckHoles.For(at, def) : holes(def));
        if (tier != null) def.Boards = KwDeckLayout.Of(tier);
    }

    /// <summary>A changed keel re-measures before the seam at its end can cut; the stale
    /// marks go here, the keel keeps the fresh ones.</summary>
    private void Snaps(KwDef def)
    {
        // Destroy is deferred to the end of the frame, so the old children are still there while
        // the new marks are added.
        foreach (Transform child in transform)
            if (child.CompareTag("snappoint")) Object.Destroy(child.gameObject);
        KwSnaps.Add(transform, def);
    }

    private void OnDestroy()
    {
        Hulls.Remove(this);
        // A part is removed from both lists whatever its kind, since Remove on an absent item does
        // nothing.
        Keels.Remove(this);
        Let();
        // A lowered deck leaving lets its floor planks fall back to their own height.
        if (lowDeck) Refloor(transform.position, 30f);
    }

    /// <summary>
    /// Only meshes this part made are destroyed; shared prefab meshes never reach these fields.
    /// </summary>
    private void Let()
    {
        if (mesh != null) Object.Destroy(mesh);
        if (solid != null) Object.Destroy(solid);
    }

}
