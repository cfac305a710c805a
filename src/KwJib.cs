using System.Collections.Generic;
using UnityEngine;

namespace Broadside {
  // One jib as dressed on the spar: its cut, its cloth's layout, the cloth transform
  // and the holder its ropes hang from.
  public sealed class KwJib {
    public KwJib(int index, KwJibCut cut, KwSailLayout layout,
                 Transform cloth, Transform holder, KwJibStay stay) {
      Index = index; Cut = cut; Layout = layout; Cloth = cloth; Holder = holder; Stay = stay;
    }

    public int Index { get; }
    public KwJibCut Cut { get; }
    public KwSailLayout Layout { get; }
    public Transform Cloth { get; }
    public Transform Holder { get; }
    public KwJibStay Stay { get; }
  }

  // Mounts the jibs on the spar's transform, under a child named "jibs". A piece
  // with none carries no children.
  public static class KwJibDress {
    public const string HolderName = "jibs";

    // The cloth and the halyard start this far above the tack.
    private const float OverClub = 0.045f;

    // Mounts one jib per cut under a fresh holder, with its club and ropes, and sets
    // them fully raised. An empty list when there are no cuts.
    public static List<KwJib> Dress(Transform frame, KwBowsprit spec, KwJibStay stay) {
      // Any earlier holder goes first, so dressing twice never leaves two sets of jibs.
      Clear(frame);

      List<KwJib> laid = new List<KwJib>();
      List<KwJibCut> cuts = KwJibPlan.Of(spec, stay);
      // No holder is made when nothing is cut, so a bare spar has no "jibs" child.
      if (cuts.Count == 0) return laid;

      Transform holder = Child(frame, HolderName, Vector3.zero);

      for (int i = 0; i < cuts.Count; i++) {
        laid.Add(Jib(holder, cuts[i], i, spec, stay));
        Ropes(holder, cuts[i], i);
      }

      foreach (KwJib jib in laid) Pose(jib, 1f);
      return laid;
    }

    public static void Clear(Transform frame) {
      Transform old = frame.Find(HolderName);
      if (old == null) return;

      // Renamed first because Destroy waits for the frame's end; a Find by the old name in the
      // meantime would still return it.
      old.name = "jibs_gone";
      Object.Destroy(old.gameObject);
    }

    // Sets the cloth to stage f (0 furled, 1 set) and lays the halyard from the head
    // up to the stay's top and out over the stay's foot.
    public static void Pose(KwJib jib, float f) {
      KwSailRigging.Bolt(jib.Cloth, jib.Layout, f, KwSailCloth.Rope);
      KwSailMotion.Pose(jib.Cloth, jib.Layout, f);

      Vector3 head = KwSailCanvas.Top(jib.Layout, f).Item1;
      KwJibCut cut = jib.Cut;
      // The halyard runs a little to one side of the stay.
      Vector3 side = Vector3.Cross(Vector3.forward, cut.Forward) * 0.05f;
      // Halyard starts at the head's height along the stay, measured from the raised tack; at f 0
      // the head sits low so the halyard shortens.
      Vector3 yard = cut.Tack + new Vector3(0f, 0f, OverClub) + cut.StayDir * head.z + side;

      // Runs past the top to hang 0.3 above the stay's foot, level with the stay's top.
      Vector3 over = new Vector3(cut.StayTop.x, cut.StayTop.y, jib.Stay.Foot.z + 0.3f);
      Keep(jib.Holder, "halyard" + jib.Index, new List<Vector3> { yard, cut.StayTop + side, over + side });
    }

    // The cloth's layout for the cut, sized to it and mapped by its own frame.
    public static KwSailLayout Layout(KwJibCut cut, KwBowsprit spec, KwJibStay stay) {
      // Yard length is the luff plus two, so it always exceeds the luff.
      return new KwSailLayout(new KwSailSpec(1, stay.Mast.Mast, cut.Foot, cut.Luff,
        spec.Cloth, cut.Luff + 2f, 0, spec.Pattern)) { Uv = KwJibUv.Of(Frame(cut)) };
    }

    // The cloth and pattern at the jib's own size and rake.
    public static Material Look(KwJibCut cut, KwBowsprit spec) {
      return KwSailLooks.Of(spec.Cloth, spec.Pattern, Frame(cut));
    }

    public static KwSailFrame Frame(KwJibCut cut) {
      // Radians to degrees; the frame takes the angle between the stay and the foot.
      return KwSailFrame.Of(1, cut.Foot, cut.Luff, (cut.Alpha - cut.Beta) * 57.29578f, cut.Cloth);
    }

