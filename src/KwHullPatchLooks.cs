/*
 * Keeps the board objects on one ship's visual in step with the hole ids its KwHullPatches reports
 * as shown. Update redraws only when the patches' Version changes, adding boards for newly shown
 * holes and removing boards no longer shown. After the first pass, new boards are knocked into
 * place and removed ones fall away through KwHullPatchFall. Boards handled in the first pass
 * appear or vanish at once.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    /// The boards over a ship's holes, drawn on it, and the end of one.
    public sealed class KwHullPatchLooks : MonoBehaviour
    {
        private KwHullPatches patches;
        private readonly Dictionary<int, GameObject> boards = new Dictionary<int, GameObject>();
        /// <summary>
        /// Version starts at zero and only rises, so -1 makes the first Update draw.
        /// </summary>
        private int drawn = -1;
        private bool loaded;
        private bool broken;

        public static void Add(Transform ship, KwHullPatches patches)
        {
            Transform visual = ship.Find("ship/visual");
            if (visual != null)
            {
                visual.gameObject.AddComponent<KwHullPatchLooks>().patches = patches;
            }
        }

        private void Update()
        {
            if (broken || patches == null || patches.Version == drawn)
            {
                return;
            }
            drawn = patches.Version;
            // broken is raised before the run and lowered only after Run returns, so a throw that
            // escapes Run leaves every later Update skipping this ship.
            broken = true;
            PatchGuard.Guard.Run("Broadside hull patches look", Show);
            // loaded turns true only after the first pass, so boards already there at load are not
            // animated.
            loaded = true;
            broken = false;
        }

        private void Show()
        {
            HashSet<int> shown = patches.Shown;

            // The keys are copied because Off removes entries from the dictionary during the loop.
            foreach (int id in new List<int>(boards.Keys))
            {
                if (!shown.Contains(id))
                {
                    Off(id);
                }
            }
            foreach (KwHullHole hole in patches.Holes.Holes)
            {
                if (shown.Contains(hole.Id) && !boards.ContainsKey(hole.Id))
                {
                    On(hole);
                }
            }
        }

        private void On(KwHullHole hole)
        {
            GameObject board = KwHullPatchBoard.Make(transform, hole, patches.Covering(hole));
            boards[hole.Id] = board;
            if (loaded)
            {
                KwHullPatchFall.Knock(board);
            }
        }

        private void Off(int id)
        {
            GameObject board = boards[id];
            boards.Remove(id);
            // A destroyed board compares equal to null in Unity, so a board already gone is simply
            // forgotten.
            if (board == null)
            {
                return;
            }
            if (loaded)
            {
                // Drop unparents the board, so it goes on falling after it has left this
                // dictionary.
                KwHullPatchFall.Drop(board);
                return;
            }
            Destroy(board);
        }

        /// <summary>
        /// Only boards still in the dictionary are destroyed; dropped ones were removed from it and
        /// finish on their own.
        /// </summary>
        private void OnDestroy()
        {
            // The boards go with the ship.
            foreach (GameObject board in boards.Values)
            {
                if (board != null)
                {
                    Destroy(board);
                }
            }
        }
    }
}
