using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    // One opening of a window to change lines: what was picked, what has been
    // asked, what of all of it can be done, and every part that is changed,
    // rebuilt the one time confirming asks for.
    public sealed class KwEditSession
    {
        public KwEditSession(Player player, KwEditKind kind, List<KwEditTarget> targets, int warded)
        {
            this.player = player;
            Kind = kind;
            this.targets = targets;
            this.warded = warded;
        }

        public KwEditKind Kind { get; }
        public KwEditTarget Clicked { get { return targets[0]; } }
        public KwPartValues Now { get; private set; }

        private readonly Player player;
        private readonly List<KwEditTarget> targets;
        private readonly int warded;
        private readonly List<KwEditPlan> plans = new List<KwEditPlan>();
        private readonly Dictionary<KwEditTarget, KwEditPlan> good = new Dictionary<KwEditTarget, KwEditPlan>();
        private readonly KwEditFollow follow = new KwEditFollow();
        private KwPartValues first;
        private int refused;
        private List<string> changed = new List<string>();
        private string why = "";

        public string Title { get { return "Edit " + Kind.Words(targets.Count); } }

        public void Open()
        {
            // The tool's own placement preview would show over the edit preview, so it is hidden
            // first.
            KwPreview.Hide();
            // Each of the parts being changed is hidden, so the preview of the
            // change shows in their place
            KwEditHide.Hide(Kind.Tool, targets.ConvertAll((target) => target.Piece));
            Kind.Open(this);
        }

        public string Changed(KwPartValues values)
        {
            Plan(values);
            var note = Note();
            if (!Kind.OwnWindow)
            {
                KwForm.Say(note);
                Preview();
            }
            return note;
        }

        // Whether the values can be taken: every part can be made of them, or at
        // least one part would change
        public bool Accepts(KwPartValues values)
        {
            Changed(values);
            // Values that leave some parts refused are still taken as long as at least one part
            // would change.
            return refused == 0 || plans.Exists((plan) => !plan.Same);
        }

        private void Plan(KwPartValues values)
        {
            // The first values asked for are the baseline; changed lists only what differs from
            // them, so untouched values stay each part's own.
            if (first == null) first = values.Copy();
            Now = values.Copy();
            changed = KwPartValues.Changed(first, Now);
            plans.Clear();
            refused = 0;
            why = "";

            // Only the values that were changed go to each part; the rest of
            // each line is its own
            foreach (var target in targets)
            {
                var now = target.Values.With(Now, changed);
                var why = "";
                // With nothing changed each part keeps its saved line without a Write, which could
                // otherwise alter its text.
                var done = changed.Count == 0 ? target.Saved : Kind.Write(now, target.Saved, out why);
                if (done != null)
                {
                    // good keeps the last plan that succeeded for each target, so a refused part
                    // previews at its last buildable line.
                    plans.Add(good[target] = new KwEditPlan(target, done, Kind.Tier(now)));
                    continue;
                }
                // Only the first refusal's reason is kept and shown for all of them.
                if (refused++ == 0) this.why = why;
            }

            // What else the change moves along with it
            Kind.Follow(plans, changed, follow);
        }

        private string Note()
        {
            var words = new List<string>();
            if (refused > 0)
                words.Add(targets.Count == 1 ? "Cannot: " + why + ". Showing the last that can be built."
                    : $"{refused} of {targets.Count} {Kind.Many} left out: {why}.");
            // What the kind says of the clicked part's new line
            var outlier = plans.Find((plan) => ReferenceEquals(plan.Target, Clicked));
            if (outlier != null)
                words.Add(Kind.Said(outlier.Text));
            if (warded > 0)
                words.Add(Kind.Words(warded) + " left out: a ward you have no access to.");
            if (changed.Count > 0)
                words.Add(Kind.Note(changed, targets.Count) + (follow.Note.Length > 0 ? " " + follow.Note : ""));
            else if (targets.Count > 1)
                words.Add($"Only what you change goes to all {targets.Count} {Kind.Many}; each keeps the rest of its own.");
            return string.Join(" ", words.FindAll((line) => line.Length > 0));
        }

        // Confirmed, or cancelled where no values come: the lines are rebuilt
        // for a confirm
        public void Done(KwPartValues values)
        {
            // Ended first, so a confirm or cancel cannot be handled a second time through the open
            // session.
            KwEdit.Ended(this);
            KwPreview.Hide();
            KwEditPreview.Clear();
            var standing = new List<Piece>();
            try
            {
                // A cancel, or no player, rebuilds nothing; the finally still shows the parts
                // again.
                if (values == null || player == null) return;
                Apply(values, standing);
            }
            finally
            {
                // The parts are shown again, those being replaced once the grace
                // time is over
                KwEditHide.Ended(standing);
            }
        }

        // Plans the change once more from the confirmed values and rebuilds what
        // differs, together with what the change moves
        private void Apply(KwPartValues values, List<Piece> standing)
        {
            // Planned again from the confirmed values, since the last change shown may not be the
            // same as what was confirmed.
            Plan(values);
            var work = plans.FindAll((plan) => !plan.Same);
            // Confirming with nothing changed, or only with lines that come out the same, rebuilds
            // nothing.
            if (changed.Count == 0 || work.Count == 0)
            {
                Say(refused > 0 ? "Cannot: " + why : "Nothing changed");
                return;
            }

            int done = 0, kept = 0;
            // What the change moves is rebuilt with it
            work.AddRange(follow.Moved);
            Kind.Rebuild(player, work, () => done = KwEditWork.Replace(player, Kind.Tool, work, out kept, standing));

            Say(Result(done, kept));
        }

        private string Result(int done, int kept)
        {
            var what = Kind.Words(done);
            // The first letter is upper-cased: 3 parts gives "3 ..." as it is, 1 gives the single
            // word with a capital.
            var told = done == 0 ? "Nothing changed" : char.ToUpperInvariant(what[0]) + what.Substring(1) + " changed";
            if (done > 0 && follow.Told.Length > 0)
                told += "\n" + follow.Told;
            if (refused > 0)
                told += $"\n{refused} left out: {why}";
            // Parts found warded at rebuild time are added to the ones warded from the start.
            if (kept + warded > 0)
                told += $"\n{kept + warded} left out: a ward you have no access to";
            return told;
        }

        // Every part of the line shown at the planned line where it can be made
        // and at its saved line where it cannot, together with what the change
        // moves
        private void Preview()
        {
            if (Clicked.Piece == null)
            {
                KwEditPreview.Clear();
                return;
            }
            // A part with no successful plan is shown at its saved line with its own material.
            var standing = targets.ConvertAll((target) => good.TryGetValue(target, out var plan) ? plan : new KwEditPlan(target, target.Saved, null));
            var followed = Seen(standing);
            KwEditHide.Follow(followed.Pieces);
            // Parts taken off their place are not drawn.
            standing.AddRange(followed.Moved.FindAll((plan) => !plan.Take));
            // The key holds every part's text, tier and shift to three decimals, so the preview is
            // rebuilt only when one of these changes.
            KwEditPreview.Show(Kind.Tool + "|" + string.Join(";", standing.ConvertAll((plan) => plan.Text + "#" + plan.Tier?.Id + "@" + plan.Shift.ToString("F3"))), standing, Kind.Tool);
        }

        // What the change moves for the parts shown: the planned result where
        // every part was planned, otherwise asked again of the kind for what is
        // shown
        private KwEditFollow Seen(List<KwEditPlan> shown)
        {
            // When every part was planned, the follow already worked out in Plan is reused rather
            // than asked of the kind again.
            if (refused == 0 && plans.Count == shown.Count)
            {
                shown.Clear();
                shown.AddRange(plans);
                return follow;
            }
            var mine = new KwEditFollow();
            Kind.Follow(shown, changed, mine);
            return mine;
        }

        private void Say(string text)
        {
            player.Message(MessageHud.MessageType.Center, text);
        }
    }
}
