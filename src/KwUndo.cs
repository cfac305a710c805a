using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Broadside;
// Every piece you put down, and each piece each edit takes down with it, with the take recorded too: Ctrl Z puts the newest change back, Ctrl Y does it
// again, up to 30 deep, and only while you stand near what it changed.
public static class KwUndo
{
    /// <summary>
    /// Newest step last; undo pops from the end, and Push drops the oldest from the front once past
    /// Most.
    /// </summary>
    private static readonly List<KwUndoStep> Done = new List<KwUndoStep>();
    /// <summary>
    /// Emptied by any new placement or removal, so redo only ever replays what was just undone.
    /// </summary>
    private static readonly List<KwUndoStep> Undone = new List<KwUndoStep>();
    /// <summary>
    /// The session and player the lists belong to; Fresh wipes both lists when either changes.
    /// </summary>
    private static ZNet session;
    private static long owner;

    public const int Most = 30;
    public const float Reach = 60f;       // you have to be about here, not the other end of the ship

    /// <summary>
    /// Only pieces with a ZDO and placed by the local player are recorded; anything else has no id
    /// to find again later.
    /// </summary>
    public static void Made(Player player, GameObject made, string kind, bool tool)
    {
        ZNetView view = made.GetComponent<ZNetView>();
        ZDO id = view != null ? view.GetZDO() : null;
        if (id == null || player != Player.m_localPlayer)
        {
            return;
        }
        Fresh(player);
        KwUndoStep step = Done.Count > 0 ? Done[Done.Count - 1] : null;
        // Placing goes through the game one piece at a time, but one shape is one step to undo, not one per piece.
        if (step != null && step.Frame == Time.frameCount)
        {
            step.Join(kind, tool);
        }
        else
        {
            Push(Done, step = new KwUndoStep(kind, tool, Time.frameCount));
        }
        step.Pieces.Add(new KwUndoPiece(id.m_uid, made.transform.position));
        // A new change makes the redo history meaningless, so it is dropped.
        Undone.Clear();
    }

    /// <summary>
    /// Pairs the piece just taken away with the piece just made in this frame, so the two stay at
    /// the same index for Swap.
    /// </summary>
    public static void Replaced(Player player, KwUndoPiece old)
    {
        KwUndoStep step = player == Player.m_localPlayer && Done.Count > 0 ? Done[Done.Count - 1] : null;
        // Only when exactly one made piece is still waiting for its partner; a second call for the
        // same piece adds nothing.
        if (step != null && step.Frame == Time.frameCount && step.Pieces.Count == step.Replaced.Count + 1)
        {
            step.Replaced.Add(old);
        }
    }

    /// <summary>
    /// Unlike Replaced, any number of pieces taken in the same frame go in, without pairing.
    /// </summary>
    public static void Taken(Player player, KwUndoPiece old)
    {
        KwUndoStep step = player == Player.m_localPlayer && Done.Count > 0 ? Done[Done.Count - 1] : null;
        if (step != null && step.Frame == Time.frameCount)
        {
            step.Replaced.Add(old);
        }
    }

    // Removing several pieces at once is one step to undo.
    public static void Removed(Player player, string kind, List<KwUndoPiece> taken)
    {
        if (player != Player.m_localPlayer || taken.Count == 0)
        {
            return;
        }
        Fresh(player);
        // Frame -1 is never a real frame count, so no later placement can join this step.
        KwUndoStep step = new KwUndoStep(kind, true, -1) { Removal = true };
        step.Replaced.AddRange(taken);
        Push(Done, step);
        Undone.Clear();
    }

    // Undo keeps climbing past a step there is nothing to undo by.
    public static void Undo(Player player)
    {
        Fresh(player);
        while (Done.Count > 0)
        {
            KwUndoStep step = Done[Done.Count - 1];
            if (!Near(player, step))
            {
                Say(player, "Too far from those parts to undo");
                return;
            }
            // The step is popped before checking it, so a step whose pieces are all gone is thrown
            // away and the loop tries the one below it.
            Done.RemoveAt(Done.Count - 1);
            List<Piece> standing = KwUndoWork.Standing(step, player.GetPlayerID());
            // A removal has nothing standing of its own to check, so what it took is enough to
            // undo it.
            if (standing.Count > 0 || step.Removal && step.Replaced.Count > 0)
            {
                Take(player, step, standing);
                return;
            }
        }
        Say(player, "Nothing to undo");
    }

