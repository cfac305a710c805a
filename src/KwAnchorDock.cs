using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

/// <summary>The anchor a windlass hangs from and drops and the cable that joins them: built and
/// taken down with the piece and the ship, and told nothing about rope (the same seam KwBpDock keeps from
/// KwBpShip): it reports the blueprint's pieces and how the rope lies, and this draws it. A look on a cheap
/// cadence, only when a player is near and while the mod draws at all; with the mod's drawing off it draws
/// nothing.</summary>
public sealed class KwAnchorDock : MonoBehaviour, Hoverable
{
    private static readonly int SpanHash = StringExtensionMethods.GetStableHashCode("kw_span");
    /// <summary>
    /// Shared by every dock: cleared before and after each use, so it never carries pieces from one
    /// look to the next.
    /// </summary>
    private static readonly List<Piece> Found = new List<Piece>();
    const float Every = 2f;       // seconds between a look around
    const float Near = 40f;       // a player has to be this close for a look to matter
    const float Around = 30f;     // how far off the windlass the ship's pieces are picked up
    float next;                   // when the next look is due
    ZNetView view;
    Transform anchor;
    GameObject fairlead;
    LineRenderer cable;
    KwAnchorLead lead;
    /// <summary>
    /// With no mod pieces near, the sum is 0, not MinValue, so the first look always plans.
    /// </summary>
    long sign = long.MinValue;

    void Awake()
    {
        view = GetComponent<ZNetView>();
        anchor = transform.Find("anchor");
        // A random first look between 0.2 and 1 s keeps docks built together from all looking on
        // the same frame.
        next = UnityEngine.Random.Range(0.2f, Every * 0.5f);
        // Disabled, Update never runs, so no look and no drawing happen.
        if (!KwShipBody.Drawn) enabled = false;
    }

    void Update()
    {
        if (Time.time < next || view == null || !view.IsValid()) return;
        next = Time.time + Every;
        Player p = Player.m_localPlayer;
        // Squared distances are compared, 40 against 1600, so no square root is taken.
        if (p == null || (p.transform.position - transform.position).sqrMagnitude >= Near * Near)
            return;
        KwShipBody.Step("Broadside anchor lead", Refresh);
    }

    void Refresh()
    {
        // The lead is planned again only when the pieces around have changed.
        Found.Clear();
        Piece.GetAllPiecesInRadius(transform.position, Around, Found);
        long seen = Sign(Found);
        Found.Clear();
        if (seen == sign) return;
        sign = seen;
        lead = Plan();
        Draw();
    }

    // The count and identity of every mod piece within reach: a piece arriving, going, or changing its record
    // moves the sum.
    static long Sign(List<Piece> pieces)
    {
        long sign = 0L;
        foreach (Piece piece in pieces)
        {
            ZDO z = KwBpDock.NameOf(piece) == null ? null : piece.m_nview.GetZDO();
            if (z != null)
                sign += z.m_uid.GetHashCode() * 2654435761L + 1L
                        + z.GetString(KwShieldRecord.Hash, "").GetStableHashCode();
        }
        return sign;
    }

    // The ship's pieces as blueprint pieces, this windlass among them, handed to the planner.
    KwAnchorLead Plan()
    {
        KwBpDockInfo base_ = KwBpDock.Find(transform.position);
        List<Piece> ship = base_ != null ? KwBpDock.Ship(base_) : Round();
        var pieces = new List<KwBpPiece>(ship.Count + 1);
        KwBpPiece mine = null;
        foreach (Piece piece in ship)
        {
            KwBpPiece bp = Read(piece);
            if (bp != null) pieces.Add(bp);
            // This windlass is found even when Read skips it; mine is then null, and a pose-only
            // KW_anchor piece stands in.
            if (piece.gameObject == gameObject) mine = bp;
        }
        if (mine == null)
            pieces.Add(mine = new KwBpPiece("KW_anchor", transform.position, transform.rotation,
                                            new List<KwBpValue>()));
        return KwAnchorPlan.For(pieces, mine);
    }

    // Off a dock with no blueprint: every piece within reach.
    List<Piece> Round()
    {
        var pieces = new List<Piece>();
        Piece.GetAllPiecesInRadius(transform.position, Around, pieces);
        return pieces;
    }

    // A mod piece as a blueprint piece: generated pieces and hatches carry their data, the rest are pose-only;
    // a piece the mod did not build is skipped.
    static KwBpPiece Read(Piece piece)
    {
        string name = KwBpDock.NameOf(piece);
        if (name == null) return null;
        var values = name.StartsWith("KW_gen_", System.StringComparison.Ordinal) || KwHatch.Opening(name).HasValue
            ? KwBpData.Capture(piece.m_nview.GetZDO())
            : new List<KwBpValue>();
        return new KwBpPiece(name, piece.transform.position, piece.transform.rotation, values);
    }

    // The fairlead, the cable and the anchor for the planned lead; with no lead the anchor is stowed and the
    // cable hidden.
    void Draw()
    {
        // The fairlead is rebuilt on every draw, and the old one is destroyed first so a dock
        // never shows two.
        if (fairlead != null) Object.Destroy(fairlead);
        fairlead = null;
        if (lead == null || !lead.Found)
        {
            if (anchor != null) KwAnchorLook.Stow(anchor);
            if (cable != null) cable.enabled = false;
            return;
        }
        fairlead = KwAnchorLook.Fairlead(transform, lead);
        // The cable is made once and reused, only hidden while there is no lead.
        cable ??= KwAnchorLook.Cable(transform);
        cable.enabled = true;
        KwAnchorLook.Set(cable, transform, lead.Cable(true));
        if (anchor != null) KwAnchorLook.Hang(anchor, lead);
    }

    public string GetHoverText()
    {
        // No lead yet shows nothing extra. A clear lead shows the cable on deck; a lead found but
        // not clear, or not found, shows its reason.
        string cable = lead == null ? "" : lead.Clear
            ? $"\nIts anchor hangs over the side at the fairlead ({KwAnchorRoute.Length(lead.Deck):0.0} m of cable on deck)"
            : lead.Found
                ? $"\nNo clear way over the side: {lead.Why}; its cable is led straight across to the nearest side"
                : $"\nIts anchor stays on the deck: {lead.Why}";
        return $"Anchor windlass{cable}\nOn a launched ship, E drops or weighs the anchor";
    }

    public string GetHoverName() => "Anchor windlass";
    public float GetHoverOffset() => 0f;
}
