using System;
using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    // Changing a build line by picking a part of it. A click over a part that some
    // line produces opens the window of that line's tool holding the line's own
    // values; what the player picks is what is built, and every part of the same
    // line on the ship is changed the same way, at once.
    public static class KwEdit
    {
        private static KwEditSession open;

        // Whether a build line's part is being changed
        public static bool IsOpen { get { return open != null; } }

        public static bool Click(Player player, string tool)
        {
            var kind = KwEditKinds.For(tool);
            // No aim is taken for a tool with no edit kind, or while a form is already open, so a
            // second edit cannot start over the first.
            var click = kind != null && !KwForm.IsOpen ? KwTools.Aim(player) : null;
            if (click == null) return false;

            var part = click.Value.Piece;
            // A click on a part of the line itself edits that part; any other part is handed to
            // the kind to name the part to edit in its place.
            var over = kind.Edits(Utils.GetPrefabName(part.gameObject)) ? part : kind.Over(click.Value);
            if (over == null || kind.Keeps(click.Value)) return false;

            // Slant decides whether the rest of the ship's line is changed too, or only the
            // clicked part.
            Start(player, kind, over, KwTools.Slant());
            return true;
        }

        // Changes the line a part belongs to, reading the part rather than an aim
        public static void Open(Player player, KwEditKind kind, Piece part)
        {
            Start(player, kind, part, KwTools.Slant());
        }

        // Nothing above the player's own window to preview
        public static bool Preview()
        {
            // Hides the tool's own preview only while a shared-window edit is open; a kind with
            // its own window handles its preview itself.
            if (open == null || !KwForm.IsOpen || open.Kind.OwnWindow) return false;

            KwPreview.Hide();
            return true;
        }

        internal static void Ended(KwEditSession session)
        {
            // Only the session that is open clears it, so a late ending from an older session
            // cannot close a newer one.
            if (ReferenceEquals(open, session))
                open = null;
        }

        // Dropped out rather than ended: the Closed that would say so is not to come
        internal static void Drop()
        {
            // Clears whatever is open, unlike Ended, which checks which session is ending.
            open = null;
        }

        private static void Start(Player player, KwEditKind kind, Piece clicked, bool all)
        {
            // A part counts as on a dock only when the dock's ship list holds that very piece, not
            // just when it stands near a dock.
            var on = OnDock(clicked);
            if (on == null)
            {
                Say(player, "Only parts on a dry dock can be changed");
                return;
            }

            // The clicked part must be removable by the player; a ward on it stops the edit before
            // anything is read.
            if (!KwUndoWork.Removable(clicked))
            {
                Say(player, "A ward you have no access to keeps this " + kind.One + " as it is");
                return;
            }

            int warded;
            // Without the slant the others list is empty, so only the clicked part is a target.
            var targets = Targets(kind, clicked, all ? on : new List<Piece>(), out warded);
            // Empty only when the clicked part itself cannot be read; other unreadable parts are
            // just left out.
            if (targets.Count == 0)
            {
                Say(player, "This " + kind.One + " cannot be read to change it");
                return;
            }

            // Set before Open, so the form and the hiding it starts already see an open edit.
            open = new KwEditSession(player, kind, targets, warded);
            open.Open();
        }

        // The pieces of the ship the clicked part belongs to, or none where it is
        // not part of one on a dry dock
        private static List<Piece> OnDock(Piece part)
        {
            var info = KwBpDock.Find(part.transform.position);
            var on = info != null ? KwBpDock.Ship(info) : null;
            return on != null && on.Contains(part) ? on : null;
        }

        // The line pieces changed for a click: the clicked one first, then every
        // other of the same line, those under a ward counted rather than taken
        private static List<KwEditTarget> Targets(KwEditKind kind, Piece clicked,
            List<Piece> others, out int warded)
        {
            var targets = new List<KwEditTarget>();
            warded = 0;
            Add(targets, kind, clicked);
            // The clicked part must be first, since the session's Clicked is targets[0]; if it
            // cannot be read nothing else is taken.
            if (targets.Count == 0) return targets;

            foreach (var other in others)
            {
                // Skips the clicked part, which is already first, and pieces whose network view is
                // gone or no longer valid.
                if (other == clicked || other.m_nview == null || !other.m_nview.IsValid()) continue;
                if (!kind.Edits(Utils.GetPrefabName(other.gameObject))) continue;
                // Warded parts of the line are only counted, so they can be reported as left out.
                if (!KwUndoWork.Removable(other))
                    warded++;
                else
                    Add(targets, kind, other);
            }

            return targets;
        }

        private static void Add(List<KwEditTarget> targets, KwEditKind kind, Piece piece)
        {
            var data = piece.m_nview != null && piece.m_nview.IsValid() ? piece.m_nview.GetZDO() : null;
            // A part with no saved line reads as an empty string; the kind's Read decides whether
            // that yields any values.
            var saved = data?.GetString("kw_span", "") ?? "";
            var tier = KwBiomeTiers.Of(data);
            // A part with no data, or one the kind returns null for, is left out of the targets.
            var values = data != null ? kind.Read(piece, saved, tier, KwRailLooks.Tiered(data)) : null;
            if (values != null)
                targets.Add(new KwEditTarget(piece, saved, tier, values));
        }

        private static void Say(Player player, string text)
        {
            player.Message(MessageHud.MessageType.Center, text);
        }
    }

    // One part of a line a change can rebuild: what its own line value says, the
    // saved line to put back if the change is cancelled, and the material the
	// line stands for
    public sealed class KwEditTarget
    {
        public KwEditTarget(Piece piece, string saved, KwBiomeTier tier, KwPartValues values)
        {
            Piece = piece; Saved = saved; Tier = tier; Values = values;
        }

        public Piece Piece { get; }
        public string Saved { get; }
        public KwBiomeTier Tier { get; }
        public KwPartValues Values { get; }
    }

    // What a change would do to one target: the new line text, the material tier,
    // and how far the part is moved with it
    public sealed class KwEditPlan
    {
        public KwEditPlan(KwEditTarget target, string text, KwBiomeTier tier,
            UnityEngine.Vector3 shift = default, bool take = false)
        {
            Target = target;
            Text = text;
            Tier = tier;
            Shift = shift;
            Take = take;
        }

        public KwEditTarget Target { get; }
        public string Text { get; }
        public KwBiomeTier Tier { get; }

        // How far the part is moved from where it stands
        public UnityEngine.Vector3 Shift { get; }

        // Whether the part is taken off its place by the change
        public bool Take { get; }

        // Whether the part follows the placement the change proposes
        public bool Follows { get; set; }

        // The tool the part's line is built off
        public string Tool { get; set; }

        // The line left as it stands: nothing of its own changed, nothing taken off
        // or moved, and made of what it was already made of
        public bool Same { get { return !Take && Shift == UnityEngine.Vector3.zero && Text == Target.Saved && (Tier == null || Tier.Id == Target.Tier.Id); } }

        // The tool a generated piece is built off, from its prefab name; the
        // house pieces all belong to the cabin
        public static string ToolOf(string prefab)
        {
            // Ordinal, so the prefix match does not depend on the culture.
            if (!prefab.StartsWith("KW_gen_", StringComparison.Ordinal)) return "";
            var tool = prefab.Substring("KW_gen_".Length);
            // Every house tool maps to "cabin", so house pieces are edited through the cabin tool.
            return KwHouses.Owns(tool) ? "cabin" : tool;
        }
    }

    // What a change to one line does to other parts: which are moved with it, and
    // what to say of them. A kind that moves nothing leaves Moved empty.
    public sealed class KwEditFollow
    {
        // The pieces of the moved plans that still stand
        public System.Collections.Generic.List<Piece> Pieces
        {
            get
            {
                // Destroyed pieces compare equal to null in Unity and are dropped here.
                return Moved.ConvertAll((plan) => plan.Target.Piece).FindAll((piece) => piece != null);
            }
        }

        /// <summary>
        /// Kinds that move nothing call this, so a follow reused from an earlier plan never carries
        /// stale moved parts or notes.
        /// </summary>
        public void Clear() { Moved.Clear(); Note = ""; Told = ""; }

        // What to change and put back after, each where its own line puts it
        public System.Collections.Generic.List<KwEditPlan> Moved { get; } = new System.Collections.Generic.List<KwEditPlan>();

        // What is said of the moved parts while the window is open
        public string Note { get; set; } = "";

        // What the player is told once the parts are moved
        public string Told { get; set; } = "";
    }

    // Hides the parts being edited while the window is open, so the preview of
    // the change shows in their place.
    //
    // All of its own state is here and not on the parts: a part can be destroyed
    // part way through a change, so every reference to one can be null at any time.
    public static class KwEditHide
    {
        // How long a part stays hidden once its window closes, while the rebuilt
        // parts take their place
        public const float Grace = 3f;

        private static readonly List<Piece> parts = new List<Piece>();
        private static readonly List<Piece> followers = new List<Piece>();
        private static readonly HashSet<UnityEngine.Renderer> hidden = new HashSet<UnityEngine.Renderer>();
        private static readonly List<UnityEngine.Renderer> found = new List<UnityEngine.Renderer>();
        private static string held = "";
        private static float releaseBy = -1f;

        // How often renderers that appeared since the last scan are hidden too
        private const float Rescan = 0.25f;
        private static float rescanAt;
        private static KwEditHideTicker ticker;

        public static bool Hiding { get { return parts.Count > 0 || followers.Count > 0 || hidden.Count > 0; } }

        public static void Hide(string tool, IEnumerable<Piece> pieces)
        {
            // Whatever was hidden before is shown again first, so only one edit's parts are hidden
            // at a time.
            ShowAll();
            // Matched against the selected piece's name; the edit ends when the player stops
            // holding this tool.
            held = "KW_tool_" + tool;
            foreach (var piece in pieces)
                if (piece != null)
                    parts.Add(piece);
            Scan();
            // Ticking only runs while something is hidden; Sleep turns it off again.
            Wake();
        }

        // The pieces the change moves, hidden along with the edited parts
        public static void Follow(List<Piece> moving)
        {
            // Followers that no longer move are shown again, while edited parts are never added as
            // followers, so they stay hidden.
            foreach (var piece in followers)
                if (piece != null && !moving.Contains(piece))
                    Show(piece);
            followers.Clear();
            followers.AddRange(moving.FindAll((piece) => piece != null && !parts.Contains(piece)));
            if (followers.Count > 0)
                Scan();
        }

        // The work is done: everything but the parts being replaced is shown
        // again, and those stay hidden for the grace time at most
        public static void Ended(ICollection<Piece> gone)
        {
            // With nothing being replaced, nothing needs the grace time, so everything is shown at
            // once.
            if (gone == null || gone.Count == 0)
            {
                ShowAll();
                return;
            }
            foreach (var piece in Hidden())
                if (piece != null && !gone.Contains(piece))
                    Show(piece);
            parts.RemoveAll((piece) => piece == null || !gone.Contains(piece));
            followers.RemoveAll((piece) => piece == null || !gone.Contains(piece));
            // From here Tick only waits for the grace time to run out or the parts to go, and no
            // longer checks the form or the tool.
            releaseBy = Time.time + Grace;
            if (parts.Count == 0 && followers.Count == 0)
                ShowAll();
        }

        private static List<Piece> Hidden()
        {
            var all = new List<Piece>(parts);
            all.AddRange(followers);
            return all;
        }

        public static void ShowAll()
        {
            // Only renderers this class turned off are turned back on; ones already off before
            // stay off.
            foreach (var renderer in hidden)
                if (renderer != null)
                    renderer.forceRenderingOff = false;
            hidden.Clear();
            parts.Clear();
            followers.Clear();
            held = "";
            releaseBy = -1f;
        }

        // Released once the grace time is over or the parts are gone; abandoned
        // where the edit, the window or the held tool went without an ending
        internal static void Tick()
        {
            if (!Hiding)
            {
                Sleep();
                return;
            }
            if (releaseBy >= 0f)
            {
                // Released early once every replaced part has been destroyed, so the rebuilt parts
                // show without waiting the full grace time.
                if (Time.time > releaseBy || Hidden().TrueForAll((piece) => piece == null))
                    ShowAll();
                return;
            }
            // Any of the edit, the form or the held tool going away without Done abandons the
            // whole edit.
            if (!KwEdit.IsOpen || !KwForm.IsOpen || !Holding())
            {
                Abandon();
                return;
            }
            // Rescanning every quarter second catches renderers a part adds after it was first
            // hidden.
            if (Time.time >= rescanAt)
                Scan();
        }

        // The window and the whole of its state closed by something that is not
        // its own ending: the window closed, the edit dropped, the preview cleared
        // and the parts shown again
        private static void Abandon()
        {
            if (KwEdit.IsOpen && KwForm.IsOpen)
                KwForm.Close();
            KwEdit.Drop();
            KwEditPreview.Clear();
            ShowAll();
        }

        // Whether the player still holds the tool of the edit in place mode
        private static bool Holding()
        {
            var player = Player.m_localPlayer;
            var held = player != null && !player.IsDead() && player.InPlaceMode() ? player.GetSelectedPiece() : null;
            return held != null && held.name == KwEditHide.held;
        }

        private static void Scan()
        {
            rescanAt = Time.time + Rescan;
            // Destroyed pieces are dropped first, since GetComponentsInChildren cannot be called
            // on them.
            parts.RemoveAll((piece) => piece == null);
            followers.RemoveAll((piece) => piece == null);
            foreach (var piece in Hidden())
            {
                piece.GetComponentsInChildren(true, found);
                foreach (var renderer in found)
                    if (renderer != null && !renderer.forceRenderingOff && hidden.Add(renderer))
                        renderer.forceRenderingOff = true;
            }
            found.Clear();
        }

        private static void Show(Piece piece)
        {
            piece.GetComponentsInChildren(true, found);
            foreach (var renderer in found)
                if (renderer != null && hidden.Remove(renderer))
                    renderer.forceRenderingOff = false;
            found.Clear();
        }

        private static void Wake()
        {
            if (ticker == null)
                ticker = new UnityEngine.GameObject("KwEditHide").AddComponent<KwEditHideTicker>();
            else
                ticker.enabled = true;
        }

        private static void Sleep()
        {
            if (ticker != null)
                ticker.enabled = false;
        }

        // Destroyed along with everything else at most logouts, in which case the
        // renderers go too and there is nothing left to put back
        internal static void Lost(KwEditHideTicker gone)
        {
            // A ticker from an older object going away does not forget the current one.
            if (ticker == gone)
                ticker = null;
            ShowAll();
        }
    }

    // A component rather than a static behaviour, so the hiding is checked every
    // frame
    public sealed class KwEditHideTicker : UnityEngine.MonoBehaviour
    {
        private void Update()
        {
            try
            {
                // A failure in any frame shows every part again rather than leaving parts
                // invisible.
                KwEditHide.Tick();
            }
            catch (Exception ex)
            {
                Log.Warn($"Broadside: hiding the parts being edited failed; every part shown again: {ex}");
                KwEditHide.ShowAll();
            }
        }

        private void OnDestroy()
        {
            KwEditHide.Lost(this);
        }
    }
}
