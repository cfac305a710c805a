/*
 * Holds one ship's patch record, read from the ship's ZDO string, and works out which of its
 * current holes are covered. Every half second Update reloads the string, and on the owner it
 * drops entries whose hole is gone or has grown past the recorded radius. Shown, Leaking and
 * Version are recomputed lazily in Solve when the load count or the holes' version has changed,
 * and Version tells KwHullPatchLooks when to redraw. Clients ask through PatchRpc; only the owner
 * writes the record, then answers the asker with PatchedRpc.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    /// Boards over the holes of a ship, from the ZDO of the ship itself.
    public sealed class KwHullPatches : MonoBehaviour
    {
        public const string PatchRpc = "KW_HolePatch";
        public const string PatchedRpc = "KW_HolePatched";
        /// <summary>
        /// Seconds between reloads of the ZDO string in Update.
        /// </summary>
        private const float Poll = 0.5f;
        /// <summary>
        /// Least gap in seconds between two asks from this client.
        /// </summary>
        private const float AskEvery = 1f;

        private ZNetView view;
        /// <summary>
        /// Every live instance, added in Awake and removed in OnDestroy; the hover search walks it.
        /// </summary>
        private static readonly List<KwHullPatches> loaded = new List<KwHullPatches>();
        public static IReadOnlyList<KwHullPatches> Loaded { get { return loaded; } }

        public KwHullHoles Holes { get; private set; }
        public KwHullPatchSpot Spot { get; private set; }
        /// <summary>
        /// Each getter runs Solve first, so the values always match the last load and the current
        /// holes.
        /// </summary>
        public HashSet<int> Shown { get { Solve(); return shown; } }
        public List<KwHullHole> Leaking { get { Solve(); return leaking; } }
        public int Version { get { Solve(); return version; } }

        private readonly HashSet<int> shown = new HashSet<int>();
        private readonly List<KwHullHole> leaking = new List<KwHullHole>();
        private Dictionary<int, float> patched = new Dictionary<int, float>();
        private string text = "";
        private float polled;
        /// <summary>
        /// -99 lets the first Ask pass even when Time.time is near 0.
        /// </summary>
        private float asked = -99f;
        /// <summary>
        /// read counts loads that took in new text; the -1 values make the first Solve always run.
        /// </summary>
        private int read, solvedRead = -1, solvedHoles = -1, version;

        public static KwHullPatches Add(Transform ship, KwHullHoles holes)
        {
            // On an active object Awake runs inside AddComponent, so the instance is in Loaded
            // before its fields are set.
            KwHullPatches patches = ship.gameObject.AddComponent<KwHullPatches>();
            patches.Holes = holes;
            patches.view = ship.GetComponent<ZNetView>();
            holes.Patches = patches;
            patches.Spot = KwHullPatchSpot.Add(patches);
            patches.Register();
            // Forcing the load counts it as a read even when the stored string is empty.
            patches.Load(true);
            // The board visuals are added only when KwShipBody.Drawn is set, through its Step.
            if (KwShipBody.Drawn)
            {
                KwShipBody.Step("Broadside hull patches look", () => KwHullPatchLooks.Add(ship, patches));
            }
            return patches;
        }

        private void Awake()
        {
            loaded.Add(this);
        }

        private void OnDestroy()
        {
            loaded.Remove(this);
            // Handlers are unregistered only while the view is still valid.
            if (view != null && view.IsValid())
            {
                view.Unregister(PatchRpc);
                view.Unregister(PatchedRpc);
            }
        }

        /// Registered once, each call run under the guard so that a fault in
        /// one never breaks the ship.
        private void Register()
        {
            if (view == null || !view.IsValid())
            {
                return;
            }
            view.Register<int>(PatchRpc, (sender, id) => PatchGuard.Guard.Run(
                "Broadside hull patch", () => Patch(sender, id)));
            view.Register<int>(PatchedRpc, (sender, id) => PatchGuard.Guard.Run(
                "Broadside hull patched", () => KwHullPatchSpot.Patched(id)));
        }

        private void Update()
        {
            if (Time.time - polled < Poll)
            {
                return;
            }
            polled = Time.time;
            Load(false);
            Tidy();
        }

        private void Load(bool force)
        {
            string stored = view != null && view.IsValid()
                ? view.GetZDO().GetString(KwHullPatchText.Hash, "") : "";
            // Unchanged text skips parsing and leaves read alone, so Solve and Version stay put.
            if (!force && stored == text)
            {
                return;
            }
            text = stored;
            patched = KwHullPatchText.Read(stored);
            read++;
        }

        private void Solve()
        {
            if (solvedRead == read && solvedHoles == Holes.Version)
            {
                return;
            }
            solvedRead = read;
            solvedHoles = Holes.Version;
            KwHullPatchText.Split(Holes.Holes, patched, shown, leaking);
            // Version rises on every re-split, even when the result is the same.
            version++;
        }

        public bool Covers(int id)
        {
            return Shown.Contains(id);
        }

        /// What the board has to be: at least the hole as it is now.
        public float Covering(KwHullHole hole)
        {
            float covering;
            // The board never shrinks below the hole: e.g. a recorded 0.4 on a hole now 0.5 gives
            // 0.5.
            return patched.TryGetValue(hole.Id, out covering) ? Mathf.Max(covering, hole.Radius) : hole.Radius;
        }


        /// Asks the owner to cover the hole, without storming him: a player pressing on while the ask is in flight gets one board and one hammer blow.
        public bool Ask(int id)
        {
            if (view == null || !view.IsValid())
            {
                return false;
            }
            float now = Time.time;
            // Within the gate the call returns false, so the interaction reports nothing done.
            if (now - asked < AskEvery)
            {
                return false;
            }
            asked = now;
            // Every receiver but the owner returns at once in Patch.
            view.InvokeRPC(PatchRpc, new object[] { id });
            return true;
        }

        private void Patch(long sender, int id)
        {
            // Only the owner writes the record, which keeps a single writer for the ZDO string.
            if (view == null || !view.IsValid() || !view.IsOwner())
            {
                return;
            }
            ZDO zdo = view.GetZDO();
            // Holes and patches are read fresh from the ZDO, not from the cached fields, so the
            // check uses the stored state at the moment the request is handled.
            List<KwHullHole> holes = KwHullHoleText.Read(zdo.GetString(KwHullHoleText.HolesHash, ""));
            int at = holes.FindIndex(h => h.Id == id);
            Dictionary<int, float> patches = KwHullPatchText.Read(zdo.GetString(KwHullPatchText.Hash, ""));
            // An unknown or already covered hole gets no reply, so no kit is taken.
            if (at < 0 || KwHullPatchText.Holds(patches, holes[at]))
            {
                return;
            }
            // The current radius is stored; once the hole grows past it plus Slack it leaks again
            // and Tidy drops the entry.
            patches[id] = holes[at].Radius;
            Write(patches);
            // The reply goes only to the sender, whose Patched takes the kit.
            view.InvokeRPC(sender, PatchedRpc, new object[] { id });
        }

        private void Tidy()
        {
            // Only the owner tidies, and only when there are entries to check.
            if (patched.Count == 0 || view == null || !view.IsValid() || !view.IsOwner())
            {
                return;
            }
            Dictionary<int, float> kept = KwHullPatchText.Kept(
                KwHullHoleText.Read(view.GetZDO().GetString(KwHullHoleText.HolesHash, "")), patched);
            // Kept is a subset of the record, so a smaller count means something was dropped; the
            // string is rewritten only then.
            if (kept.Count < patched.Count)
            {
                Write(kept);
            }
        }

        private void Write(Dictionary<int, float> patches)
        {
            // Reloading at once lets the owner see the change without waiting for the next poll.
            view.GetZDO().Set(KwHullPatchText.Hash, KwHullPatchText.Write(patches));
            Load(true);
        }
    }
}
