using System;
using System.Collections.Generic;
using UnityEngine;

namespace Broadside {
  public static class KwMesh {
    // Kit space is X along the keel, Y across the beam and Z up; Unity's X is
    // the beam mirrored, its Y is up and its Z runs along the keel.
    public static Vector3 ToUnity(this Vector3 kit) => new(-kit.y, kit.z, kit.x);
    public static Vector3 ToKit(Vector3 unity) => new(unity.z, -unity.x, unity.y);

    public static Mesh Build(KwDef def, bool solid = false) {
      // The pivot's Y in kit space is the deck plane's second axis, so Pivot.y is moved into Z
      // here.
      MeshBuilder b = new(new Vector3(def.Pivot.x, 0f, def.Pivot.y));
      // A custom shape takes precedence over both the deck and the skin; a kit with fewer than two
      // stations and no shape gives an empty mesh.
      if (def.Shape != null) def.Shape(b);
      else if (def.Kind == "deck") Deck(b, def, solid ? null : def.Boards);
      else if (def.Stations.Count > 1) Skin(b, def);
      return b.ToMesh(def.Name);
    }

    // The planking of one kit on both sides: the strakes between stations and
    // a cap at each end.
    static void Skin(MeshBuilder b, KwDef def) {
      List<Station> st = def.Stations;
      KwGirth girth = KwGirth.Of(def);
      // Row data is only written to the mesh when this is set; the skin needs it for its courses.
      b.KeepsRows = true;
      foreach (float side in new[] {1f, -1f}) {
        for (int i = 0; i + 1 < st.Count; i++) KwStrakes.Gap(b, girth, i, side);
        KwStrakes.EndCap(b, girth, 0, side);
        KwStrakes.EndCap(b, girth, st.Count - 1, side);
      }
      // Flat ends get a boarded transom.
      if (def.FlatFore) KwPlanks.TransomBoard(b, st[st.Count - 1], 1f, def.Level);
      if (def.FlatAft) KwPlanks.TransomBoard(b, st[0], -1f, def.Level);
    }

    // The deck: boards when they are laid, cut round its holes when it has
    // any, otherwise a plain slab.
    static void Deck(MeshBuilder builder, KwDef def, KwDeckLayout boards) {
      var height = DeckHeight(def);
      var edge = def.Edge ?? KwShapes.DeckEdge(def.Stations, height, KwShapes.InsideWidth);
      float x0 = edge[0].x;
      Func<Vector3, Vector2> uv = p => KwUv.Deck(p, x0);
      if (boards != null) KwDeckBoards.Lay(builder, edge, height, def.Holes, boards, KwDeckBoards.Seed(def));
      // With holes the cut slab takes care of the whole deck, so the outline and edge walls below
      // are skipped.
      if (def.Holes.Count > 0) {
        KwDeckHoles.Slab(builder, edge, height, def.Holes, uv, boards != null);
        return;
      }
      List<Vector3> top = Outline(edge, height);
      // Laid boards already make the top, so only the edge walls are added.
      if (boards != null) KwPlanks.DeckEdges(builder, top, uv);
      else {
        builder.Polygon(top, top.ConvertAll(p => uv(p)));
        KwPlanks.DeckSlab(builder, top, uv);
      }
    }

    // The deck as a closed outline: the port edge out and back on the
    // starboard one, at the deck height the caller hands it.
    static List<Vector3> Outline(List<Vector2> edge, Func<float, float> z) {
      List<Vector3> outline = new();
      foreach (Vector2 p in edge) outline.Add(new Vector3(p.x, p.y, z(p.x)));
      for (int j = edge.Count - 1; j >= 0; j--) {
        // Points on the centre line have no mirror; adding them a second time would repeat the
        // vertex where the ring closes.
        if (edge[j].y <= 1e-4f) continue; // on the centre line, already in
        outline.Add(new Vector3(edge[j].x, -edge[j].y, z(edge[j].x)));
      }
      return outline;
    }

    // The deck height along the keel: level at DeckZ, or raked from DeckZ at
    // the first station to DeckZEnd at the last.
    public static Func<float, float> DeckHeight(KwDef def) {
      float a = def.Stations[0].X, b = def.Stations[def.Stations.Count - 1].X;
      // A keel shorter than 1e-3 would make the division by zero, so the deck stays level.
      if (float.IsNaN(def.DeckZEnd) || b - a < 1e-3f) return _ => def.DeckZ;
      // Example: DeckZ 1, DeckZEnd 2 and stations from 0 to 4 give height 1.5 at x = 2.
      return x => Mathf.Lerp(def.DeckZ, def.DeckZEnd, (x - a) / (b - a));
    }
  }
}
