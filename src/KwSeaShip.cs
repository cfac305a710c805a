using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace Broadside;

// the component a launched ship carries so each kind (hull, rails, masts, decks) can draw from the shared blueprint;
// it also tracks the ship's revision and redraws whenever the network delivers a newer one
public sealed class KwSeaShip : MonoBehaviour
{
    public static readonly int RevHash = "kw_ship_rev".GetStableHashCode();
    public const string RevKey = "kw_ship_rev";

    public ZNetView View           { get; private set; }
    public KwShipBody Body         { get; private set; }
    public Rigidbody Rigid         { get; private set; }
    public KwBlueprint Blueprint   { get; private set; }
    public KwBpHull Hull           { get; private set; }
    public int Revision            { get; private set; }
    public int Version             { get; private set; }   // counts finished redraws
    private KwKeelLines keels;
    /// <summary>
    /// Cached on first read and never rebuilt, so a redraw that changes keel lines does not refresh
    /// it.
    /// </summary>
    public KwKeelLines Keels        => keels ?? (keels = KwKeelLines.Of(Blueprint));   // read once from the blueprint
    /// <summary>
    /// Each of these falls back to the ship's own transform when the child path is missing.
    /// </summary>
    public Transform Visual        => transform.Find("ship/visual") ?? transform;
    public Transform Fittings      => transform.Find("ship/fittings") ?? transform;
    public Transform Colliders     => transform.Find("ship/colliders") ?? transform;
    public bool IsOwner            => View != null && View.IsValid() && View.IsOwner();

    // adds the component to the ship and runs every kind's build steps, one yield at a time
    public static IEnumerable<bool> Steps(KwShipBody body, KwBlueprint blueprint, KwBpHull hull)
    {
        KwSeaShip ship = Add(body, blueprint, hull);

        foreach (KwSeaKind kind in KwSeaKinds.All)
            foreach (bool more in kind.Building(ship))
                yield return more;
    }

    private static KwSeaShip Add(KwShipBody body, KwBlueprint blueprint, KwBpHull hull)
    {
        KwSeaShip ship = body.gameObject.AddComponent<KwSeaShip>();
        ship.Body = body;
        ship.Blueprint = blueprint;
        ship.Hull = hull;
        ship.View = body.GetComponent<ZNetView>();
        ship.Rigid = body.GetComponent<Rigidbody>();
        // An invalid view starts at revision zero, so the first poll after it becomes valid
        // redraws if the network holds a later one.
        ship.Revision = ship.View != null && ship.View.IsValid() ? ship.View.GetZDO().GetInt(RevHash, 0) : 0;

        if (ship.View != null && ship.View.IsValid())
        {
            // the edit request to the owner, and its answer back to the asker
            ship.View.Register<ZPackage, int>(KwSeaShip.EditRpc, (sender, pkg, token) =>
                PatchGuard.Guard.Run("Broadside sea edit", () => KwSeaOwner.Edit(ship, sender, pkg, token)));
            ship.View.Register<int, bool, string, ZPackage>(KwSeaShip.EditedRpc, (sender, token, ok, words, cost) =>
                PatchGuard.Guard.Run("Broadside sea edit answer", () => KwSeaAsk.Answered(ship, token, ok, words, cost)));
        }

        return ship;
    }

    public const string EditRpc   = "KW_SeaEdit";     // to the owner: an edit's package and the asker's token
    public const string EditedRpc = "KW_SeaEdited";   // to the asker: whether the edit passed, its words and the cost

    private void OnDestroy()
    {
        // Unregistering mirrors the registration and is skipped when the view is already gone.
        if (View != null && View.IsValid())
        {
            View.Unregister(KwSeaShip.EditRpc);
            View.Unregister(KwSeaShip.EditedRpc);
        }
    }

    // the revision is polled a few times a second; deferred drawings run one per frame
    private const float Poll = 0.2f;
    private float polled;
    private readonly Queue<System.Action> later = new();
    private System.Action ladderLater;
    private System.Action shadowLater;

