using System;
using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    // The Post cap tool: placing a cap on the post top aimed at, and the
    // settings the next cap is built with.
    public static class KwCapTool
    {
        public const string Tool = "cap";
        const float LengthStep = 0.1f;          // Metres per notch of the wheel.
        const float LeanStep = 5f;              // Degrees per notch.
        /// <summary>
        /// Compared against squared distances, so 4 means 2 m.
        /// </summary>
        const float ReachSquared = 4f;          // 2 m: how near the aim a post top has to be.
        const float CapNear = 0.2f, Recheck = 0.5f; // Whether a post is capped already is a scan, so it is remembered (per top, for half a second).

        static int style;
        static float length = 1f, lean;
        static bool inboard;
        static float checkedAt = -10f;
        static Vector3 checkedTop;
        static bool checkedCapped;
        static bool inHand;

        // The tool's own piece, shown as a placeholder cap.
        public static KwDef Def()
        {
            return new KwDef("KW_tool_cap", KwToolWords.Name(Tool), "tool")
            {
                Description = KwToolWords.Of(Tool),
                Wood = true,
                Shape = (b) => KwCaps.Draw(b, Placeholder),
                Model = (scene, piece) => KwCapHeads.Model(piece, Placeholder),
                Setup = (prefab) => { prefab.GetComponent<Piece>().m_canRotate = true; },
            };
        }

        static KwCapSpec Placeholder { get { return new KwCapSpec(KwCaps.Styles[0].Id, 0.4f, 0.3f, 1f); } }

        public static void Part(GameObject prefab) { prefab.AddComponent<KwTierCap>(); }

        // Whether a cap tool is in the player's hand.
        public static bool Held(Player player)
        {
            Piece held = player.InPlaceMode() ? player.GetSelectedPiece() : null;
            return held != null && held.name == "KW_tool_cap";
        }

        // What the next cap will be, and which style of how many.
        public static string Now { get { return string.Format("{0} ({1}/{2})", Current(0.4f, 0.3f).Words, style + 1, KwCaps.Styles.Length); } }

        public static KwCapSpec Current(float width, float depth)
        {
            return new KwCapSpec(KwCaps.Styles[style].Id, width, depth, length, lean, inboard);
        }

        // The wheel, while the tool is in hand: it changes the style; with the
        // slant key held it changes the length, with Ctrl held the lean.
        public static void Frame(Player player, bool held)
        {
            if (held && !inHand) Say(player, Now);
            inHand = held;
            if (held) Wheel(player, KwToolNotches.Take(Tool));
        }

        static void Wheel(Player player, int notches)
        {
            if (notches == 0) return;
            if (KwTools.Slant())
            {
                // Snapped to whole tenths, so repeated steps do not drift.
                length = Mathf.Clamp(Mathf.Round((length + notches * LengthStep) * 10) / 10, KwCapSpec.MinLength, KwCapSpec.MaxLength);
            }
            else if (Leaning())
            {
                // Snapped to 5° steps and held within ±35°.
                lean = Mathf.Clamp(Mathf.Round((lean + notches * LeanStep) / LeanStep) * LeanStep, -KwCapSpec.MaxLean, KwCapSpec.MaxLean);
            }
            else
            {
                // A double modulo, so turning back past the first style wraps to the last instead
                // of going negative.
                style = ((style + notches) % KwCaps.Styles.Length + KwCaps.Styles.Length) % KwCaps.Styles.Length;
            }
            // The lean is still changed for styles that do not lean; it is stored, just not shown
            // on them.
            Say(player, Leaning() && !KwCaps.Styles[style].Leans ? Now + "\nOnly the long necks lean: the heads, the scroll and the tail curl" : Now);
        }

        // Either Ctrl key.
        static bool Leaning()
        {
            return Hotkeys.Hotkey.KeyHeld(KeyCode.LeftControl) || Hotkeys.Hotkey.KeyHeld(KeyCode.RightControl);
        }

        public static void Keep(KwCapSpec spec)
        {
            // An unknown style falls back to index 0 instead of -1.
            style = Mathf.Max(0, KwCaps.IndexOf(spec.Style));
            length = spec.Length;
            lean = spec.Lean;
            inboard = spec.Inboard;
        }

        // Placing: the cap in the chosen settings on the post top aimed at,
        // sized to that post. A post that has a cap already gets no second one.
        public static void Click(Player player)
        {
            if (KwForm.IsOpen) return;
            KwClick? aim = KwTools.Aim(player);
            // Forces a fresh scan, so the click never trusts a cached answer from looking around.
            checkedAt = -Recheck;
            KwCapSite site = aim.HasValue ? Site(aim.Value) : null;
            if (site == null || site.Capped)
            {
                Say(player, site == null ? "Aim at the top of a stem or stern post" : "This post has a cap already");
                return;
            }
            KwCapSpec spec = Current(site.Width, site.Depth);
            KwTools.Spawn(player, Tool, site.Top, site.Turn, spec.ToString(), site.Tier, null);
            // Marks the spot as capped at once, so a second click within the cache window is
            // refused before the new piece can be found.
            checkedCapped = true;
            Say(player, spec.Words + ": post cap built");
        }

        // What placing the cap would build on, right now (for its highlight).
        public static KwCapSite Hover(Player player)
        {
            KwClick? aim = KwTools.Aim(player);
            KwCapSite site = aim.HasValue ? Site(aim.Value) : null;
            return site == null || site.Capped ? null : site;
        }

        static KwCapSite Site(KwClick aim)
        {
            if (!KwKeel.IsKeel(aim.Piece)) return null;
            Transform snap = null;
            float best = ReachSquared;
            foreach (Transform child in aim.Piece.transform)
            {
                float d = (child.position - aim.Point).sqrMagnitude;
                // Picks the nearest post top within 2 m of the aim point; ones further off are
                // ignored.
                if (child.name == "Post top" && child.CompareTag("snappoint") && d < best) { snap = child; best = d; }
            }
            if (snap == null) return null;

            // The cap faces the way the keel does.
            Vector3 flat = aim.Piece.transform.forward;
            // A keel facing straight up or down has no heading on the ground to turn the cap by.
            if (new Vector2(flat.x, flat.z).sqrMagnitude < 0.0001f) return null;
            KwBiomeTier tier = KwBiomeTiers.Of(aim.Piece.GetComponent<ZNetView>()?.GetZDO());
            return new KwCapSite(snap.position, KwShapeSites.Facing(flat, flat), KwKeel.BodyOf(aim.Piece), tier, Capped(snap.position));
        }

        // The cap already on this post top, if there is one.
        public static Piece CapOn(KwClick aim)
        {
            KwCapSite site = Site(aim);
            return site != null && site.Capped ? CapAt(site.Top) : null;
        }

        // Another cap means one within 20 cm of this spot; the scan is
        // remembered briefly because it runs while looking around, not only
        // on the click.
        static bool Capped(Vector3 top)
        {
            Vector3 delta = top - checkedTop;
            // The cached answer holds only for the same top, to within a millimetre, and for half
            // a second.
            if (delta.sqrMagnitude < 0.000001f && Time.time - checkedAt < Recheck) return checkedCapped;
            checkedTop = top;
            checkedAt = Time.time;
            checkedCapped = CapAt(top) != null;
            return checkedCapped;
        }

        static Piece CapAt(Vector3 top)
        {
            List<Piece> nearby = new List<Piece>();
            Piece.GetAllPiecesInRadius(top, 1f, nearby);
            // Searches a 1 m radius, then keeps only a cap within 20 cm of the top.
            return nearby.Find((p) => p != null && KwCaps.Is(Utils.GetPrefabName(p.gameObject)) && (p.transform.position - top).sqrMagnitude < CapNear * CapNear);
        }

        static void Say(Player player, string text)
        {
            player.Message(MessageHud.MessageType.Center, text, 0, null, false);
        }
    }
}
