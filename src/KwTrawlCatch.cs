/*
 * Advances a winch's catch by a span of seconds. It first decides and stores a fare state in
 * priority order: full at 12 fish, then snagged, no fish, too slow, too fast, and trawling
 * otherwise. Slack, trawling and lifting all add fractional progress toward the next fish, which
 * is held in the ZDO.
 */
using UnityEngine;

namespace Broadside;

/// <summary>What the net gathers at the winch over a span of time.</summary>
public static class KwTrawlCatch
{
    const int Full = 12;
    const float Slowest = 1.5f;
    const float Quickest = 4.5f;
    const float Seconds = 30f;

    public static void Step(ZDO zdo, KwTrawlWinch winch, float seconds)
    {
        var count = KwTrawlState.Count(zdo);
        var biome = KwTrawlSea.Biome(winch.Tow.At);
        var fare = Fare(count, winch.Tow.Snagged, KwTrawlFish.Has(biome), winch.Speed);
        KwTrawlState.Fares(zdo, fare);

        var share = Fishing(fare) ? KwTrawlTune.Share(winch.Speed) : 0f;
        if (share <= 0f) return;
        // Each full share adds 1 per 30 s. For example, a share of 1 over 3 s adds 0.1. At most
        // one fish lands per call, and the clamp drops anything above 1; if Pick returns null, the
        // part stays at 1.
        var part = zdo.GetFloat(KwTrawlState.PartHash, 0f) + share * seconds / Seconds;
        if (part >= 1f)
        {
            var name = KwTrawlFish.Pick(biome, Random.value);
            if (name != null) { KwTrawlState.Add(zdo, name); part -= 1f; }
        }
        zdo.Set(KwTrawlState.PartHash, Mathf.Clamp01(part));
    }

    public static KwTrawlFare Fare(int count, bool snagged, bool fishHere, float speed)
    {
        if (count >= Full) return KwTrawlFare.Full;
        if (snagged) return KwTrawlFare.Snagged;
        if (!fishHere) return KwTrawlFare.NoFish;
        if (speed < Slowest) return KwTrawlFare.Slack;
        if (speed > Quickest) return KwTrawlFare.Lifting;
        return KwTrawlFare.Trawling;
    }

    static bool Fishing(KwTrawlFare fare) =>
        fare == KwTrawlFare.Slack || fare == KwTrawlFare.Trawling || fare == KwTrawlFare.Lifting;
}
