using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

/// <summary>
/// One piece's own mesh, combined per material. The part keeps the kit's vertices too, so
/// damaging it rebuilds a cut copy of itself: what stands goes to the lit filter, what falls
/// to the high copy. Drawn by its own renderers.
/// </summary>
public sealed class KwRigLook : MonoBehaviour
{
	public KwRigPiece Piece { get; internal set; }
	public Transform High { get; private set; }
	public Transform Fitting { get; set; }
	public Transform Fallen { get; set; }
	/// <summary>
	/// The kit copy keeps each vertex in the piece's own frame, so cut tests do not depend on where
	/// the mesh sits.
	/// </summary>
	private readonly List<(Material material, Mesh mesh, Vector3[] kit)> wholes = new();
	private readonly List<(MeshFilter lit, MeshFilter high)> filters = new();
	/// <summary>
	/// Every cut mesh made here is listed so it can be destroyed on the next cut or on destroy.
	/// </summary>
	private readonly List<Mesh> made = new();

	public static KwRigLook Make(Transform visual, KwRigPiece piece)
	{
		var set = new KwBpMeshSet();
		// The mesh set is gathered with booms swung apart, so it is taken from a fixed pose.
		KwBoomSwing.Apart(() => set.Add(piece.Piece));
		var kept = set.Combine("KW_rig_" + piece.Index);
		var go = new GameObject("rig" + piece.Index) { layer = visual.gameObject.layer };
		go.transform.SetParent(visual, false);
		var look = go.AddComponent<KwRigLook>();
		look.Piece = piece;
		look.High = KwRigDamageBoxes.Holder(go.transform, "high", Vector3.zero, Quaternion.identity);
		look.High.gameObject.layer = go.layer;
		foreach (var (material, mesh) in kept) look.Keep(material, mesh);
		// Loose meshes go under the high copy, so they move with the falling part.
		foreach (var (mesh, materials, at) in set.Loose) Loose(look.High, mesh, materials, at);
		return look;
	}

	private void Keep(Material material, Mesh mesh)
	{
		var v = mesh.vertices;
		var kit = new Vector3[v.Length];
		for (var i = 0; i < v.Length; i++) kit[i] = Piece.ToKit(v[i]);
		wholes.Add((material, mesh, kit));
		// The high filter starts empty and is only filled once the piece has a fall.
		filters.Add((Filter(transform, material, mesh), Filter(High, material, null)));
	}

	private static MeshFilter Filter(Transform parent, Material material, Mesh mesh)
	{
		var go = new GameObject("look") { layer = parent.gameObject.layer };
		go.transform.SetParent(parent, false);
		var filter = go.AddComponent<MeshFilter>();
		filter.sharedMesh = mesh;
		go.AddComponent<MeshRenderer>().sharedMaterial = material;
		return filter;
	}

	/// <summary>A loose mesh keeps its own renderer, hung under the high copy.</summary>
	private static void Loose(Transform high, Mesh mesh, Material[] materials, Matrix4x4 at)
	{
		var go = new GameObject("look_loose") { layer = high.gameObject.layer };
		go.transform.SetParent(high, false);
		// Position, rotation and lossy scale come from the matrix; a sheared matrix loses its
		// shear here.
		go.transform.SetLocalPositionAndRotation(at.GetColumn(3), at.rotation);
		go.transform.localScale = at.lossyScale;
		go.AddComponent<MeshFilter>().sharedMesh = mesh;
		go.AddComponent<MeshRenderer>().sharedMaterials = materials;
	}

	/// <summary>Cuts the part again when its condition key changed; false when it did not.</summary>
	public bool Show(KwRigCondition condition)
	{
		var key = KwRigLookKey.Of(condition, Piece);
		// The empty starting key makes the first Show always cut.
		if (key == shown) return false;
		shown = key;
		Cut(KwRigLookPlan.Of(Piece, condition), condition.Chips(Piece.Index));
		return true;
	}

	private string shown = "";

	private void Cut(KwRigLookPlan plan, List<KwRigMark> chips)
	{
		// The previous cut meshes are destroyed first; the filters are reassigned right after, so
		// none keeps a destroyed mesh.
		Forget();
		for (var k = 0; k < wholes.Count; k++)
		{
			var (_, source, _) = wholes[k];
			// An untouched piece reuses the combined source mesh instead of making a copy.
			var nothing = plan.Whole && chips.Count == 0;
			filters[k].lit.sharedMesh = nothing ? source : Own(Part(plan, chips, k, false));
			filters[k].high.sharedMesh = plan.Fall is null ? null : Own(Part(plan, chips, k, true));
		}
	}

	/// <summary>One material's share of what still stands (or falls, for the high copy), decided
	/// on the kit's vertices, with the first material also carrying the notched spars. Held until
	/// the part is cut again or this is dropped.</summary>
	private Mesh Part(KwRigLookPlan plan, List<KwRigMark> chips, int k, bool high)
	{
		var (_, source, kit) = wholes[k];
		var kept = KwRigDamageMesh.Kept(source, kit,
			(a, b, c) => plan.Keeps(a, b, c) && plan.High(a, b, c) == high, "KW_rig_cut");
		var subs = new List<(Mesh, Matrix4x4)> { (kept, Matrix4x4.identity) };
		// Notched spars are added to the first material only, so they are not drawn twice.
		foreach (var draw in k == 0 ? plan.Spars : [])
			if (draw.High == high)
				subs.Add((KwRigDamageSpar.Notched(draw.Spar, draw.Notches, draw.From, draw.To,
					draw.RaggedFrom, draw.RaggedTo, draw.Seed), Piece.Matrix));
		var mesh = KwRigDamageMesh.Joined(subs, "KW_rig_damaged");
		KwRigDamageMesh.Chipped(mesh, Piece.Matrix, chips);
		return mesh;
	}

	private Mesh Own(Mesh mesh)
	{
		made.Add(mesh);
		return mesh;
	}

	private void Forget()
	{
		foreach (var mesh in made)
			if (mesh != null) Destroy(mesh);
		made.Clear();
	}

	private void OnDestroy()
	{
		Forget();
		foreach (var (_, mesh, _) in wholes)
			if (mesh != null) Destroy(mesh);// from KwBpMeshSet.Combine, never shared
	}
}

// Keys of a piece's condition: a part is cut again only when its key changes.
public static class KwRigLookKey
{
	public static string Of(KwRigCondition condition, KwRigPiece piece)
		=> condition.Key(piece.Index, "ncx");

	/// <summary>The sail's own key, from its notches, holes and falls.</summary>
	public static string Sails(KwRigCondition condition, KwRigPiece piece)
		=> condition.Key(piece.Index, "nhx");
}
