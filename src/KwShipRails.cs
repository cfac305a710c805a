using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace Broadside;

/// <summary>
/// Broken railing, kept in the ship's ZDO. The RPC "KW_RailMend" runs on the ship owner, the only one who may set the ZDO.
/// It also adds and removes the invisible boxes the cannons hit.
/// </summary>
public sealed class KwShipRails : MonoBehaviour
{
    /// <summary>
    /// The ZDO string uses this key on every peer, so renaming it loses the broken state of ships
    /// already saved.
    /// </summary>
    public const string Key = "kw_rails_broken";
    public static readonly int Hash = Key.GetStableHashCode();
    public const string MendRpc = "KW_RailMend";

    private const float Poll = 0.5f;
    private const float NearPost = 0.3f;
    /// <summary>The most the wall takes from one ball, before a tenth of the ball's energy is added.</summary>
    private const float Takes = 12f;
    /// <summary>Share of the crew a ball costs when it enters the hull.</summary>
    private const float EntryShare = 0.15f;
    /// <summary>Share of the crew a ball costs otherwise.</summary>
    private const float InnerShare = 0.1f;

    private readonly List<KwRailStretch> stretches = new List<KwRailStretch>();
    private readonly List<GameObject> boxes = new List<GameObject>();
    public HashSet<(int Piece, int Part)> Broken { get; private set; } = new HashSet<(int, int)>();
    public int Version { get; private set; }
    private ZNetView view;
    private Rigidbody body;
    private float polled;
    private string text = "";

    public bool AnyBroken => Broken.Count > 0;
    public List<KwRailStretch> Stretches => stretches;
    public KwBlueprint Blueprint { get; private set; }
    public KwKeelLines Keels { get; private set; }

    /// <summary>Builds the invisible boxes when the hull has railing, and registers the mend RPC.</summary>
    public static KwShipRails Add(Transform ship, KwBlueprint blueprint)
    {
        Transform colliders = ship.Find("ship/colliders");
        KwKeelLines keels = KwKeelLines.Of(blueprint);
        List<KwRailStretch> found = KwRailStretches.Of(blueprint, keels);
        if (colliders == null || found.Count == 0) { return null; }

        KwShipRails rails = ship.gameObject.AddComponent<KwShipRails>();
        rails.view = ship.GetComponent<ZNetView>();
        rails.body = ship.GetComponent<Rigidbody>();
        rails.Blueprint = blueprint;
        rails.Keels = keels;
        rails.stretches.AddRange(found);
        rails.Boxes(colliders);
        // Without a valid view the boxes still exist but nothing is read or mended, so every box
        // stays active.
        if (rails.view == null || !rails.view.IsValid()) { return rails; }

        // Registered only when the view is valid, so OnDestroy unregisters under the same test.
        rails.view.Register<int, int>(MendRpc, (_, piece, part) => PatchGuard.Guard.Run("Broadside railing mend", () => rails.Mend(piece, part)));
        rails.Read();
        return rails;
    }

    private void OnDestroy()
    {
        if (view != null && view.IsValid()) { view.Unregister(MendRpc); }
    }

    private void Boxes(Transform colliders)
    {
        GameObject holder = new GameObject("rails") { layer = colliders.gameObject.layer };
        holder.transform.SetParent(colliders, false);
        // The mass is taken before the boxes go in and put back after, so adding colliders does
        // not shift the body's weight or balance.
        KwBodyMass mass = KwBodyMass.Of(body);
        foreach (KwRailStretch stretch in stretches) { boxes.Add(Box(holder.transform, stretch)); }
        mass.Put(body);
    }