    private void Update()
    {
        KwSeaHide.Tick(this);

        // one deferred step a frame, which spreads a burst of redraws across ticks
        if (later.Count > 0) KwShipBody.Step("Broadside sea later", later.Dequeue());

        // The poll clock advances only when the view is valid, so a ship whose view was invalid
        // checks on the next frame it becomes valid.
        if (Time.time - polled < Poll || View == null || !View.IsValid()) return;
        polled = Time.time;
        int now = View.GetZDO().GetInt(RevHash, 0);
        if (now != Revision) PatchGuard.Guard.Run("Broadside sea redraw", () => CatchUp(now));
    }

    // the ship as the network now has it, diffed against the held blueprint and redrawn
    private void CatchUp(int now)
    {
        Stopwatch sw = Stopwatch.StartNew();
        KwBlueprint fresh = KwShipData.Unpack(View.GetZDO().GetString("kw_ship", ""));
        // The revision is taken even when unpacking fails, so a bad package is not retried every
        // poll.
        Revision = now;
        if (fresh == null) return;

        double unpacked = sw.Elapsed.TotalMilliseconds;
        KwSeaChanges changes = KwSeaDiff.Into(Blueprint, fresh);
        Redraw(changes, unpacked);
    }

    // a redraw for this machine's own edit, already applied to the held blueprint
    internal void Applied(int revision, KwSeaChanges changes)
    {
        Revision = revision;
        // Zero unpack time, since this machine's own edit needed no unpacking.
        Redraw(changes, 0d);
    }

    // each kind the changes reach redraws its own, then every kind's after step, then the ship itself
    private void Redraw(KwSeaChanges changes, double unpacked)
    {
        // An empty diff leaves the revision counter and Version untouched.
        if (changes.Empty) return;
        Stopwatch sw = Stopwatch.StartNew();

        foreach (KwSeaKind kind in KwSeaKinds.All)
        {
            KwSeaChanges mine = changes.Mine(kind);
            if (!mine.Empty) KwShipBody.Step("Broadside sea redraw " + kind.Name, () => kind.Redraw(this, mine));
        }
        // Every kind's after step runs even when its own changes were empty, since it may depend
        // on other kinds' changes.
        foreach (KwSeaKind kind in KwSeaKinds.All)
            KwShipBody.Step("Broadside sea after " + kind.Name, () => kind.After(this, changes));
        KwShipBody.Step("Broadside sea redraw ship", () => KwSeaRedraw.Common(this, changes));
        // Version counts only redraws that had changes.
        Version++;

        // a slow redraw is logged with how long it and the unpack before it took
        double redrew = sw.Elapsed.TotalMilliseconds;
        // Logged past four milliseconds of redraw plus unpack combined, e.g. 3.1 ms redraw plus
        // 1.2 ms unpack gets logged.
        if (redrew + unpacked > 4) Log.Info(
            $"Broadside: a ship's edit ({changes}) redrawn in {redrew:0.0} ms (unpacked in {unpacked:0.0} ms)");
    }

    /// <summary>
    /// Each delegate is built once and cached, so Later's duplicate check matches it by reference
    /// and the step is queued at most once.
    /// </summary>
    internal System.Action LadderLater => ladderLater ?? (ladderLater = () => KwSeaRedraw.Ladder(this));
    internal System.Action ShadowLater => shadowLater ?? (shadowLater = () => KwSeaRedraw.Shadow(this));

    // a drawing a step defers; queued at most once, run one per frame
    public void Later(System.Action work)
    {
        // The contains check compares delegates, so a fresh lambda each call never counts as a
        // duplicate.
        if (!later.Contains(work)) later.Enqueue(work);
    }

    // the ship's own frame, read off the rigidbody where there is one
    public Vector3 Local(Vector3 world) =>
        Rigid != null ? Quaternion.Inverse(Rigid.rotation) * (world - Rigid.position) : transform.InverseTransformPoint(world);
    public Vector3 LocalWay(Vector3 world) =>
        Rigid != null ? Quaternion.Inverse(Rigid.rotation) * world : transform.InverseTransformDirection(world);
    public Vector3 World(Vector3 local) =>
        Rigid != null ? Rigid.position + Rigid.rotation * local : transform.TransformPoint(local);
    /// <summary>
    /// Unlike World, this uses the drawn transform, where the visuals are.
    /// </summary>
    public Vector3 Drawn(Vector3 local) => transform.TransformPoint(local);
}
