using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

//What already stands on a keel line: the ribs on it between its ends, first end first, and the parts of the tool built along it
public sealed class KwRunPieces
{
  const float Aside = 0.3f;
  const float Same = 0.1f;

  KwRunPieces(List<Piece> ribs, List<Piece> parts)
  {
    Ribs = ribs;
    Parts = parts;
  }

  public List<Piece> Ribs { get; }
  public List<Piece> Parts { get; }

  //A preview looks only for ribs; the parts already built matter once something is to be built
  public static KwRunPieces Of(KwRunLine line, string tool, bool preview)
  {
    List<Piece> found = new();
    Piece.GetAllPiecesInRadius(line.Start + line.Axis * (line.Length / 2f), line.Length / 2f + 1f, found);
    List<Piece> ribs = found.FindAll(p => p != null && KwTools.IsRib(p) && line.Aside(p.transform.position) <= Aside
      && line.Along(p.transform.position) > Same && line.Along(p.transform.position) < line.Length - Same);
    ribs.Sort((a, b) => line.Along(a.transform.position).CompareTo(line.Along(b.transform.position)));
    string prefab = "KW_gen_" + tool;
    List<Piece> parts = preview ? new() : found.FindAll(p => p != null && Utils.GetPrefabName(p.gameObject) == prefab);
    return new KwRunPieces(ribs, parts);
  }

  //A part of the tool already stands where the plan starts, running the same way
  public bool Has(KwPlan plan) => Parts.Exists(p => (p.transform.position - plan.Position).sqrMagnitude < Same * Same
    && Vector3.Dot(p.transform.forward, plan.Direction) > 0.98f);
}
