using UnityEngine;

namespace Broadside
{
    public static class KwCrateRest
    {
        public const float Draft = 0.35f;
        private const float Clear = 0.3f;

        // Куда крейт встал бы, если бросить его прямо здесь: на воду, на землю,
        // на корабль или на телегу. Если под ним корабль без места для груза,
        // крейт опускают рядом с его бортом.
        public static (Vector3 at, bool afloat, KwShipRiders ship, KwCartBed cart) Below(
            KwCrate crate, Transform pass = null)
        {
            (Vector3 at, bool afloat, Collider hit) = Down(crate, crate.transform.position, pass);
            Rigidbody body = hit != null ? hit.attachedRigidbody : null;
            KwShipRiders ship = ShipOf(body);
            // A Ship hit without usable riders means there is no cargo spot. The cast is redone
            // beside the hull, passing the ship so it is ignored. ship stays null.
            if (ship == null && body != null && body.GetComponent<Ship>() != null)
            {
                (at, afloat, hit) = Down(crate, Beside(crate, body), body.transform);
                body = hit != null ? hit.attachedRigidbody : null;
            }
            // An afloat result never carries a ship or a cart.
            return afloat
                ? (at, true, null, null)
                : (at, false, ship, body != null ? body.GetComponentInParent<KwCartBed>() : null);
        }

        private static (Vector3, bool, Collider) Down(KwCrate crate, Vector3 from, Transform pass)
        {
            Quaternion turn = Upright(crate);
            // With nothing passed, the crane the crate hangs from is excluded from the cast, so
            // the crate cannot land on it.
            KwCrane hung = pass == null ? crate.HangingFrom() : null;
            float below = KwCargoCast.FreeBelow(from + turn * crate.BoxCentre, crate.Half,
                turn, crate.transform, pass != null ? pass : hung != null ? hung.transform : null, out Collider hit);
            var at = from + Vector3.down * Mathf.Max(0f, below);
            // A distance of 499 or more is treated as no hit and falls back to terrain height.
            if (below >= 499f && ZoneSystem.instance != null)
                at.y = ZoneSystem.instance.GetGroundHeight(from);
            float? water = KwCargoCast.Water(at, 0f);
            // The crate floats when the water surface minus Draft is above the landing point. Sea
            // 30 over ground 28 gives y 29.65, afloat, with no hit.
            return water is float sea && sea - Draft > at.y
                ? (new Vector3(at.x, sea - Draft, at.z), true, null)
                : (at, false, hit);
        }

        // Точка за бортом: от центра корабля в сторону крейта, с зазором.
        private static Vector3 Beside(KwCrate crate, Rigidbody body)
        {
            var box = new Bounds(body.worldCenterOfMass, Vector3.zero);
            foreach (Collider one in body.GetComponentsInChildren<Collider>())
                if (!one.isTrigger) { box.Encapsulate(one.bounds); }
            Vector3 spot = crate.transform.position;
            var away = spot - box.center;
            away.y = 0;
            // A crate right over the centre is pushed toward the ship's right.
            away = away.sqrMagnitude > 0.0001f ? away.normalized : body.transform.right;
            // reach is the hull extent along away, plus the crate's horizontal half-diagonal, plus
            // Clear. With away (1,0,0), extents.x 2 and half (0.5, _, 0.5) this gives 2 + 0.707 +
            // 0.3 = 3.007. The crate's height is kept.
            float reach = Mathf.Abs(away.x) * box.extents.x + Mathf.Abs(away.z) * box.extents.z
                + new Vector2(crate.Half.x, crate.Half.z).magnitude + Clear;
            var rail = box.center + away * reach;
            return new Vector3(rail.x, spot.y, rail.z);
        }

        // Куда крейт ляжет здесь: на телегу, если она под ним, иначе туда, куда указывает Below.
        public static KwCrateTarget Find(KwCrate crate)
        {
            (Vector3 at, bool afloat, KwShipRiders ship, KwCartBed cart) = Below(crate);
            return cart != null && cart.Zdo != null
                ? KwCartLoad.Onto(crate, cart)
                : new KwCrateTarget(at, Upright(crate), afloat, ship, null, default(KwCartPlace));
        }

        // Цель без телеги; луч вниз пропускает переданный объект.
        public static KwCrateTarget Plain(KwCrate crate, Transform pass)
        {
            (Vector3 at, bool afloat, KwShipRiders ship, _) = Below(crate, pass);
            return new KwCrateTarget(at, Upright(crate), afloat, ship, null, default(KwCartPlace));
        }

        // Ставит крейт в цель: на телегу, на корабль или в мир. Опущенный краном
        // на сушу крейт может вместо этого начать разбивку.
        public static void Put(KwCrate crate, KwCrateTarget target, bool fromCrane)
        {
            ZDO zdo = crate.View.GetZDO();
            // Afloat is written before any branch, including a break.
            zdo.Set(KwCargo.AfloatKey, target.Afloat);
            // Only crane drops onto non-water can break. If Begin returns false, placement goes
            // on.
            if (fromCrane && !target.Afloat && KwCrateBreak.Begin(crate, target.At, target.Turn)) { return; }
            if (target.Cart != null) { KwCartLoad.Board(crate, target.Cart, target.Place); return; }
            if (target.Ship != null) { Board(crate, target.Ship, target.At, target.Turn); return; }
            zdo.SetPosition(target.At);
            zdo.SetRotation(target.Turn);
        }

        // Крейт ставят прямо, сохраняя только поворот вокруг вертикали.
        private static Quaternion Upright(KwCrate crate)
        {
            return Quaternion.Euler(0f, crate.transform.eulerAngles.y, 0f);
        }

        private static KwShipRiders ShipOf(Rigidbody body)
        {
            KwShipRiders ship = body != null ? body.GetComponent<KwShipRiders>() : null;
            // A ship counts only with a ZDO and a non-zero Id.
            return ship != null && ship.Zdo != null && ship.Id != 0 ? ship : null;
        }

        // На палубу без физики: положение задаётся и локально, и в сети.
        public static void Board(KwCrate crate, KwShipRiders ship, Vector3 at, Quaternion upright)
        {
            Transform deck = ship.transform;
            Vector3 held = ship.Shown(at, Vector3.up).Item1;
            // The crate takes the deck's tilt but keeps its own world yaw relative to the deck
            // heading.
            Quaternion turn = deck.rotation * Quaternion.Euler(0f, upright.eulerAngles.y - deck.eulerAngles.y, 0f);
            crate.transform.SetPositionAndRotation(held, turn);
            ZDO zdo = crate.View.GetZDO();
            zdo.SetPosition(held);
            zdo.SetRotation(turn);
            KwShipRider.Place(crate.gameObject, ship);
        }

        // Снимает крейт с корабля и с телеги.
        public static void Unboard(KwCrate crate)
        {
            // The ship rider is released only if it holds a ship id. The cart unload runs either
            // way.
            if (crate.TryGetComponent(out KwShipRider rider) && rider.Ship != 0) { rider.Release(); }
            KwCartRider.Unload(crate);
        }
    }
}
