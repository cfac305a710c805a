using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

/// <summary>
/// Keeps the sea from being drawn inside a ship's hull. It does this with a mesh on a
/// child of the ship that uses the game's own water mask material. The mesh is a band
/// lofted from the hull's station rings, and it is rebuilt whenever the water inside moves.
/// A dry hold is masked at the waterline and a flooded hold at its own flooded surface.
/// A hold that is open to the sea is not masked at all.
/// </summary>
public sealed class KwShipWaterMask : MonoBehaviour
{
  private const float Near = 0.01f;   // how far past a hold's end stations its sections still count
  private const float Still = 5e-3f;  // metres, below which a value has not moved and so nothing is rebuilt

  private KwShipSeaInside sea;
  private Mesh mesh;
  private MeshRenderer shown;
  private Bounds whole;
  private List<KwMaskSection> sections = [];
  private int seen = -1;
  private readonly List<Vector3> points = [];
  private readonly List<int> triangles = [];
  private readonly List<Vector2[]> bands = [];
  private readonly List<float> places = [];
  private readonly List<Vector2[]> spare = [];
  private readonly List<float> now = [];
  private readonly List<float> last = [];

  /// <summary>Builds the child that belongs with the ship's component</summary>
  /// <param name="ship">The holder the component lives on</param>
  /// <param name="sections">The hull model's station rings, bow first</param>
  /// <param name="waterline">The plane the sea meets</param>
  public static void Add(Transform ship, List<(float At, Vector2[] Ring)> sections, float waterline)
  {
    KwShipSeaInside inside = ship.gameObject.AddComponent<KwShipSeaInside>();
    inside.Set(sections, waterline);

    // Without the ship's own mask material there is nothing to draw with, and with fewer than two
    // rings there is no band to loft, so only the sea-inside component is kept.
    Material material = ZNetScene.instance?.GetPrefab("VikingShip")?.transform
      .Find("ship/visual/watermask")?.GetComponent<MeshRenderer>()?.sharedMaterial;
    if (material == null || sections.Count < 2) return;

    GameObject child = new("watermask") { layer = LayerMask.NameToLayer("vehicle") };
    child.transform.SetParent(ship.Find("ship/visual"), false);

    // Lofted bands can pass 65535 vertices on a large hull, which 16-bit indices cannot address.
    Mesh made = new()
    {
      name = "KW_ship_watermask",
      indexFormat = UnityEngine.Rendering.IndexFormat.UInt32
    };
    // Marked dynamic because the vertices are rewritten every time the water inside moves.
    made.MarkDynamic();

    child.AddComponent<MeshFilter>().sharedMesh = made;
    MeshRenderer renderer = child.AddComponent<MeshRenderer>();
    renderer.sharedMaterial = material;
    renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
    renderer.receiveShadows = false;

    // Hidden until a build has faces to show.
    renderer.enabled = false;

    // Goes on before the mask so the mesh made here has an owner on the same child.
    child.AddComponent<KwMeshOwner>();

    KwShipWaterMask mask = child.AddComponent<KwShipWaterMask>();
    mask.Set(inside, sections, renderer, made);
  }

  private void Set(KwShipSeaInside inside, List<(float At, Vector2[] Ring)> rings,
    MeshRenderer renderer, Mesh made)
  {
    sea = inside;
    shown = renderer;
    mesh = made;
    sections = KwMaskSections.Of(rings);

    // The bounds take in every ring, so they never depend on what a rebuild made.
    whole = new Bounds(new Vector3(0f, rings[0].Ring[0].y, rings[0].At), Vector3.zero);
    foreach ((float at, Vector2[] ring) in rings)
      foreach (Vector2 p in ring) whole.Encapsulate(new Vector3(p.x, p.y, at));
  }

  private void LateUpdate()
  {
    // Version is checked first, so frames where the sea inside did not change skip the comparison
    // in Moved altogether.
    if (sea == null || mesh == null || shown == null || sea.Version == seen) return;
    seen = sea.Version;
    if (Moved(sea)) Build(sea);
  }

