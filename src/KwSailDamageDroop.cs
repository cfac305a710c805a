using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Broadside;

/// <summary>Bends a hurt sail's cloth: each group of points is moved from where it was placed by an offset worked out once from its rest placement, with a slight sway over time.</summary>
public sealed class KwSailDamageDroop : IKwClothBend
{
    /// The angle the loose end of the head swings down through.
    private const float Hang = 1.2566371f;
    /// How far the head sags between two lashings still there, as a fraction of the gap between them.
    private const float Sag = 0.35f;
    /// How far the cloth folds back, as a fraction of how far the head has moved.
    private const float Fold = 0.18f;

    private readonly KwSailLayout s;
    private readonly KwSailHurt hurt;
    /// The way each group of points moves, worked out once: what goes into it depends on its own rest placement, nothing else.
    private readonly Dictionary<KwSailPoint[], Vector3[]> moves = new Dictionary<KwSailPoint[], Vector3[]>();

    public KwSailDamageDroop(KwSailLayout s, KwSailHurt hurt)
    {
        this.s = s;
        this.hurt = hurt;
    }

    public void Bend(KwSailPoint[] points, Vector3[] placed)
    {
        if (!moves.TryGetValue(points, out Vector3[] moved))
        {
            // More than four groups empties the cache, so it cannot grow without limit.
            if (moves.Count > 4) moves.Clear();
            moves[points] = moved = Moves(points);
        }
        // A sway of ±5% at about 1.7 radians a second, the same for every point of the sail.
        float lag = 1f + 0.05f * Mathf.Sin(Time.time * 1.7f);
        for (int i = 0; i < placed.Length && i < moved.Length; i++)
            placed[i] += moved[i] * lag;
    }

    private Vector3[] Moves(KwSailPoint[] points)
    {
        float span = 0.2f;
        // The span is the deepest rest point's reach down the sail, never less than 0.2; it scales
        // the fade and the fall.
        foreach (KwSailPoint point in points) span = Mathf.Max(span, s.Square ? -KwMesh.ToKit(point.Rest).z : KwMesh.ToKit(point.Rest).z);
        Vector3[] moved = new Vector3[points.Length];
        for (int i = 0; i < points.Length; i++) moved[i] = KwMesh.ToUnity(Move(s, hurt, KwMesh.ToKit(points[i].Rest), span));
        return moved;
    }

    /// How far a point at this kit placement is moved, in kit space, for how the sail is hurt; nothing while it is not bent.
    public static Vector3 Move(KwSailLayout s, KwSailHurt hurt, Vector3 kit, float shown)
    {
        if (!hurt.Bent) return Vector3.zero;
        return s.Square ? Square(s, hurt, kit, shown) : KwSailDroopAlong.Move(s, hurt, kit, shown);
    }

    /// A square sail: the head follows its lashings, and the move fades out towards the foot with a fold back along the way.
    private static Vector3 Square(KwSailLayout s, KwSailHurt hurt, Vector3 kit, float shown)
    {
        Vector2 head = Head(s, hurt.Lashings, kit.y, shown);
        float fore = Mathf.Max(0f, -kit.z);
        // Full movement at the head fading to none at the deepest point; with shown 2, a point 1
        // down moves half as far.
        float into = Mathf.Clamp01(1f - fore / Mathf.Max(shown, 0.2f));
        // The fold goes back and forth one and a half times down the sail, its size set by how far
        // the head moved.
        return new Vector3(head.magnitude * Fold * Mathf.Sin(3f * Mathf.PI * fore / Mathf.Max(shown, 0.2f)) * into, head.x * into, head.y * into);
    }

    /// How far a point at this position along the head moves sideways (x) and how far it falls (y), given which lashings are gone.
    public static Vector2 Head(KwSailLayout s, bool[] gone, float y, float shown)
    {
        int n = gone.Length;
        // With no lashings, or none gone, the head stays where it is.
        if (n == 0 || System.Array.IndexOf(gone, true) < 0) return Vector2.zero;
        // With every lashing gone the whole head falls three quarters of the shown depth.
        if (System.Array.IndexOf(gone, false) < 0) return new Vector2(0f, -0.75f * shown);
        float spacing = s.Width / n;
        // Lashings sit at the centres of n equal cells across the width; with width 3 and n 3 they
        // are at −1, 0 and 1.
        float near = -s.Width / 2f + 0.5f * spacing;
        float far = s.Width / 2f - 0.5f * spacing;
        // A point beyond an outer lashing that still holds does not move.
        if (y <= near && !gone[0] || y >= far && !gone[n - 1]) return Vector2.zero;
        float? left = null, right = null;
        for (int i = 0; i < n; i++)
        {
            float at = near + i * spacing;
            if (!gone[i] && at <= y) left = at;
            if (!gone[i] && at >= y && right == null) right = at;
        }
        return Between(left, right, y, spacing);
    }

    /// Between two lashings still there the head sags along a sine where a gap lies between them; past the last one still there it swings down about it.
    private static Vector2 Between(float? left, float? right, float y, float spacing)
    {
        if (left != null && right != null)
        {
            float span = right.Value - left.Value;
            // Neighbours one spacing apart have nothing gone between them, so nothing sags; the
            // 1.01 allows for rounding.
            return span <= spacing * 1.01f ? Vector2.zero : new Vector2(0f, -Sag * span * Mathf.Sin(Mathf.PI * (y - left.Value) / span));
        }

        // Only one side still holds here; it is the pivot the loose end swings down about.
        float anchor = left ?? right.Value, d = Mathf.Abs(y - anchor);
        return new Vector2((left != null ? -1f : 1f) * d * (1f - Mathf.Cos(Hang)), -d * Mathf.Sin(Hang));
    }
}
