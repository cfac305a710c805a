using UnityEngine;

namespace MannedWeapons
{
    /// <summary>Taking the weapon, and making sure only one hand can have it.</summary>
    internal static class WeaponHold
    {
        /// <summary>Hooks up the request, release and answer calls.</summary>
        public static void Register(MannedWeapon weapon)
        {
            WeaponKeys keys = weapon.Design.Keys;
            weapon.Net.Register<long>(keys.Request, (sender, playerID) => Request(weapon, sender, playerID));
            weapon.Net.Register<long>(keys.Release, (_, playerID) => Release(weapon, playerID));
            weapon.Net.Register<bool>(keys.Answer, (_, granted) => Answer(weapon, granted));
        }

        /// <summary>Takes or lets go of the weapon when its use key is pressed.</summary>
        public static bool Interact(MannedWeapon weapon, Humanoid character, bool hold)
        {
            // Acts only on a press, not a hold, and only once the patches are in and the weapon is
            // fully set up.
            if (hold || !WeaponPatches.Installed || !weapon.Net.IsValid() || weapon.Frame == null ||
                character is not Player player) return false;

            if (weapon.HeldBy(player))
            {
                player.StopDoodadControl();
                return true;
            }

            // Taking back one's own hold stays the first answer to the key;
            // anyone else asks the owner further down.
            if (weapon.OwnUse(player)) return true;

            string barred = Barred(weapon, player);
            if (barred != null)
            {
                // An empty reason refuses without any message, so someone too far away or already
                // busy gets no text.
                if (barred.Length > 0) player.Message(MessageHud.MessageType.Center, barred);
                return false;
            }
            weapon.Net.InvokeRPC(weapon.Design.Keys.Request, player.GetPlayerID());
            return true;
        }

        /// <summary>Why a player cannot take a weapon, or null when they can be allowed to ask.</summary>
        public static string Barred(MannedWeapon weapon, Player player)
        {
            WeaponState state = weapon.State;
            Vector3 stand = weapon.StandPoint(in state);
            // Already attached, already at another controller, or beyond use range: refuse
            // quietly.
            if (player.IsAttached() || player.GetDoodadController() != null ||
                Vector3.Distance(player.transform.position, stand) > weapon.Design.UseRange) return "";

            string refused = weapon.Refusal(player);
            if (refused != null) return refused;

            // Fails when the body cannot get to the stand from where it is.
            return OperatorReach.Why(player, stand, weapon.Frame.Yaw.position, weapon.transform) != default
                ? weapon.Design.Words.Unreachable : null;
        }

        /// <summary>The owner's referee: one answer for everybody, and never over a living player already holding it.</summary>
        private static void Request(MannedWeapon weapon, long sender, long playerID)
        {
            if (!weapon.Net.IsOwner()) return;
            ZDO zdo = weapon.Net.GetZDO();
            WeaponKeys keys = weapon.Design.Keys;
            long current = zdo.GetLong(keys.User, 0);
            // The request is refused only when someone else validly holds the weapon or it is not
            // free; a stale holder, such as a dead, missing or distant one, is overwritten. The
            // same player asking again is granted.
            if ((current != playerID && ValidUser(weapon, current)) || !weapon.Free)
            {
                weapon.Net.InvokeRPC(sender, keys.Answer, false);
                return;
            }
            // The user is written before ownership moves, so the record sent to the new owner
            // already names them.
            zdo.Set(keys.User, playerID);
            ZDOMan.instance.ForceSendZDO(sender, zdo.m_uid);
            zdo.SetOwner(sender);
            weapon.Net.InvokeRPC(sender, keys.Answer, true);
        }

        private static void Answer(MannedWeapon weapon, bool granted)
        {
            Player player = Player.m_localPlayer;
            if (player == null) return;
            if (!granted)
            {
                player.Message(MessageHud.MessageType.Center, weapon.Design.Words.InUse);
                return;
            }
            weapon.Take(player);
        }

        /// <summary>Lets the weapon go on the owner when the named player is its user.</summary>
        private static void Release(MannedWeapon weapon, long playerID)
        {
            if (weapon.Net.IsOwner() && weapon.Net.GetZDO().GetLong(weapon.Design.Keys.User, 0) == playerID)
                WeaponReload.LetGo(weapon);
        }

        /// <summary>Turns collision between the player and the weapon's parts on or off.</summary>
        public static void Collide(MannedWeapon weapon, Player player, bool collide)
        {
            CapsuleCollider body = player.GetCollider();
            if (body == null) return;
            // Inactive colliders are included so parts enabled later follow the same setting.
            foreach (Collider part in weapon.GetComponentsInChildren<Collider>(true))
                Physics.IgnoreCollision(body, part, !collide);
        }

        public static bool ValidUser(MannedWeapon weapon, long user)
        {
            // Zero means no user.
            Player player = user != 0L ? Player.GetPlayer(user) : null;
            return player != null && !player.IsDead() &&
                   Vector3.Distance(player.transform.position, weapon.GetPosition()) < weapon.Design.HolderRange;
        }
    }
}
