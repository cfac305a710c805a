/*
 * Turns the ladder tool's aim into a preview or a placed ladder. A KwPierLadderSite carries what
 * the aim found, and Why holds the reason it was refused, if any. A null site means the aim is not
 * a ladder case, and returns false so the caller may handle it; any other site is consumed. The
 * shared seed makes the previewed ladder the one that is built, and it is renewed only after a
 * build succeeds.
 */
using System;
using UnityEngine;

namespace Broadside
{
    public sealed class KwPierLadderSite
    {
        public Vector3 Top { get; set; }
        public Vector3 Outward { get; set; }
        public KwPierKind Kind { get; set; } = KwPierKinds.Wood;
        public float Length { get; set; }
        public KwPier Pier { get; set; }
        public bool OnDock { get; set; }
        public bool Grounded { get; set; }
        public string Why { get; set; }
        public Quaternion Turn => Quaternion.LookRotation(Outward);

        public KwPierLadderSpec Spec(int seed) => new KwPierLadderSpec(Length, seed, OnDock);

        public static KwPierLadderSite Refused(string why) => new KwPierLadderSite { Why = why };
    }

    public static class KwPierLadderTool
    {
        /// <summary>
        /// Shared by Preview and Build, so the ladder placed matches the one last shown.
        /// </summary>
        private static int seed = NewSeed();

        public static bool Click(Player player)
        {
            KwPierLadderSite site = KwPierLadderAim.Of(player, true);
            if (site == null) return false;
            KwLadderTool.Quiet();
            if (site.Why != null) Say(player, site.Why);
            else Build(player, site);
            return true;
        }

        public static bool Preview(Player player)
        {
            KwPierLadderSite site = KwPierLadderAim.Of(player, false);
            if (site == null) return false;
            if (site.Why != null) { KwPreview.Hide(); KwLadderTool.Told(site.Why); return true; }
            // The key joins the kind, length, seed, top and outward direction, each formatted to
            // two decimals.
            KwPreview.Show($"bs_pier_ladder|{site.Kind.Id}|{site.Length:F2}|{seed}|{site.Top:F2}|{site.Outward:F2}",
                site.Top, site.Turn,
                _ => KwPierLadderShape.Mesh(site.Kind, site.Length, seed, "bs_pier_ladder_preview"),
                KwPierLooks.Of(site.Kind));
            KwLadderTool.Told($"Dock ladder, {Down(site)}: {site.Spec(seed).Cost} {KwPierWords.Item(site.Kind)}");
            return true;
        }

        private static void Build(Player player, KwPierLadderSite site)
        {
            KwPierLadderSpec spec = site.Spec(seed);
            // With the no-cost cheat or the NoBuildCost global key, both the item check and the
            // charge are skipped.
            bool free = player.NoCostCheat() || ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoBuildCost);
            string missing = free ? null : KwBpCost.Missing(player, KwPierCost.Items(site.Kind, spec.Cost));
            if (missing != null) { Say(player, "This ladder needs " + missing); return; }
            GameObject piece = Place(player, site);
            if (piece == null) { Say(player, "The ladder could not be made (the log says why)"); return; }
            // Charging comes after a successful place, so a failed placement takes nothing from
            // the player.
            KwPierLadder.Take(piece, spec);
            if (!free) KwGamePay.Take(player, KwPierCost.Requirements(site.Kind, spec.Cost, false));
            seed = NewSeed();
            Say(player, $"{site.Kind.Label} dock ladder built, {spec.Length:0.0} m {Down(site)}: {spec.Cost} {KwPierWords.Item(site.Kind)}");
        }

        private static GameObject Place(Player player, KwPierLadderSite site)
        {
            string name = KwPierLadderPrefabs.Name(site.Kind);
            Piece prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name)?.GetComponent<Piece>() : null;
            if (prefab == null) { Log.Warn("Broadside docks: no " + name + " in the network scene; no ladder built."); return null; }
            player.PlacePiece(prefab, site.Top, site.Turn, true, player.NoCostCheat());
            // The new piece is found by prefab name and player id rather than taken from
            // PlacePiece.
            Piece piece = KwPierBuild.Newest(name, player.GetPlayerID());
            if (piece == null) Log.Warn("Broadside docks: a dock ladder was not found after placing it.");
            return piece != null ? piece.gameObject : null;
        }

        private static string Down(KwPierLadderSite site) => site.Grounded ? "down to the sea floor" : "down into the water";

        /// <summary>
        /// The unsigned shift leaves the sign bit clear and the OR sets the lowest bit, so every
        /// seed is odd and not negative.
        /// </summary>
        private static int NewSeed() => Environment.TickCount * unchecked((int)2654435761) >>> 1 | 1;

        private static void Say(Player player, string text) => player.Message(MessageHud.MessageType.Center, text);
    }
}
