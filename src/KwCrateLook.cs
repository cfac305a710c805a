/*
 * Moves a crate's displayed transform each frame from its network data. On a ship or cart it is
 * left to the rider. On a crane it snaps to the hook. Otherwise it slides toward the networked
 * position, falls with gravity, or floats at the waterline. Once the crate is still, LateUpdate
 * skips all work until the data revision changes. Draw also turns the solid colliders into
 * triggers while the crate hangs, and it shows or hides the sling.
 */
using System.Linq;
using UnityEngine;

namespace Broadside
{
    // Вид крейта: пока он на месте и ни на чём не висит, вид ничего не двигает.
    public sealed class KwCrateLook : MonoBehaviour
    {
        private const float Gravity = 9.81f;
        /// <summary>
        /// Horizontal approach speed in metres per second.
        /// </summary>
        private const float Slide = 6f;
        /// <summary>
        /// Turning speed in degrees per second.
        /// </summary>
        private const float Turn = 240f;

        private KwCrate crate;
        private KwCrateSling sling;
        /// <summary>
        /// Starts empty so Hung can run before Init has filled it.
        /// </summary>
        private Collider[] solid = new Collider[0];
        /// <summary>
        /// Current downward speed, reset whenever the crate is not above its target.
        /// </summary>
        private float fall;
        private uint seen;
        private bool screens;
        private bool tried;
        private bool still;
        private bool broken;
        private bool hung;

        private void Start()
        {
            PatchGuard.Guard.Run("Broadside crate look", l => l.Init(), this);
        }

        private void Init()
        {
            crate = GetComponent<KwCrate>();
            screens = KwCargoModel.Screens;
            // Only colliders that were solid at start are collected, inactive children included,
            // so Hung switches just those.
            solid = GetComponentsInChildren<Collider>(true).Where(c => !c.isTrigger).ToArray();
        }

        private void LateUpdate()
        {
            ZNetView view = crate != null ? crate.View : null;
            if (broken || view == null || !view.IsValid()
                || (still && view.GetZDO().DataRevision == seen)) { return; }
            // If the guarded call exits by an exception, broken stays true and every later
            // LateUpdate returns early.
            broken = true;
            PatchGuard.Guard.Run("Broadside crate look", (l, zdo) => l.Draw(zdo, Time.deltaTime),
                this, view.GetZDO());
            broken = false;
        }

        private void Draw(ZDO zdo, float dt)
        {
            seen = zdo.DataRevision;
            // The non-short-circuit | makes both calls run every time, so Aboard still adds or
            // releases the ship rider.
            bool aboard = Aboard(zdo) | KwCartRider.Agree(gameObject, zdo);
            KwCrane crane = aboard ? null : crate.HangingFrom();
            Hung(crane != null);
            if (crane != null) { Hang(crane); }
            // Afloat crates never count as still, so they keep updating every frame.
            still = aboard || (crane == null && Free(zdo, dt) && crate.Crane.IsNone());
            Sling(crane);
        }

        // На корабле крейт получает наездника; сошедшего с корабля — отпускают.
        private bool Aboard(ZDO zdo)
        {
            bool aboard = zdo.GetLong(KwShipRider.ShipHash, 0L) != 0L;
            KwShipRider held = TryGetComponent(out KwShipRider one) ? one : null;
            if (aboard && held == null) { gameObject.AddComponent<KwShipRider>(); }
            else if (!aboard && held != null && held.Ship != 0L) { held.Release(); }
            return aboard;
        }

        private void Hung(bool now)
        {
            if (now == hung) { return; }
            hung = now;
            foreach (Collider one in solid)
            {
                // Trigger colliders do not block bodies, so a hanging crate does not push things
                // aside.
                if (one != null) { one.isTrigger = now; }
            }
        }

        // Висящий на кране: позиция считается от его крюка каждый кадр.
        private void Hang(KwCrane crane)
        {
            Quaternion pose = Quaternion.Euler(0f, crane.Rig.Turret.eulerAngles.y + crate.HangYaw, 0f);
            // The crate is placed so its LiftLocal point lands on the hook. Resetting fall makes a
            // release start from rest.
            transform.SetPositionAndRotation(crane.Rig.Hook.position - pose * crate.LiftLocal, pose);
            fall = 0f;
        }

        // Свободный крейт: вид тянется к позиции из сети и падает с ускорением;
        // на плаву держится у воды. Истина — когда он стоит и не на плаву.
        private bool Free(ZDO zdo, float dt)
        {
            Vector3 want = zdo.GetPosition();
            Vector3 at = transform.position;
            float? water = crate.Afloat ? KwCargoCast.Water(want, 1f) : null;
            // Afloat crates aim Draft below the water surface.
            if (water != null) { want.y = water.Value - KwCrateRest.Draft; }
            // Speed grows by Gravity*dt while the crate is more than 1 cm above the target. With
            // dt 0.02, the first frame drops it about 0.004 m.
            fall = at.y > want.y + 0.01f ? fall + Gravity * dt : 0f;
            float dropped = fall > 0f ? Mathf.Max(want.y, at.y - fall * dt) : want.y;
            // The step is capped at Slide*dt, for example 0.12 m at dt 0.02.
            Vector3 side = Vector3.MoveTowards(new Vector3(at.x, 0f, at.z), new Vector3(want.x, 0f, want.z), Slide * dt);
            var move = new Vector3(side.x, dropped, side.z);
            Quaternion turn = Quaternion.RotateTowards(transform.rotation, zdo.GetRotation(), Turn * dt);
            bool moving = (move - at).sqrMagnitude > 1e-8f
                || Quaternion.Angle(turn, transform.rotation) > 0.01f;
            if (moving) { transform.SetPositionAndRotation(move, turn); }
            return !moving && water is null;
        }

        // Видимые стропы: строятся один раз, если включён показ моделей,
        // показываются, пока крейт на крюке, и прячутся, когда он не висит.
        private void Sling(KwCrane crane)
        {
            if (crane == null) { sling?.Hide(); return; }
            // tried limits Make to one attempt, even when it returns null.
            if (sling is null && screens && !tried)
            {
                sling = KwCrateSling.Make(crate);
                tried = true;
            }
            sling?.Show(crate.HangYaw);
        }
    }
}