    /// <summary>Remakes the railing of the given pieces from the blueprint.</summary>
    public void Refit(ICollection<int> indices)
    {
        // Null when the colliders are missing; Lay then keeps the stretches with null boxes so the
        // two lists stay the same length.
        Transform holder = transform.Find("ship/colliders")?.Find("rails");
        KwBodyMass mass = KwBodyMass.Of(body);
        // Walks backwards because stretches and boxes are removed by index and must stay paired
        // index for index.
        for (int i = stretches.Count - 1; i >= 0; i--)
        {
            if (!indices.Contains(stretches[i].Piece)) { continue; }
            if (boxes[i] != null) { boxes[i].SetActive(false); Destroy(boxes[i]); }
            stretches.RemoveAt(i);
            boxes.RemoveAt(i);
        }
        foreach (int index in indices) { Lay(holder, KwRailStretches.For(index, Blueprint.Pieces[index], Keels)); }
        mass.Put(body);
        // A value Parse never yields, so the Read below cannot match the cached text and always
        // reapplies the boxes to the new stretches.
        text = "\u0001";
        polled = 0f;
        Read();
    }

    private void Lay(Transform holder, List<KwRailStretch> found)
    {
        foreach (KwRailStretch stretch in found)
        {
            stretches.Add(stretch);
            boxes.Add(holder != null ? Box(holder, stretch) : null);
        }
    }

    private static GameObject Box(Transform holder, KwRailStretch s)
    {
        Vector3 along = s.B - s.A;
        // Stretches shorter than 0.05 get no box; the null keeps the slot so boxes[i] still
        // matches stretches[i].
        if (along.magnitude < 0.05f) { return null; }
        GameObject box = new GameObject("rail") { layer = holder.gameObject.layer };
        box.transform.SetParent(holder, false);
        // The box is 0.78 tall and lifted by half that, so it stands on the line from A to B
        // rather than straddling it.
        box.transform.SetLocalPositionAndRotation((s.A + s.B) / 2f + s.Up * 0.39f, Quaternion.LookRotation(along, s.Up));
        box.AddComponent<BoxCollider>().size = new Vector3(0.12f, 0.78f, along.magnitude);
        KwShipHitRouter.Tag(box, "rail", s.Piece, s.Part);
        return box;
    }

    // -----------------------------------------------------------------
    //  Every peer
    // -----------------------------------------------------------------

    private void Update()
    {
        // Reads the ZDO at most twice a second; the string compare in Read makes a quiet poll
        // cheap.
        if (Time.time - polled < Poll) { return; }
        polled = Time.time;
        Read();
    }

    private void Read()
    {
        string raw = view != null && view.IsValid() ? view.GetZDO().GetString(Hash, "") : "";
        // Write sorts, so an unchanged set gives the same string and this skips all the box work.
        if (raw == text) { return; }
        HashSet<(int, int)> now = Parse(raw);
        text = raw;
        Broken = now;
        KwBodyMass mass = KwBodyMass.Of(body);
        for (int i = 0; i < stretches.Count; i++)
        {
            // A broken part's box is switched off so later balls pass through the gap.
            if (boxes[i] != null) { boxes[i].SetActive(!Broken.Contains((stretches[i].Piece, stretches[i].Part))); }
        }
        mass.Put(body);
        // Bumped on each real change so readers can tell the broken set moved without comparing
        // it.
        Version++;
    }

    // -----------------------------------------------------------------
    //  Hits and mending
    // -----------------------------------------------------------------

    /// <summary>Breaks the railing a hit lands on and charges the crew; returns what the wall takes.</summary>
    public static float Take(KwShipHitRouter ship, KwShipHit hit)
    {
        KwShipRails rails = ship.GetComponent<KwShipRails>();
        // Only breaks on the owner, but the wall and crew cost below are worked out on every
        // caller.
        if (rails != null) { rails.Break(hit.Piece, hit.Part, rails.Local(hit.Point)); }

        (float wall, float crew) = Blow(hit.Energy, hit.Entry);
        ship.Health(hit, crew);
        return wall;
    }

    /// <summary>How much of a ball the wall takes, and how much of the crew its landing costs.</summary>
    public static (float Wall, float Crew) Blow(float energy, bool entry) =>
        (Mathf.Min(energy, Takes + energy / 10f), entry ? EntryShare : InnerShare);

