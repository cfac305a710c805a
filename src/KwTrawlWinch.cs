using System;
using UnityEngine;

namespace Broadside
{
    /// <summary>One trawl net winch. It tracks the ship it is built on,
    /// measures the ship's speed, tows the net behind the davit's sheave,
    /// lets the owner run the cast and haul, and tells players aboard when
    /// the net is full or snagged.</summary>
    public sealed class KwTrawlWinch : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>The call the winch's use is sent by.</summary>
        public const string UseCall = "BS_Trawl_Use";
        /// <summary>
        /// Values of the int sent with UseCall.
        /// </summary>
        public const int Cast = 1;
        public const int Haul = 2;
        private const float LookEvery = 0.5f;
        public ZNetView Net { get; private set; }
        /// <summary>
        /// Null without a valid network view; callers check it before use.
        /// </summary>
        public ZDO Zdo => Net != null && Net.IsValid() ? Net.GetZDO() : null;
        /// <summary>The ship this winch is built on, or null where it is not
        /// on one with a valid ZDO.</summary>
        public KwShipRiders Ship => ship != null && ship.Zdo != null ? ship : null;
        /// <summary>Whether this winch is recorded as riding a ship.</summary>
        public bool Riding => Zdo is ZDO zdo && zdo.GetLong(KwShipRider.ShipHash, 0L) != 0L;
        public KwTrawlTow Tow => tow;
        public float Speed => speed.Value;
        /// <summary>The sheave's transform, or this winch's own where there is none.</summary>
        public Transform Sheave => sheave != null ? sheave : transform;
        /// <summary>The share of the full rope out while the net is in the
        /// water, else zero.</summary>
        public float InWater { get; private set; }

        private void Awake()
        {
            Net = GetComponent<ZNetView>();
            sheave = transform.Find("davit/sheave");
            // Without a ZDO the winch is disabled, so Update never runs and no call is registered.
            if (Net == null || Net.GetZDO() == null)
            {
                enabled = false;
                return;
            }

            // owner is created after this registration, hence the null check in the handler.
            Net.Register<int>(KwTrawlWinch.UseCall, (_, want) =>
                KwShipBody.Step("Broadside trawl use", () => owner?.Use(want)));
            owner = new KwTrawlOwner(this);
            if (TryGetComponent<WearNTear>(out WearNTear wnt))
            {
                wnt.m_onDestroyed += () =>
                    KwShipBody.Step("Broadside trawl spill", () => KwTrawlDrop.Spill(this));
            }

            // look stays null where nothing is drawn, and every use of it is null-checked.
            if (KwShipBody.Drawn)
            {
                look = new KwTrawlLook(transform);
            }
        }

        private void OnDestroy()
        {
            // ship may be null here.
            KwTrawlDrag.Remove(ship, this);
            look?.Destroy();
        }

        private void Update()
        {
            // The delegate is cached so that a new Action is not allocated every frame.
            KwShipBody.Step("Broadside trawl winch", tick ?? (tick = Tick));
        }

        private void Tick()
        {
            ZDO zdo = Zdo;
            if (zdo == null)
            {
                return;
            }
            // nextLook starts at zero, so the first Tick reads the ship.
            if (Time.time >= nextLook)
            {
                Board();
            }
            KwTrawlStep step = KwTrawlState.Step(zdo);
            float t = KwTrawlState.Since(zdo);
            float dt = Time.deltaTime;

            // Measured from the ship's position when aboard, so the speed is the ship's way.
            speed.Step(Ship != null ? Ship.transform.position : transform.position, dt);
            // Pull runs before the owner and the look, so both see this frame's tow and InWater.
            Pull(step, t, dt);

            if (zdo.IsOwner())
            {
                owner.Tick(zdo, step, t);
            }

            look?.Draw(this, step, t, dt);
            Tell(zdo);
        }

        /// <summary>Re-read, every half second, which ship the winch is built
        /// on, and move its drag from the old ship to the new one.</summary>
        private void Board()
        {
            nextLook = Time.time + LookEvery;
            KwShipRiders on;
            on = TryGetComponent<KwShipRider>(out KwShipRider keel)
                ? keel.On : null;
            // The same ship keeps the drag already added.
            if (on == ship)
            {
                return;
            }

            // The old ship loses this net's drag before the new one gains it.
            KwTrawlDrag.Remove(ship, this);
            ship = on;
            if (ship != null)
            {
                KwTrawlDrag.Add(ship, this);
            }
        }

        /// <summary>Tows the net behind the sheave while it is in the water,
        /// and lays it aside while it is not.</summary>
        private void Pull(KwTrawlStep step, float t, float dt)
        {
            float rope = KwTrawlTune.Rope(step, t);

            // 14 matches RopeOut, so the hang of 0.3 gives about 0.02.
            InWater = KwTrawlState.InWater(step) ? rope / 14f : 0f;
            if (InWater <= 0f)
            {
                // Resetting makes the next entry into the water lay the net out afresh.
                tow.Reset();
                return;
            }

            Vector3 astern = Ship != null ? -Ship.transform.forward : -transform.forward;
            Vector3 got = Sheave.position;
            tow.Step(got, astern, speed.Value, rope, dt);
        }

        private void Tell(ZDO zdo)
        {
            KwTrawlFare fare = KwTrawlState.Fare(zdo);
            // The first fare seen is only recorded, so a winch already full when loaded raises no
            // notice.
            bool spoke = told != null;
            if (spoke && fare == told.Value)
            {
                return;
            }
            told = fare;

            string word = fare == KwTrawlFare.Full ? KwTrawlWords.FullNow
                : fare == KwTrawlFare.Snagged ? KwTrawlWords.SnaggedNow
                    : null;
            Player you = Player.m_localPlayer;
            // Only a change to Full or Snagged is announced, and only to the local player aboard
            // this ship.
            if (spoke && word != null && you != null
                && Ship != null && Ship.TryGetComponent<Ship>(out Ship vessel) && vessel.IsPlayerInBoat(you))
            {
                you.Message(MessageHud.MessageType.Center, word);
            }
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Held use repeats do nothing.
            if (hold || Zdo == null)
            {
                return false;
            }
            return KwTrawlCast.Use(this, user);
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }

        public string GetHoverText()
        {
            ZDO zdo = Zdo;
            return zdo == null ? "Trawl net winch" : KwTrawlWords.Hover(this, zdo);
        }

        public string GetHoverName()
        {
            return "Trawl net winch";
        }

        public float GetHoverOffset()
        {
            return 0f;
        }

        private readonly KwTrawlTow tow = new KwTrawlTow();
        private readonly KwTrawlSpeed speed = new KwTrawlSpeed();
        private KwTrawlLook look;
        private KwTrawlOwner owner;
        private KwShipRiders ship;
        private Transform sheave;
        private Action tick;
        private KwTrawlFare? told;
        private float nextLook;
    }
}
