namespace Broadside
{
	using UnityEngine;

	/// <summary>
	/// Moves the helm stand onto the deck at the tiller's hand, and lays the tiller lines
	/// out along the deck.
	/// </summary>
	public static class KwShipTiller
	{
		/// <summary>
		/// The deck search ray starts 3 above the point and reaches 15 below it.
		/// </summary>
		private const float Look = 3f;
		private const float Below = 15f;
		/// <summary>
		/// A deck top must also be found this far to either side of the point.
		/// </summary>
		private const float Side = 0.35f;
		private const float Step = 0.2f;
		private const float Ahead = 4f;

		public static bool Stand(Transform ship, ShipControlls helm, Transform controls, Transform blade)
		{
			KwRudderLinkage link = blade.parent != null ? blade.parent.GetComponent<KwRudderLinkage>() : null;
			// Without a steered linkage on the blade's parent nothing is moved and this returns
			// false.
			if (link == null || !link.Steered) return false;

			Transform between = link.transform;
			Vector3 hand = ship.InverseTransformPoint(between.TransformPoint(link.HandLocal));
			Vector3 foot = ship.InverseTransformPoint(between.TransformPoint(link.FeetLocal));
			// How far the deck sits above the linkage's feet; zero when no deck is found.
			float rise = (Deck(ship, foot) ?? foot.y) - foot.y;
			controls.localPosition = hand;
			helm.m_attachPoint.position = ship.TransformPoint(foot + Vector3.up * rise);
			helm.m_attachPoint.rotation = ship.rotation;
			helm.m_attachAnimation = "";
			helm.m_detachOffset = new Vector3(0f, 0.2f, 0f);
			KwHelmsman.OnShip(helm, new KwTillerGrip(link, ship.GetComponent<Ship>(), rise));
			return true;
		}

		/// <summary>
		/// Lays the tiller out along the deck ahead of the post, at the first spot with deck
		/// under it. Falls back to the plain tiller off the deck.
		/// </summary>
		public static KwRudderLay Lay(Transform ship, Transform rudder, KwRudderFit fit)
		{
			// Walks forward from 0.4 to 4 past the post in 0.2 steps, up to 19 spots, and takes
			// the first with deck under it.
			for (float x = fit.PostDepth + 0.4f; x <= fit.PostDepth + Ahead; x += Step)
			{
				Vector3 hand = ship.InverseTransformPoint(rudder.TransformPoint(KwMesh.ToUnity(new Vector3(x, 0f, fit.Height))));
				float? deck = Deck(ship, hand);
				if (!deck.HasValue) continue;

				// The deck height goes back into the rudder's own space, where the lay measures
				// its height.
				float height = KwMesh.ToKit(rudder.InverseTransformPoint(ship.TransformPoint(new Vector3(hand.x, deck.Value, hand.z)))).z;
				// The reach is at least 0.55, and a wide post pushes it one step past the post's
				// half.
				float reach = Mathf.Max(0.55f, fit.PostHalf + Step);
				return new KwRudderLay(KwRudderHelm.Lines, 0.3f, x + 0.3f, height, reach);
			}
			return KwRudderLay.Plain;
		}

		/// <summary>The top of the nearest deck under a point in ship-local space.</summary>
		private static float? Deck(Transform ship, Vector3 local)
		{
			Collider[] all = Near(ship, local);
			// A top counts only if both side points have a top within 0.12 of it, so a narrow rail
			// gives way to the next lower deck.
			foreach (float y in Tops(ship, all, local))
				if (Wide(ship, all, local + Vector3.right * Side, y) && Wide(ship, all, local - Vector3.right * Side, y))
					return y;
			return null;
		}

		/// <summary>Colliders under this point, found from their own bounds instead of a shape test.</summary>
		private static Collider[] Near(Transform ship, Vector3 local)
		{
			Transform colliders = ship.Find("ship/colliders");
			Vector3 world = ship.TransformPoint(local);
			var found = new System.Collections.Generic.List<Collider>();
			foreach (Collider collider in colliders != null ? colliders.GetComponentsInChildren<Collider>() : new Collider[0])
			{
				Bounds box = collider.bounds;
				// Widened 1.7 in x and z, so colliders just beside the point still count; height
				// is not compared.
				box.Expand(new Vector3(1.7f, 0f, 1.7f));
				if (world.x >= box.min.x && world.x <= box.max.x && world.z >= box.min.z && world.z <= box.max.z) found.Add(collider);
			}
			return found.ToArray();
		}

		/// <summary>Every upward surface under this point, best first, in ship-local height.</summary>
		private static System.Collections.Generic.List<float> Tops(Transform ship, Collider[] all, Vector3 local)
		{
			var ray = new Ray(ship.TransformPoint(local + Vector3.up * Look), -ship.up);
			var heights = new System.Collections.Generic.List<float>();
			foreach (Collider collider in all)
				if (collider.Raycast(ray, out RaycastHit hit, Below + Look) && Vector3.Dot(hit.normal, ship.up) > 0.7f) heights.Add(ship.InverseTransformPoint(hit.point).y);
			// Highest first, so the topmost wide surface wins.
			heights.Sort((a, b) => b.CompareTo(a));
			return heights;
		}

		private static bool Wide(Transform ship, Collider[] all, Vector3 local, float y) =>
			Tops(ship, all, local).Exists(t => Mathf.Abs(t - y) < 0.12f);
	}
}
