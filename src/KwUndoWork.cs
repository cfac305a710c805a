using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

public sealed class KwUndoPiece
{
    public KwUndoPiece(ZDOID id, Vector3 position)
    {
        Id = id;
        Position = position;
    }

    // The ZDO's id never changes for the piece's life and is never reused by a later object: this is how undo tells its own piece
    // from one that has since been removed (and possibly replaced by something new standing where it was, whose own id differs).
    public ZDOID Id { get; }
    public Vector3 Position { get; }
    // What the piece was when it was kept, so it can be built again.
    public Quaternion Rotation { get; set; } = Quaternion.identity;
    public string Prefab { get; set; } = "";
    public List<KwBpValue> Data { get; set; } = new List<KwBpValue>();
}

// One step to undo: the pieces it put down, and in Replaced the pieces it took away, which is what Ctrl Z brings back.
public sealed class KwUndoStep
{
    public KwUndoStep(string kind, bool tool, int frame)
    {
        Kind = kind;
        Tool = tool;
        Frame = frame;
    }

    public string Kind { get; private set; }            // tool label or piece name; blank once a frame mixes them
    public bool Tool { get; }                           // a tool shape ("Removed 12 columns"), as opposed to a picked-up one ("Removed 6 pieces")
    public int Frame { get; }                           // game frame the step was recorded in, so one click's worth of one-piece callbacks gathers together
    public bool Removal { get; set; }                   // a removal step: its pieces are all in Replaced
    /// <summary>
    /// A step that took pieces away is undone by swapping them back, not just by removing what it
    /// made.
    /// </summary>
    public bool Swaps => Removal || Replaced.Count > 0;
    /// <summary>
    /// A removal counts what it took, as those are its pieces; for an edit only the made pieces
    /// count, so a 3-for-3 swap counts 3.
    /// </summary>
    public int Count => Pieces.Count + (Removal ? Replaced.Count : 0);
    public List<KwUndoPiece> Pieces { get; } = new List<KwUndoPiece>();
    public List<KwUndoPiece> Replaced { get; } = new List<KwUndoPiece>();

    public void Join(string kind, bool tool)
    {
        if (kind != Kind || tool != Tool)
        {
            // Once blank it stays blank, and Named falls back to "N parts".
            Kind = "";                  // two shapes in one frame: the words the popup uses stop being the shortcut for either
        }
    }

    public string Words(int count)
    {
        return (Removal ? "removal of " : Swaps ? "edit of " : "") + Named(count);
    }

    private string Named(int count)
    {
        if (Kind.Length == 0)
        {
            return count == 1 ? "1 part" : $"{count} parts";
        }
        if (Tool)
        {
            string label = KwToolPieces.Label(Kind).ToLowerInvariant();
            // Only these three labels take a plain plural; others read as "N label parts".
            return count == 1 ? label : Kind == "keel" || Kind == "rib" || Kind == "ladder" ? $"{count} {label}s" : $"{count} {label} parts";
        }
        return count == 1 ? Kind : $"{count} pieces";
    }
}

public static class KwUndoWork
{
    // The pieces of a step still standing and still this player's.
    public static List<Piece> Standing(KwUndoStep step, long creator)
    {
        List<Piece> standing = new List<Piece>();
        foreach (KwUndoPiece made in step.Pieces)
        {
            Piece piece = StandingOne(made, creator);
            if (piece != null)
            {
                standing.Add(piece);
            }
        }
        return standing;
    }

    private static Piece StandingOne(KwUndoPiece made, long creator)
    {
        GameObject instance = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(made.Id) : null;
        Piece piece = instance != null ? instance.GetComponent<Piece>() : null;
        return piece != null && piece.m_nview != null && piece.m_nview.IsValid() && piece.GetCreator() == creator ? piece : null;
    }

    // Ctrl Z and Ctrl Y are the same move seen from the other end: what the step put down comes up and what it took comes back,
    // and the step recording that is the one that turns it around again.
    public static KwUndoStep Swap(Player player, KwUndoStep step, out int kept)
    {
        KwUndoStep back = new KwUndoStep(step.Kind, step.Tool, -1) { Removal = step.Removal };
        KwCabinRiders patched = new KwCabinRiders(step, back);
        kept = 0;
        // Made and replaced pieces are paired by index up to the shorter list; the rest are
        // removed or rebuilt alone.
        int pairs = Mathf.Min(step.Pieces.Count, step.Replaced.Count);
        for (int i = 0; i < pairs; ++i)
        {
            kept += SwapPair(player, step.Pieces[i], step.Replaced[i], back, patched) ? 0 : 1;
        }
        for (int i = pairs; i < step.Pieces.Count; ++i)
        {
            Piece piece = StandingOne(step.Pieces[i], player.GetPlayerID());
            KwUndoPiece took = piece != null ? Kept(piece) : null;
            if (piece != null && patched.Remove(piece, null))
            {
                back.Replaced.Add(took);
            }
            else if (piece != null)
            {
                ++kept;
            }
        }
        for (int i = pairs; i < step.Replaced.Count; ++i)       // the pieces are simply put back where they were
        {
            kept += BuildInto(player, step.Replaced[i], back) ? 0 : 1;
        }
        // Riders taken along with the swapped pieces go into what this reversal must give back.
        back.Replaced.AddRange(patched.Taken);
        return back;
    }

