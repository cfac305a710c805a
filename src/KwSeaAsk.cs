using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    /// Sending a change to a ship at sea, and dealing with the answer.
    ///
    /// One change at a time: a second one would be worked out against a ship that might no longer be the one it was about. The answer carries what was paid for and what came back.
    public static class KwSeaAsk
    {
        const float Wait = 6f;
        const float Remember = 60f;
        static readonly Dictionary<int, (KwSeaEdit, float)> asked = new Dictionary<int, (KwSeaEdit, float)>();
        static float lastSent = -100f;

        /// <summary>
        /// Waiting needs both an unanswered ask and a send under 6 seconds ago; past that a new
        /// send is let through.
        /// </summary>
        public static bool Waiting => Time.time - lastSent < Wait && asked.Count > 0;

        /// Asks a ship to make a change to itself, having first checked that it may.
        public static bool Send(Player player, KwSeaShip ship, KwSeaEdit edit, Vector3 shipPoint)
        {
            // While one ask is outstanding no rule check is run; the wait message is returned
            // instead.
            string why = Waiting ? "Wait for the last change to the ship" : KwSeaRules.Why(player, ship, ship.World(shipPoint));
            if (why == null && !player.NoCostCheat() && !Free(ship))
            {
                // Checked against the same count the answer is charged by, so a change the player
                // can't pay for is never sent.
                string missing = KwBpCost.Missing(player, KwSeaCost.Paid(Tried(ship, edit)));
                why = missing != null ? "That needs " + missing : null;
            }
            if (why != null) return Say(player, why);

            // Stale asks are pruned only on send.
            Forget();
            // The token matches the answer to this ask; an answer with an unknown or expired token
            // does nothing.
            int token = Random.Range(1, int.MaxValue);
            asked[token] = (edit, Time.time);
            lastSent = Time.time;
            ship.View.InvokeRPC("KW_SeaEdit", edit.Write(), token);
            return true;
        }

        /// What the change would cost on this ship, counted the way the writer counts it, so the number shown is the number charged.
        public static List<(string, int)> Tried(KwSeaShip ship, KwSeaEdit edit)
        {
            KwBlueprint tried = KwSeaApply.Copy(ship.Blueprint);
            KwSeaChanges changes = KwSeaApply.Apply(tried, edit);
            return KwSeaCost.Of(ship, ship.Blueprint, tried, changes);
        }

        /// The answer to a change asked for, with what it cost.
        public static void Answered(KwSeaShip ship, int token, bool ok, string words, ZPackage pkg)
        {
            Player player = Player.m_localPlayer;
            // An answer is only honoured once, since the token is removed here.
            if (!asked.Remove(token) || player == null) return;
            // Clearing lastSent lets the next change go straight away.
            lastSent = -100f;
            if (!ok)
            {
                Say(player, words);
                return;
            }
            var cost = KwSeaCost.Read(pkg);
            if (!Free(ship))
            {
                // The cost comes from the host's answer, not from what was worked out before
                // sending.
                if (!player.NoCostCheat()) KwBpCost.Take(player, KwSeaCost.Paid(cost));
                // Refunds are still given under the no-cost cheat; only the paying is skipped.
                KwSeaCost.Give(player, KwSeaCost.Back(cost));
            }
            Say(player, Words(words, cost, Free(ship)));
        }

        static string Words(string done, List<(string, int)> cost, bool free)
        {
            var paid = KwSeaCost.Paid(cost);
            var back = KwSeaCost.Back(cost);
            string text = string.IsNullOrEmpty(done) ? "Done" : done;
            if (!free && paid.Count > 0) text += "\nUsed " + KwBpCost.Words(paid);
            if (!free && back.Count > 0) text += "\nGot back " + KwBpCost.Words(back);
            return text;
        }

        static bool Free(KwSeaShip ship)
        {
            var piece = ship.GetComponent<Piece>();
            // Free only when the ship's free-build global key is set.
            return piece != null && ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey());
        }

        /// Answers that never came back are let go, or the dictionary keeps growing.
        static void Forget()
        {
            var lost = new List<int>();
            foreach (var pair in asked)
            {
                if (Time.time - pair.Value.Item2 > Remember) lost.Add(pair.Key);
            }
            lost.ForEach(t => asked.Remove(t));
        }

        /// A refusal or an answer is a message in the middle of the screen.
        static bool Say(Player player, string text)
        {
            player.Message(MessageHud.MessageType.Center, text);
            return false;
        }
    }
}