    // The cloth's placement in the spar's frame: the root turn at the tack, then the
    // shear's stretch, then its turn back.
    public static Matrix4x4 ClothAt(KwJibCut cut) {
      KwJibShear shear = KwJibShear.Of(cut.Alpha, cut.Beta);

      // Must match the transform chain built in Jib: root turn, stretch, back turn.
      return Matrix4x4.TRS(KwMesh.ToUnity(cut.Tack + new Vector3(0f, 0f, OverClub)),
                           shear.RootTurn(cut.Yaw), Vector3.one) *
             Matrix4x4.Scale(shear.Stretch) * Matrix4x4.Rotate(shear.BackTurn);
    }

    private static KwJib Jib(Transform holder, KwJibCut cut, int i, KwBowsprit spec, KwJibStay stay) {
      KwSailLayout layout = Layout(cut, spec, stay);
      Club(holder, cut, i);

      KwJibShear shear = KwJibShear.Of(cut.Alpha, cut.Beta);

      // A transform's local scale cannot sit between two turns, so the shear takes
      // three nested transforms: the root turn, the stretch, and the turn back on the
      // cloth itself.
      Transform root = Child(holder, "jib" + i, cut.Tack + new Vector3(0f, 0f, OverClub));
      root.localRotation = shear.RootTurn(cut.Yaw);

      Transform stretch = Child(root, "stretch", Vector3.zero);
      stretch.localScale = shear.Stretch;

      Transform cloth = Child(stretch, KwSailDress.Cloth(0), Vector3.zero);
      cloth.localRotation = shear.BackTurn;
      cloth.gameObject.AddComponent<MeshFilter>().sharedMesh = KwSailCanvas.Cloth(layout, 1f);
      cloth.gameObject.AddComponent<MeshRenderer>().sharedMaterial = Look(cut, spec);
      cloth.gameObject.AddComponent<KwMeshOwner>();

      return new KwJib(i, cut, layout, cloth, holder, stay);
    }

    // The wooden club: a tapered plank from the tack out along the foot, a little
    // past the clew.
    private static void Club(Transform holder, KwJibCut cut, int i) {
      MeshBuilder mesh = new MeshBuilder(Vector3.zero);
      // Twelve centimetres past the clew, tapering from 4 to 3 centimetres radius over 8 sides.
      KwRound.Taper(mesh, Vector3.zero, new Vector3(cut.Foot + 0.12f, 0f, 0f),
                    0.04f, 0.03f, 8);

      Transform club = Child(holder, "club" + i, cut.Tack);
      club.localRotation = Quaternion.LookRotation(KwMesh.ToUnity(cut.FootDir));
      club.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh.ToMesh("KW_jib_club");
      club.gameObject.AddComponent<MeshRenderer>().sharedMaterial = KwPrefabs.Planks;
      club.gameObject.AddComponent<KwMeshOwner>();
    }

    // The stay and the two sheets, laid once: they don't move with the jib's stage.
    private static void Ropes(Transform holder, KwJibCut cut, int i) {
      Material rope = KwSailCloth.Rope;

      KwSailRigging.Line(holder, "stay" + i, rope, 0.04f, KwSailRigging.Sag(cut.StayTop, cut.Tack));

      // The sheets leave eight centimetres past the clew, just inside the club's end.
      Vector3 leg = cut.Tack + cut.FootDir * (cut.Foot + 0.08f);   // a little past the clew
      Vector3 side = Vector3.Cross(Vector3.forward, cut.Forward);
      foreach (float from in new[] { -1f, 1f }) {
        // One traveller each side, three metres out, 1.2 back and four below the tack line.
        Vector3 traveller = leg - cut.Forward * 1.2f + side * (from * 3f) + new Vector3(0f, 0f, -4f);
        Vector3 reach = KwSailAnchor.On(holder, leg, traveller);
        KwSailRigging.Line(holder, $"sheet{i}_{from:0}", rope, 0.028f, KwSailRigging.Sag(leg, reach));
      }
    }

    // Draws a line at its kit, creating its LineRenderer the first time a name is
    // kept; a second drawing writes the new kit into the same one.
    private static void Keep(Transform holder, string name, List<Vector3> kit) {
      Transform hold = holder.Find(name);
      // The first call makes the line; later calls only move its points, so nothing piles up per
      // frame.
      if (hold == null) { KwSailRigging.Line(holder, name, KwSailCloth.Rope, 0.028f, kit); return; }

      KwSailRigging.Set(hold.GetComponent<LineRenderer>(), kit);
    }

    private static Transform Child(Transform parent, string name, Vector3 kit) {
      // The parent's layer is copied so the children render and collide like the spar.
      GameObject child = new GameObject(name) { layer = parent.gameObject.layer };
      Transform transform = child.transform;

      transform.SetParent(parent, false);
      transform.localPosition = KwMesh.ToUnity(kit);
      return transform;
    }
  }
}
