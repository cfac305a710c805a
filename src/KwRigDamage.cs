using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

/// <summary>
/// Keeps a ship's masts, sails and rudder matching the damage saved on it. Damage is a state
/// of the ship and not an event of the moment, because everyone joining later has to find it
/// waiting for them. So the breaks are written in the ship's ZDO by its owner, and each peer
/// turns them into hit boxes and looks on its own copy.
/// </summary>
public sealed class KwRigDamage : MonoBehaviour
{
    /// <summary>A shot sent toward the ship.</summary>
    public const string ShotRpc = "KW_SailShot";

    /// <summary>Asks the ship's owner to mend one part.</summary>
    public const string MendRpc = "KW_RigMend";

    /// <summary>Asks the ship's owner to raise a fallen mast again.</summary>
    public const string RaiseRpc = "KW_RigRaise";

    /// <summary>Tells the asker a mast's sails are up again.</summary>
    public const string RaisedRpc = "KW_RigRaised";

    /// <summary>How often the ZDO is looked at for foreign damage (seconds).</summary>
    private const float Poll = 0.25f;

    /// <summary>The ship's rig parts, taken from its plan.</summary>
    public KwRigParts Parts { get; private set; } = new KwRigParts();

    /// <summary>The damage the ship has taken, as a list (the ZDO has it as text).</summary>
    public List<KwRigMark> Marks { get; private set; } = new List<KwRigMark>();

    /// <summary>The damage read off the marks string, poses derived.</summary>
    public KwRigCondition Condition { get; private set; }

    /// <summary>The ship's "ship" transform the posed pieces hang off.</summary>
    public Transform Frame { get; private set; }

    /// <summary>The ship's network view (null when there is none).</summary>
    private ZNetView view;

    /// <summary>The marks as they arrived, so a re-read without a change does nothing.</summary>
    private string text = "";

    /// <summary>The last poll time.</summary>
    private float polled;

    /// <summary>True once the damage has been read at least once.</summary>
    private bool read;

    /// <summary>True while a read is running, so it does not start again.</summary>
    private bool reading;

    /// <summary>How many times the damage has been read off; the steering keeps time off it.</summary>
    public int Version { get; private set; }

    /// <summary>The rig's hit boxes.</summary>
    public KwRigDamageHits Hits { get; set; }

    /// <summary>The rig's visible damage.</summary>
    public KwRigDamageLooks Looks { get; set; }

    /// <summary>Begins the damage ledger once the ship's body and pieces are made.</summary>
    public static KwRigDamage Add(Transform ship, KwBlueprint blueprint)
    {
        KwRigParts parts = KwRigParts.Of(blueprint);
        Transform frame = ship.Find("ship");
        if (parts.Pieces.Count == 0 || frame == null)
        {
            return null;
        }
        // Hit takers are installed before any handler is registered, so a shot arriving at once
        // has somewhere to go.
        KwRigDamageTakers.Install();
        KwRigDamage rig = ship.gameObject.AddComponent<KwRigDamage>();
        rig.Parts = parts;
        rig.Frame = frame;
        rig.view = ship.GetComponent<ZNetView>();
        // Condition is set from the still-empty marks, so later reads always have a before to
        // compare with.
        rig.Condition = KwRigCondition.Of(parts, rig.Marks);
        rig.Register();
        KwShipBody.Step("Broadside rig hits", () => { rig.Hits = KwRigDamageHits.Add(rig); });
        if (KwShipBody.Drawn)
        {
            KwShipBody.Step("Broadside rig looks", () => { rig.Looks = KwRigDamageLooks.Add(rig); });
        }
        return rig;
    }

    /// <summary>Re-reads the plan's breaks once the hull has been refitted for the ship.</summary>
    public void Refit(KwBlueprint blueprint, System.Collections.Generic.ICollection<int> remade)
    {
        Parts = KwRigParts.Of(blueprint);
        KwShipBody.Step("Broadside rig hits again", () => { Hits?.Refit(this, remade); });
        KwShipBody.Step("Broadside rig looks again", () => { Looks?.Refit(this, remade); });
        // Clearing read makes the next read run even if the marks text has not changed, because
        // the parts did, and it keeps a refit from being reported as a fallen mast.
        read = false;
        Read();
    }

    /// <summary>Registers the ship's handlers.</summary>
    private void Register()
    {
        if (view == null || !view.IsValid())
        {
            return;
        }
        view.Register<ZPackage>(ShotRpc, (sender, package)
            => PatchGuard.Guard.Run("Broadside sail shot", () => KwRigDamageTakers.Pierced(this, package)));
        view.Register<ZPackage>(MendRpc, (sender, package)
            => PatchGuard.Guard.Run("Broadside rig mend", () => Mend(package)));
        view.Register<int>(RaiseRpc, (sender, piece)
            => PatchGuard.Guard.Run("Broadside rig raise", () => Raise(sender, piece)));
        view.Register<int>(RaisedRpc, (sender, piece)
            => PatchGuard.Guard.Run("Broadside rig raised", () => KwRigDamageMend.Raised(this, piece)));
    }

    /// <summary>Drops the ship's handlers.</summary>
    private void OnDestroy()
    {
        if (view == null || !view.IsValid())
        {
            return;
        }
        foreach (string rpc in new[] { ShotRpc, MendRpc, RaiseRpc, RaisedRpc })
        {
            view.Unregister(rpc);
        }
    }

