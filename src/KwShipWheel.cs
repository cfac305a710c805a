/*
 * A ship's wheel piece that spins against the rudder and, once linked, passes Use and hover to the
 * ship's helm. Add copies the piece, keeps its wheel mesh, and adds a stand spot and a box
 * collider. TakesHelm finds the wheel near the linked rudder gear's wheel spot. It then moves the
 * controls and attach point there and stores the helm for Interact and the hover texts. Until that
 * happens, Use does nothing and the hover shows the wheel's own text.
 */
namespace Broadside
{
	using UnityEngine;
	using static KwWheel;

	/// <summary>
	/// A ship's wheel: the wheel turns against the rudder angle, Use on it takes the helm
	/// at the stand, Use again lets go.
	/// </summary>
	public sealed class KwShipWheel : MonoBehaviour, Interactable, Hoverable
	{
		private const string StandName = "stand";
		private const float Near = 0.6f;

		private Ship ship;
		private Transform wheel, stand;
		private ShipControlls helm;

		public static void Add(Transform holder, KwBpPiece piece)
		{
			Transform made = KwShipParts.Copy(holder, piece, "wheel");
			KwShipWheel behaviour = made.gameObject.AddComponent<KwShipWheel>();
			behaviour.wheel = made.Find("wheel");

			GameObject spot = new GameObject(StandName) { layer = made.gameObject.layer };
			Transform grip = spot.transform;
			behaviour.stand = grip;
			grip.SetParent(made, false);
			// Stand comes from KwWheel through the static using and is turned from kit axes into
			// Unity axes.
			grip.localPosition = KwMesh.ToUnity(Stand);

			// Box collider on the holder, reaching the grip up top.
			BoxCollider hit = made.gameObject.AddComponent<BoxCollider>();
			// Centring at half the height puts the box's bottom on the holder's origin, so 0.68 ±
			// 0.68 spans 0 to 1.36.
			hit.center = new Vector3(0f, 0.68f, 0f);
			hit.size = new Vector3(0.56f, 1.36f, 0.62f);
			KwHoverForward.OnColliders(made);
		}

		/// <summary>
		/// Takes the helm at the wheel standing at the linked rudder gear's wheel spot, if
		/// there is one.
		/// </summary>
		public static bool TakesHelm(Transform ship, ShipControlls helm, Transform controls, GameObject blade)
		{
			KwRudderGearLook look = blade != null && blade.transform.parent != null ? blade.transform.parent.GetComponent<KwRudderGearLook>() : null;
			// Only a linked gear counts, and its wheel spot is moved from the gear's local space
			// into world space for the distance test.
			KwShipWheel nearest = look != null && look.Gear.Linked ? Nearest(ship, look.transform.TransformPoint(KwMesh.ToUnity(look.Gear.Wheel))) : null;
			if (nearest == null || nearest.wheel == null || nearest.stand == null) return false;

			controls.position = nearest.wheel.position;
			helm.m_attachPoint.SetPositionAndRotation(nearest.stand.position, nearest.stand.rotation);
			helm.m_attachAnimation = "";
			helm.m_detachOffset = new Vector3(0f, 0.2f, 0f);
			nearest.helm = helm;
			KwHelmsman.OnShip(helm, new KwWheelGrip(nearest.wheel, nearest.stand));
			return true;
		}

		private static KwShipWheel Nearest(Transform ship, Vector3 point)
		{
			foreach (KwShipWheel found in ship.GetComponentsInChildren<KwShipWheel>(true))
				if ((found.transform.position - point).sqrMagnitude < Near * Near) return found;
			return null;
		}

		private void Start() => ship = GetComponentInParent<Ship>();

		/// <summary>
		/// NaN never equals a rudder value, so the first Update always sets the rotation.
		/// </summary>
		private float shown = float.NaN;

		private void Update()
		{
			if (ship == null || wheel == null) return;
			float angle = ship.GetRudderValue();
			if (angle == shown) return;
			shown = angle;
			// A rudder value of 0.5 turns the wheel to -140 degrees about its local z axis.
			wheel.localRotation = Quaternion.Euler(0f, 0f, -angle * 280f);
		}

		/// <summary>
		/// Until TakesHelm has stored a helm, Use returns false.
		/// </summary>
		public bool Interact(Humanoid user, bool hold, bool alt) => helm != null && helm.Interact(user, hold, alt);

		public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

		public string GetHoverText()
		{
			if (helm != null) return helm.GetHoverText();
			// An empty gear description falls back to a grey line saying there is no rudder to
			// steer.
			string words = KwRudderGearLook.Words(transform.position);
			return Localization.instance.Localize("Captain's wheel" + (words.Length > 0 ? words : "\n<color=#888888>No rudder on this ship for it to steer</color>"));
		}

		public string GetHoverName() => helm != null ? helm.GetHoverName() : "Captain's wheel";

		public float GetHoverOffset() => 0f;
	}
}