  /// <summary>True when anything the mask is built from has changed, so a value
  /// repeating one it already had is not a rebuild</summary>
  private bool Moved(KwShipSeaInside inside)
  {
    now.Clear();
    for (int i = 0; i < inside.Found.Length; i++)
    {
      // A station with no level found is NaN, so it reads as unchanged only while it stays
      // unfound.
      now.Add(inside.Found[i] ? inside.Levels[i] : float.NaN);
      now.Add(inside.Normals[i].x);
    }

    // A dry hold is NaN and a hold open to the sea is infinite, so neither matches
    // a flooded hold's level.
    KwFloodHolds holds = inside.Holds;
    for (int i = 0; i < (holds?.Holds ?? 0); i++)
      now.Add(inside.Sea(i) ? float.PositiveInfinity : holds.Wet(i) ? holds.LevelOf(i) : float.NaN);
    // Holds tilt their flooded surface along x and z; a tilt alone must trigger a rebuild even
    // when no level moves.
    if (holds != null) { now.Add(holds.Up.x); now.Add(holds.Up.z); }

    // A change in how many values there are, such as holds appearing, always counts as moved.
    bool moved = now.Count != last.Count;
    for (int i = 0; !moved && i < now.Count; i++) moved = Differ(now[i], last[i]);
    if (!moved) return false;

    // Last is only overwritten on a real move, so slow drift under Still still builds up until it
    // crosses the threshold.
    last.Clear();
    last.AddRange(now);
    return true;
  }

  /// <summary>NaN matches itself here, because comparing it as a number never does</summary>
  private static bool Differ(float a, float b)
    => float.IsNaN(a) || float.IsNaN(b) ? float.IsNaN(a) != float.IsNaN(b) : Mathf.Abs(a - b) >= Still && a != b;

  private void Build(KwShipSeaInside inside)
  {
    points.Clear();
    triangles.Clear();

    KwFloodHolds holds = inside.Holds;
    // With no holds the loop runs once, for the whole-hull pass.
    for (int k = 0; k < (holds?.Holds ?? 1); k++)
    {
      // A whole hull is one pass over every section.
      if (holds == null) Run(inside, null, 0, float.MinValue, float.MaxValue);
      else if (!inside.Sea(k)) Run(inside, holds, k, holds.Aft(k) - Near, holds.Fore(k) + Near);
    }

    mesh.Clear();
    // An empty build hides the renderer rather than drawing a cleared mesh.
    shown.enabled = triangles.Count > 0;
    if (triangles.Count == 0) return;

    mesh.SetVertices(points);
    mesh.SetTriangles(triangles, 0, false);
    // Set after the triangles because SetTriangles was told not to recompute bounds.
    mesh.bounds = whole;
  }

  /// <summary>One hold's bands, or, with no holds, the whole hull's</summary>
  /// <param name="holds">Null for the whole-hull pass</param>
  /// <param name="aft">The aftmost section position taken</param>
  /// <param name="fore">The foremost section position taken</param>
  private void Run(KwShipSeaInside inside, KwFloodHolds holds, int k, float aft, float fore)
  {
    bool flooded = holds != null && holds.Wet(k);
    Vector2 waterUp = holds != null ? new Vector2(holds.Up.x, holds.Up.y) : Vector2.up;
    float level = flooded ? holds.LevelOf(k) : 0f;
    foreach (KwMaskSection section in sections)
    {
      if (section.At < aft || section.At > fore) continue;
      // The flooded surface is tilted: its height at a section is the hold's level less Up.z times
      // the section's position; with no holds it is the plain level.
      if (!Section(inside, section, flooded, waterUp, level - holds?.Up.z * section.At ?? level)) Flush();
    }
    // The last run has no failed section after it to flush it.
    Flush();
  }

  /// <returns>False when the band cannot be there, so the runs either side stay apart</returns>
  private bool Section(KwShipSeaInside inside, KwMaskSection section, bool wet, Vector2 waterUp,
    float water)
  {
    // Taken before the checks so a failed section can hand the ring straight back to spare.
    Vector2[] dug = Next();
    if (section.Inner == null
      || !KwMaskSections.Line(section, inside.Normals, inside.Levels, inside.Found,
        out Vector2 centre, out float stand)
      || !KwMaskShape.Band(section.Inner, centre, stand, wet, waterUp, water, dug))
    { spare.Add(dug); return false; }

    bands.Add(dug);
    places.Add(section.Z);
    return true;
  }

  /// <summary>Writes the pending run of bands as one loft and reuses their rings</summary>
  private void Flush()
  {
    KwMaskShape.Loft(bands, places, points, triangles);
    spare.AddRange(bands);
    bands.Clear();
    places.Clear();
  }

  private Vector2[] Next()
  {
    // 32 points per ring is the capacity KwMaskShape.Band is handed.
    if (spare.Count == 0) return new Vector2[32];
    Vector2[] ring = spare[^1];
    spare.RemoveAt(spare.Count - 1);
    return ring;
  }
}
