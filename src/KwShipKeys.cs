using UnityEngine;

namespace Broadside
{
    /// <summary>Which Valheim key stands for a ship, which player owns it, and who is helming it.</summary>
    ///
    /// <remarks>
    ///     Each key is stored under Valheim's stable hash of its name.
    /// </remarks>
    public sealed class KwShipKeys : MonoBehaviour
    {
        /// <summary>The name of the key a ship's owner is stored under.</summary>
        public const string ByKey = "kw_ship_by";

        /// <summary>The name of the key the driving peer's id is stored under.</summary>
        public const string HelmKey = "kw_ship_helm";

        /// <summary>The name of the key a ship's Valheim name is stored under.</summary>
        public const string NameKey = "kw_ship_name";

        /// <summary>The key a ship's owner is stored under.</summary>
        public static readonly int ByHash = "kw_ship_by".GetStableHashCode();

        /// <summary>The key the driving peer's id is stored under.</summary>
        public static readonly int HelmHash = "kw_ship_helm".GetStableHashCode();

        /// <summary>The key a ship's Valheim name is stored under.</summary>
        public static readonly int NameHash = "kw_ship_name".GetStableHashCode();

        /// <summary>How often the driving peer checks itself in.</summary>
        private const float Every = 2f;
        private ZNetView view;
        private float next;

        /// <summary>
        ///     Record a launched ship's owner, name, and helm, and tell its finder now — the server's
        ///     create hook runs before the ship has started, so the book-keeping is done here and the
        ///     ship begins afloat.
        /// </summary>
        ///
        /// <param name="zdo">The hull's saved record.</param>
        /// <param name="name">The colloquial prefab name the carpenter cast.</param>
        public static void Launched(ZDO zdo, string name)
        {
            Player player = Player.m_localPlayer;
            if (player != null)
            {
                // The owner is written only when there is a local player, so a launch with none
                // leaves the owner unset.
                zdo.Set(ByHash, player.GetPlayerID());
            }
            zdo.Set(NameHash, Short(name));
            KwShipFinder.Tell(zdo.m_uid);
        }

        /// <summary>
        ///     The ship's own name — the prefab's last path segment, trimmed, or "Ship" where that is
        ///     empty.
        /// </summary>
        /// <param name="name">The prefab name.</param>
        /// <returns>The display name.</returns>
        public static string Short(string name)
        {
            // The text after the last '/', or the whole name when there is none; for example
            // "ships/ Longboat " gives "Longboat".
            string s = name.Substring(name.LastIndexOf('/') + 1).Trim();
            return s.Length > 0 ? s : "Ship";
        }

        private void Awake() => view = GetComponent<ZNetView>();

        /// <summary>
        ///     While this peer owns the ship, mirror its user across as the helm, so a client arriving
        ///     mid-voyage finds out who is steering without every transfer having to run on a host. The
        ///     check is throttled to every couple of seconds.
        /// </summary>
        private void Update()
        {
            // Only the owning peer writes, so there is never more than one writer of the helm key.
            if (Time.time < next || view == null || !view.IsValid() || !view.IsOwner())
            {
                return;
            }
            next = Time.time + Every;
            ZDO zdo = view.GetZDO();
            long user = zdo.GetLong(ZDOVars.s_user, 0);
            // An empty seat leaves the last helm in place, and an unchanged one is not rewritten,
            // so no needless update is sent.
            if (user != 0 && user != zdo.GetLong(HelmHash, 0))
            {
                zdo.Set(HelmHash, user);
            }
        }
    }
}
