/*
 * Keyframe animation for a part. KwKey holds a time in 0..1 with move, turn and scale vectors and
 * visibility, and KwTrack keeps its keys sorted by time and blends the two that surround a sampled
 * time.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

public readonly struct KwKey
{
    public KwKey(float at, Vector3 move, Vector3 turn, Vector3 scale, bool shown, bool eased)
    {
        At = at;
        Move = move;
        Turn = turn;
        Scale = scale;
        Shown = shown;
        Eased = eased;
    }

    public float At { get; }
    public Vector3 Move { get; }
    public Vector3 Turn { get; }
    public Vector3 Scale { get; }
    public bool Shown { get; }
    public bool Eased { get; }

    public KwKey Toward(KwKey next, float t)
    {
        // The easing is chosen by the later key, while the time itself always blends linearly.
        float eased = next.Eased ? Mathf.SmoothStep(0f, 1f, t) : t;
        return new KwKey(
            Mathf.Lerp(At, next.At, t),
            Vector3.Lerp(Move, next.Move, eased),
            Vector3.Lerp(Turn, next.Turn, eased),
            Vector3.Lerp(Scale, next.Scale, eased),
            Shown,
            true);
    }

    public static readonly KwKey Rest = new(0f, Vector3.zero, Vector3.zero, Vector3.one, true, true);
}

public sealed class KwTrack
{
    private readonly List<KwKey> keys = new();

    public IReadOnlyList<KwKey> Keys => keys;

    public KwTrack Key(float at, Vector3 move = default, Vector3 turn = default,
        Vector3? scale = null, bool shown = true, bool eased = true)
    {
        // Times are clamped to 0..1, and a key with a time equal to an existing one goes after it,
        // so such keys keep the order they were added in.
        KwKey key = new(Mathf.Clamp01(at), move, turn, scale ?? Vector3.one, shown, eased);
        int index = keys.Count;
        while (index > 0 && keys[index - 1].At > key.At)
            index--;
        keys.Insert(index, key);
        return this;
    }

    public KwKey Sample(float t)
    {
        if (keys.Count == 0)
            return KwKey.Rest;
        // Before the first key the first key holds, and past the last key the last one holds.
        if (t < keys[0].At)
            return keys[0];
        for (int i = 1; i < keys.Count; i++)
        {
            // Searches for the first key later than t: with keys at 0.2 and 0.6 and t 0.5, the
            // blend is (0.5 - 0.2) / 0.4 = 0.75.
            if (t >= keys[i].At)
                continue;
            KwKey before = keys[i - 1];
            KwKey after = keys[i];
            float span = Mathf.Max(1e-5f, after.At - before.At);
            return before.Toward(after, (t - before.At) / span);
        }
        return keys[keys.Count - 1];
    }
}
