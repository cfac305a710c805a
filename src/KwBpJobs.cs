/*
 * Places a design's pieces or removes a list of pieces as coroutines handed to KwBpRunner, with a
 * KwBpPace counter deciding when each loop yields a frame. Build marks Busy, creates one new ship
 * id for the whole run and passes it to every Spawn call, which stamps it on each piece's zdo.
 * Busy is cleared only through the callback given to the runner. Removing feeds each piece to
 * RemoveOne, whose signed result is summed into removed and kept counts. Both jobs end with a
 * centre-screen message built from those counts.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    // Builds and removals run as paced jobs, a limited number of pieces per frame, so
    // the game does not stall while a whole ship goes up or comes down.

    public static class KwBpJobs
    {
        private const int BuildsPerFrame = 12;
        private const int RemovalsPerFrame = 20;

        // Set while a build is running.
        public static bool Busy { get; private set; }

        public static void Build(Player player, KwBlueprint blueprint, Vector3 origin, Quaternion turn)
        {
            // Set before the job starts and cleared only by the callback given to the runner, so
            // it stays true across every frame the job spans.
            Busy = true;
            // The "N" format gives 32 hex digits with no dashes; this one string goes on every
            // piece of this build, marking them as one ship.
            string ship = System.Guid.NewGuid().ToString("N");
            KwBpRunner.Run("Broadside blueprint build", Building(player, player.GetPlayerID(), blueprint, origin, turn, ship), delegate { Busy = false; });
        }

        // Owned pieces go through WearNTear; pieces inside a ward the player has no
        // access to are kept.
        public static void Remove(Player player, List<Piece> pieces, string what)
        {
            KwBpRunner.Run("Broadside ship removal", Removing(player, pieces, what), delegate { });
        }

        private static IEnumerator Building(Player player, long creator, KwBlueprint blueprint, Vector3 origin, Quaternion turn, string ship)
        {
            int made = 0;
            int left = 0;
            var pace = new KwBpPace(BuildsPerFrame);
            foreach (KwBpPiece piece in blueprint.Pieces)
            {
                // Checked before every piece because the scene can go away between yields;
                // stopping here also skips the summary message.
                if (ZNetScene.instance == null)
                {
                    yield break;                           // disconnected mid-build
                }

                // Every piece visited lands in exactly one count, so made plus left is the number
                // of pieces handled.
                if (Spawn(piece, origin, turn, ship, creator)) made++; else left++;

                if (pace.Spent())
                {
                    yield return null;
                    pace.Restart();
                }
            }

            Say(player, left == 0
                ? "Built " + blueprint.Name + ": " + made + " pieces"
                : "Built " + blueprint.Name + ": " + made + " pieces, " + left + " unknown pieces left out");
        }

        // Only ship pieces are placed; anything else counts as unknown.
        private static bool Spawn(KwBpPiece piece, Vector3 origin, Quaternion turn, string ship, long creator)
        {
            // A name that is not a ship piece is never looked up or spawned, and a ship piece
            // whose prefab is not registered also returns false; both count as unknown.
            GameObject prefab = KwBlueprintStation.IsShipPiece(piece.Prefab) ? ZNetScene.instance.GetPrefab(piece.Prefab) : null;
            if (prefab == null)
            {
                return false;
            }

            // Saved positions and rotations are relative to the design, so both are turned by turn
            // and the position is then moved to origin.
            var go = Object.Instantiate(prefab, origin + turn * piece.Position, turn * piece.Rotation);

            ZNetView netView = go.GetComponent<ZNetView>();
            ZDO zdo = netView != null ? netView.GetZDO() : null;
            if (zdo != null)
            {
                // The saved data goes on first and the ship id after it, so this build's id is the
                // one left on the zdo.
                KwBpData.Apply(zdo, piece.Data);
                zdo.Set(KwBlueprintStation.ShipHash, ship);
            }

            go.GetComponent<Piece>()?.SetCreator(creator, Splatform.PlatformManager.DistributionPlatform.LocalUser.PlatformUserID);
            return true;
        }

        private static IEnumerator Removing(Player player, List<Piece> pieces, string what)
        {
            int removed = 0;
            int kept = 0;
            var pace = new KwBpPace(RemovalsPerFrame);
            foreach (Piece piece in pieces)
            {
                // RemoveOne returns 1 when a piece went, -1 when a ward kept it, and 0 when it was
                // skipped; a skipped piece adds to neither count.
                int result = RemoveOne(piece);
                removed += result > 0 ? 1 : 0;
                kept += result < 0 ? 1 : 0;
                if (pace.Spent())
                {
                    yield return null;
                    pace.Restart();
                }
            }

            Say(player, kept == 0 ? what + ": " + removed + " pieces removed"
                                  : what + ": " + removed + " pieces removed, " + kept + " kept (a ward you have no access to)");
        }

        private static int RemoveOne(Piece piece)
        {
            ZNetView view = piece != null ? piece.m_nview : null;
            if (view == null || !view.IsValid() || ZNetScene.instance == null)
            {
                return 0;
            }

            // A piece inside a ward the player has no access to is kept, and counted so
            // the player hears why.
            if (!PrivateArea.CheckAccess(piece.transform.position, 0f, flash: false, wardWarn: false))
            {
                return -1;
            }

            WearNTear wear = piece.GetComponent<WearNTear>();
            if (wear != null)
            {
                wear.Remove(sync: true);
                return 1;
            }

            // With no WearNTear to remove it, this client takes ownership of the object before
            // destroying it through the scene.
            view.ClaimOwnership();
            ZNetScene.instance.Destroy(piece.gameObject);
            return 1;
        }

        private static void Say(Player player, string text)
        {
            if (player != null)
            {
                player.Message(MessageHud.MessageType.Center, text);
            }
        }
    }
}
