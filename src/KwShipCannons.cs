using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
	/// <summary>
	/// The four ship cannons: bronze (tier 2), small iron (3), small (5) and large (7), each a cannon
	/// on a naval truck carriage (<see cref="KwShipSpec"/>).
	/// </summary>
	public sealed class KwShipCannons : IKwArmSet
	{
		public const float Arc = 20;
		private const float Facing = 20;
		private const float AimLean = 50;
		private const float ReloadLean = 55;
		private const float MostLean = 65;
		private const float TiltLean = 2;
		private const float Knob = 0.068f;

		public IEnumerable<KwArmDef> Arms() {
			yield return Bronze();
			yield return SmallIron();
			yield return Small();
			yield return Large();
		}

		/// <summary>
		/// Cast bronze on a fine wood carriage, the lowest tier.
		/// </summary>
		static KwArmDef Bronze() {
			var ship = SmallIronSpec(KwLook.FineWood, KwLook.Bronze);
			// The muzzle sits 0.05 past the shape's face; the large cannon uses 0.06.
			var arm = Ship("cannon_bronze", "Bronze ship cannon", 2, KwCannons.BronzeShot(), ship, KwSmallIronCannonShape.ShipFace + 0.05f);
			arm.Description = "A cast bronze breech-loading cannon on a naval truck carriage of fine wood: " +
				"long stepped brackets on four solid trucks, bronze cap-squares and a breeching rope that " +
				"takes its recoil. Fired by a pull cord; each shot burns one black powder.";
			arm.TurnSpeed = 22;
			arm.TiltSpeed = 30;
			arm.Health = 400;
			arm.Cost.AddRange(new[] { ("Bronze", 10), ("FineWood", 20) });
			KwSmallIronCannonShape.AddShip(arm, ship, true);
			// Only the bronze cannon gets this finish.
			arm.Finish = p => KwStone.Wear(p.transform, "mv_ball");
			Stance(arm, ship.Behind(KwSmallIronCannonShape.ShipBreech));
			return arm;
		}

		/// <summary>
		/// Cast iron on an ancient bark carriage: the same build as <see cref="Bronze"/> in other materials.
		/// </summary>
		static KwArmDef SmallIron() {
			var ship = SmallIronSpec(KwLook.Bark, KwLook.Iron);
			var arm = Ship("cannon_small_iron", "Small iron ship cannon", 3, KwCannons.SmallIronShot(), ship, KwSmallIronCannonShape.ShipFace + 0.05f);
			arm.Description = "A cast-iron breech-loading cannon on a naval truck carriage of ancient bark: " +
				"long stepped brackets on four solid trucks, iron cap-squares and a breeching rope that takes " +
				"its recoil. Fired by a pull cord; each shot burns one black powder.";
			arm.TurnSpeed = 22;
			arm.TiltSpeed = 30;
			arm.Health = 500;
			arm.Cost.AddRange(new[] { ("Iron", 14), ("ElderBark", 22) });
			KwSmallIronCannonShape.AddShip(arm, ship, false);
			Stance(arm, ship.Behind(KwSmallIronCannonShape.ShipBreech));
			return arm;
		}

		/// <summary>
		/// A hooped black metal cannon on a tarred dark wood carriage.
		/// </summary>
		static KwArmDef Small() {
			var ship = new KwShipSpec(KwLook.DarkWood, KwLook.BlackMetal) {
				Size = 0.35f, Height = 0.68f, Width = 0.1f, Rope = 0.016f,
				Recoil = 0.8f,
				Down = -4,
				Up = 14,
				Slope = 0.9f,
				Bears = Bearing(KwSmallCannonShape.Long.X(-0.43f), 0.158f, 0.12f, KwSmallCannonShape.ShipBreech),
			};
			var arm = Ship("cannon_small", "Small ship cannon", 5, KwCannons.SmallShot(), ship, KwSmallCannonShape.ShipFace + 0.05f);
			arm.Description = "A long hooped black metal breech-loading cannon on a tarred naval truck " +
				"carriage with black metal fittings, on four solid trucks; a breeching rope takes its recoil. " +
				"Fired by a pull cord; each shot burns two black powder.";
			arm.TurnSpeed = 22;
			arm.TiltSpeed = 30;
			arm.Health = 700;
			arm.Cost.AddRange(new[] { ("BlackMetal", 14), ("Tar", 8), ("Wood", 24), ("LinenThread", 4) });
			KwSmallCannonShape.AddShip(arm, ship);
			Stance(arm, ship.Behind(KwSmallCannonShape.ShipBreech));
			return arm;
		}

		/// <summary>
		/// A long, heavy flametal cannon on an ashwood carriage, the highest tier.
		/// </summary>
		static KwArmDef Large() {
			var ship = new KwShipSpec(KwLook.Ashwood, KwLook.Flametal) {
				Size = 0.41f, Height = 0.8f, Width = 0.12f, Rope = 0.02f,
				Recoil = 0.95f,
				Down = -4,
				Up = 14,
				Slope = 0.9f,
				Bears = Bearing(KwLargeCannonShape.Long.X(-0.55f), 0.228f, 0.18f, KwLargeCannonShape.ShipBreech),
			};
			var arm = Ship("cannon_large", "Large ship cannon", 7, KwCannons.LargeShot(),
				ship, KwLargeCannonShape.ShipFace + 0.06f);
			arm.Description = "A long, heavy flametal breech-loading cannon fired from a surtling core by a pull " +
				"cord, on an ashwood naval truck carriage with flametal fittings, on four great trucks; a breeching rope " +
				"takes its recoil. Each shot burns three black powder.";
			arm.TurnSpeed = 16;
			arm.TiltSpeed = 22;
			arm.Health = 1000;
			arm.Cost.AddRange(new[] { ("FlametalNew", 18), ("SurtlingCore", 6), ("Blackwood", 26), ("LinenThread", 6) });
			KwLargeCannonShape.AddShip(arm, ship);
			Stance(arm, ship.Behind(KwLargeCannonShape.ShipBreech));
			return arm;
		}

		/// <summary>
		/// The carriage the bronze and the small iron cannon share, in the given wood and metal.
		/// </summary>
		static KwShipSpec SmallIronSpec(KwLook wood, KwLook metal) {
			return new KwShipSpec(wood, metal) {
				Size = 0.35f, Height = 0.68f, Width = 0.1f, Rope = 0.016f,
				Recoil = 0.7f,
				Down = -4,
				Up = 14,
				Slope = 0.9f,
				Bears = Bearing(KwSmallIronCannonShape.Long.X(-0.385f), 0.165f, 0.13f, KwSmallIronCannonShape.ShipBreech),
			};
		}

		/// <summary>
		/// What every ship cannon shares apart from its carriage: the yaw arc, the pitch limits from the
		/// carriage, the muzzle and the crew's lean limits.
		/// </summary>
		static KwArmDef Ship(string id, string label, int tier, KwShot shot, KwShipSpec ship, float muzzle) {
			return new KwArmDef(id, label, tier, shot) {
				Ship = ship,
				YawPivot = Vector3.zero,
				YawLimit = Arc,
				PitchPivot = ship.Trunnions,
				Muzzle = new Vector3(muzzle, 0, 0),
				PitchDown = ship.Down, PitchUp = ship.Up,
				Facing = Facing, MostLean = MostLean, TiltLean = TiltLean,
			};
		}

		static void Stance(KwArmDef arm, Vector3 stand) {
			arm.Stand = stand;
			// Either hand set may be absent and is then left out.
			if (arm.Hands != null) arm.Hands.Lean = AimLean;
			if (arm.ReloadHands != null) arm.ReloadHands.Lean = ReloadLean;
		}

		/// <summary>
		/// The washer points of a carriage: one at <paramref name="x"/>, one at the breech's rear, one
		/// behind the breech block, and one at the breech's tee.
		/// </summary>
		static Vector2[] Bearing(float x, float radius, float back, KwBreech breech) => new[] {
			new Vector2(x, radius),
			new Vector2(breech.Rear, back),
			new Vector2(breech.Rear - breech.Thick, breech.Block),
			new Vector2(breech.Tee.x, Knob),
		};
	}
}
