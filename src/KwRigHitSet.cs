using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

/// <summary>
/// One piece's hit boxes in the whole-ship holder. The boxes along a swinging boom follow the
/// fitting's pose, and the whole set is destroyed when the piece is rebuilt. The hinge's own
/// boxes swing with the fitting in the visual holder, not here.
/// </summary>
internal sealed class KwRigHitSet
{
	private KwRigPiece piece;
	private Transform frame;
	/// <summary>
	/// Part numbers in this list are decoded by part % 100, so any part code must keep the sail's
	/// index below 100.
	/// </summary>
	private readonly List<(Collider box, int part)> parts = new();// part<100 sail or yard, 100+a boom a, 200+a gaff
	/// <summary>
	/// Keyed by sail index; the fitted transform may be null when the fitting has no boom of that
	/// name, and such a holder then never swings.
	/// </summary>
	private readonly Dictionary<int, (Transform at, Transform fitted)> swings = new();
	/// <summary>
	/// Each top box carries its height along the mast, compared against a fall's position to decide
	/// whether it still stands.
	/// </summary>
	private readonly List<(Collider box, float top)> tops = new();
	private Collider main;// the mast's own shaft, or the blade/bowsprit box
	/// <summary>
	/// Set by Show; while true, Hoist leaves the sail boxes where the fall placed them.
	/// </summary>
	private bool down;

	public static KwRigHitSet Make(Transform holder, KwRigPiece piece, Transform fittings, Transform colliders)
	{
		var made = new KwRigHitSet { piece = piece };
		// Every box of this piece hangs under this one holder, so destroying it in Drop removes
		// them all at once.
		made.frame = KwRigDamageBoxes.Holder(holder, "piece" + piece.Index,
			piece.Piece.Position, piece.Piece.Rotation);
		if (piece.IsMast)
		{
			made.Mast(KwRigHitFind.Fitting(fittings, "sail", piece));
			made.tops.AddRange(KwRigHitFind.Tops(colliders, piece));
		}
		else if (piece.Kind == "bowsprit")
			made.main = KwRigDamageBoxes.Spar(made.frame, piece.Main, "bowsprit", piece.Index);
		else if (piece.Kind == "cap")
			made.main = KwRigDamageBoxes.Box(made.frame, KwRigHitFind.CapMiddle(piece), KwRigHitFind.CapSize(piece),
				"cap", piece.Index);
		else
			made.Rudder(KwRigHitFind.Fitting(fittings, "rudder", piece)?.Find("blade"));
		return made;
	}

	/// <summary>The shaft and each sail, spoken for by their own names, with a square sail's yard.</summary>
	private void Mast(Transform fitting)
	{
		main = KwRigDamageBoxes.Spar(frame, piece.Main, "mast", piece.Index);
		for (var i = 0; i < piece.Sails.Count; i++)
		{
			var sail = piece.Sails[i];
			if (sail.Square)
			{
				parts.Add((KwRigDamageBoxes.Spar(frame, KwRigPiece.Yard(sail, i), "yard", piece.Index, i), i));
				var (middle, size) = KwRigDamageBoxes.Square(sail);
				parts.Add((Sail(frame, middle, size, i), i));
			}
			else Along(i, sail, fitting);
		}
	}

	private void Along(int i, KwSailLayout s, Transform fitting)
	{
		// A level, gaff, or lateen swings about the shaft in the visual holder; its boxes follow
		var at = KwRigDamageBoxes.Holder(frame, "swing" + i, Vector3.zero, Quaternion.identity);
		// The boom holder starts at identity and only takes the fitting's rotation in Swing.
		swings[i] = (at, fitting != null ? fitting.Find("boom" + i) : null);
		parts.Add((KwRigDamageBoxes.Spar(at, KwRigPiece.BoomOf(s, i), "yard", piece.Index, 100 + i), 100 + i));
		// Shape 2 carries a head spar as well, coded 200 + i so Hoist can tell it from the boom at
		// 100 + i.
		if (s.Spec.Shape == 2)// the head spar
			parts.Add((KwRigDamageBoxes.Spar(at, KwRigPiece.GaffOf(s, i, 1), "yard", piece.Index, 200 + i), 200 + i));
		var (middle, size) = KwRigDamageBoxes.Along(s);
		parts.Add((Sail(at, middle, size, i), i));
	}

