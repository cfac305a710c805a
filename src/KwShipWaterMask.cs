namespace Broadside
{
	using System.Collections.Generic;
	using UnityEngine;
	using Object = UnityEngine.Object;

	/// <summary>
	/// The water seen inside the hull, drawn on the stock watermask material: a strip
	/// lofted through the sections between the holds' ends, rebuilt whenever the inside
	/// water levels move.
	/// </summary>
	public sealed class KwShipWaterMask : MonoBehaviour
	{
		/// <summary>
		/// Margin around each hold's ends, so a section exactly on an end is kept.
		/// </summary>
		private const float Near = 0.01f;
		/// <summary>
		/// Changes smaller than this do not rebuild the mesh.
		/// </summary>
		private const float Still = 0.005f;

		private KwShipSeaInside sea;
		private Mesh mesh;
		private MeshRenderer shown;
		private Bounds whole;

		public static void Add(Transform ship, List<(float At, Vector2[] Inner)> sections, float waterline)
		{
			KwShipSeaInside inside = ship.gameObject.AddComponent<KwShipSeaInside>();
			inside.Set(sections, waterline);

			// Prefabs are never deactivated, so a transform path is as good a lookup as a
			// GameObject.Find.
			Material bilge = ZNetScene.instance?.GetPrefab("VikingShip")?.transform.Find("ship/visual/watermask")?.GetComponent<MeshRenderer>()?.sharedMaterial;
			// With no stock material or fewer than two sections nothing is drawn, though the
			// inside water is still tracked.
			if (bilge == null || sections.Count < 2) return;

			GameObject quad = new GameObject("watermask") { layer = LayerMask.NameToLayer("vehicle") };
			quad.transform.SetParent(ship.Find("ship/visual"), false);
			// 32-bit indices, so a long strip can pass 65,535 vertices.
			Mesh made = new Mesh { name = "KW_ship_watermask", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
			// Marked dynamic since it is rebuilt whenever the water moves.
			made.MarkDynamic();
			quad.AddComponent<MeshFilter>().sharedMesh = made;
			MeshRenderer shown = quad.AddComponent<MeshRenderer>();
			shown.sharedMaterial = bilge;
			shown.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
			shown.receiveShadows = false;
			// Hidden until a build yields triangles.
			shown.enabled = false;
			quad.AddComponent<KwMeshOwner>();
			quad.AddComponent<KwShipWaterMask>().Set(inside, sections, shown, made);
		}

		private void Set(KwShipSeaInside inside, List<(float At, Vector2[] Inner)> rings, MeshRenderer renderer, Mesh made)
		{
			sea = inside;
			shown = renderer;
			mesh = made;
			sections = KwMaskSections.Of(rings);
			// Fixed bounds around every inner outline, with a section's At as z, so culling holds
			// whatever the water does. Needs at least one section with one point.
			whole = new Bounds(new Vector3(0f, rings[0].Inner[0].y, rings[0].At), Vector3.zero);
			foreach ((float at, Vector2[] inner) in rings)
				foreach (Vector2 v in inner) whole.Encapsulate(new Vector3(v.x, v.y, at));
		}

		private void LateUpdate()
		{
			// Rebuilt only when the inside water has a new version and something in it moved.
			if (sea == null || mesh == null || shown == null || sea.Version == seen) return;
			// Recorded before Moved, so an unchanged version is not compared again.
			seen = sea.Version;
			if (!Moved(sea)) return;
			Build(sea);
		}

		/// <summary>
		/// Whether anything this quad was last built from has moved: a section's level and
		/// lean, each hold's sea, wet or dry state and level, and the holds' up direction.
		/// Floats are compared with <see cref="Still"/> as the tolerance.
		/// </summary>
		private bool Moved(KwShipSeaInside inside)
		{
			now.Clear();
			for (int i = 0; i < inside.Found.Length; i++)
			{
				// A section with no level found reads as NaN, so gaining or losing one counts as a
				// move.
				now.Add(inside.Found[i] ? inside.Levels[i] : float.NaN);
				now.Add(inside.Normals[i].x);
			}
			KwFloodHolds holds = inside.Holds;
			for (int i = 0; holds != null && i < holds.Holds; i++)
				now.Add(inside.Sea(i) ? float.PositiveInfinity : holds.Wet(i) ? holds.LevelOf(i) : float.NaN);
			if (holds != null)
			{
				now.Add(holds.Up.x);
				now.Add(holds.Up.z);
			}

			// A different count, such as holds appearing, always rebuilds.
			bool changed = now.Count != last.Count;
			for (int i = 0; !changed && i < now.Count; i++) changed = Differ(now[i], last[i]);
			if (!changed) return false;

			last.Clear();
			last.AddRange(now);
			return true;
		}

		/// <summary>
		/// Whether two levels have moved, with two <c>NaN</c>s counted as equal and floats
		/// within <see cref="Still"/> of each other not worth a re-mesh.
		/// </summary>
		private static bool Differ(float a, float b)
		{
			if (float.IsNaN(a) && float.IsNaN(b)) return false;
			if (float.IsNaN(a) || float.IsNaN(b)) return true;
			// Equal infinities stop at a != b; infinity against a number differs by infinity and
			// counts as moved.
			return a != b && Mathf.Abs(a - b) >= Still;
		}

		private void Build(KwShipSeaInside inside)
		{
			points.Clear();
			triangles.Clear();
			KwFloodHolds holds = inside.Holds;
			// Without holds the loop runs once.
			for (int k = 0; k < (holds != null ? holds.Holds : 1); k++)
			{
				// Without holds the whole run is drawn; with them, each hold open to the sea is
				// skipped and every other keeps only the belt between its own ends.
				if (holds == null) Run(inside, null, 0, float.MinValue, float.MaxValue);
				else if (!inside.Sea(k)) Run(inside, holds, k, holds.Aft(k) - Near, holds.Fore(k) + Near);
			}
			// Cleared first, so an empty build leaves no old strip behind.
			mesh.Clear();

			// Nothing to draw leaves the quad hidden.
			shown.enabled = triangles.Count > 0;
			if (triangles.Count == 0) return;
			mesh.SetVertices(points);
			// Bounds are not computed here; the fixed bounds are set next.
			mesh.SetTriangles(triangles, 0, false);
			mesh.bounds = whole;
		}

		/// <summary>
		/// One hold's strip: every section between its ends gets a band around the sea, cut
		/// to start just above the hold's lean-corrected water line where it is wet, and the
		/// strip is lofted through the bands, broken wherever a section has none.
		/// </summary>
		private void Run(KwShipSeaInside inside, KwFloodHolds holds, int k, float aft, float fore)
		{
			bool wet = holds != null && holds.Wet(k);
			Vector3 up = holds != null ? holds.Up : Vector3.up;
			float level = wet ? holds.LevelOf(k) : 0f;
			foreach (KwMaskSection section in sections)
			{
				if (section.At < aft || section.At > fore) continue;
				// The level leans along the hull with up.z: a section at z 4 with up.z 0.05 sits
				// 0.2 lower.
				if (!Section(inside, section, wet, new Vector2(up.x, up.y), level - up.z * section.At))
					Flush();
			}
			// Ends this hold's last strip, so it is not lofted into the next hold's.
			Flush();
		}

		private bool Section(KwShipSeaInside inside, KwMaskSection section, bool wet, Vector2 waterUp, float water)
		{
			Vector2[] band = Next();
			if (section.Inner != null && KwMaskSections.Line(section, inside.Normals, inside.Levels, inside.Found, out Vector2 dir, out float off)
				&& KwMaskShape.Band(section.Inner, dir, off, wet, waterUp, water, band))
			{
				bands.Add(band);
				places.Add(section.Z);
				return true;
			}

			// A section with no band gives its array back to the pool.
			spare.Add(band);
			return false;
		}

		private void Flush()
		{
			KwMaskShape.Loft(bands, places, points, triangles);
			// After Loft has read them, the bands go back to the pool for the next sections.
			spare.AddRange(bands);
			bands.Clear();
			places.Clear();
		}

		private Vector2[] Next()
		{
			// A fresh band holds 32 points.
			if (spare.Count == 0) return new Vector2[32];
			Vector2[] band = spare[spare.Count - 1];
			spare.RemoveAt(spare.Count - 1);
			return band;
		}

		/// <summary>The section set every run cuts over.</summary>
		private List<KwMaskSection> sections = new List<KwMaskSection>();

		private int seen = -1;
		private readonly List<Vector3> points = new List<Vector3>();
		private readonly List<int> triangles = new List<int>();
		private readonly List<Vector2[]> bands = new List<Vector2[]>();
		private readonly List<float> places = new List<float>();
		private readonly List<Vector2[]> spare = new List<Vector2[]>();
		private readonly List<float> now = new List<float>(), last = new List<float>();
	}
}
