/*
 * Gives built ships a networked shield rack, turns heavy projectile hits on a ship into one packed
 * ship-shot RPC, and derives speed, steering, sail and health values from a blueprint's hull and
 * pieces. It also steadies the third-person camera height aboard, builds box walls that close hull
 * and cabin ends, and applies hydro and stats when a ship is tuned. The shield rack keeps hung
 * shields in a record changed only by the view's owner, so clients offer or ask and move the item
 * only after the owner's answer. The projectile patch keeps per-hit state in one static slot, set
 * before Projectile.OnHit and cleared after it, which Send reads while the hit is processed.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Broadside
{
    /// <summary>
    /// Hanging is offer then reply, matched by a random token, and taking is ask then given, so an
    /// item enters or leaves an inventory only after the owner has changed the hung record.
    /// </summary>
    public sealed class KwShipShields : KwShieldRack
    {
        private const string OfferCall = "KW_ShieldHang";
        private const string HungCall = "KW_ShieldHung";
        private const string UndoCall = "KW_ShieldUndo";
        private const string AskCall = "KW_ShieldTake";
        private const string GivenCall = "KW_ShieldGiven";
        /// <summary>
        /// Seconds Hang waits for the owner's reply before Update checks the synced record itself.
        /// </summary>
        private const float Wait = 5f;

        /// <summary>
        /// The one offer in flight from this client: slot, reply token, packed record, the
        /// inventory item to remove, and the Time.time deadline. Null when idle; while set, Hang
        /// ignores new offers.
        /// </summary>
        private (int Slot, int Token, string Saved, ItemDrop.ItemData Shield, float Until)? pending;

        /// <summary>
        /// Returns the component already on the ship, or adds one and runs Join on it, so repeated
        /// calls do not register the RPC handlers twice.
        /// </summary>
        public static KwShipShields Of(Transform ship)
        {
            var existing = ship.GetComponent<KwShipShields>();
            if (existing != null) return existing;

            var kit = ship.gameObject.AddComponent<KwShipShields>();
            kit.Join(ship.GetComponent<ZNetView>());
            return kit;
        }

        /// <summary>
        /// Each slot's offset and turn are rotated by the piece's rotation and the offset is added
        /// to the piece's position; Refresh then runs once for the whole piece.
        /// </summary>
        public void Rail(Transform holder, KwBpPiece piece)
        {
            foreach (KwShieldSlot slot in KwShieldSlots.Of(KwShipParts.Saved(piece)))
                AddSlot(holder, piece.Position + piece.Rotation * slot.At,
                    piece.Rotation * slot.Turn);
            Refresh();
        }

        /// <summary>
        /// Clears all slots, then rebuilds them from every piece that KwRailStretches.IsRail
        /// accepts, in blueprint order.
        /// </summary>
        public void Relay(Transform holder, KwBlueprint blueprint)
        {
            ClearSlots();
            foreach (KwBpPiece piece in blueprint.Pieces)
                if (KwRailStretches.IsRail(piece.Prefab))
                    foreach (KwShieldSlot slot in KwShieldSlots.Of(KwShipParts.Saved(piece)))
                        AddSlot(holder, piece.Position + piece.Rotation * slot.At,
                            piece.Rotation * slot.Turn);

            Refresh();
        }

        private void Join(ZNetView view)
        {
            View = view;
            // Update has work only while an offer is pending; Hang switches it on and Update
            // switches itself off.
            enabled = false;

            view.Register<int, string, int>(OfferCall, (sender, slot, saved, token) =>
                PatchGuard.Guard.Run("Broadside ship shield", () => Offered(sender, slot, saved, token)));
            view.Register<int, int, bool>(HungCall, (sender, slot, token, ok) =>
                PatchGuard.Guard.Run("Broadside ship shield", () => Answered(slot, token, ok)));
            view.Register<int, string>(UndoCall, (sender, slot, saved) =>
                PatchGuard.Guard.Run("Broadside ship shield", () => Undone(slot, saved)));
            view.Register<int>(AskCall, (sender, slot) =>
                PatchGuard.Guard.Run("Broadside ship shield", () => Asked(sender, slot)));
            view.Register<int, string>(GivenCall, (sender, slot, saved) =>
                PatchGuard.Guard.Run("Broadside ship shield", () => Got(saved)));

            var wear = GetComponent<WearNTear>();
            // When the ship's WearNTear reports destruction, DropAll runs through KwShipBody.Step.
            if (wear != null) wear.m_onDestroyed += () => KwShipBody.Step("Broadside ship shields dropped", DropAll);

            StartPolling();
        }

        /// <summary>
        /// Removes the five handlers Join registered; skipped when Join never set View.
        /// </summary>
        private void OnDestroy()
        {
            if (View == null) return;
            foreach (string call in new[] { OfferCall, HungCall, UndoCall, AskCall, GivenCall })
                View.Unregister(call);
        }

        /// <summary>
        /// Client side of hanging. The shield stays in the inventory here and is removed in Settle
        /// only once the hang is confirmed.
        /// </summary>
        protected override void Hang(Player player, int slot, ItemDrop.ItemData shield)
        {
            if (pending != null) return;

            string saved = KwShieldRecord.Pack(shield);
            // Integer Random.Range excludes the max, so tokens run from 1 to int.MaxValue - 1;
            // Answered uses the token to ignore replies to an earlier offer on the same slot.
            int token = Random.Range(1, int.MaxValue);
            pending = (slot, token, saved, shield, Time.time + Wait);
            enabled = true;

            // Offered acts only where the view is owned, and that peer answers this sender with
            // HungCall.
            View.InvokeRPC(OfferCall, slot, saved, token);
        }

        /// <summary>
        /// Checks that the stored record unpacks before asking; an empty or unknown slot reads as
        /// "" and gets the message, so this player does not empty a slot whose shield Got could not
        /// recreate.
        /// </summary>
        protected override void Take(Player player, int slot)
        {
            string saved = Hung().TryGetValue(slot, out string kept) ? kept : "";
            if (KwShieldRecord.Unpack(saved) == null)
            {
                player.Message(MessageHud.MessageType.Center, "That shield is not known to this game");
                return;
            }

            View.InvokeRPC(AskCall, slot);
        }

        /// <summary>
        /// Owner side of an offer: stores and saves the record if accepted, then replies to the
        /// sender alone with the same slot and token. Non-owners drop the call without replying.
        /// </summary>
        private void Offered(long sender, int slot, string saved, int token)
        {
            if (!View.IsOwner()) return;

            var hung = Hung();
            // Accepts only an in-range, empty slot and a non-empty record. Example: with Count 6,
            // slot 6 or -1 is refused, as is a slot already holding any record.
            bool ours = slot >= 0 && slot < Count && !hung.ContainsKey(slot) && saved.Length > 0;
            if (ours)
            {
                hung[slot] = saved;
                Save(hung);
            }

            View.InvokeRPC(sender, HungCall, slot, token, ours);
        }

        /// <summary>
        /// Reverts a hang whose item was gone when Settle ran; the record is removed only if it
        /// still equals the offered one, so a different shield hung there since stays.
        /// </summary>
        private void Undone(int slot, string saved)
        {
            var hung = Hung();
            if (View.IsOwner() && hung.TryGetValue(slot, out string kept) && kept == saved)
            {
                hung.Remove(slot);
                Save(hung);
            }
        }

        /// <summary>
        /// Removes and saves the record before sending it back, so a second ask for the same slot
        /// finds nothing and gets no reply.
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
        /// Runs on the asker; if the record does not unpack or there is no local player, no item is
        /// given.
        /// </summary>
        private void Got(string saved)
        {
            ItemDrop.ItemData shield = KwShieldRecord.Unpack(saved);
            if (shield != null && Player.m_localPlayer != null)
                KwShieldRecord.Give(Player.m_localPlayer, shield);
        }

        /// <summary>
        /// Ignores replies that do not match the pending slot and token, including replies arriving
        /// after Update's timeout cleared pending. On refusal the shield just stays with the
        /// player.
        /// </summary>
        private void Answered(int slot, int token, bool ok)
        {
            if (pending == null || pending.Value.Slot != slot || pending.Value.Token != token) return;

            if (ok) Settle();
            else Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                "A shield already hangs there");
            pending = null;
        }

        /// <summary>
        /// If the exact item is still in the inventory it is unequipped and one removed; if it is
        /// gone, UndoCall asks the owner to clear the record so the rack does not hold a shield the
        /// player no longer gave up.
        /// </summary>
        private void Settle()
        {
            Player player = Player.m_localPlayer;
            var wait = pending!.Value;
            if (player != null && player.GetInventory().ContainsItem(wait.Shield))
            {
                // Unequipped first so a shield held on the arm is taken off before it leaves the
                // inventory.
                player.UnequipItem(wait.Shield);
                player.GetInventory().RemoveOneItem(wait.Shield);
                return;
            }

            View.InvokeRPC(UndoCall, wait.Slot, wait.Saved);
        }

        /// <summary>
        /// Timeout path for a lost reply: after the deadline, if the synced record shows this
        /// offer's exact record in the slot, the hang is treated as accepted and Settle runs;
        /// otherwise as refused. Pending clears either way.
        /// </summary>
        private void Update()
        {
            if (pending == null) { enabled = false; return; }
            if (Time.time < pending.Value.Until) return;

            if (Hung().TryGetValue(pending.Value.Slot, out string saved) &&
                saved == pending.Value.Saved)
                PatchGuard.Guard.Run("Broadside ship shield", Settle);
            pending = null;
        }
    }

    /// <summary>
    /// Harmony runs the first-priority prefix before Projectile.OnHit and the finalizer after it,
    /// even when OnHit throws, so the held-back m_spawnOnHit is always put back for the hit that
    /// Begin recorded.
    /// </summary>
    [HarmonyPatch(typeof(Projectile), "OnHit")]
    public static class KwShipShot
    {
        /// <summary>
        /// Current hit; one static slot, valid only between Begin and End of the same OnHit call.
        /// </summary>
        private static Flying now;

        [HarmonyPrefix, HarmonyPriority(Priority.First)]
        private static void Hitting(Projectile __instance, Collider collider, bool water) =>
            Begin(__instance, collider, water);

        [HarmonyFinalizer]
        private static void Hit(Projectile __instance) => End(__instance);

        private static void Begin(Projectile projectile, Collider collider, bool water)
        {
            // Cleared first so a skipped hit cannot reuse the previous projectile's state.
            now = null;
            if (water || collider == null || !KwShipHitEnergy.Heavy(projectile.m_damage)) return;

            GameObject hit = Projectile.FindHitObject(collider);
            var ship = hit != null ? hit.GetComponent<KwShipHitRouter>() : null;
            if (ship == null || ship.Blueprint == null || ship.Body == null) return;

            now = new Flying
            {
                Projectile = projectile,
                Ship = ship,
                Burst = projectile.m_spawnOnHit,
                Plain = projectile.m_damage.GetTotalDamage(),
            };
            // Null during OnHit so the projectile's own spawn-on-hit object is not created for
            // this hit; End restores it.
            projectile.m_spawnOnHit = null;
        }

        private static void End(Projectile projectile)
        {
            // Only the projectile Begin recorded is restored, so a finalizer for another OnHit
            // leaves the state alone.
            if (now == null || now.Projectile != projectile) return;
            projectile.m_spawnOnHit = now.Burst;
            now = null;
        }

        /// <summary>
        /// Returns true only when it has sent the shot. Refuses when no hit is recorded, it was
        /// already sent, KwShipHitRouter.Routing is set, the damaged WearNTear is not the ship's
        /// own object, or the ship's view is invalid.
        /// </summary>
        public static bool Send(WearNTear wear, HitData hit)
        {
            Flying flying = now;
            if (flying == null || flying.Sent || KwShipHitRouter.Routing ||
                wear.gameObject != flying.Ship.gameObject ||
                flying.Ship.View == null || !flying.Ship.View.IsValid())
                return false;

            // Set before building the packet, so at most one shot goes out per recorded hit.
            flying.Sent = true;

            Rigidbody body = flying.Ship.Body;
            // Inverse of the body's position and rotation at unit scale, so Point and Way are
            // stored relative to the ship body rather than the world.
            Matrix4x4 fromWorld = Matrix4x4.TRS(body.position, body.rotation, Vector3.one).inverse;
            Projectile projectile = flying.Projectile;

            // Way falls back to hit.m_dir when the projectile's speed is at or below 0.01. Plain
            // is the projectile's share of the hit's damage, clamped to 0..1: 40 against 80 gives
            // 0.5, 40 against 30 gives 1.33, clamped to 1.
            var shot = new KwShipShotData
            {
                Hit = hit,
                Point = fromWorld.MultiplyPoint3x4(hit.m_point),
                Way = fromWorld.MultiplyVector(
                    projectile.m_vel.sqrMagnitude > 0.0001f ? projectile.m_vel : hit.m_dir).normalized,
                Speed = projectile.m_vel.magnitude,
                Range = Vector3.Distance(projectile.m_startPoint, hit.m_point),
                Prefab = Prefab(projectile),
                Plain = Mathf.Clamp01(flying.Plain / Mathf.Max(0.01f, hit.GetTotalDamage())),
            };

            // A shot starting here is written with hop count 0.
            flying.Ship.View.InvokeRPC("KW_ShipShot", shot.Write(0));
            return true;
        }

        /// <summary>
        /// The projectile's ZDO prefab hash, or 0 when it has no valid network view.
        /// </summary>
        private static int Prefab(Projectile p)
        {
            ZDO zdo = p.m_nview != null && p.m_nview.IsValid() ? p.m_nview.GetZDO() : null;
            return zdo == null ? 0 : zdo.GetPrefab();
        }

        /// <summary>
        /// Burst is the held-back m_spawnOnHit, Plain the projectile's total damage at Begin, and
        /// Sent blocks a second send for the same hit.
        /// </summary>
        private sealed class Flying
        {
            public Projectile Projectile;
            public KwShipHitRouter Ship;
            public GameObject Burst;
            public float Plain;
            public bool Sent;
        }
    }

    /// <summary>
    /// Read must take fields in exactly the order Write emits them.
    /// </summary>
    public sealed class KwShipShotData
    {
        /// <summary>
        /// Written first; Read returns null for any other value, so a packet with another layout is
        /// dropped rather than misread.
        /// </summary>
        private const int Version = 1;

        public HitData Hit = new HitData();
        public Vector3 Point, Way;
        public float Speed, Range, Plain = 1f;
        public int Prefab, Hops;

        /// <summary>
        /// The hop count written comes from the argument, not the Hops field, so the same data can
        /// be written with any count.
        /// </summary>
        public ZPackage Write(int hops)
        {
            var package = new ZPackage();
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
            var shot = new KwShipShotData();
            shot.Hit.Deserialize(ref package);
            shot.Point = package.ReadVector3();
            shot.Way = package.ReadVector3();
            shot.Speed = package.ReadSingle();
            shot.Range = package.ReadSingle();
            shot.Plain = package.ReadSingle();
            shot.Prefab = package.ReadInt();
            shot.Hops = package.ReadInt();
            return shot;
        }
    }

    /// <summary>
    /// Ship values are scaled against Karve baselines: a 1500 weight hull gets speed factor 1, and
    /// Karve drag, steering and sail factor are the reference values.
    /// </summary>
    public sealed class KwShipStats
    {
        internal const float KarveWeight = 1500f;
        internal const float KarveHealth = 500f;
        internal const float KarveDrag = 0.001f;
        internal const float KarveFactor = 0.03f;
        internal const float KarveRatio = 1.33f;

        /// <summary>
        /// A ship weighing 38600 at material tier 0 gets KarveHealth, 500.
        /// </summary>
        internal const float HealthWeight = 38600f;
        internal const float HealthPower = 0.7f;
        internal const float MostHealth = 30000f;

        internal const float KarveSteer = 0.18f;
        internal const float KarveHelm = 1f;

        public float SailFactor { get; private set; }
        public float Speed { get; private set; } = 1f;
        public float Steering { get; private set; } = 1f;
        public float Health { get; private set; } = KarveHealth;
        public float Materials { get; private set; }
        public float AshlandsBurn => KwShipPerks.Burn(Materials);
        public HitData.DamageModifier? Fire => KwShipPerks.Fire(Materials);
        public int Rudder { get; private set; } = -1;
        public KwSailMix Mix { get; private set; } = KwSailMix.None;

        public static KwShipStats Of(KwBlueprint blueprint, KwBpHull hull, float weight)
        {
            var stats = new KwShipStats
            {
                Materials = MaterialTier(blueprint),
                Rudder = RudderTier(blueprint),
            };

            // Weight 1500 gives 1 and 15000 gives about 0.79; weights under about 370, including 0
            // via the floor of 1, cap at 1.15.
            float speed = Mathf.Clamp(Mathf.Pow(KarveWeight / Mathf.Max(weight, 1f), 0.1f),
                0.55f, 1.15f);
            // Beam to length 0.25 gives 1, 0.2 gives the cap 1.05, 0.35 gives 0.9, and 0.65 or
            // more floors at 0.6.
            float length = Mathf.Clamp(1f - (hull.Beam / hull.Length - 0.25f), 0.6f, 1.05f);
            // Depth 2 or less gives 1, depth 4 gives 0.88, and depths from about 8.7 floor at 0.6.
            float depth = Mathf.Clamp(1f - 0.06f * (hull.Depth - 2f), 0.6f, 1f);

            // No rudder (-1) and tier 0 both give 1; tier 3 gives 1.03.
            float rudder = 1f + 0.01f * Mathf.Max(0, stats.Rudder);
            stats.Speed = speed * length * depth * (1f + 0.025f * stats.Materials) * rudder;
            stats.SailFactor = Sails(blueprint, hull);
            stats.Mix = KwSailMix.Of(blueprint);
            // Without a rudder, steering drops to a third.
            stats.Steering = stats.Rudder < 0
                ? 1f / 3f
                : KwRudderTiers.All[stats.Rudder].Steering;
            // Weight 38600 at tier 0 gives 500, and tier 1 multiplies by 1.3; weight 0 gives 0,
            // raised to the floor of 150.
            stats.Health = Mathf.Clamp(KarveHealth *
                Mathf.Pow(Mathf.Max(0f, weight) / HealthWeight, HealthPower) *
                (1f + 0.3f * stats.Materials),
                150f,
                MostHealth);

            return stats;
        }

        public void Apply(Ship ship, WearNTear wear)
        {
            ship.m_sailForceFactor = SailFactor;
            // Reuses an existing KwShipWind so repeated Apply calls do not add components.
            var wind = ship.GetComponent<KwShipWind>() ?? ship.gameObject.AddComponent<KwShipWind>();
            wind.Mix = Mix;

            // Speed 1 keeps damping at 0.001; speed 0.5 quadruples it to 0.004.
            float drag = KarveDrag / (Speed * Speed);
            ship.m_dampingForward = drag;

            ship.m_stearVelForceFactor = KarveSteer * Steering;
            // Scales whatever m_stearForce the ship already has instead of setting it.
            ship.m_stearForce *= Steering;
            // Rudder turning speed stays at 0.6 or more, even at the no-rudder steering of 1/3.
            ship.m_rudderSpeed = 1f * Mathf.Max(Steering, 0.6f);

            if (wear != null) Cap(wear);

            KwShipPerks.Apply(ship, wear, this);
        }

        /// <summary>
        /// Sets the maximum health; on the owner, a stored current health above it is lowered to
        /// it. A missing value defaults to Health, so nothing is written.
        /// </summary>
        private void Cap(WearNTear wear)
        {
            wear.m_health = Health;

            ZDO zdo = wear.m_nview != null && wear.m_nview.IsValid() && wear.m_nview.IsOwner()
                ? wear.m_nview.GetZDO() : null;
            if (zdo != null && zdo.GetFloat(ZDOVars.s_health, Health) > Health)
                zdo.Set(ZDOVars.s_health, Health);
        }

        /// <summary>
        /// Bow pull per hull length times depth (floor 1), relative to the Karve ratio and clamped.
        /// Example: length 10, depth 2, pull 26.6 gives ratio 1.33 and factor 0.03; pull 5 gives
        /// 0.25 before clamping and 0.0075. No pull means no sail force.
        /// </summary>
        private static float Sails(KwBlueprint blueprint, KwBpHull hull)
        {
            float pull = Mathf.Max(0f, KwBpBow.Pull(blueprint));
            float ratio = pull / Mathf.Max(hull.Length * hull.Depth, 1f);
            return pull <= 0f ? 0f
                : KarveFactor * Mathf.Clamp(ratio / KarveRatio, 0.25f, 2f);
        }

        /// <summary>
        /// Average index in KwBiomeTiers.All over pieces with the "KW_gen_" prefix whose suffix
        /// KwBiomeTiers.PartOf recognises; other pieces do not dilute it. No counted pieces gives
        /// 0.
        /// </summary>
        private static float MaterialTier(KwBlueprint blueprint)
        {
            var tiers = new List<KwBiomeTier>(KwBiomeTiers.All);

            float rank = 0f;
            int counted = 0;
            foreach (KwBpPiece piece in blueprint.Pieces)
            {
                string suffix = piece.Prefab.StartsWith("KW_gen_") ? piece.Prefab.Substring("KW_gen_".Length) : "";
                if (KwBiomeTiers.PartOf(suffix) == null) continue;

                // A tier absent from the list has IndexOf -1, scored as 0 but still counted.
                // Example: indices 2 and 0 average to 1.
                float next = rank + Mathf.Max(0, tiers.IndexOf(KwBiomeTiers.Of(piece.Data)));
                counted++;
                rank = next;
            }

            return counted <= 0 ? 0f : rank / counted;
        }

        /// <summary>
        /// Index of the first rudder piece whose prefab matches a tier entry; a rudder with no
        /// matching entry is skipped. No match gives -1.
        /// </summary>
        private static int RudderTier(KwBlueprint blueprint)
        {
            foreach (KwBpPiece piece in blueprint.Pieces)
            {
                if (!KwRudder.Is(piece.Prefab)) continue;
                for (int i = 0; i < KwRudderTiers.All.Count; i++)
                    if (KwRudderTiers.All[i].Prefab == piece.Prefab) return i;
            }
            return -1;
        }
    }

    /// <summary>Third-person eye tracks the hull, not the wave.</summary>
    public static class KwShipSteady
    {
        private const float Lag = 0.6f;
        private const float Jump = 3f;

        private static float height, speed;
        private static bool holding;

        /// <summary>
        /// Only the camera's height is smoothed aboard; off a ship nothing is changed and the hold
        /// resets.
        /// </summary>
        public static void Hold(GameCamera game, Player player)
        {
            if (KwShipCamera.Aboard(player) == null)
            {
                holding = false;
                return;
            }

            Vector3 raw = game.transform.position;
            // Snaps to the raw height on the first frame aboard or after a jump over 3, such as a
            // teleport, instead of easing across it.
            if (!holding || Mathf.Abs(raw.y - height) > Jump)
            {
                height = raw.y;
                speed = 0f;
                holding = true;
            }

            height = Mathf.SmoothDamp(height, raw.y, ref speed, Lag,
                float.PositiveInfinity, Time.deltaTime);

            float floor = KwShipCamera.Floor;
            // Clamped to KwShipCamera.Floor; a downward speed is zeroed so the smoothing does not
            // keep pushing below it.
            if (height < floor) { height = floor; speed = Mathf.Max(speed, 0f); }

            // X and z come straight from the raw camera position.
            game.transform.position = new Vector3(raw.x, height, raw.z);
        }

        /// <summary>
        /// Forces a snap on the next Hold.
        /// </summary>
        public static void Reset() => holding = false;
    }

    /// <summary>
    /// Builds 0.1-thick boxes closing hull or cabin ends: a full-width panel per outline segment,
    /// plus two side strips where the segment's half-width changes.
    /// </summary>
    public static class KwShipTransomWall
    {
        private const float Step = 0.05f;
        private const float Board = 0.02f;
        private const float Inside = 0.025f;

        public static List<KwSkinBox> Add(KwDef def)
        {
            var boxes = new List<KwSkinBox>();

            List<Station> stations = def.Stations;
            if (stations.Count < 2)
                return boxes;

            // The fore wall sits at the last station and the aft at the first; flat ends stand out
            // by Board, others sit at the station's x.
            if (def.FlatFore || !def.RibEnd)
                Wall(boxes, stations[stations.Count - 1].Half,
                    stations[stations.Count - 1].X, 1f, def.FlatFore ? Board : 0f);
            if (def.FlatAft || !def.RibStart)
                Wall(boxes, stations[0].Half, stations[0].X, -1f,
                    def.FlatAft ? Board : 0f);
            return boxes;
        }

        public static List<KwSkinBox> Raised(KwCabinSpec spec)
        {
            var boxes = new List<KwSkinBox>();

            List<Station> stations = KwCabinShape.Raised(spec);
            // Nothing is built unless at least one station spans more than 0.01 in height.
            if (stations.Count < 2 || !stations.Exists(s => s.Half[1].y - s.Half[0].y > 0.01f))
                return boxes;

            RaisedEnd(boxes, spec, stations[0], spec.Back, -1f);
            RaisedEnd(boxes, spec, stations[stations.Count - 1], spec.Front, 1f);
            return boxes;
        }

        /// <summary>
        /// Skips ends KwCabinOutline.Closed rejects or that are no taller than Step.
        /// </summary>
        private static void RaisedEnd(List<KwSkinBox> boxes, KwCabinSpec spec, Station at,
            KwCabinEnd end, float outward)
        {
            if (!KwCabinOutline.Closed(spec, end) || at.Half[1].y - at.Half[0].y <= Step) return;

            if (end.Hull == 2)
            {
                Wall(boxes, at.Half, at.X, outward, Board);
                return;
            }

            // Otherwise the wall's bottom drops to spec.Floor if lower, and it moves Inside
            // (0.025) back inward.
            Wall(boxes, new[] { new Vector2(at.Half[0].x, Mathf.Min(at.Half[0].y, spec.Floor)), at.Half[1] },
                at.X - outward * Inside, outward, Board);
        }

        /// <summary>
        /// Walks consecutive outline points; segments shorter than 0.01 are skipped.
        /// </summary>
        private static void Wall(List<KwSkinBox> boxes, Vector2[] half, float x, float outward, float stand)
        {
            for (int r = 0; r + 1 < half.Length; r++)
            {
                Vector2 p = half[r];
                Vector2 q = half[r + 1];
                if ((q - p).magnitude < 0.01f) continue;

                float half1 = Mathf.Min(p.x, q.x);
                float half2 = Mathf.Max(p.x, q.x);
                // Sloped when half-widths differ by over 0.05; the panel then uses the narrower
                // half-width and Edge fills the rest on both sides.
                bool sloped = half2 - half1 > Step;

                // Panels narrower than 0.01 are skipped.
                if ((sloped ? half1 : half2) > 0.01f)
                    Across(boxes, x + outward * stand, outward, sloped ? half1 : half2, p.y, q.y);

                if (sloped)
                    foreach (float side in new[] { 1f, -1f })
                        Edge(boxes, x + outward * stand, outward,
                            new Vector2(side * p.x, p.y), new Vector2(side * q.x, q.y), half2 - half1);
            }
        }

        private static void Across(List<KwSkinBox> boxes, float x, float outward, float half,
            float z0, float z1)
        {
            // Each size gains Board and is at least 0.12.
            float width = Mathf.Max(2f * half + Board, 0.12f);
            float length = Mathf.Max(Mathf.Abs(z1 - z0) + Board, 0.12f);
            // Centre is moved inward by half the 0.1 thickness, so the outer face lies at x.
            Vector3 at = new Vector3(x - outward * 0.1f / 2f, 0f, (z0 + z1) / 2f);

            boxes.Add(new KwSkinBox(at,
                new Vector3(0f, 1f, 0f), new Vector3(0f, 0f, 1f), new Vector3(outward, 0f, 0f),
                new Vector3(0.1f, length, width)));
        }

        private static void Edge(List<KwSkinBox> boxes, float x, float outward,
            Vector2 p, Vector2 q, float wide)
        {
            Vector2 along = q - p;
            Vector2 run = along.normalized;
            Vector2 norm = new Vector2(-run.y, run.x);
            // The normal is flipped so it points toward the centreline, opposite the side of p and
            // q.
            norm = Vector2.Dot(norm, new Vector2(-p.x - q.x, 0f)) < 0f ? -norm : norm;

            // The half-width change across the segment, projected onto its normal. Example: p
            // (0.5, 0), q (1, 1): 0.5 × 1 / 1.118 + 0.01 ≈ 0.457.
            float thick = Mathf.Max(wide * Mathf.Abs(along.y) / along.magnitude + 0.01f, 0.12f);
            // Centre shifts inward so the strip overlaps the outline by 0.01.
            Vector2 mid = (p + q) / 2f + norm * (thick / 2f - 0.01f);
            Vector3 at = new Vector3(x - outward * 0.1f / 2f, mid.x, mid.y);

            boxes.Add(new KwSkinBox(at,
                new Vector3(0f, run.x, run.y), new Vector3(0f, norm.x, norm.y), new Vector3(outward, 0f, 0f),
                new Vector3(0.1f, thick, along.magnitude + Board)));
        }
    }

    public static class KwShipTuning
    {
        private const float deckbelow = 0.15f;

        /// <summary>
        /// Lesser of 0.55 of the midship value and 0.15 below DeckLow, never under 0.1. Example:
        /// Midship 2, DeckLow 1.2 gives min(1.1, 1.05) = 1.05.
        /// </summary>
        public static float Draught(KwBpHull hull) =>
            Mathf.Max(0.1f, Mathf.Min(0.55f * hull.Midship, hull.DeckLow - deckbelow));

        public static float Sizing(KwBpHull hull) =>
            Mathf.Max(0.1f, Mathf.Min(0.55f * hull.Depth, hull.DeckLow - deckbelow));

        /// <summary>
        /// KwShipHydro is set first because its Slices feed the weight that the stats are built
        /// from.
        /// </summary>
        public static void Apply(Transform ship, KwBlueprint blueprint, KwBpHull hull)
        {
            ship.gameObject.AddComponent<KwShipHydro>().Set(blueprint, hull);

            Ship sailing = ship.GetComponent<Ship>();
            sailing.m_stearForceOffset = -hull.Length / 2f;
            sailing.m_sailForceOffset = Mathf.Clamp(0.2f * hull.Depth, 0.5f, 2.0f);

            // The steering force acts at the stern end, half the hull length back.
            KwShipHydro set = ship.GetComponent<KwShipHydro>();
            float weight = KwShipWeight.Sized(set.Slices, hull);
            KwShipStats.Of(blueprint, hull, weight)
                .Apply(sailing, ship.GetComponent<WearNTear>());
        }

    }
}