	private BoxCollider Sail(Transform at, Vector3 middle, Vector3 size, int i)
	{
		var box = KwRigDamageBoxes.Box(at, middle, size, "sail", piece.Index, i);
		// The pierce component lets a hit on this box be traced back to its piece and sail.
		var pierce = box.gameObject.AddComponent<KwSailDamagePierce>();
		pierce.Piece = piece.Index;
		pierce.Sail = i;
		pierce.Layout = piece.Sails[i];
		return box;
	}

	/// <summary>The hull's own blade box where the hull has one (the stock ones in KwRudder);
	/// otherwise a box is drawn over the rudder's pivot.</summary>
	private void Rudder(Transform blade)
	{
		// Exactly the size KwRudder gave it, read rather than restated
		if (blade != null && blade.TryGetComponent(out BoxCollider stock))
		{
			// The stock blade box is tagged and reused rather than given a second box beside it.
			KwShipHitRouter.Tag(blade.gameObject, "rudder", piece.Index);
			main = stock;
			return;
		}
		var (middle, size) = KwRigBlade.Box(piece);
		// Without a stock box, the drawn box hangs at the rudder's pivot so its middle is taken
		// relative to that point.
		var at = KwRigDamageBoxes.Holder(frame, "blade", KwMesh.ToUnity(piece.Tier.Pivot(piece.Fit)), Quaternion.identity);
		main = KwRigDamageBoxes.Box(at, middle, size, "rudder", piece.Index);
	}

	/// <summary>After the visual has moved: every swinging box's holder takes the pose its
	/// fitting is standing at.</summary>
	public void Swing()
	{
		// Only the rotation is copied; the holder's position stays at the shaft's origin. The
		// comparison skips writes when nothing moved.
		foreach (var (at, fitted) in swings.Values)
			if (fitted != null && at.localRotation != fitted.localRotation)
				at.localRotation = fitted.localRotation;
	}

	/// <summary>Each sail's surviving fraction, and where whatever is left of it stands.</summary>
	public void Hoist(Ship ship)
	{
		if (!piece.IsMast || down) return;
		foreach (var (collider, part) in parts)
		{
			// Boom (100+) and gaff (200+) parts map back to their sail with the remainder, so both
			// share the sail's fraction.
			var sail = part % 100;
			// Called once per entry, so a sail with a yard or boom is asked several times in one
			// pass.
			var fraction = KwRigDamageHits.Set(ship, piece, sail);
			var s = piece.Sails[sail];
			switch (collider)
			{
				// Only box colliders are sail cloth here; capsule spars other than a gaff keep
				// their size.
				case BoxCollider box: Placed(box, s.Square ? KwRigDamageBoxes.Square(s, fraction) : KwRigDamageBoxes.Along(s, fraction)); break;
				// A gaff with nothing but its stump is still a gaff
				case var any when part >= 200 && any is CapsuleCollider gaff: KwRigDamageBoxes.Size(gaff, KwRigPiece.GaffOf(s, sail, Mathf.Max(fraction, 0.05f))); break;
			}
		}
	}

	private static void Placed(BoxCollider box, (Vector3 middle, Vector3 size) at)
		=> KwRigDamageBoxes.Place(box, at.middle, at.size);

	/// <summary>Destroys the boxes when this piece was rebuilt; false when it was not.</summary>
	public bool Drop(ICollection<int> remade)
	{
		if (!remade.Contains(piece.Index)) return false;
		// DestroyImmediate rather than Destroy, so a rebuilt set made in the same frame never
		// overlaps the old boxes.
		if (frame != null) UnityEngine.Object.DestroyImmediate(frame.gameObject);
		return true;
	}

	/// <summary>Standing where the boxes now stand: whole while the piece is, and cut down to
	/// the stump once it falls.</summary>
	public void Show(KwRigCondition condition)
	{
		var fall = condition.FallOf(piece.Index);
		// A piece counts as down whenever the condition records any fall for it.
		down = fall is not null;
		foreach (var (collider, part) in parts)
			collider.enabled = !down || !condition.SailDown(piece.Index, part % 100);
		foreach (var (box, top) in tops)
			box.enabled = !down || top < fall.Value.A;
		if (main is CapsuleCollider shaft)
			KwRigDamageBoxes.Size(shaft, !down ? piece.Main : KwRigHitFind.Stump(piece.Main, fall.Value.A));
		else if (main is BoxCollider cap && piece.Kind == "cap")// the lid is gone, no plate to hit now
			KwRigDamageBoxes.Place(cap, down ? new Vector3(0, 0, 0.12f) : KwRigHitFind.CapMiddle(piece), down ? new Vector3(0.3f, 0.3f, 0.24f) : KwRigHitFind.CapSize(piece));
	}
}