    private static void Take(Player player, KwUndoStep step, List<Piece> standing)
    {
        // Both calls give back the step that reverses what they did, which becomes the redo entry.
        KwUndoStep now = step.Swaps ? KwUndoWork.Swap(player, step, out int left) : KwUndoWork.Remove(step, standing, out left);
        int took = now.Count;
        if (took > 0)
        {
            Push(Undone, now);
        }
        if (took == 0)
        {
            // Nothing changed, so nothing is pushed to redo and the step is gone from undo as
            // well.
            Say(player, "Could not undo: " + step.Words(left) + " (a ward you have no access to)");
            return;
        }
        Say(player, "Undid: " + step.Words(took) + (left > 0 ? $"\n{left} kept (a ward you have no access to)" : ""));
    }

    // Takes the newest undone step, does it again and sends it back the other way.
    public static void Redo(Player player)
    {
        Fresh(player);
        KwUndoStep step = Undone.Count > 0 ? Undone[Undone.Count - 1] : null;
        if (step == null)
        {
            Say(player, "Nothing to redo");
            return;
        }
        if (!Near(player, step))
        {
            Say(player, "Too far from those parts to redo");
            return;
        }
        Undone.RemoveAt(Undone.Count - 1);
        // A redo of a plain placement rebuilds its pieces from saved data, since they are no
        // longer standing.
        KwUndoStep was = step.Swaps ? KwUndoWork.Swap(player, step, out int left) : KwUndoWork.Rebuild(player, step, out left);
        int did = was.Count;
        if (did > 0)
        {
            Push(Done, was);
        }
        if (did == 0)
        {
            Say(player, "Could not redo: " + step.Words(left) + " (a ward you have no access to)");
            return;
        }
        Say(player, "Redid: " + step.Words(did) + (left > 0 ? $"\n{left} left out (a ward you have no access to)" : ""));
    }

    /// <summary>
    /// Every piece must be within Reach, so one far piece blocks the whole step; comparing squared
    /// lengths avoids a square root. With Reach 60, the limit is 3600.
    /// </summary>
    private static bool Near(Player player, KwUndoStep step)
    {
        Vector3 at = player.transform.position;
        // A removal counts the pieces it took as well as the ones it made.
        List<KwUndoPiece> all = new List<KwUndoPiece>(step.Pieces);
        if (step.Removal)
        {
            all.AddRange(step.Replaced);
        }
        return all.TrueForAll(piece => (piece.Position - at).sqrMagnitude <= Reach * Reach);
    }

    // A fresh world is a new ZNet: every id in a step is stale then.
    private static void Fresh(Player player)
    {
        long who = player.GetPlayerID();
        // Both checks matter: a new world, or another character in the same world, would leave ids
        // that point elsewhere or belong to someone else.
        if (session != null && session == ZNet.instance && owner == who)
        {
            return;
        }
        Done.Clear();
        Undone.Clear();
        session = ZNet.instance;
        owner = who;
    }

    private static void Push(List<KwUndoStep> steps, KwUndoStep step)
    {
        // With Most at 30, the 31st push drops the step at index 0, the oldest.
        steps.Add(step);
        if (steps.Count > Most)
        {
            steps.RemoveAt(0);
        }
    }

    private static void Say(Player player, string text)
    {
        player.Message(MessageHud.MessageType.Center, text);
    }
}

// Every ship piece put down by the local player, recorded for undo and told it was placed.
[HarmonyPatch(typeof(Player), "PlacePiece")]
public static class KwUndoPlaced
{
    [HarmonyPostfix]
    private static void Postfix(Player __instance, Piece piece)
    {
        // Runs through the guard so a failure while recording does not break the game's own
        // placement.
        PatchGuard.Guard.Run<Player, Piece>("Broadside undo record", Placed, __instance, piece);
    }

    private static void Placed(Player player, Piece piece)
    {
        if (player != Player.m_localPlayer || piece == null || !KwBlueprintStation.IsShipPiece(piece.name))
        {
            return;
        }
        // The placed argument is the prefab, not the new instance, so the instance is looked up as
        // the newest piece.
        Piece made = Newest(piece.name, player.GetPlayerID());
        if (made != null)
        {
            KwUndo.Made(player, made.gameObject, Localization.instance.Localize(made.m_name), false);
            made.GetComponent<IPlaced>()?.OnPlaced();
        }
    }