    // One cell of a swap: the old piece comes back and what stood there is recorded.
    private static bool SwapPair(Player player, KwUndoPiece now, KwUndoPiece was, KwUndoStep swapped, KwCabinRiders riders)
    {
        Piece piece = StandingOne(now, player.GetPlayerID());
        if (piece == null)
        {
            return true;
        }
        KwUndoPiece took = Kept(piece);
        Transform made = null;
        // The old piece is only built once the current one is really gone, so the two never stand
        // together; the current one stays when the old one cannot be built again.
        ZDO id = Buildable(was) && riders.Remove(piece, was) ? Build(player, was, out made) : null;
        if (id == null || made == null)
        {
            return false;
        }
        swapped.Pieces.Add(new KwUndoPiece(id.m_uid, made.position));
        swapped.Replaced.Add(took);
        return true;
    }

    private static bool BuildInto(Player player, KwUndoPiece was, KwUndoStep swapped)
    {
        ZDO id = Build(player, was, out Transform made);
        if (id == null || made == null)
        {
            return false;
        }
        swapped.Pieces.Add(new KwUndoPiece(id.m_uid, made.position));
        return true;
    }

    // Every piece still standing of this step gone, and each one recorded as what undoing this will have to give back.
    public static KwUndoStep Remove(KwUndoStep step, List<Piece> standing, out int kept)
    {
        KwUndoStep back = new KwUndoStep(step.Kind, step.Tool, -1);
        KwCabinRiders riders = new KwCabinRiders(step, back);
        kept = 0;
        foreach (Piece piece in standing)
        {
            KwUndoPiece took = Kept(piece);
            if (riders.Remove(piece, null))
            {
                // The removed pieces become the reverse step's made list, so redo rebuilds them
                // from their saved data.
                back.Pieces.Add(took);
            }
            else
            {
                ++kept;
            }
        }
        back.Pieces.AddRange(riders.Taken);
        return back;
    }

    internal static KwUndoPiece Kept(Piece piece)
    {
        Transform transform = piece.transform;
        // Captures the data while the piece still stands; it must run before the piece is removed.
        ZDO values = piece.m_nview.GetZDO();
        return new KwUndoPiece(values.m_uid, transform.position)
        {
            Rotation = transform.rotation, Prefab = Utils.GetPrefabName(piece.gameObject), Data = KwBpData.Capture(values)
        };
    }

    // Whether the game would let this player take the piece down at all.
    internal static bool Removable(Piece piece)
    {
        return piece.m_canBeRemoved && piece.CanBeRemoved() && PrivateArea.CheckAccess(piece.transform.position);
    }

    // Takes one piece down: its own OnRemoved first, then through WearNTear where it has one, else destroyed as its owner.
    internal static bool RemoveOne(Piece piece)
    {
        if (!Removable(piece))
        {
            return false;
        }
        // The piece's own cleanup runs before removal, while the piece still exists.
        piece.GetComponent<IRemoved>()?.OnRemoved();
        WearNTear wear = piece.GetComponent<WearNTear>();
        if (wear != null)
        {
            wear.Remove(true);
            return true;
        }
        // Ownership is claimed first so the destroy is carried out from this client.
        piece.m_nview.ClaimOwnership();
        ZNetScene.instance.Destroy(piece.gameObject);
        return true;
    }

    // Every piece of the step built again where it was.
    public static KwUndoStep Rebuild(Player player, KwUndoStep step, out int left)
    {
        KwUndoStep back = new KwUndoStep(step.Kind, step.Tool, -1);
        left = 0;
        foreach (KwUndoPiece piece in step.Pieces)
        {
            ZDO id = Build(player, piece, out Transform made);
            if (id != null && made != null)
            {
                back.Pieces.Add(new KwUndoPiece(id.m_uid, made.position));
            }
            else
            {
                ++left;
            }
        }
        return back;
    }

    // A piece built again and recorded as the player's own placement.
    internal static void Place(Player player, KwUndoPiece piece)
    {
        if (Build(player, piece, out Transform made) != null && made != null)
        {
            KwUndo.Made(player, made.gameObject, piece.Prefab, false);
        }
    }

    // Whether Build can put the piece back: a ship piece the scene knows, where the player has access.
    private static bool Buildable(KwUndoPiece piece)
    {
        ZNetScene scene = ZNetScene.instance;
        return scene != null && KwBlueprintStation.IsShipPiece(piece.Prefab) && scene.GetPrefab(piece.Prefab) != null && PrivateArea.CheckAccess(piece.Position);
    }

    // One instance of a piece this step recorded, back where it was, with its saved data, as the local player's own.
    private static ZDO Build(Player player, KwUndoPiece piece, out Transform made)
    {
        made = null;
        // Only ship pieces are built again, whatever the stored prefab name says.
        if (!Buildable(piece))
        {
            return null;
        }
        GameObject prefab = ZNetScene.instance.GetPrefab(piece.Prefab);
        GameObject instance = Object.Instantiate(prefab, piece.Position, piece.Rotation);
        made = instance.transform;
        ZNetView view = instance.GetComponent<ZNetView>();
        ZDO id = view != null ? view.GetZDO() : null;
        if (id != null)
        {
            KwBpData.Apply(id, piece.Data);
        }
        // The rebuilt piece belongs to the local player, so a later undo finds it as theirs in
        // StandingOne.
        instance.GetComponent<Piece>()?.SetCreator(player.GetPlayerID(), ((Splatform.IUser)Splatform.PlatformManager.DistributionPlatform.LocalUser).PlatformUserID);
        return id;
    }
}