    /// <summary>Keeps an eye on the ship's saved damage.</summary>
    private void Update()
    {
        // The reading flag keeps a nested read off while one is running; the first read ignores the
        // poll interval.
        if (reading || (read && Time.time - polled < Poll))
        {
            return;
        }
        polled = Time.time;
        reading = true;
        // The flag is only cleared after Run returns, so this relies on the guard catching a
        // throwing read.
        PatchGuard.Guard.Run("Broadside rig damage", Read);
        reading = false;
    }

    /// <summary>Reads the saved damage and shows it.</summary>
    private void Read()
    {
        // Without a valid view the damage reads as empty, leaving the rig whole.
        string next = view != null && view.IsValid() ? view.GetZDO().GetString(KwRigMarks.Hash, "") : "";
        if (read && next == text)
        {
            return;
        }
        List<int> fell = new List<int>();
        KwRigCondition before = Condition;
        List<KwRigMark> list = KwRigMarks.Read(next);
        text = next;
        Marks = list;
        Condition = KwRigCondition.Of(Parts, Marks);
        foreach (KwRigPiece piece in Parts.Pieces)
        {
            // The first read is not a mast coming down.
            if (read && Condition.Fallen(piece.Index) && !before.Fallen(piece.Index))
            {
                fell.Add(piece.Index);
            }
        }
        read = true;
        // Version changes on every applied read, including the first.
        Version++;
        Changed(fell);
    }

    /// <summary>Applies freshly read damage: the hits, the steering, the looks, and what fell said.</summary>
    private void Changed(List<int> fell)
    {
        KwShipBody.Step("Broadside rig hits shown", () => { Hits?.Show(Condition); });
        KwShipBody.Step("Broadside rig steering", () => KwRigDamageDrive.Steer(this));
        KwShipBody.Step("Broadside rig looks shown", () => { Looks?.Show(Condition, fell); });
        if (fell.Count > 0)
        {
            Tell(fell);
        }
    }

    /// <summary>Says a shot mast is down, to whoever is in the boat to hear it.</summary>
    private void Tell(List<int> fell)
    {
        Player player = Player.m_localPlayer;
        Ship boat = GetComponent<Ship>();
        // Only the first fallen mast is named when several fall in one read.
        KwRigPiece piece = Parts.Get(fell[0]);
        if (player != null && boat != null && piece != null && boat.IsPlayerInBoat(player))
        {
            player.Message(MessageHud.MessageType.Center, piece.Called
                + " is shot down! The hammer's repair at its stump puts it back");
        }
    }

    /// <summary>Changes the saved breaks, but only on the owner's peer.</summary>
    public bool Edit(System.Func<List<KwRigMark>, bool> change)
    {
        // Only the owner writes the ZDO, so two peers never write the marks at once; others must
        // ask by RPC.
        if (view == null || !view.IsValid() || !view.IsOwner())
        {
            return false;
        }
        ZDO zdo = view.GetZDO();
        List<KwRigMark> list = KwRigMarks.Read(zdo.GetString(KwRigMarks.Hash, ""));
        // A change that reports nothing done leaves the ZDO untouched.
        if (!change(list))
        {
            return false;
        }
        zdo.Set(KwRigMarks.Hash, KwRigMarks.Write(list));
        // The owner applies its own edit at once instead of waiting for the next poll.
        Read();
        return true;
    }

    /// <summary>Removes a part's damage when it is repaired.</summary>
    private void Mend(ZPackage package)
    {
        int piece = package.ReadInt();
        int part = package.ReadInt();
        char type = (char)package.ReadInt();
        // The fields are read in the order piece, part, type; a sender must write them the same
        // way.
        Edit(marks => marks.RemoveAll(m => Mends(m, piece, type, part)) > 0);
    }

    /// <summary>Whether an inflicted damage is the one a mend undoes (testable).</summary>
    public static bool Mends(KwRigMark mark, int piece, char type, int part)
    {
        // Type 'x' marks are never undone by a mend; only raising the mast clears them.
        if (mark.Piece != piece || mark.Type == 'x')
        {
            return false;
        }
        switch (type)
        {
            case 'c':
                return mark.Type == 'c' || mark.Type == 'n';
            case 'r':
                return mark.Type == 'r';
            case 'h':
                // A hull mend at part p also clears 'n' marks saved at 100+p or 200+p; a negative
                // part never reaches those.
                return part == mark.Part ? mark.Type == 'h' || mark.Type == 'n'
                    : mark.Type == 'n' && part >= 0 && (mark.Part == 100 + part || mark.Part == 200 + part);
            default:
                return mark.Type == type && mark.Part == part;
        }
    }

    /// <summary>Raises a fallen mast again, clearing all its damage, and tells the asker.</summary>
    private void Raise(long sender, int piece)
    {
        // The mast must be fallen and something removed, otherwise the asker is not told it was
        // raised.
        if (!Condition.Fallen(piece) || !Edit(marks => marks.RemoveAll(m => m.Piece == piece) > 0))
        {
            return;
        }
        view.InvokeRPC(sender, RaisedRpc, piece);
    }
}