    // Only the newest piece is the answer: it has to be this prefab and this player's.
    private static Piece Newest(string prefab, long creator)
    {
        List<Piece> all = Piece.s_allPieces;
        Piece piece = all.Count > 0 ? all[all.Count - 1] : null;
        // If anything else was added last, nothing is recorded rather than the wrong piece.
        if (piece == null || Utils.GetPrefabName(piece.gameObject) != prefab || piece.GetCreator() != creator)
        {
            return null;
        }
        return piece;
    }
}

// Taking out a hammer starts the key listener.
[HarmonyPatch(typeof(Player), "SetPlaceMode")]
public static class KwUndoHammer
{
    [HarmonyPostfix]
    private static void Postfix(PieceTable buildPieces)
    {
        if (buildPieces != null)
        {
            // Ensure makes only one listener no matter how often a hammer is taken out.
            KwUndoKeys.Ensure();
        }
    }
}

// Ctrl Z and Ctrl Y, only read while one of our pieces is in hand.
public sealed class KwUndoKeys : MonoBehaviour
{
    private static KwUndoKeys instance;

    public static void Ensure()
    {
        if (instance != null)
        {
            return;
        }
        GameObject keys = new GameObject("KwUndoKeys");
        // Kept across scene loads so the one listener is not lost with the scene.
        DontDestroyOnLoad(keys);
        instance = keys.AddComponent<KwUndoKeys>();
    }

    private void Update()
    {
        bool undo = Input.GetKeyDown(KeyCode.Z);
        // Z wins if both keys go down in the same frame.
        bool redo = !undo && Input.GetKeyDown(KeyCode.Y);
        Player player = undo || redo ? Player.m_localPlayer : null;
        if (player == null || !Chord() || !InKit(player) || !player.TakeInput())
        {
            return;                 // TakeInput: a chat line or a console command being typed is not the hammer being played
        }
        if (undo)
        {
            PatchGuard.Guard.Run<Player>("Broadside undo", KwUndo.Undo, player);
        }
        else
        {
            PatchGuard.Guard.Run<Player>("Broadside redo", KwUndo.Redo, player);
        }
    }

    // The same keys without asking TakeInput, for the debug-mode guard below.
    public static bool UndoDown(Player player)
    {
        // Has to stay in step with Update's checks, or the game's debug Z is suppressed when no
        // undo follows, or not suppressed when one does.
        return Input.GetKeyDown(KeyCode.Z) && Chord() && InKit(player);
    }

    // Control held, with neither Alt nor Shift, and not while typing.
    private static bool Chord()
    {
        return Held(KeyCode.LeftControl, KeyCode.RightControl) && !Held(KeyCode.LeftAlt, KeyCode.RightAlt)
            && !Held(KeyCode.LeftShift, KeyCode.RightShift) && !Hotkeys.Typing.Active;
    }

    private static bool Held(KeyCode left, KeyCode right)
    {
        return Hotkeys.Hotkey.KeyHeld(left) || Hotkeys.Hotkey.KeyHeld(right);
    }

    private static bool InKit(Player player)
    {
        Piece held = player.InPlaceMode() ? player.GetSelectedPiece() : null;
        // Only pieces named with the KW_ prefix count.
        return held != null && held.name.StartsWith("KW_", StringComparison.Ordinal);
    }
}

// With debug mode on, the game's own Update also reacts to Z: debug mode is switched off while the undo chord goes down,
// and the finalizer switches it back even if the game's Update throws.
[HarmonyPatch(typeof(Player), "Update")]
public static class KwUndoDebugGuard
{
    private static bool suppressed;

    [HarmonyPrefix]
    private static void Prefix(Player __instance)
    {
        if (!Player.m_debugMode || __instance != Player.m_localPlayer || !KwUndoKeys.UndoDown(__instance))
        {
            return;
        }
        Player.m_debugMode = false;
        // Remembered so the finalizer restores only what this prefix switched off, not a debug
        // mode the player left off.
        suppressed = true;
    }

    [HarmonyFinalizer]
    private static void Finalizer()
    {
        if (!suppressed)
        {
            return;
        }
        suppressed = false;
        Player.m_debugMode = true;
    }
}
