using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Broadside;

// The asks going out: when a gun's reload is short, the ship's piles are asked over the
// network for what is missing.
//
// One round at a time per gun: the round is over once every ask has been answered or
// its patience has run out. Asks that never get an answer are swept out after a while,
// and a late answer to a swept ask is refused, so nothing is ever credited twice.
public static class KwPileAsk
{
    /// <summary>
    /// Patience is the seconds a round waits for answers. Linger is the extra time before Tick
    /// closes it, and Forget is how long an unanswered ask is kept. An ask sent at 0 s: the round
    /// stops waiting at 1.5 s, is closed by Tick after 6.5 s, and its ask is dropped after 60 s.
    /// </summary>
    public const float Patience = 1.5f;
    public const float QuietFor = 10f;
    private const float Linger = 5f;
    private const float Forget = 60f;

    private sealed class Round
    {
        public float Until;
        public int Out;
    }

    private static readonly Dictionary<KwArm, Round> rounds = new();

    // Id to (round, pile, item, amount asked, when) over every ask not yet answered. An
    // answer is clamped by its own ask's amount, and the time lets a forgotten ask be
    // told apart from a slow one.
    private static readonly Dictionary<int, (Round round, KwPile pile, string item, int amount, float asked)> asks = new();

    private static int lastId;

    // The ship a gun stands on: null when there is none, and then there are no piles
    // to ask.
    public static KwShipRiders ShipOf(KwArm arm)
    {
        var on = arm.GetComponent<KwShipRider>();
        return on == null ? null : on.On;
    }

    // Asks the ship's piles for whatever the guns want that they cannot reach, and
    // nothing if a round is already out or there is nothing short. True while a round
    // is out.
    public static bool Asking(KwArm arm, Player captain, KwShipRiders ship, int kind)
    {
        if (rounds.TryGetValue(arm, out var open))
        {
            // Still owed answers and still within patience.
            if (open.Out > 0 && Time.time < open.Until) return true;
            // A finished or timed-out round is closed, and this call asks for nothing. The next
            // call may start a new round.
            Close(arm);
            return false;
        }
        if (ship == null) return false;

        var plan = KwPileStore.Plan(ship, captain);
        if (KwArmReload.Pay(arm.Def, plan, kind, out _) < 0 || plan.Asks.Count == 0) return false;

        Send(arm, plan.Asks);
        return true;
    }

    // Ends a gun's round; piles still owing an answer after its patience rest a while.
    public static void Close(KwArm arm)
    {
        if (!rounds.TryGetValue(arm, out var round)) return;
        rounds.Remove(arm);
        // Piles only rest when answers are still owed and patience has passed.
        if (round.Out <= 0 || Time.time < round.Until) return;

        // ReferenceEquals picks only this round's asks. Earlier rounds of the same gun are
        // separate objects.
        foreach (var (owner, pile, _, _, _) in asks.Values)
            if (ReferenceEquals(owner, round) && pile != null)
                pile.QuietUntil = Time.time + QuietFor;
    }

    // One pile's answer: what it gave, never more than was asked of it. Late answers
    // count too, as long as their ask has not been swept.
    public static void Answered(KwPile pile, int id, string item, int amount)
    {
        // Id, pile and item must all match. A swept or unknown id credits nothing.
        if (!asks.TryGetValue(id, out var ask) || ask.pile != pile || ask.item != item) return;

        // Removed before crediting, so a repeated answer finds no ask.
        asks.Remove(id);
        // A reply of 15 to an ask of 10 credits 10. A negative reply credits nothing.
        KwPileCredit.Add(item, Mathf.Clamp(amount, 0, ask.amount));
        // Once the round is closed, nothing reads this count again.
        ask.round.Out--;
        pile.QuietUntil = 0f;
    }

    // Closes rounds that have lingered past their patience, lets forgotten asks go, and
    // hands the credit over once no round is open.
    public static void Tick()
    {
        if (rounds.Count > 0) Drop();
        // Sweeps at most once a second.
        if (asks.Count > 0 && Time.time > swept + 1f) Sweep();
        // Credit is handed over only with no round open, so guns can still spend it mid-round.
        if (rounds.Count == 0) KwPileCredit.Flush();
    }

    private static void Send(KwArm arm, List<(KwPile pile, string item, int amount)> wanted)
    {
        var round = new Round { Until = Time.time + Patience };

        foreach (var (pile, item, amount) in wanted)
        {
            // Ids start at 1 and only increase.
            var id = ++lastId;
            // The send time lets Sweep find asks older than Forget.
            asks[id] = (round, pile, item, amount, Time.time);
            pile.Net.InvokeRPC("BS_Pile_Take", id, item, amount);
            round.Out++;
        }

        rounds[arm] = round;
    }

    private static readonly List<KwArm> stale = new();
    private static readonly List<int> old = new();

    private static void Drop()
    {
        stale.Clear();
        foreach (var pair in rounds)
            if (Time.time > pair.Value.Until + Linger) stale.Add(pair.Key);
        foreach (var arm in stale) Close(arm);
    }

    // The asks that never got an answer: withdrawn rather than answered, so a late reply
    // is refused.
    private static float swept;
    private static void Sweep()
    {
        swept = Time.time;
        old.Clear();
        foreach (var pair in asks)
            if (Time.time > pair.Value.asked + Forget) old.Add(pair.Key);
        foreach (var id in old) asks.Remove(id);
    }
}
