/*
 * Four pieces of ship code share this file: shields hung on a ship's rail slots, heavy projectile
 * hits on a ship, ship stats and camera height. Shield changes are asked of the ship view's owner
 * by RPC, and the owner keeps the record of hung shields; the player who sent the offer removes
 * the shield from their own inventory only once the owner accepts or the record shows it. The
 * OnHit patch marks a qualifying hit on a ship, and Send turns it into a KW_ShipShot RPC in the
 * ship's local frame. KwShipStats derives speed, sail, steering and health from a blueprint, and
 * KwShipSteady smooths the camera's height while the player is aboard.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using PatchGuard;
using System;
using System.Linq;
using Splatform;
using UnityEngine;

namespace Broadside
{
    /// <summary>
    /// One per ship, added by Of; the slots come from the rail pieces and the hung records are read
    /// through Hung and written through Save.
    /// </summary>
    public sealed class KwShipShields : KwShieldRack
    {
        /// <summary>
        /// Join registers these five names and OnDestroy unregisters the same list, so a new call
        /// must be added to both.
        /// </summary>
        private const string OfferCall = "KW_ShieldHang";
        private const string HungCall = "KW_ShieldHung";
        private const string UndoCall = "KW_ShieldUndo";
        private const string AskCall = "KW_ShieldTake";
        private const string GivenCall = "KW_ShieldGiven";
        /// <summary>
        /// Seconds before Update stops waiting for the owner's answer and settles from the synced
        /// record instead.
        /// </summary>
        private const float Wait = 5f;
        /// <summary>
        /// The one offer in flight: the token pairs the owner's answer with it, and At is when
        /// Update's fallback fires.
        /// </summary>
        private (int Slot, int Token, string Record, ItemDrop.ItemData Shield, float At)? pending;

        /// <summary>
        /// Join runs only when the component is first added, so each RPC is registered once per
        /// ship.
        /// </summary>
        public static KwShipShields Of(Transform ship)
        {
            KwShipShields found = ship.GetComponent<KwShipShields>();
            if (found != null) return found;
            found = ship.gameObject.AddComponent<KwShipShields>();
            found.Join(ship.GetComponent<ZNetView>());
            return found;
        }

        /// <summary>
        /// Slot offsets are turned by the piece's rotation and moved to its position, placing them
        /// where the piece stands in the ship's frame.
        /// </summary>
        public void Rail(Transform holder, KwBpPiece piece)
        {
            foreach (KwShieldSlot slot in KwShieldSlots.Of(KwShipParts.Saved(piece)))
                AddSlot(holder, piece.Position + piece.Rotation * slot.At,
                    piece.Rotation * slot.Turn);
            Refresh();
        }

        /// <summary>
        /// Rebuilds every slot from scratch over the blueprint's rail pieces, then refreshes once.
        /// </summary>
        public void Relay(Transform holder, KwBlueprint blueprint)
        {
            ClearSlots();
            foreach (KwBpPiece piece in blueprint.Pieces)
                if (KwRailStretches.IsRail(piece.Prefab))
                    foreach (KwShieldSlot slot in
                        KwShieldSlots.Of(KwShipParts.Saved(piece)))
                        AddSlot(holder, piece.Position + piece.Rotation * slot.At,
                            piece.Rotation * slot.Turn);
            Refresh();
        }

        private void Join(ZNetView view)
        {
            View = view;
            // Update stays off until Hang sets a pending offer.
            enabled = false;
            // Each handler runs inside Guard.Run, so a throw in one call is caught there.
            view.Register<int, string, int>(OfferCall, (sender, slot, saved, token) =>
                Guard.Run("Broadside ship shield",
                    delegate { Offered(sender, slot, saved, token); }));
            view.Register<int, int, bool>(HungCall, (sender, slot, token, ok) =>
                Guard.Run("Broadside ship shield",
                    delegate { Answered(slot, token, ok); }));
            view.Register<int, string>(UndoCall, (sender, slot, saved) =>
                Guard.Run("Broadside ship shield",
                    delegate { Undone(slot, saved); }));
            view.Register<int>(AskCall, (sender, slot) =>
                Guard.Run("Broadside ship shield",
                    delegate { Asked(sender, slot); }));
            view.Register<int, string>(GivenCall, (sender, slot, saved) =>
                Guard.Run("Broadside ship shield",
                    delegate { Got(saved); }));
            // When the ship is destroyed, DropAll runs as a KwShipBody step.
            WearNTear wear = GetComponent<WearNTear>();
            if (wear != null)
                wear.m_onDestroyed += () => KwShipBody.Step(
                    "Broadside ship shields dropped", DropAll);
            StartPolling();
        }

        private void OnDestroy()
        {
            if (View == null) return;
            string[] names = { OfferCall, HungCall, UndoCall, AskCall, GivenCall };
            foreach (string name in names) View.Unregister(name);
        }

        /// <summary>
        /// A second hang is ignored while one is pending. The shield stays in the inventory here;
        /// Settle removes it only after the owner has stored the record. The token is drawn from 1
        /// up to int.MaxValue - 1.
        /// </summary>
        protected override void Hang(Player player, int slot, ItemDrop.ItemData shield)
        {
            if (pending != null) return;
            string record = KwShieldRecord.Pack(shield);
            int token = UnityEngine.Random.Range(1, int.MaxValue);
            pending = (slot, token, record, shield, Time.time + Wait);
            enabled = true;
            View.InvokeRPC(OfferCall, slot, record, token);
        }

        /// <summary>
        /// Asks the owner only when the record stored for the slot unpacks in this game; otherwise
        /// the player is told and nothing is sent.
        /// </summary>
        protected override void Take(Player player, int slot)
        {
            if (KwShieldRecord.Unpack(Hung().TryGetValue(slot, out string saved)
                ? saved : "") == null)
            {
                player.Message(MessageHud.MessageType.Center,
                    "That shield is not known to this game");
                return;
            }
            View.InvokeRPC(AskCall, slot);
        }

        /// <summary>
        /// Only the owner acts. The slot must be in range and empty and the record non-empty; the
        /// answer goes only to the sender and carries its token back.
        /// </summary>
        private void Offered(long sender, int slot, string saved, int token)
        {
            if (!View.IsOwner()) return;
            var hung = Hung();
            bool fits = slot >= 0 && slot < Count && !hung.ContainsKey(slot)
                && saved.Length > 0;
            if (fits) { hung[slot] = saved; Save(hung); }
            View.InvokeRPC(sender, HungCall, slot, token, fits);
        }

        /// <summary>
        /// Removes the record only when it still matches the one sent, so a shield hung there since
        /// is left alone.
        /// </summary>
        private void Undone(int slot, string saved)
        {
            var hung = Hung();
            if (View.IsOwner() && hung.TryGetValue(slot, out string held)
                && held == saved) { hung.Remove(slot); Save(hung); }
        }

        /// <summary>
        /// The owner clears the slot before replying, so a second ask for the same slot finds
        /// nothing and gets no shield.
        /// </summary>
        private void Asked(long sender, int slot)
        {
            var hung = Hung();
            if (!View.IsOwner() || !hung.TryGetValue(slot, out string saved)) return;
            hung.Remove(slot);
            Save(hung);
            View.InvokeRPC(sender, GivenCall, slot, saved);
        }

        /// <summary>
        /// Runs on the asker's side: the returned record becomes an item given to the local player.
        /// </summary>
        private void Got(string saved)
        {
            ItemDrop.ItemData shield = KwShieldRecord.Unpack(saved);
            if (shield != null && Player.m_localPlayer != null)
                KwShieldRecord.Give(Player.m_localPlayer, shield);
        }

        /// <summary>
        /// Answers whose slot or token differ from the pending offer are stale and ignored; a
        /// matching one always clears the offer.
        /// </summary>
        private void Answered(int slot, int token, bool ok)
        {
            if (pending == null || pending.Value.Slot != slot
                || pending.Value.Token != token) return;
            if (ok) Settle();
            else Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                "A shield already hangs there");
            pending = null;
        }

        /// <summary>
        /// Callers must have a pending offer. If the shield has left the inventory meanwhile, the
        /// hung record is withdrawn with UndoCall instead, so a shield is never both hung and kept.
        /// </summary>
        private void Settle()
        {
            Player player = Player.m_localPlayer;
            (int slot, _, string record, ItemDrop.ItemData shield, _) = pending.Value;
            if (player != null && player.GetInventory().ContainsItem(shield))
            {
                player.UnequipItem(shield);
                player.GetInventory().RemoveOneItem(shield);
                return;
            }
            View.InvokeRPC(UndoCall, slot, record);
        }

        /// <summary>
        /// Fallback for a lost answer: hung at time 10, At is 15; if at 15 the synced slot holds
        /// this record, the offer is settled as accepted. Either way the offer is dropped.
        /// </summary>
        private void Update()
        {
            if (pending == null) { enabled = false; return; }
            if (Time.time < pending.Value.At) return;
            if (Hung().TryGetValue(pending.Value.Slot, out string saved)
                && saved == pending.Value.Record) Guard.Run("Broadside ship shield", Settle);
            pending = null;
        }
    }

    /// <summary>
    /// Wraps Projectile.OnHit so a heavy hit on a generated ship can be sent to the ship as one
    /// shot.
    /// </summary>
    [HarmonyPatch(typeof(Projectile), nameof(Projectile.OnHit))]
    public static class KwShipShot
    {
        private sealed class Flying
        {
            public Projectile Projectile;
            public KwShipHitRouter Ship;
            public GameObject Burst;
            public float Plain;
            public bool Sent;
        }

        /// <summary>
        /// The hit being handled now; Send reads it while OnHit is running.
        /// </summary>
        private static Flying now;

        /// <summary>
        /// Runs first of the prefixes so m_spawnOnHit is already cleared before others look at the
        /// projectile.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static void Hitting(Projectile __instance, Collider collider, bool water)
        {
            Begin(__instance, collider, water);
        }

        /// <summary>
        /// A finalizer runs even when OnHit throws, so the saved burst is always put back.
        /// </summary>
        [HarmonyFinalizer]
        private static void Hit(Projectile __instance)
        {
            End(__instance);
        }

        /// <summary>
        /// Water hits, missing colliders and hits that fail KwShipHitEnergy.Heavy are left alone,
        /// as are ships lacking a blueprint or body. For a kept hit the damage total is noted and
        /// the on-hit spawn is cleared until End.
        /// </summary>
        private static void Begin(Projectile projectile, Collider collider, bool water)
        {
            now = null;
            if (water || collider == null || !KwShipHitEnergy.Heavy(projectile.m_damage))
                return;
            GameObject root = Projectile.FindHitObject(collider);
            KwShipHitRouter ship = root != null
                ? root.GetComponent<KwShipHitRouter>() : null;
            if (ship == null || ship.Blueprint == null || ship.Body == null) return;
            now = new Flying
            {
                Projectile = projectile, Ship = ship,
                Burst = projectile.m_spawnOnHit,
                Plain = projectile.m_damage.GetTotalDamage()
            };
            projectile.m_spawnOnHit = null;
        }

        /// <summary>
        /// Restores only for the projectile Begin marked, then forgets it.
        /// </summary>
        private static void End(Projectile projectile)
        {
            if (now == null || now.Projectile != projectile) return;
            projectile.m_spawnOnHit = now.Burst;
            now = null;
        }

        /// <summary>
        /// Returns false unless the marked shot has not yet been sent, no routing is under way, and
        /// the damaged piece is that ship with a valid view. Point and way go into the body's frame
        /// through the inverse of its unit-scale transform. Below a speed of 0.01 the hit direction
        /// stands in for the velocity. Plain is the starting damage over the hit's total, clamped:
        /// 40 over 80 gives 0.5.
        /// </summary>
        public static bool Send(WearNTear wear, HitData hit)
        {
            Flying s = now;
            if (s == null || s.Sent || KwShipHitRouter.Routing
                || wear.gameObject != s.Ship.gameObject || s.Ship.View == null
                || !s.Ship.View.IsValid()) return false;
            s.Sent = true;
            Rigidbody body = s.Ship.Body;
            Matrix4x4 to = Matrix4x4.TRS(body.position, body.rotation,
                Vector3.one).inverse;
            Projectile p = s.Projectile;
            KwShipShotData data = new KwShipShotData
            {
                Hit = hit,
                Point = to.MultiplyPoint3x4(hit.m_point),
                Way = to.MultiplyVector(p.m_vel.sqrMagnitude > 1E-4f
                    ? p.m_vel : hit.m_dir).normalized,
                Speed = p.m_vel.magnitude,
                Range = Vector3.Distance(p.m_startPoint, hit.m_point),
                Prefab = Prefab(p),
                Plain = Mathf.Clamp01(s.Plain
                    / Mathf.Max(0.01f, hit.GetTotalDamage()))
            };
            s.Ship.View.InvokeRPC("KW_ShipShot", data.Write(0));
            return true;
        }

        /// <summary>
        /// The projectile's ZDO prefab hash, or 0 when it has no valid view.
        /// </summary>
        private static int Prefab(Projectile p)
        {
            ZDO zdo = p.m_nview != null && p.m_nview.IsValid()
                ? p.m_nview.GetZDO() : null;
            return zdo == null ? 0 : zdo.GetPrefab();
        }
    }

    /// <summary>
    /// Write and Read must keep the same field order; Read returns null on any other version. Write
    /// takes hops as an argument, not from the Hops field.
    /// </summary>
    public sealed class KwShipShotData
    {
        private const int Version = 1;
        public HitData Hit = new HitData();
        public Vector3 Point;
        public Vector3 Way;
        public float Speed;
        public float Range;
        public float Plain = 1f;
        public int Prefab;
        public int Hops;

        public ZPackage Write(int hops)
        {
            ZPackage package = new ZPackage();
            package.Write(Version);
            Hit.Serialize(ref package);
            package.Write(Point);
            package.Write(Way);
            package.Write(Speed);
            package.Write(Range);
            package.Write(Plain);
            package.Write(Prefab);
            package.Write(hops);
            return package;
        }

        public static KwShipShotData Read(ZPackage package)
        {
            if (package.ReadInt() != Version) return null;
            KwShipShotData d = new KwShipShotData();
            d.Hit.Deserialize(ref package);
            d.Point = package.ReadVector3();
            d.Way = package.ReadVector3();
            d.Speed = package.ReadSingle();
            d.Range = package.ReadSingle();
            d.Plain = package.ReadSingle();
            d.Prefab = package.ReadInt();
            d.Hops = package.ReadInt();
            return d;
        }
    }

    /// <summary>
    /// The Karve constants are the reference the derived values are scaled against.
    /// </summary>
    public sealed class KwShipStats
    {
        internal const float KarveWeight = 1500f;
        internal const float KarveHealth = 500f;
        internal const float KarveDrag = 0.001f;

        internal const float KarveFactor = 0.03f;

        internal const float KarveRatio = 1.33f;

        internal const float HealthWeight = 38600f;
        internal const float HealthPower = 0.7f;
        internal const float MostHealth = 30000f;

        internal const float KarveSteer = 0.18f;

        internal const float KarveHelm = 1.0f;

        private const float FullRig = 0.665f;
        private const float FullPush = 1.25f;

        private const float SizePower = 0.005f;
        private const float DepthLoss = 0.005f;
        private const float BeamLoss = 0.5f;

        public float Speed { get; private set; } = 1f;
        public float SailFactor { get; private set; }
        public float Steering { get; private set; } = 1f;
        public float Health { get; private set; } = KarveHealth;
        public int Rudder { get; private set; } = -1;
        public KwSailMix Mix { get; private set; } = KwSailMix.None;
        public float Materials { get; private set; }
        public float AshlandsBurn => KwShipPerks.Burn(Materials);
        public HitData.DamageModifier? Fire => KwShipPerks.Fire(Materials);

        /// <summary>
        /// Health at weight 38600 and tier 0 is 500; doubling the weight gives about 500 × 2^0.7 ≈
        /// 812. Each material tier adds 30%, and the result is clamped to 150..30000. Without a
        /// rudder, steering is a third.
        /// </summary>
        public static KwShipStats Of(KwBlueprint blueprint, KwBpHull hull, float weight)
        {
            KwShipStats stats = new KwShipStats { Materials = MaterialTier(blueprint),
                Rudder = RudderTier(blueprint) };
            stats.Speed = HullSpeed(hull, weight, stats.Materials, stats.Rudder);
            stats.SailFactor = Sails(blueprint, hull);
            stats.Mix = KwSailMix.Of(blueprint);
            stats.Steering = stats.Rudder < 0 ? 1f / 3f : KwRudderTiers.All[stats.Rudder].Steering;
            stats.Health = Mathf.Clamp(KarveHealth
                * Mathf.Pow(Mathf.Max(0f, weight) / HealthWeight, HealthPower)
                * (1f + 0.3f * stats.Materials),
                150f, MostHealth);
            return stats;
        }

        public void Apply(Ship ship, WearNTear wear)
        {
            Trim(ship);
            if (wear != null) KwShipTrim.Of(ship).Hold();
            KwShipPerks.Apply(ship, wear, this);
        }

        /// <summary>
        /// Sail is relative to KarveFactor; drag is 1 / Speed², so speed 1.2 gives about 0.694.
        /// Helm uses at least 0.6 for steering.
        /// </summary>
        public void Trim(Ship ship)
        {
            KwShipTrim trim = KwShipTrim.Of(ship);
            trim.Sail = SailFactor / KarveFactor;
            trim.Drag = 1f / (Speed * Speed);
            trim.Steer = Steering;
            trim.Helm = Mathf.Max(Steering, 0.6f) / KarveHelm;
            trim.Health = Health;

            KwShipWind wind = ship.GetComponent<KwShipWind>()
                ?? ship.gameObject.AddComponent<KwShipWind>();
            wind.Mix = Mix;
        }

        /// <summary>
        /// Weight 1500 gives a size factor of 1, and 15000 gives about 0.989. Beam over length at
        /// 0.25 gives 1, at 0.35 gives 0.95, clamped to 0.6..1.05. Depth above 2 costs 0.5% a
        /// metre, and shallower depths are capped at 1. Each material tier adds 2.5% and each
        /// rudder tier index adds 1%.
        /// </summary>
        private static float HullSpeed(KwBpHull hull, float weight, float materials, int rudderTier)
        {
            float size = Mathf.Pow(KarveWeight / Mathf.Max(weight, 1f), SizePower);
            float water = Mathf.Clamp(1f
                - BeamLoss * (hull.Beam / hull.Length - 0.25f), 0.6f, 1.05f);
            float depth = Mathf.Min(1f, 1f
                - DepthLoss * (hull.Depth - 2f));
            float rudder = 1f + 0.01f * Mathf.Max(0, rudderTier);
            return size * water * depth
                * (1f + 0.025f * materials) * rudder;
        }

        /// <summary>
        /// Pull per area of length × depth: pull 10, length 10 and depth 2 give 0.5, then 1.25 ×
        /// 0.5 / 0.665 ≈ 0.94, times 0.03 ≈ 0.028. With any pull the factor stays within
        /// 0.0075..0.0375.
        /// </summary>
        private static float Sails(KwBlueprint blueprint, KwBpHull hull)
        {
            float power = Mathf.Max(0f, KwBpBow.Pull(blueprint));
            float wall = power / Mathf.Max(hull.Length * hull.Depth, 1f);
            return power <= 0f
                ? 0f : KarveFactor * Mathf.Clamp(FullPush * wall / FullRig, 0.25f, FullPush);
        }

        /// <summary>
        /// Averages the index in KwBiomeTiers.All of each generated part's tier; an unfound tier
        /// counts as 0. Pieces that are not parts are skipped, and with none the result is 0.
        /// </summary>
        private static float MaterialTier(KwBlueprint blueprint)
        {
            float sum = 0f;
            int count = 0;
            System.Collections.Generic.List<KwBiomeTier> order =
                new System.Collections.Generic.List<KwBiomeTier>(KwBiomeTiers.All);
            foreach (KwBpPiece piece in blueprint.Pieces)
            {
                string name = piece.Prefab.StartsWith("KW_gen_")
                    ? piece.Prefab.Substring("KW_gen_".Length) : "";
                if (!KwBiomeTiers.PartOf(name).HasValue) continue;
                sum += Mathf.Max(0, order.IndexOf(KwBiomeTiers.Of(piece.Data)));
                count++;
            }
            return count <= 0 ? 0f : sum / count;
        }

        /// <summary>
        /// The index of the first piece whose prefab matches a rudder tier, or -1 when none does.
        /// </summary>
        private static int RudderTier(KwBlueprint blueprint)
        {
            foreach (KwBpPiece piece in blueprint.Pieces)
                if (KwRudder.Is(piece.Prefab))
                    for (int i = 0; i < KwRudderTiers.All.Count; i++)
                        if (KwRudderTiers.All[i].Prefab == piece.Prefab) return i;
            return -1;
        }
    }

    public static class KwShipSteady
    {
        private const float Lag = 0.6f;
        private const float Jump = 3f;

        private static float height;
        private static float speed;
        private static bool holding;

        /// <summary>
        /// Snaps to the live height on the first frame aboard or after a jump of over 3 m, then
        /// eases toward it with a 0.6 s lag while x and z follow live. At the floor the speed is
        /// kept from pointing further down.
        /// </summary>
        public static void Hold(GameCamera game, Player player)
        {
            if (KwShipCamera.Aboard(player) == null) { holding = false; return; }
            Vector3 live = game.transform.position;
            if (!holding || Mathf.Abs(live.y - height) > Jump)
            {
                height = live.y;
                speed = 0f;
                holding = true;
            }
            height = Mathf.SmoothDamp(height, live.y, ref speed, Lag,
                float.PositiveInfinity, Time.deltaTime);
            float floor = KwShipCamera.Floor;
            if (height < floor) { height = floor; speed = Mathf.Max(speed, 0f); }
            game.transform.position = new Vector3(live.x, height, live.z);
        }

        /// <summary>
        /// The next Hold snaps to the live height instead of easing from an old one.
        /// </summary>
        public static void Reset()
        {
            holding = false;
        }
    }

}
