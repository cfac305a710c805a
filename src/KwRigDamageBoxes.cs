using UnityEngine;

namespace Broadside;

/// <summary>One stretch of rudder blade, as the water and an incoming shot see it.</summary>
public static class KwRigBlade
{
    /// <summary>Stations the surviving blade is summed at between foot and tip.</summary>
    private const int Steps = 48;

    /// <summary>The planking's board height, so breaks and looks meet at one height.</summary>
    private const float Board = 0.12f;

    /// <summary>Ragged give at a broken rim.</summary>
    private const float Ragged = 0.1f;

    /// <summary>
    /// The box that takes shots and carries the blade, in the rudder's own fitted space, from
    /// the blade's foot up past the fitting's top.
    /// </summary>
    public static (Vector3 middle, Vector3 size) Box(KwRigPiece rudder)
    {
        KwRudderFit fit = rudder.Fit;
        KwRudderSpan span = rudder.Tier.Span(fit, float.MaxValue);
        // The 0.05 added to the longest chord keeps the blade's trailing edge inside the box.
        float length = rudder.Tier.Longest() * span.Chord + 0.05f;
        // The foot along the blade (negative when it reaches below), so the whole stretch feels a hit.
        float foot = Mathf.Min(0f, span.Foot);
        float height = fit.Height + 0.15f * fit.Thick - foot;
        return (new Vector3(-length / 2f, 0f, foot + height / 2f),
            new Vector3(length, Board * Mathf.Max(fit.Thick, span.Thick) + 0.06f, height));
    }

    /// <summary>The blade's rest pose, out of pivot-local space.</summary>
    public static Vector3 Rest(KwRigPiece rudder, Vector3 kit)
    {
        return kit - rudder.Tier.Pivot(rudder.Fit);
    }

    /// <summary>The blade's leading edge's kit position.</summary>
    public static float Fore(KwRigPiece rudder)
    {
        return -0.3f * rudder.Tier.Stock(rudder.Fit);
    }

    /// <summary>Where one chunk has broken the blade back to at one height; null where the chunk misses it.</summary>
    public static float? BrokenAt(KwRigPiece rudder, KwRigMark chunk, float z)
    {
        // A chunk with D of 0.5 or more is a cut, the same threshold Forward, Heights and Left
        // use.
        if (chunk.D >= 0.5f)
        {
            // A cut blade is no blade at all.
            return -(rudder.Tier.Stock(rudder.Fit) + 0.02f);
        }
        // Width is picked per board, so one chunk's reach steps from board to board by a
        // noise-scaled share of C, between 0.75 and 1.25 of it.
        float board = Mathf.Floor(z / Board);
        float wide = chunk.C * (0.75f + 0.5f * KwWearNoise.Hash((int)board, chunk.Seed));
        if (Mathf.Abs(z - chunk.A) > wide)
        {
            return null;
        }
        // The same ragged rim the blade's mesh reads, so steering and mesh agree.
        return chunk.B + Ragged * (KwWearNoise.Hash((int)board, chunk.Seed + 7) - 0.5f);
    }

    /// <summary>The furthest any chunk has broken the blade back to at one height; null where none reaches.</summary>
    public static float? BrokenAt(KwRigPiece rudder, System.Collections.Generic.List<KwRigMark> chunks, float z)
    {
        float? gone = null;
        foreach (KwRigMark chunk in chunks)
        {
            float? at = BrokenAt(rudder, chunk, z);
            // Larger values are further back, so the largest break wins.
            if (at != null && (gone == null || at.Value > gone.Value))
            {
                gone = at;
            }
        }
        return gone;
    }

    /// <summary>Where the blade's forward edge stands now: clear of every chunk, or aft of all of them.</summary>
    public static float Forward(KwRigPiece rudder, System.Collections.Generic.List<KwRigMark> chunks)
    {
        // With no chunks this stays float.MinValue, so callers must give at least one chunk to get
        // a real edge.
        float forward = float.MinValue;
        foreach (KwRigMark chunk in chunks)
        {
            forward = Mathf.Max(forward, chunk.D >= 0.5f
                ? -(rudder.Tier.Stock(rudder.Fit) + 0.02f) : chunk.B + 0.05f);
        }
        return forward;
    }

