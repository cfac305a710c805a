using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
  /// The openings planned on standing parts, shown before they are made:
  /// each changed part drawn anew with its openings cut and its leaves hung
  /// part open, in place of the part as it stands.

  public static class KwOpeningGhost
  {
    static GameObject root;
    static readonly List<Renderer> hidden = new List<Renderer>();
    static readonly List<GameObject> stood = new List<GameObject>();

    public static void Show(KwOpeningPlan plan, float open)
    {
      Hide();
      if (plan == null) return;
      root = new GameObject("KW_opening_ghost");
      foreach (KwPartCut cut in plan.Parts)
      {
        KwOpeningSite site = cut.Site;
        // A part of a ship at sea has no piece; the ship's own hull stands its ghost.
        KwSeaOpeningPart sea = cut.Changed ? KwSeaOpeningPart.Of(site) : null;
        if (sea != null) KwSeaOpeningGhost.Stand(cut, sea, true, open, stood, Off);
        if (!cut.Changed || site.Piece == null) continue;
        Transform piece = site.Piece.transform;
        string text = KwOpeningText.With(site.Saved, cut.Openings);
        var part = new GameObject("part") { layer = piece.gameObject.layer }.transform;
        part.SetParent(root.transform, false);
        part.SetPositionAndRotation(piece.position, piece.rotation);
        Renderer shown = piece.Find("model")?.GetComponent<Renderer>();
        Mesh mesh = KwGenerated.MeshFor(site.Tool, text, piece, out _, null, site.Tier);
        if (mesh != null && shown != null)
        {
          part.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
          part.gameObject.AddComponent<MeshRenderer>().sharedMaterial = shown.sharedMaterial;
          shown.enabled = false;
          hidden.Add(shown);
        }
        KwOpeningGhostLooks.Leaves(part, site, text, open, KwSeatAt.World(piece));
      }
    }

    static void Off(Renderer shown)
    {
      shown.enabled = false;
      hidden.Add(shown);
    }

    public static void Hide()
    {
      foreach (Renderer shown in hidden)
        if (shown != null) shown.enabled = true;
      hidden.Clear();
      foreach (GameObject made in stood)
        Object.Destroy(made);
      stood.Clear();
      KwSeaOpeningGhost.Forget();
      if (root != null) Object.Destroy(root);
      root = null;
    }
  }
}
