using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Broadside
{
    /// The handler for an edit request, run by the ship's owner. It checks the
    /// request against the live ship, applies it to the blueprint, has each kind
    /// put its changes into the saved data, writes the blueprint with a new
    /// revision and answers the sender.
    public static class KwSeaOwner
    {
        /// The owner's handling of an edit request: checks it, applies it, writes
        /// the ship's saved data and replies to the sender.
        public static void Edit(KwSeaShip ship, long sender, ZPackage pkg, int token)
        {
            var edit = KwSeaEdit.Read(pkg);
            var reason = Why(ship, edit);
            // A refusal answers with an empty cost list and writes nothing.
            if (reason != null) Answer(ship, sender, token, false, reason, new List<(string, int)>());
            else Apply(ship, edit, sender, token);
        }

        /// The reason to refuse an edit, or null: the owner, the reading, the
        /// revision, then the blueprint's and each reached kind's checks.
        private static string Why(KwSeaShip ship, KwSeaEdit edit)
        {
            if (!ship.IsOwner) return "The ship changed hands: try again";
            if (edit == null) return "That change does not read (is everyone on the same Broadside?)";
            // The edit must match both the revision stored in the ZDO and the ship's own revision,
            // or it is refused as stale.
            if (edit.Revision != ship.View.GetZDO().GetInt(KwSeaShip.RevHash, 0)
                || edit.Revision != ship.Revision)
                return "The ship changed meanwhile: try again";
            string reason = KwSeaApply.Why(ship.Blueprint, edit,
                KwSeaKinds.Owned);
            // The first refusal wins. Later kinds are still visited, but their Check is skipped
            // once a reason is set.
            foreach (var kind in Kinds(ship, edit))
            {
                if (reason == null) reason = kind.Check(ship, edit);
            }
            return reason;
        }

        /// The kinds an edit's changes reach, each as the blueprint had it and as
        /// the edit brings it, once each.
        private static List<KwSeaKind> Kinds(KwSeaShip ship, KwSeaEdit edit)
        {
            var kinds = new List<KwSeaKind>();
            foreach (var part in edit.Parts)
            {
                // An index outside the blueprint has no earlier piece, so only the incoming
                // piece's kind is counted.
                var had = part.Index >= 0 && part.Index < ship.Blueprint.Pieces.Count
                    ? ship.Blueprint.Pieces[part.Index] : null;
                foreach (var piece in new[] { had, part.Piece })
                {
                    var kind = piece == null ? null : KwSeaKinds.Of(piece);
                    if (kind != null && !kinds.Contains(kind)) kinds.Add(kind);
                }
            }
            return kinds;
        }

        private static void Apply(KwSeaShip ship, KwSeaEdit edit, long sender, int token)
        {
            var watch = Stopwatch.StartNew();
            // The copy is taken before Apply changes the blueprint in place, because the cost
            // compares the old blueprint with the new one.
            var keptOld = KwSeaApply.Copy(ship.Blueprint);
            var changes = KwSeaApply.Apply(ship.Blueprint, edit);
            var zdo = ship.View.GetZDO();
            Marks(ship, changes, zdo);
            var cost = KwSeaCost.Of(ship, keptOld, ship.Blueprint, changes);
            var kept = KwShipData.Pack(ship.Blueprint);
            // The new revision is one more than the stored one. When nothing is stored it starts
            // from 0 and becomes 1.
            var revision = zdo.GetInt(KwSeaShip.RevHash, 0) + 1;
            zdo.Set("kw_ship", kept);
            zdo.Set(KwSeaShip.RevHash, revision, false);
            var elapsed = watch.Elapsed.TotalMilliseconds;
            // The sender is answered before the ship's own Applied step runs.
            Answer(ship, sender, token, true, edit.Done, cost);
            ship.Applied(revision, changes);
            Log.Info($"Broadside: a ship's edit ({changes}) applied and written by its "
                + $"owner in {elapsed:0.0} ms, revision {revision}");
        }

        /// Drops the marks of each changed piece whose wood is new (one no kind
        /// owns, or one its kind calls new wood), then hands each kind its own
        /// changes.
        private static void Marks(KwSeaShip ship, KwSeaChanges changes, ZDO zdo)
        {
            var dropped = new HashSet<int>();
            foreach (var change in changes.All)
            {
                var kind = change.Old == null ? null : KwSeaKinds.Of(change.Old);
                // Added pieces keep their marks. A removed or changed piece loses them when no
                // kind owns its old form or its kind reports new wood.
                if (!change.Added && (kind == null || kind.NewWood(change)))
                    dropped.Add(change.Index);
            }
            KwSeaMarks.Drop(zdo, dropped);
            foreach (var kind in KwSeaKinds.All)
            {
                var mine = changes.Mine(kind);
                // Only kinds with changes of their own are stepped, each under its own named step.
                if (!mine.Empty) KwShipBody.Step("Broadside sea owner " + kind.Name,
                    () => kind.Owner(ship, mine, zdo));
            }
        }

        private static void Answer(KwSeaShip ship, long sender, int token, bool ok,
            string words, List<(string, int)> cost)
        {
            var pkg = new ZPackage();
            KwSeaCost.Write(pkg, cost);
            // A null message is sent as an empty string.
            ship.View.InvokeRPC(sender, "KW_SeaEdited", token, ok, words ?? "", pkg);
        }
    }
}
