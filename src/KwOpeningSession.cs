using System;
using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    /// One open form for cutting a group of openings, and the plan it
    /// would carry out if accepted.
    public sealed class KwOpeningSession
    {
        /// <summary>
        /// Only the most recently started session is tracked here; Preview reads it and Done clears
        /// it only when it still points at itself.
        /// </summary>
        static KwOpeningSession open;

        readonly Player player;
        readonly KwOpeningSite site;
        readonly KwOpeningWorld world;
        readonly Func<KwFormValues, KwOpeningPlan> planner;
        readonly Func<KwFormValues, string> lead;
        readonly Action<KwFormValues> keep;
        readonly (string one, string many) words;
        Func<KwFormValues, bool> reshape;
        KwOpeningPlan plan;

        /// Frozen copy of the openings that existed at session open.
        /// When set, preview shows current plan or this, never both
        /// placements.
        KwOpeningPlan still;

        KwOpeningSession (Player player, KwOpeningSite site,
                          KwOpeningWorld world,
                          Func<KwFormValues, KwOpeningPlan> planner,
                          Func<KwFormValues, string> lead,
                          (string one, string many) words,
                          Action<KwFormValues> keep)
        {
            this.player = player; this.site = site; this.world = world;
            this.planner = planner; this.lead = lead; this.words = words;
            this.keep = keep;
        }

        /// Opens the picker for a group of openings the same way.
        public static void Start (Player player, string title,
                                  List<KwField> fields, KwOpeningSite site,
                                  KwOpeningWorld world,
                                  Func<KwFormValues, KwOpeningPlan> planner,
                                  Func<KwFormValues, string> lead,
                                  (string one, string many) words,
                                  Action<KwFormValues> keep = null,
                                  Func<KwFormValues, bool> reshape = null,
                                  KwOpeningPlan still = null)
        {
            var session = new KwOpeningSession (player, site, world, planner,
                                                lead, words, keep) {
                reshape = reshape, still = still
            };
            // Replaces any earlier session, so a stale form's Done cannot clear the newer one.
            open = session;
            KwForm.Open (title, fields, session.Changed, session.Done);
        }

        /// What the water asks about: the ship's stored waterline where
        /// it lives as an object, otherwise a level taken from the
        /// placed pieces. Nothing on a dock means no line at all.
        public static KwOpeningWorld World (KwOpeningSite site)
        {
            // A ship at sea with a sea reader uses its stored waterline; otherwise the level comes
            // from the pieces on the dock.
            if (KwSeaOpeningPart.Of (site) != null &&
                KwOpeningReads.Sea != null)
                return KwOpeningReads.Sea.World ();
            // Below stays null when there is no dock or the captured ship is empty, so no
            // waterline warning is made.
            var water = site.Piece != null ? KwOpeningWater.Of (site.Piece) : null;
            return new KwOpeningWorld {
                Crosses = KwOpeningRays.Crosses,
                Below = water == null ? (Func<KwOpeningSite, KwOpening, bool>)null
                      : water.Below
            };
        }

        /// Whether the picker will open at all here. The build can raise
        /// a ward mid-pick, and Done declines politely then.
        public static bool May (Player player, KwOpeningSite site)
        {
            // At sea the send side decides; on a dock OnDock both checks and tells the player why
            // not.
            return KwSeaOpeningPart.Of (site) != null
                ? KwSeaOpeningSend.May (player, site)
                : OnDock (player, site) != null;
        }

        /// A grounded ship's parts on a dry dock, or an explanation of
        /// why this site is not one.
        public static List<Piece> OnDock (Player player, KwOpeningSite site)
        {
            var ship = site.Piece != null ? KwOpeningHull.Ship (site.Piece) : null;
            if (ship == null)
                Say (player, "Only parts on a dry dock can be cut");
            else if (!KwUndoWork.Removable (site.Piece))
                Say (player, "A ward you have no access to keeps this part as it is");
            else
                return ship;
            return null;
        }

        void Changed (KwFormValues values)
        {
            // A true result from reshape means the form is being rebuilt, so the plan and note are
            // left as they were.
            if (reshape != null && reshape (values)) return;
            plan = planner (values);
            KwForm.Say (KwOpeningNotes.Of (plan, world, lead (values),
                                           words.one, words.many));
        }

        void Done (KwFormValues values)
        {
            // Cleared before any early return so the preview stops drawing as soon as the form
            // closes, whatever the outcome.
            if (open == this) open = null;
            KwOpeningGhost.Hide ();
            // Null values mean the form was cancelled: the ghost is hidden and nothing is built.
            if (values == null || player == null) return;
            // Replans from the final values so the built plan matches what was accepted, not the
            // last keystroke.
            Changed (values);
            var plan = this.plan;
            // The message prefers refusals over skips over no change, showing only the most
            // serious reason.
            if (!plan.Any) {
                Say (player, plan.Refused > 0 ? "Cannot: " + plan.Why
                       : plan.Skipped > 0 ? "None fit: " + plan.SkipWhy
                       : "Nothing changed");
                return;
            }
            // Checked again at accept time because a ward can be raised while the form is open.
            if (KwOpeningWork.Warded (plan)) {
                Say (player, "A ward you have no access to keeps a part this would change");
                return;
            }
            // Runs only once the plan is known to build, so abandoned or blocked edits are not
            // remembered.
            keep?.Invoke (values);
            // When the edit is sent on for a ship at sea, nothing is built locally.
            if (KwSeaOpeningSend.Sent (player, plan, words.one, words.many)) {
                KwOpeningReads.Forget ();
                return;
            }
            Say (player, KwOpeningNotes.Done (plan, words.one, words.many,
                                              KwOpeningWork.Build (player, plan)));
            KwOpeningReads.Forget ();
        }

        /// One ghost while a session is open: whatever would be on the
        /// hull if you accepted right now, or what is there now while
        /// the form says the edit would not fit.
        public static void Preview ()
        {
            var open = KwOpeningSession.open;
            // A session whose form has already closed draws nothing, even if open was not yet
            // cleared.
            bool live = open != null && KwForm.IsOpen;
            var plan = live ? open.plan : null;
            // Shows the plan when it has openings, otherwise the frozen openings, so only one
            // placement is ever drawn.
            KwOpeningGhost.Show (plan != null && plan.Any ? plan
                                : live ? open.still : null, 0.6f);
        }

        /// The openings as they stand right now, drawn the same way as
        /// the preview.
        public static KwOpeningPlan Still (
            params IEnumerable<(KwOpeningSite, KwOpening)> openings)
        {
            var plan = new KwOpeningPlan ();
            foreach (var pair in openings) {
                var site = pair.Item1;
                plan.Part (site).Put (site, pair.Item2);
            }
            return plan;
        }
        public static void Say (Player player, string text)
        {
            // Called before every message, in both the ok and refusal paths.
            KwOpeningWords.Hold ();
            player.Message (MessageHud.MessageType.Center, text);
        }
    }
}
