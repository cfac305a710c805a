/*
 * Runs the auto-decorate tool each frame on a persistent object created by Ensure. Each tick first
 * advances KwDecorPlacer, then, while the tool is held, reads keys, gives KwDecorSession a short
 * time slice and shows either the aiming outline or the read area with its ghosts, then steps the
 * ghosts. Putting the tool away tears this down once. HUD text is refreshed at most every Lines
 * seconds unless the shown layout changes.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    public sealed class KwDecorDriver : MonoBehaviour
    {
        /// <summary>
        /// Seconds of work per frame, passed to Work as an absolute deadline.
        /// </summary>
        const double Budget = 0.004;

        const float Lines = 0.25f;

        static KwDecorDriver instance;

        /// <summary>
        /// shown is the plan list last given to the ghosts and version the session version it came
        /// from; -1 means none, forcing a rebuild on the next locked frame.
        /// </summary>
        List<KwDecorPlan> shown = new List<KwDecorPlan>();
        int version = -1;
        float linesAt;
        /// <summary>
        /// Whether the tool was held last frame, so Away tears down only on release.
        /// </summary>
        bool held;

        public static Vector3? Aim { get; private set; }
        public static Piece AimPiece { get; private set; }

        /// <summary>
        /// Creates the object once and keeps it across scene loads; later calls return at once.
        /// </summary>
        public static void Ensure()
        {
            if (instance != null)
            {
                return;
            }

            GameObject home = new GameObject("BS_DecorateDriver");
            DontDestroyOnLoad(home);

            instance = home.AddComponent<KwDecorDriver>();
        }

        void Update()
        {
            // An exception in the work behind a frame must not end the work.
            PatchGuard.Guard.Run("Broadside auto-decorate", () => Tick());
        }

        void Tick()
        {
            // Runs before the hold check, so placement advances even while the tool is not held.
            KwDecorPlacer.Step();

            Player me = Player.m_localPlayer;

            if (!KwDecorTool.Held(me))
            {
                Away();

                return;
            }

            held = true;

            Keys(me);

            // Under half the effort of one frame, so a slow spot leaves the game its frames.
            KwDecorSession.Work(Time.realtimeSinceStartupAsDouble + Budget);

            KwDecorRead read = KwDecorSession.Read;

            if (read != null)
            {
                Locked(me, read);
            }
            else
            {
                Aiming(me);
            }

            KwDecorGhosts.Step();
        }

        /// <summary>
        /// Releases the tool wheel every frame but cancels the session and hides outline, ghosts
        /// and HUD only on the first frame after release.
        /// </summary>
        void Away()
        {
            KwToolWheel.Own(false);

            if (!held)
            {
                return;
            }

            held = false;

            KwDecorSession.Cancel();
            KwDecorGhosts.Hide();
            KwDecorOutline.Hide();
            KwDecorHud.Hide();

            // Clearing version makes the next locked frame rebuild the ghosts.
            version = -1;
            Aim = null;
            AimPiece = null;
        }

        static void Keys(Player me)
        {
            // Keys count only when the player takes input, no text field is active and the piece
            // menu is closed. The wheel is claimed only when Alt is also held, and released
            // otherwise before the early return.
            bool open = me.TakeInput() && !Hotkeys.Typing.Active && !Hud.IsPieceSelectionVisible();
            bool alt = KwToolWheel.Alt;

            KwToolWheel.Own(open && alt);

            int notches = open && alt ? KwToolWheel.Notches() : 0;

            if (!open)
            {
                return;
            }

            if (notches != 0)
            {
                KwDecorSession.Turn(notches);
            }

            if (Hotkeys.Hotkey.Pressed(KeyCode.LeftBracket) || Hotkeys.Hotkey.Pressed(KeyCode.RightBracket))
            {
                // With both brackets pressed in one frame the right one wins and turns by +1.
                KwDecorSession.Turn(Hotkeys.Hotkey.Pressed(KeyCode.RightBracket) ? 1 : -1);
            }

            if (Hotkeys.Hotkey.Pressed(KeyCode.N))
            {
                KwDecorSession.Reroll();
            }

            // Undo waits while the placer is busy.
            if (Input.GetKeyDown(KeyCode.Z) && Ctrl() && !KwDecorPlacer.Busy)
            {
                KwDecorUndo.Undo(me);
            }
        }

        static bool Ctrl()
        {
            if (!Hotkeys.Hotkey.KeyHeld(KeyCode.LeftControl) && !Hotkeys.Hotkey.KeyHeld(KeyCode.RightControl))
            {
                return false;
            }

            // A different chord is not this one.
            return !Hotkeys.Hotkey.KeyHeld(KeyCode.LeftShift) && !Hotkeys.Hotkey.KeyHeld(KeyCode.RightShift)
                   && !Hotkeys.Hotkey.KeyHeld(KeyCode.LeftAlt) && !Hotkeys.Hotkey.KeyHeld(KeyCode.RightAlt);
        }

        void Aiming(Player me)
        {
            Look(me);

            // Leaving the locked state drops the shown plans and resets version, so locking again
            // shows ghosts afresh.
            if (version != -1)
            {
                version = -1;
                shown = new List<KwDecorPlan>();
            }

            KwDecorGhosts.Hide();

            Vector3? aim = Aim;

            if (aim.HasValue)
            {
                Vector3 at = aim.GetValueOrDefault();
                // The second argument comes from the aimed piece, in the slot Locked fills with
                // the grid's yaw.
                KwDecorOutline.Show(at, KwDecorAim.Quick(AimPiece), KwDecorSession.Half, KwDecorOutline.Aiming);
            }
            else
            {
                KwDecorOutline.Hide();
            }

            Say(me, false);
        }

        void Locked(Player me, KwDecorRead read)
        {
            Look(me);

            KwDecorLayout layout = KwDecorSession.Layout;

            // nothing is true once the layout has finished; it matters only while the session is
            // not ready, turning the outline from Working to Refused.
            bool nothing = layout?.Done ?? false;

            Color mark = KwDecorSession.Ready
                             ? KwDecorOutline.Showing
                             : nothing ? KwDecorOutline.Refused : KwDecorOutline.Working;

            KwDecorOutline.Show(read.Grid.Centre, read.Grid.Yaw, read.Grid.Half, mark);

            // Rebuilt only when the layout changes, never per frame.
            bool fresh = version != KwDecorSession.Version;

            if (fresh)
            {
                version = KwDecorSession.Version;
                shown = KwDecorSession.Shown();
                KwDecorGhosts.Show(shown);
            }

            Say(me, fresh);
        }

        static void Look(Player me)
        {
            // Once an area is read, aiming uses the read grid's Half; before that, the session's.
            // AimPiece is cleared whenever Aim is.
            Aim = KwDecorAim.Find(me, KwDecorSession.Read?.Grid.Half ?? KwDecorSession.Half,
                out Vector3 at, out Piece hit)
                  ? at
                  : (Vector3?)null;

            AimPiece = Aim.HasValue ? hit : null;
        }

        void Say(Player me, bool now)
        {
            // now bypasses the throttle, as when new ghosts were just shown.
            if (!now && Time.time < linesAt)
            {
                return;
            }

            linesAt = Time.time + Lines;

            KwDecorRead read = KwDecorSession.Read;
            KwDecorLayout layout = KwDecorSession.Layout;

            if (read == null)
            {
                KwDecorHud.Show(KwDecorWords.Aiming(KwDecorSession.Half));
            }
            else if (KwDecorSession.Ready)
            {
                KwDecorHud.Show(KwDecorWords.Ready(me, shown, layout));
            }
            else if (layout != null && layout.Done)
            {
                KwDecorHud.Show(
                    "Nothing fits here: no open ground, dock edge or shore clear of lanes, paths and doors\n" +
                    "Esc lets the area go");
            }
            else
            {
                // While the read runs its progress is shown; once it is done, -1 is passed while
                // the layout still works.
                KwDecorHud.Show(KwDecorWords.Working(read.Done ? -1 : read.Progress));
            }
        }
    }
}