    /// <summary>Every height where the broken edge meets, changes, or clears a chunk's shoulder, ascending.</summary>
    public static System.Collections.Generic.List<float> Heights(KwRigPiece rudder, System.Collections.Generic.List<KwRigMark> chunks)
    {
        // Every board edge and both shoulders, ascending, so the faceted rim can set each one.
        System.Collections.Generic.List<float> ats = new System.Collections.Generic.List<float>();
        foreach (KwRigMark chunk in chunks)
        {
            if (chunk.D >= 0.5f)
            {
                continue;
            }
            // Boards are walked out to 1.3 times C either side, past the widest reach of 1.25
            // times C.
            for (int i = Mathf.FloorToInt((chunk.A - 1.3f * chunk.C) / Board);
                i * Board < chunk.A + 1.3f * chunk.C; i++)
            {
                float wide = chunk.C * (0.75f + 0.5f * KwWearNoise.Hash(i, chunk.Seed));
                ats.AddRange(new[] { i * Board, (i + 1) * Board, chunk.A - wide, chunk.A + wide });
            }
        }
        // The list is sorted but not deduplicated; shared board edges appear more than once.
        ats.Sort();
        return ats;
    }

    /// <summary>How much of the blade is left: all of it unbroken, none when cut, a share where chunks are gone.</summary>
    public static float Left(KwRigPiece rudder, System.Collections.Generic.List<KwRigMark> chunks)
    {
        if (chunks.Count == 0 || rudder.Tier == null)
        {
            return 1f;
        }
        if (chunks.Exists(c => c.D >= 0.5f))
        {
            // A cut anywhere takes off the whole blade.
            return 0f;
        }
        // The area kept against the area the whole blade has, summed at the same stations.
        KwRudderSpan span = rudder.Tier.Span(rudder.Fit, float.MaxValue);
        float fore = Fore(rudder);
        float step = (span.Tip - span.Foot) / Steps;
        float intact = 0f;
        float kept = 0f;
        for (int i = 0; i < Steps; i++)
        {
            // Midpoint sampling: with 48 steps over a 2.4 span each station sits 0.025 into its
            // 0.05 slice.
            float z = span.Foot + (i + 0.5f) * step;
            float aft = -span.AftAt(z);
            float mine = Mathf.Max(0f, fore - aft);
            float? gone = BrokenAt(rudder, chunks, z);
            intact += mine;
            // A break can take away no more than the blade had at that height and never adds to
            // it.
            kept += gone != null ? Mathf.Clamp(fore - gone.Value, 0f, mine) : mine;
        }
        // A blade with no area is counted as whole.
        return intact > 0f ? kept / intact : 1f;
    }
}

/// <summary>Remembers which rig frame one collider reports hits for.</summary>
public sealed class KwRigHitFrame : MonoBehaviour
{
    /// <summary>The transform recorded for this collider's rig container.</summary>
    public Transform Frame;

    /// <summary>The rig container for a collider, whether the record is direct or by parentage.</summary>
    public static Transform Of(Collider collider)
    {
        if (collider == null)
        {
            return null;
        }
        KwRigHitFrame direct = collider.GetComponent<KwRigHitFrame>();
        if (direct != null)
        {
            return direct.Frame;
        }
        // Without a direct record, a collider under a blade child of a rudder is routed to the
        // blade; anything else gives null.
        for (Transform root = collider.transform; root != null; root = root.parent)
        {
            // A rudder's blade is its own frame.
            if (root.name == "blade" && root.parent != null && root.parent.name == "rudder")
            {
                return root;
            }
        }
        return null;
    }
}

/// <summary>Builds hittable boxes for one posed rigging piece.</summary>
public static class KwRigDamageBoxes
{
    /// <summary>Extra radius around each spar's hit capsule.</summary>
    private const float Margin = 0.03f;

    /// <summary>The layer every rigging collider sits on, which is what lets a shot see it.</summary>
    public static int Layer
    {
        get
        {
            // The lookup is cached after the first call; a missing layer gives -1 and is looked up
            // again each time.
            return layer < 0 ? layer = LayerMask.NameToLayer("hitbox") : layer;
        }
    }
    /// <summary>The cached hitbox layer, looked up by name once.</summary>
    private static int layer = -1;

    /// <summary>A container at one pose in the ship's space, for a piece's primitives to hang off.</summary>
    public static Transform Holder(Transform parent, string name, Vector3 at, Quaternion turn)
    {
        GameObject go = new GameObject(name) { layer = Layer };
        Transform t = go.transform;
        t.SetParent(parent, false);
        t.SetLocalPositionAndRotation(at, turn);
        return t;
    }

