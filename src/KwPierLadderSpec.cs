/*
 * Holds a ladder's length, its seed and whether it hangs on a dock, and turns them to and from the
 * pipe-separated string kept under Key in the piece's ZDO. A Harmony prefix on
 * WearNTear.UpdateSupport sets full or zero support for dock ladders and dock lanterns by whether
 * they still rest on a dock. It also keeps other pieces resting on a dock fully supported, and
 * lets the game's own check run for the rest.
 */
using System;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace Broadside
{
    public sealed class KwPierLadderSpec
    {
        public const string Key = "bs_pier_ladder";
        public const float MinLength = 0.6f, MaxLength = 10;
        private const string Head = "ladder1", Dock = "dock", Floor = "floor";

        public KwPierLadderSpec(float length, int seed, bool onDock)
        {
            Length = length;
            Seed = seed;
            OnDock = onDock;
        }

        public float Length { get; }
        public int Seed { get; }
        public bool OnDock { get; }
        // Every metre or part of one.
        public int Cost => Mathf.Max(1, Mathf.CeilToInt(Length - .001f));

        /// <summary>
        /// Invariant culture keeps the decimal point the same on every machine; a length of 2.35
        /// with seed 7 on a dock gives "ladder1|2.35|7|dock".
        /// </summary>
        public override string ToString() =>
            string.Join("|", Head, Length.ToString("F2", Inv), Seed.ToString(Inv), OnDock ? Dock : Floor);

        public static bool TryParse(string text, out KwPierLadderSpec spec)
        {
            spec = null;
            string[] parts = (text ?? "").Split('|');
            // The bounds allow 1 cm of slack for the two-decimal rounding. Any other shape of text
            // fails and leaves spec null.
            if (parts.Length != 4 || parts[0] != Head ||
                !float.TryParse(parts[1], NumberStyles.Float, Inv, out float length) ||
                !int.TryParse(parts[2], NumberStyles.Integer, Inv, out int seed) ||
                (parts[3] != Dock && parts[3] != Floor) ||
                float.IsNaN(length) || length < MinLength - .01f || length > MaxLength + .01f) return false;
            spec = new KwPierLadderSpec(length, seed, parts[3] == Dock);
            return true;
        }

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    }

    /// <summary>Sets the support of dock ladders and dock lanterns by whether
    /// they still hang on a dock, and keeps pieces resting on a dock fully
    /// supported; every other piece keeps the game's own support check.</summary>
    [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.UpdateSupport))]
    public static class KwPierLadderSupport
    {
        [HarmonyPrefix]
        private static bool Prefix(WearNTear __instance) => PatchGuard.Guard.Run("Broadside dock support", (WearNTear w) => !Hold(w), __instance);

        private static bool Hold(WearNTear wear)
        {
            KwPierLadder ladder = KwPierLadder.Of(wear);
            KwDockLanternPiece lantern = ladder == null ? KwDockLanternPiece.Of(wear) : null;
            if (ladder != null && ladder.Spec != null && ladder.Spec.OnDock) Set(wear, ladder.Held());
            else if (lantern != null && lantern.Spec != null && lantern.Spec.OnDock) Set(wear, lantern.Held());
            else if (ladder == null && lantern == null && KwPierRest.On(wear)) Set(wear, true);
            else return false;
            return true;
        }

        private static void Set(WearNTear wear, bool held)
        {
            float support = held ? wear.GetMaxSupport() : 0;
            // An unchanged value returns early, so the ZDO is not written on every support update.
            if (wear.m_support.Equals(support)) return;
            wear.m_support = support;
            wear.m_nview.GetZDO()?.Set(ZDOVars.s_support, support);
        }
    }
}