    /// <summary>Snaps the boards a hit breaks, on the owner only.</summary>
    private void Break(int piece, int part, Vector3 local)
    {
        if (view == null || !view.IsValid() || !view.IsOwner()) { return; }
        // Parsed from the ZDO, not from Broken, so a change not yet polled is not lost.
        HashSet<(int, int)> broken = Parse(view.GetZDO().GetString(Hash, ""));
        List<int> snapped = Breaks(stretches, piece, part, local);
        if (snapped.Count == 0) { return; }
        snapped.ForEach(p => broken.Add((piece, p)));
        view.GetZDO().Set(Hash, Write(broken));
        Read();
    }

    /// <summary>
    /// The board hit, and its neighbour along the run when the hit lands near the post they share. Nothing when the board is not railing.
    /// </summary>
    public static List<int> Breaks(List<KwRailStretch> stretches, int piece, int part, Vector3 local)
    {
        int at = stretches.FindIndex(s => s.Piece == piece && s.Part == part);
        if (at < 0) { return new List<int>(); }
        KwRailStretch here = stretches[at];
        List<int> parts = new List<int> { part };

        float span = (here.B - here.A).magnitude;
        // Distance of the hit along the board from A; a board under 0.01 long counts every hit as
        // at A.
        float offset = span > 0.01f ? Vector3.Dot(local - here.A, (here.B - here.A) / span) : 0f;
        bool onA = offset < NearPost;
        bool onB = offset > span - NearPost;
        // The neighbour is the next index on the run when near B, the one before otherwise; it is
        // added only if it exists on this piece.
        int past = KwRailStretches.Part(here.Run, here.Index + (onB ? 1 : -1));
        if ((onA || onB) && stretches.Exists(o => o.Piece == piece && o.Part == past))
        {
            parts.Add(past);
        }
        return parts;
    }

    /// <summary>Where a world point lies in the ship's own space.</summary>
    private Vector3 Local(Vector3 world) =>
        body != null ? Quaternion.Inverse(body.rotation) * (world - body.position) : transform.InverseTransformPoint(world);

    /// <summary>Runs on the owner, who alone sets the ZDO.</summary>
    private void Mend(int piece, int part)
    {
        if (view == null || !view.IsValid() || !view.IsOwner()) { return; }
        HashSet<(int, int)> broken = Parse(view.GetZDO().GetString(Hash, ""));
        // Nothing is written when the part was not broken, so a repeated or late mend costs no ZDO
        // change.
        if (!broken.Remove((piece, part))) { return; }
        view.GetZDO().Set(Hash, Write(broken));
        Read();
    }

    /// <summary>"3:16;3:17". Sorted, so the same set is always the same string and the read can skip when nothing moved.</summary>
    public static HashSet<(int, int)> Parse(string text)
    {
        HashSet<(int, int)> broken = new HashSet<(int, int)>();
        // Empty or null text gives an empty set; malformed pairs are dropped instead of throwing.
        foreach (string pair in (text ?? "").Split(';'))
        {
            string[] bits = pair.Split(':');
            if (bits.Length == 2 && int.TryParse(bits[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int piece)
                && int.TryParse(bits[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int part))
            {
                broken.Add((piece, part));
            }
        }
        return broken;
    }

    public static string Write(HashSet<(int, int)> broken)
    {
        List<(int, int)> sorted = new List<(int, int)>(broken);
        // Tuples sort by piece then part, giving "3:16;3:17" for {(3,17),(3,16)}.
        sorted.Sort();
        StringBuilder text = new StringBuilder();
        foreach ((int piece, int part) in sorted)
        {
            text.Append(text.Length > 0 ? ";" : "").Append(piece.ToString(CultureInfo.InvariantCulture))
                .Append(':').Append(part.ToString(CultureInfo.InvariantCulture));
        }
        return text.ToString();
    }
}
