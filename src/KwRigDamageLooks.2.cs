using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

/// <summary>
/// Each piece's damaged look, hung under the visual holder, with the sails' cloth and the
/// rudders' blades beside it. Shows all of them for the rig's current condition.
/// </summary>
public sealed class KwRigDamageLooks : MonoBehaviour
{
	private readonly Dictionary<int, KwRigLook> looks = new();
	private readonly List<KwSailDamageCloth> sails = new();
	private readonly List<KwRigDamageRudder> rudders = new();
	private KwRigParts parts;

	public static KwRigDamageLooks Add(KwRigDamage damage)
	{
		var visual = damage.Frame.Find("visual");
		var fittings = damage.Frame.Find("fittings");
		// Without a visual holder, no looks are made and the caller gets null.
		if (visual == null) return null;
		var made = visual.gameObject.AddComponent<KwRigDamageLooks>();
		made.parts = damage.Parts;
		foreach (var piece in damage.Parts.Pieces)
			KwShipBody.Step("Broadside rig look", () => made.Make(visual, fittings, piece));
		return made;
	}

	private void Make(Transform visual, Transform fittings, KwRigPiece piece)
	{
		if (piece.Kind == "rudder")
		{
			var made = KwRigDamageRudder.Add(KwRigHitFind.Fitting(fittings, "rudder", piece)?.Find("blade"), piece);
			if (made != null) rudders.Add(made);
			return;
		}
		var look = KwRigLook.Make(visual, piece);
		if (look == null) return;
		looks[piece.Index] = look;
		// A cap has no fitting; a bowsprit's fitting is what Jibs shows or hides.
		look.Fitting = piece.Kind == "cap" ? null : KwRigHitFind.Fitting(fittings, piece.IsMast ? "sail" : "bowsprit", piece);
		if (piece.IsMast && look.Fitting != null) sails.Add(KwSailDamageCloth.Add(look.Fitting, piece));
	}

	/// <summary>After the parts were rebuilt: the looks of rebuilt or vanished pieces are
	/// dropped and made again, the others take their new piece.</summary>
	public void Refit(KwRigDamage damage, ICollection<int> remade)
	{
		parts = damage.Parts;
		var fittings = damage.Frame.Find("fittings");
		// The keys are copied first because Again removes entries while the loop runs.
		foreach (var piece in new List<int>(looks.Keys))
			Again(looks[piece], remade.Contains(piece), fittings);
		// Null entries are cloths already destroyed along with their fittings.
		sails.RemoveAll(c => c == null || remade.Contains(c.Index));
		foreach (var piece in parts.Pieces)
			if (remade.Contains(piece.Index) && piece.Kind != "rudder")
				KwShipBody.Step("Broadside rig look", () => Make(transform, fittings, piece));
	}

	private void Again(KwRigLook look, bool remade, Transform fittings)
	{
		var old = look.Piece.Index;
		var fresh = parts.Get(old);
		if (remade || fresh == null)
		{
			// Gone, and said so at once: the object is only destroyed at the end of the frame
			looks.Remove(old);
			// The renamed, inactive object cannot be found or drawn during the rest of this frame.
			look.gameObject.name += "_gone";
			look.gameObject.SetActive(false);
			Destroy(look.gameObject);
			return;
		}
		look.Piece = fresh;
		if (fresh.Kind != "cap")
			look.Fitting = KwRigHitFind.Fitting(fittings, fresh.IsMast ? "sail" : "bowsprit", fresh);
	}

	/// <summary>Every look, sail and rudder for the condition, then the jibs: a jib whose
	/// foremast has fallen is hidden.</summary>
	public void Show(KwRigCondition condition, List<int> fell)
	{
		foreach (var look in looks.Values)
			KwShipBody.Step("Broadside rig look shown", () => Shown(look, condition, fell.Contains(look.Piece.Index)));
		foreach (var cloth in sails) KwShipBody.Step("Broadside sail damage shown", () => cloth.Show(condition));
		foreach (var rudder in rudders) KwShipBody.Step("Broadside rudder damage shown", () => rudder.Show(condition));
		Jibs(condition);
	}

	private static void Shown(KwRigLook look, KwRigCondition condition, bool fellNow)
	{
		var carved = look.Show(condition);
		var fell = condition.FallOf(look.Piece.Index);
		// A piece that fell this frame starts its fall animation, and its recut pose is not reset.
		if (fellNow && fell is not null) { KwMastFall.Begin(look, fell.Value); return; }
		if (!carved) return;
		// Cut again: the fall's pose is reset, and a piece that stands again while its high
		// copy was hidden rises
		var rising = fell is null && !look.High.gameObject.activeSelf;
		KwMastFall.Stop(look);
		KwMastFall.Gone(look, fell);
		if (rising) KwRigRise.Begin(look);
	}

	private void Jibs(KwRigCondition condition)
	{
		foreach (var look in looks.Values)
		{
			var piece = look.Piece;
			if (piece.Kind != "bowsprit" || look.Fitting == null || condition.Fallen(piece.Index)
				|| look.GetComponent<KwMastFall>() != null) continue;// a falling one is left to its fall
			// A jib with no foremast (-1) always shows.
			look.Fitting.gameObject.SetActive(piece.Foremast < 0 || !condition.Fallen(piece.Foremast));
		}
	}
}
