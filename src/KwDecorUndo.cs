using System.Collections.Generic;

namespace Broadside
{
    /// <summary>
    /// The last auto-decorate, taken back: the pieces one use of the tool placed are remembered by
    /// their ZDO uid and removed again, their materials dropped, as far as the game's removal rules
    /// allow; the player is told how many went and how many stayed.
    /// </summary>
    public static class KwDecorUndo
    {
        /// <summary>
        /// last holds the uids of the finished use that can be taken back; building collects the
        /// current use.
        /// </summary>
        private static readonly List<ZDOID> last = new List<ZDOID>();
        private static readonly List<ZDOID> building = new List<ZDOID>();

        public static bool Any => last.Count > 0;

        /// <summary>
        /// Only the list in progress is cleared; the last use stays until End has something to
        /// replace it with.
        /// </summary>
        public static void Begin() => building.Clear();

        public static void Placed(Piece piece)
        {
            var zdo = piece != null && piece.m_nview != null ? piece.m_nview.GetZDO() : null;
            // A piece without a net view or ZDO is not remembered and cannot be taken back.
            if (zdo != null) building.Add(zdo.m_uid);
        }

        // A use that placed nothing keeps the previous one's list.
        public static void End()
        {
            if (building.Count == 0) return;
            last.Clear();
            last.AddRange(building);
            building.Clear();
        }

        public static void Undo(Player player)
        {
            if (last.Count == 0)
            {
                player.Message(MessageHud.MessageType.Center, "No auto-decoration to take back");
                return;
            }

            int taken = 0, kept = 0;
            foreach (var uid in last)
            {
                var found = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(uid) : null;
                var piece = found != null ? found.GetComponent<Piece>() : null;
                // Pieces that cannot be found count neither as taken nor as kept.
                if (piece == null) continue;   // gone already
                if (Take(player, piece)) taken++;
                else kept++;
            }
            // Cleared even when some were kept, so a second undo reports that there is nothing to
            // take back.
            last.Clear();

            player.Message(MessageHud.MessageType.Center,
                $"{taken} decorations taken back, their materials dropped" +
                (kept > 0 ? $"; {kept} kept (a ward, no workbench near, or in use)" : ""));
        }

        // Removes a piece the way the game does, when the removal rules allow it.
        private static bool Take(Player player, Piece piece)
        {
            var wear = piece.GetComponent<WearNTear>();
            if (wear == null || !Removable(player, piece)) return false;
            // The removal hook runs before the piece is removed.
            piece.GetComponent<IRemoved>()?.OnRemoved();
            wear.Remove(false);
            return true;
        }

        // Placed by this player, removable, a build station in range unless not needed, outside
        // no-build locations and not behind someone else's ward.
        private static bool Removable(Player player, Piece piece)
        {
            var at = piece.transform.position;
            var near = piece.m_craftingStation;
            // A bench is not needed with the no-cost cheat, for a piece with no station, or under
            // the NoWorkbench key; otherwise the station must be in range of the player.
            var bench = player.NoCostCheat() || near == null || ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoWorkbench) ||
                CraftingStation.HaveBuildStationInRange(near.m_name, player.transform.position);
            return piece.GetCreator() == player.GetPlayerID() && piece.m_canBeRemoved && bench &&
                piece.CanBeRemoved() && !Location.IsInsideNoBuildLocation(at) &&
                PrivateArea.CheckAccess(at, 0f, false, false);
        }
    }
}
