using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Broadside
{
  /// <summary>The flood water drawn inside a ship: one sheet per wet hold, cut to the hull's rings
  /// at the hold's level, and a face at each bulkhead where the levels on either side differ. Holds
  /// the sea has taken over are drawn at the sea's own plane. Rebuilt a few times a second, and only
  /// when a level or the tilt has moved.</summary>
  public sealed class KwFloodSurface : MonoBehaviour
  {
    private List<(float z, Vector2[] shape)> rings = new();
    private KwShipFlood flood;
    private KwShipSeaInside sea;
    private Mesh mesh;
    private MeshRenderer shown;
    /// <summary>
    /// Starting far in the past makes the first Update rebuild at once.
    /// </summary>
    private float at = -99f;
    private Vector3 drawnUp;
    private float[] drawn = new float[0];
    private bool dressed; // whether the sea's material was found when dressing
    // Seconds between rebuilds.
    private const float Every = 0.2f;
    private const float Moved = 0.004f; // how far a level has to move to rebuild
    private const float Turned = 0.3f; // how far, in degrees, the water's up has to turn to rebuild
    private const float Step = 0.02f; // how far the sheet reaches past a hold's ends, and the least face worth drawing
    private const float Near = 0.02f;
    /// <summary>
    /// World units one repeat of the water material covers across x and z.
    /// </summary>
    private const float Tile = 64.2f;

    private readonly List<Vector3> points = new List<Vector3>();
    private readonly List<Vector3> normals = new List<Vector3>();
    private readonly List<Vector3> sheet = new List<Vector3>();
    private readonly List<Vector2> uvs = new List<Vector2>();
    private readonly List<Vector4> tangents = new List<Vector4>();
    private readonly List<int> tops = new List<int>();
    private readonly List<int> unders = new List<int>();
    private readonly List<int> fan = new List<int>();

    // One tangent for every vertex.
    private static readonly UnityEngine.Vector4 Tangent = new UnityEngine.Vector4(1f, 0f, 0f, -1f);

    /// <summary>
    /// Corners 0 and 1 are the previous chord's port and starboard, 2 and 3 the next one's.
    /// </summary>
    private static readonly int[] Corners = { 0, 2, 3, 0, 3, 1 };

    /// <summary>Adds the flood overlay under the ship's visual, with an empty two-part mesh and a
    /// hidden renderer, and dresses it.</summary>
    public static void Add(Transform ship, KwShipFlood flood, List<(float z, Vector2[] shape)> rings)
    {
      var hull = ship.Find("ship/visual");
      var overlay = new GameObject("flood") { layer = hull.gameObject.layer };
      overlay.transform.SetParent(hull, worldPositionStays: false);
      var surface = overlay.AddComponent<KwFloodSurface>();
      surface.mesh = new Mesh { name = "KW_ship_flood", subMeshCount = 2 };
      overlay.AddComponent<MeshFilter>().sharedMesh = surface.mesh;
      var shown = overlay.AddComponent<MeshRenderer>();
      shown.shadowCastingMode = ShadowCastingMode.Off;
      // Kept hidden until the flood is solved or the hull sinks, so an empty mesh is never drawn.
      shown.enabled = false;
      overlay.AddComponent<KwMeshOwner>();
      (surface.flood, surface.sea, surface.rings, surface.shown) = (flood, ship.GetComponent<KwShipSeaInside>(), rings, shown);
      surface.Dress();
    }

    private void Update()
    {
      var holds = flood != null ? flood.Holds : null;
      if (holds == null || shown == null) return;
      // The sea material's time is kept running every frame while it shows.
      if (shown.enabled) KwFloodWater.Tick();
      // Rebuilds are throttled to every Every seconds, but the material tick above still runs each
      // frame.
      if (Time.time - at < Every) return;
      at = Time.time;
      // The sea's material may not exist yet when the overlay is added; dress again once it does.
      if (!dressed && KwFloodWater.Sea() != null) Dress();
      shown.enabled = flood.Solved || (sea != null && sea.Sinking);
      if (!shown.enabled || !Changed(holds)) return;
      Build(holds);
    }

    // The top sheets take the sea's material, or the plain water when there is none; the undersides
    // always take the plain water.
    private void Dress()
    {
      var sea = KwFloodWater.Sea();
      dressed = sea != null;
      shown.sharedMaterials = new[] { sea != null ? sea : KwFloodWater.Under(), KwFloodWater.Under() };
      KwShipMaterials.Apply(transform);
    }

    private bool Changed(KwFloodHolds holds)
    {
      // A change in the number of holds, or the water's up turning by Turned or more, forces a
      // rebuild.
      var changed = drawn.Length != holds.Holds || Vector3.Angle(holds.Up, drawnUp) >= Turned;
      if (drawn.Length != holds.Holds) drawn = new float[holds.Holds];
      for (var k = 0; k < holds.Holds; k++)
      {
        // A hold the sea holds is always rebuilt, since the sea moves; a dry one is kept as NaN.
        var level = Seas(k) ? float.PositiveInfinity : holds.Wet(k) ? holds.LevelOf(k) : float.NaN;
        // NaN never equals itself, so wet-to-dry changes are caught by comparing NaN-ness rather
        // than values.
        changed |= float.IsInfinity(level) || float.IsNaN(level) != float.IsNaN(drawn[k])
          || Mathf.Abs(level - drawn[k]) >= Moved;
        drawn[k] = level;
      }
      drawnUp = holds.Up;
      return changed;
    }

    // Whether the sea holds this hold's water.
    private bool Seas(int k)
    {
      return sea != null && sea.Sea(k);
    }

    private void Build(KwFloodHolds holds)
    {
      points.Clear();
      normals.Clear();
      uvs.Clear();
      tangents.Clear();
      tops.Clear();
      unders.Clear();
      // One sheet for every hold that is wet or held by the sea.
      for (var k = 0; k < holds.Holds; k++) if (Seas(k) || holds.Wet(k)) Surface(holds, k, Seas(k));
      // A face at every bulkhead between holds at different levels.
      for (var k = 0; k + 1 < holds.Holds; k++) End(holds, k);
      mesh.Clear();
      // Clearing the mesh drops its submesh count, so it is set again before the triangles.
      mesh.subMeshCount = 2;
      mesh.SetVertices(points);
      mesh.SetNormals(normals);
      mesh.SetUVs(0, uvs);
      mesh.SetTangents(tangents);
      mesh.SetTriangles(tops, 0);
      mesh.SetTriangles(unders, 1);
    }

    /// <summary>One hold's sheet: the chord its plane cuts across every ring within the hold, a step
    /// past each end, joined ring to ring. A ring the plane misses breaks the sheet there.</summary>
    private void Surface(KwFloodHolds holds, int k, bool seas)
    {
      var aft = holds.Aft(k) - Step;
      var fore = holds.Fore(k) + Step;
      sheet.Clear();
      fan.Clear();
      var PreviousIndex = -1;
      for (var r = 0; r < rings.Count; r++)
      {
        var (z, shape) = rings[r];
        if (z < aft || z > fore) continue; // only the rings within the hold
        if (!Plane(holds, k, r, seas, out var up, out var level)
          || !KwFloodFaces.Chord(shape, z, up, level, out var port, out var starboard)) { PreviousIndex = -1; continue; }
        sheet.Add(port);
        sheet.Add(starboard);
        if (PreviousIndex >= 0) Quad(PreviousIndex);
        PreviousIndex = sheet.Count - 2;
      }
      // Sea-held sheets face world-up-ish and skip the top part: only their underside is drawn
      // with plain water.
      Sheet(seas ? Vector3.up : holds.Up, !seas, true);
    }

    // The two triangles joining the chord that starts at previous to the one after it.
    private void Quad(int previous)
    {
      foreach (var corner in Corners) fan.Add(previous + corner);
    }

    // The plane a hold's sheet is cut at on ring r: the hold's own level, or the sea's plane at that
    // ring when the sea holds it, as long as the sea has one there.
    private bool Plane(KwFloodHolds holds, int k, int r, bool seas, out Vector3 up, out float level)
    {
      up = holds.Up;
      level = holds.LevelOf(k);
      if (!seas) return true;
      if (sea == null || r >= sea.Found.Length || !sea.Found[r]) return false;
      // The sea's normal loses its z here to match a ring cut across the hull.
      up = new Vector3(sea.Normals[r].x, sea.Normals[r].y, 0f);
      level = sea.Levels[r];
      return true;
    }

    // The face at bulkhead b, between the higher and the lower of the levels either side, when at
    // least one side is wet, neither is held by the sea, and the two differ by at least a step. A dry
    // side counts as bottomless.
    private void End(KwFloodHolds holds, int b)
    {
      var aft = holds.Wet(b);
      var fore = holds.Wet(b + 1);
      if (!aft && !fore || Seas(b) || Seas(b + 1)) return;
      var aftLevel = aft ? holds.LevelOf(b) : float.NegativeInfinity;
      var foreLevel = fore ? holds.LevelOf(b + 1) : float.NegativeInfinity;
      var z = holds.Fore(b);
      var level = Mathf.Max(aftLevel, foreLevel);
      var lever = Mathf.Min(aftLevel, foreLevel);
      var r = Ring(z);
      // With a dry side at negative infinity, the difference is infinite, so such a face is always
      // drawn.
      if (r < 0 || level - lever < Step) return;
      KwFloodFaces.Face(rings[r].shape, z, holds.Up, level, lever, aft && fore, sheet);
      // A fan from the first point across the face's outline.
      fan.Clear();
      // Face leaves its outline in sheet, which is why the fan is rebuilt here.
      for (var i = 1; i + 1 < sheet.Count; i++) { fan.Add(0); fan.Add(i); fan.Add(i + 1); }
      Sheet(Vector3.forward, false, true, both: true);
    }

    // The ring at this bulkhead, if any, matched within a step.
    private int Ring(float z)
    {
      for (var r = 0; r < rings.Count; r++) if (Mathf.Abs(rings[r].z - z) <= Step) return r;
      return -1;
    }

    /// <summary>Adds the sheet's points and fan: facing up into the top part when asked, or into the
    /// underside part when both sides are wanted there, and turned over into the underside part
    /// when under is asked.</summary>
    private void Sheet(Vector3 facing, bool top, bool under, bool both = false)
    {
      if (fan.Count == 0) return;
      if (top || both) Side(facing, false, both ? unders : tops);
      if (under) Side(-facing, true, unders);
    }

    private void Side(Vector3 facing, bool flipped, List<int> into)
    {
      var start = points.Count;
      foreach (var p in sheet)
      {
        points.Add(p);
        normals.Add(facing);
        uvs.Add(new Vector2(p.x / Tile, p.z / Tile));
        tangents.Add(Tangent);
      }
      for (var i = 0; i < fan.Count; i += 3)
      {
        into.Add(start + fan[i]);
        // Swapping the second and third index reverses the winding so the flipped copy faces the
        // other way.
        into.Add(start + (flipped ? fan[i + 2] : fan[i + 1]));
        into.Add(start + (flipped ? fan[i + 1] : fan[i + 2]));
      }
    }
  }
}
