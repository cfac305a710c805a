using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    // Each rig tool's window at sea: a placed part reopens its own window on its saved spec, a new one opens at the aimed spot.
    internal static class KwSeaRigWindows
    {
        private static KwSeaRigSession open;
        /// <summary>
        /// Both must hold: a session set while the form has closed by other means is not counted as
        /// open.
        /// </summary>
        public static bool IsOpen => open != null && KwForm.IsOpen;

        public static bool Open(Player player, KwSeaShip ship, int index)
        {
            KwBpPiece piece = ship.Blueprint.Pieces[index];
            KwRigDamage damage = ship.GetComponent<KwRigDamage>();
            string why = KwSeaRules.Why(player, ship, ship.World(piece.Position));
            // Build rules are checked first; the fallen check adds a reason only where the rules
            // allow.
            if (why == null && damage != null && damage.Condition != null && damage.Condition.Fallen(index))
            {
                why = KwSeaRigWords.Down(KwSeaRigWords.What(piece.Prefab));
            }
            if (why != null)
            {
                return KwSeaRigWindows.Say(player, why);
            }

            // Every cap kind is edited under the one generic cap prefab.
            string prefab = KwCaps.Is(piece.Prefab) ? "KW_gen_cap" : piece.Prefab;
            KwSeaRigSession session = new KwSeaRigSession(player, ship, index, prefab, piece.Position, piece.Rotation);
            if (piece.Prefab == "KW_gen_sail")
            {
                if (!KwMastSpec.TryParse(KwSeaPiece.Text(piece), out KwMastSpec mast))
                {
                    return KwSeaRigWindows.Say(player, KwSeaRigWords.Unread("mast", "its text does not read"));
                }
                return KwSeaRigWindows.Mast(session, mast);
            }
            if (piece.Prefab == "KW_gen_bowsprit")
            {
                if (!KwBowsprit.TryParse(KwSeaPiece.Text(piece), out KwBowsprit spec))
                {
                    return KwSeaRigWindows.Say(player, KwSeaRigWords.Unread("bowsprit", "its text does not read"));
                }
                // A placed bowsprit is opened with the standard keel body, not the post's.
                return KwSeaRigWindows.Sprit(session, spec, KwKeel.Standard);
            }
            return KwSeaRigCapWindow.Open(session, piece);
        }

        // A new mast at the aimed spot, where the rules allow building.
        public static bool NewMast(Player player, KwSeaShip ship, Vector3 at, Quaternion turn)
        {
            string why = KwSeaRules.Why(player, ship, ship.World(at));
            return why == null
                ? KwSeaRigWindows.Mast(new KwSeaRigSession(player, ship, -1, "KW_gen_sail", at, turn), null)
                : KwSeaRigWindows.Say(player, why);
        }

        // A new bowsprit's pivot is the post's top.
        public static bool NewSprit(Player player, KwSeaShip ship, KwSeaPost post, Quaternion turn)
        {
            string why = KwSeaRules.Why(player, ship, ship.World(post.Top));
            return why == null
                ? KwSeaRigWindows.Sprit(new KwSeaRigSession(player, ship, -1, "KW_gen_bowsprit", post.Top, turn), null, post.Body)
                : KwSeaRigWindows.Say(player, why);
        }

        // The mast window, fresh or on a placed mast's spec; a placed one also offers its removal.
        private static bool Mast(KwSeaRigSession s, KwMastSpec mast)
        {
            KwSeaRigWindows.Begin(s);
            // The ghost replaces the piece at the session's index, so a changed mast previews in
            // place.
            KwSailTool.Elsewhere = spec => KwSeaRigGhost.Mast(s.Ship, s.Piece(spec.ToString()), s.Index);
            // Only a placed part offers removal.
            KwSailForm.Extra = s.Index >= 0 ? KwSeaWindow.RemoveRow(() => KwSeaRigWindows.Remove(s)) : null;
            System.Action<KwMastSpec> saved = made => KwSeaRigWindows.End(s, made != null ? s.Piece(made.ToString()) : null);
            if (mast == null)
            {
                KwSailForm.Open(saved);
            }
            else
            {
                KwSailForm.OpenOn(mast, KwSeaRigWords.Title("mast"), _ => "", saved);
            }
            return true;
        }

        // The bowsprit window; its ghost's jib stay is run against the blueprint with a bowsprit at the session's spot.
        private static bool Sprit(KwSeaRigSession s, KwBowsprit? spec, KwKeelBody body)
        {
            KwSeaRigWindows.Begin(s);
            // The jib stay is computed as if a bowsprit already stood at the session's spot, so a
            // new one previews its stay.
            KwBowspritForm.StayElsewhere = () => KwJibStay.InBlueprint(s.Ship.Blueprint, new KwBpPiece("KW_gen_bowsprit", s.At, s.Turn, new List<KwBpValue>()));
            KwBowspritTool.Elsewhere = (now, stay) => KwSeaRigGhost.Sprit(s.Ship, s.Piece(now.ToString()), now, stay);
            KwBowspritForm.Extra = s.Index >= 0 ? KwSeaWindow.RemoveRow(() => KwSeaRigWindows.Remove(s)) : null;
            KwSite site = new KwSite(s.At, s.Turn, false, body);
            System.Action<KwBowsprit?> saved = made => KwSeaRigWindows.End(s, made.HasValue ? s.Piece(made.Value.ToString()) : null);
            if (!spec.HasValue)
            {
                KwBowspritForm.Open(site, saved);
            }
            else
            {
                KwBowspritForm.OpenOn(site, spec.Value, KwSeaRigWords.Title("bowsprit"), _ => "", saved);
            }
            return true;
        }

        // Holds the ghost while the window is up; a placed part's own renderers are hidden meanwhile.
        public static void Begin(KwSeaRigSession s)
        {
            // The window owns the ghost until End, and hovering is stopped so no other tool
            // redraws it.
            open = s;
            KwSeaTools.Unhover();
            KwSeaGhost.Held = true;
            if (s.Old != null)
            {
                KwSeaHide.Hide(s.Renderers());
            }
        }

        // The three rig tools' shared end: a change is sent and the part stays hidden until it lands; otherwise it shows again.
        public static void End(KwSeaRigSession s, KwBpPiece next)
        {
            // A callback from a session already replaced by a newer one must not clear the newer
            // one's hooks.
            if (!ReferenceEquals(open, s))
            {
                return;
            }
            open = null;
            // Every static hook set by Mast or Sprit is cleared, whichever window was open.
            KwSailTool.Elsewhere = null;
            KwSailForm.Extra = null;
            KwBowspritTool.Elsewhere = null;
            KwBowspritForm.StayElsewhere = null;
            KwBowspritForm.Extra = null;
            KwSeaGhost.Held = false;
            KwSeaRigGhost.Clear();

            // An unchanged result is reported and not sent, and the part shows again.
            bool same = next != null && s.Old != null && KwSeaPiece.Same(next, s.Old);
            if (same)
            {
                KwSeaRigWindows.Say(s.Player, "Nothing changed");
            }
            if (next != null && !same && KwSeaAsk.Send(s.Player, s.Ship, KwSeaRigWindows.Edit(s.Ship, s.Index, next, KwSeaRigWords.What(next.Prefab)), s.At))
            {
                // The part stays hidden until the ship's change lands, so the old look does not
                // flash back first.
                KwSeaHide.Until(s.Ship);
            }
            else
            {
                KwSeaHide.Show(); // nothing changed, dismissed, or not sent
            }
        }

        // The edit that adds or changes one rig piece.
        public static KwSeaEdit Edit(KwSeaShip ship, int index, KwBpPiece piece, string what, string done = null)
        {
            // A negative index adds a piece; any other changes the piece at that index.
            KwSeaPart part = index < 0 ? KwSeaPart.Add(piece) : KwSeaPart.Change(index, piece);
            // The ship's revision travels with the edit.
            return new KwSeaEdit("rig", ship.Revision, done ?? (index < 0 ? KwSeaRigWords.Built(what) : KwSeaRigWords.Changed(what)), new List<KwSeaPart> { part });
        }

        // Sends the removal of the session's placed rig piece.
        private static void Remove(KwSeaRigSession s)
        {
            // The index is checked again since the blueprint may have changed while the window was
            // open.
            if (s.Index >= 0 && s.Index < s.Ship.Blueprint.Pieces.Count && KwSeaRig.Is(s.Ship.Blueprint.Pieces[s.Index].Prefab))
            {
                KwSeaAsk.Send(s.Player, s.Ship, KwSeaRigPick.Removal(s.Ship, s.Index), s.At);
            }
        }

        private static bool Say(Player player, string text)
        {
            player.Message(MessageHud.MessageType.Center, text);
            return true;
        }
    }

    // The edited piece's own session: where its pivot stands, which way it points, the old piece if it is one already placed.
    internal sealed class KwSeaRigSession
    {
        public KwSeaRigSession(Player player, KwSeaShip ship, int index, string prefab, Vector3 at, Quaternion turn)
        {
            Player = player;
            Ship = ship;
            Index = index;
            Prefab = prefab;
            At = at;
            Turn = turn;
        }

        public Player Player { get; }
        public KwSeaShip Ship { get; }
        public int Index { get; }
        public string Prefab { get; }
        public Vector3 At { get; }
        public Quaternion Turn { get; }

        /// <summary>
        /// Null for a new piece or when the index is past the blueprint's end.
        /// </summary>
        public KwBpPiece Old => this.Index >= 0 && this.Index < this.Ship.Blueprint.Pieces.Count ? this.Ship.Blueprint.Pieces[this.Index] : null;

        // The new piece: the old one rewritten when it is the same kind, a fresh one at the session's spot otherwise.
        public KwBpPiece Piece(string text, KwBiomeTier tier = null)
        {
            KwBpPiece old = this.Old;
            // A same-kind edit keeps the old piece's place and rotation; only the text and tier
            // change.
            return old != null && old.Prefab == Prefab ? KwSeaPiece.With(old, text, tier) : KwSeaPiece.Make(Prefab, At, Turn, text, tier);
        }

        // The placed piece's look and fitting renderers.
        public List<Renderer> Renderers()
        {
            List<Renderer> renderers = new List<Renderer>();
            KwBpPiece old = this.Old;
            Transform rig = this.Ship.Visual.Find("rig" + this.Index);
            Transform fitting = old != null ? KwSeaRigLayers.Fitting(this.Ship.Fittings, old) : null;
            foreach (Transform piece in new[] { rig, fitting })
            {
                if (piece != null)
                {
                    // Inactive children are included so hiding covers parts currently switched
                    // off.
                    renderers.AddRange(piece.GetComponentsInChildren<Renderer>(true));
                }
            }
            return renderers;
        }
    }
}