    /// <summary>A capsule hit box along one spar.</summary>
    public static CapsuleCollider Spar(Transform frame, KwRigSpar spar, string kind, int piece, int part = -1)
    {
        Transform holder = Holder(frame, "hit_" + kind + part, Vector3.zero, Quaternion.identity);
        CapsuleCollider capsule = holder.gameObject.AddComponent<CapsuleCollider>();
        Size(capsule, spar);
        Tagged(holder.gameObject, frame, kind, piece, part);
        return capsule;
    }

    /// <summary>Sizes a capsule to one pole's posed line and tapered radius; shared with the damage that shortens them.</summary>
    public static void Size(CapsuleCollider capsule, KwRigSpar spar)
    {
        Transform t = capsule.transform;
        t.SetLocalPositionAndRotation(KwMesh.ToUnity((spar.A + spar.C) / 2f), Turned(KwMesh.ToUnity(spar.Axis)));
        // The widest round the taper has: a capsule can only ever be round, so it is sized to it.
        float radius = Mathf.Max(spar.R0, spar.R1, spar.RMid) + Margin;
        // A capsule's height includes both end caps, so the radius is added at each end to cover
        // the full spar length.
        float height = spar.Length + 2f * radius;
        // Direction 2 lines the capsule up with its local z, the axis Turned points along the
        // spar.
        capsule.direction = 2;
        capsule.radius = radius;
        capsule.height = height;
    }

    /// <summary>A rotation facing a direction, with its up axis standing clear of that one.</summary>
    public static Quaternion Turned(Vector3 way)
    {
        // Near-vertical axes take forward as up, since up along the look direction leaves the
        // rotation undefined.
        return Quaternion.LookRotation(way, Mathf.Abs(way.normalized.y) > 0.9f ? Vector3.forward : Vector3.up);
    }

    /// <summary>
    /// One box for an unshaped piece, measured in the rigging's own space; the size may be
    /// signed, and only its extent goes onto the collider.
    /// </summary>
    public static BoxCollider Box(Transform frame, Vector3 middle, Vector3 size,
        string kind, int piece, int part = -1)
    {
        Transform holder = Holder(frame, "hit_" + kind + part, Vector3.zero, Quaternion.identity);
        BoxCollider box = holder.gameObject.AddComponent<BoxCollider>();
        Place(box, middle, size);
        Tagged(holder.gameObject, frame, kind, piece, part);
        return box;
    }

    /// <summary>Turns one rigging-space middle and signed size onto a box at ship pose.</summary>
    public static void Place(BoxCollider box, Vector3 middle, Vector3 size)
    {
        box.center = KwMesh.ToUnity(middle);
        // Kit axes onto the collider's axes, always positive.
        box.size = new Vector3(Mathf.Abs(size.y), Mathf.Abs(size.z), Mathf.Abs(size.x));
    }

    /// <summary>Gives a hit box its tag and frame back-pointer.</summary>
    private static void Tagged(GameObject go, Transform frame, string kind, int piece, int part)
    {
        KwShipHitRouter.Tag(go, kind, piece, part);
        go.AddComponent<KwRigHitFrame>().Frame = frame;
    }

    /// <summary>A square sail's hit box at one set share, in rigging space: its drop and belly.</summary>
    public static (Vector3 middle, Vector3 size) Square(KwSailLayout s, float f = 1f)
    {
        // Height is never below 0.35 and the belly is measured at no less than 0.1 of height, so a
        // furled sail still has a box.
        float height = Mathf.Max(f * s.Height + 0.6f * s.Bags(f), 0.35f);
        float belly = s.BellyAt(Mathf.Max(f * s.Height, 0.1f)) + 0.2f;
        return (s.ClothOrigin + new Vector3(belly / 2f - 0.1f, 0f, -height / 2f),
            new Vector3(belly, s.Width, height));
    }

    /// <summary>A fore-and-aft sail's hit box at one set share, in rigging space: its length and belly.</summary>
    public static (Vector3 middle, Vector3 size) Along(KwSailLayout s, float f = 1f)
    {
        // Length is kept at 0.3 or more so a furled sail still takes shots.
        float length = Mathf.Max(s.Bundle(f) + f * s.Height, 0.3f);
        float belly = s.BellyAt(Mathf.Max(f * s.Height, 0.1f)) * 0.8f + 0.2f;
        return (s.ClothOrigin + new Vector3(-s.Width / 2f, belly / 2f - 0.1f, length / 2f),
            new Vector3(s.Width, belly, length));
    }
}
