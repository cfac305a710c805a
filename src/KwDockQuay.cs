/*
 * Holds the data table for thirteen quay decorations and builds no objects itself. KwDockside.Defs
 * appends this table after the harbour and yard entries. KwDockTiers.Expand then adds wood
 * variants for any id it lists. KwDockside turns each entry into a piece by copying the game base
 * named by the def and dressing it with the def's model. Each entry gives an id, a label, a
 * description, a number and an item list. Optional settings then attach a fit hook, a decor
 * footprint or usage tags.
 */
using UnityEngine;

namespace Broadside
{
    // The quay furnishings: decorations that dress a dock, several of which also
    // stand on a ship's deck. Each keeps the game's base piece and wears its own
    // model. None of them gives comfort.
    public static class KwDockQuay
    {
        /// <summary>
        /// These short aliases keep the table readable. KwDecorPlace values are combined with the
        /// bitwise or operator, so one entry can allow several placements; for example, Ground |
        /// Shore lets the ship's anchor stand on land or on the shore.
        /// </summary>
        private const KwDecorPlace Ground = KwDecorPlace.Ground;
        private const KwDecorPlace Deck = KwDecorPlace.Deck;
        private const KwDecorPlace Shore = KwDecorPlace.Shore;
        private const KwDecorPlace Wall = KwDecorPlace.Wall;
        private const KwDecorPlace Edge = KwDecorPlace.Edge;
        private const KwDecorPlace Shallows = KwDecorPlace.Shallows;

        /// <summary>
        /// Order matters because Expand inserts each variant directly after its plain entry;
        /// fenders and bell are on its tiered list, so each is followed by a core and a fine
        /// version. Configure reads the flags: Wet, set on the ship's anchor, fenders and pilings,
        /// clears m_noInWater, and NotOnWood on the tar pot sets m_notOnWood. The gangplank and the
        /// dock lantern have no Decor, so the Wet check leaves their m_noInWater as their base has
        /// it. The dock lantern alone names its own Bundle.
        /// </summary>
        public static readonly KwDockDef[] Defs =
        {
            new KwDockDef("tarpot", "Tar pot", "A cauldron of pine tar kept warm over a small fire, a bucket and brush beside it.", 0.4f,
                new[] { ("Stone", 4), ("Bronze", 2), ("Resin", 4), ("Wood", 4) }) { NotOnWood = true,
                Fit = KwDockHearth.Fit(0.32f, 4f, 0f),
                Decor = new KwDecorFit(1.2f, 1.2f, 1.3f, Ground) { Spacing = 1f } },
            new KwDockDef("nailbarrels", "Nail barrels", "Barrels of ship's nails and spikes, one open, bundles of treenails beside them.", 0.4f,
                new[] { ("Wood", 8), ("BronzeNails", 10) })
                { Decor = new KwDecorFit(1.5f, 1f, 1f, Ground | Deck) { Spacing = 0.6f } },
            new KwDockDef("ironanchor", "Ship's anchor", "A forged anchor on its wooden stock, its chain heaped beside it.", 0.4f,
                new[] { ("Bronze", 4), ("Wood", 2) })
                { Decor = new KwDecorFit(2f, 1.4f, 0.6f, Ground | Shore) { Spacing = 0.8f, Wet = true } },
            new KwDockDef("fenders", "Fenders", "Woven rope fenders and a bundle of sticks on a rail, hung on a dock's side or a wall to spare a hull.", 0f,
                new[] { ("Wood", 6), ("LeatherScraps", 6) })
                { Decor = new KwDecorFit(2f, 0.5f, 1.2f, Edge | Wall) { Spacing = 0.8f, Wet = true, Lift = 0.3f } },
            new KwDockDef("pilings", "Pilings", "Three tarred posts lashed together, crusted with weed and barnacles.", 0f,
                new[] { ("RoundLog", 6), ("Resin", 2), ("LeatherScraps", 2) })
                { Decor = new KwDecorFit(1f, 1f, 3f, Shore | Shallows) { Spacing = 1f, Wet = true, MaxDepth = 2f } },
            new KwDockDef("gangplank", "Gangplank", "A cleated plank ramp on a trestle, to board from a dock.", 0f,
                new[] { ("Wood", 10), ("LeatherScraps", 2) }),
            new KwDockDef("salvage", "Salvage heap", "A wrecked hull section, a broken mast and a barrel washed up together.", 0f,
                new[] { ("Wood", 12), ("LeatherScraps", 4), ("DeerHide", 2) })
                { Decor = new KwDecorFit(4f, 2.8f, 1.9f, Ground | Shore) { Spacing = 1.2f } },
            new KwDockDef("hangnet", "Hanging net", "A fishing net on a board hung on a wall, cork floats along its head and stones at its foot.", 0f,
                new[] { ("Wood", 3), ("LeatherScraps", 5), ("Stone", 2) })
                { Decor = new KwDecorFit(2.5f, 0.3f, 2.2f, Wall) { Spacing = 0.4f, Lift = 0.3f } },
            new KwDockDef("lanternpole", "Lantern pole", "A glass lantern hung from an iron arm on a hewn post, its flame lit from dusk to dawn.", 0.4f,
                new[] { ("Wood", 6), ("Stone", 4), ("Bronze", 2), ("Resin", 2) }) { Usage = Piece.UsageTagFlags.WakeUp, Fit = KwDockLantern.Fit,
                Decor = new KwDecorFit(1f, 0.8f, 2.8f, Ground | Deck) { Spacing = 1f } },
            new KwDockDef("lantern", "Dock lantern", "A glass lantern on an iron arm, on a post of the dock's own wood standing in the water beside it, its flame lit from dusk to dawn.", 0.4f,
                new[] { ("Wood", 2), ("Bronze", 2), ("Resin", 2) }) { Bundle = "bs_dock_lanternhead", Usage = Piece.UsageTagFlags.WakeUp, Fit = KwDockLanternPiece.Fit },
            new KwDockDef("bell", "Signal bell", "A bronze bell hung between two posts; ring it to call the crew.", 0.45f,
                new[] { ("Bronze", 6), ("Wood", 8), ("LeatherScraps", 2) }) { Fit = KwDockBell.Fit,
                Decor = new KwDecorFit(1.4f, 0.8f, 2.6f, Ground | Deck | Shore) { Spacing = 1f } },
            new KwDockDef("pennants", "Pennant line", "A line of coloured pennants strung between two posts.", 0f,
                new[] { ("Wood", 6), ("LeatherScraps", 3), ("DeerHide", 2) })
                { Decor = new KwDecorFit(4f, 0.5f, 3f, Ground | Deck) { Spacing = 1f } },
            new KwDockDef("noticeboard", "Notice board", "A roofed board with sail plans and notices pinned up.", 0f,
                new[] { ("Wood", 8), ("DeerHide", 1) })
                { Decor = new KwDecorFit(1.6f, 0.4f, 2.2f, Ground | Deck) { Spacing = 1.5f } },
        };
    }
}
