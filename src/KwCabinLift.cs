using System;
using System.Collections.Generic;
using UnityEngine;

namespace Broadside {
  /// One move a cabin's roof edit makes to another thing: moved to a new
  /// position, or taken away. `Taken` when it is taken away.
  public sealed class KwStackMove {
    public KwStackMove(KwStackPart part, Vector3 position, string text) {
      Part = part;
      Position = position;
      Text = text;
    }
    public KwStackPart Part { get; }
    public Vector3 Position { get; }
    public string Text { get; }
    /// <summary>
    /// A move with no text means the part is taken away, and its position stays where it was.
    /// </summary>
    public bool Taken => Text == null;
    public Vector3 Shift => Position - Part.Position;
    public static KwStackMove Taking(KwStackPart part) =>
      new KwStackMove(part, part.Position, null);
  }

  /// The lift each cabin in a stack would have after an edit, gathered into
  /// one block for the dialog to read: a cabin on a changed one is rebased on
  /// its new roof, and a cabin on one that goes is taken with it.
  public sealed class KwCabinLift {
    private readonly Dictionary<KwStackPart, KwCabinAt> now = new Dictionary<KwStackPart, KwCabinAt>();
    private readonly HashSet<KwStackPart> gone = new HashSet<KwStackPart>();

    private KwCabinLift(List<KwStackPart> parts) {
      Parts = parts;
      Cabins = parts.FindAll(part => part.Cabin != null);
      // Cabins are sorted lowest first so a cabin below is settled before any cabin standing on it
      // is read.
      Cabins.Sort((a, b) => a.At.Floor.CompareTo(b.At.Floor));
    }

    public List<KwStackPart> Parts { get; }
    /// The cabins among `Parts`, lowest first.
    public List<KwStackPart> Cabins { get; }
    /// What each cabin will be after the edit.
    public IReadOnlyDictionary<KwStackPart, KwCabinAt> Now => now;
    /// What happens to each thing carried or taken away.
    public List<KwStackMove> Moves { get; } = new List<KwStackMove>();
    /// The cabins moved or resized because of what is under them.
    public List<KwStackPart> Carried { get; } = new List<KwStackPart>();
    /// Of those, the ones whose walls are refitted to the new roof.
    public List<KwStackPart> Refitted { get; } = new List<KwStackPart>();
    /// True when this cabin is taken away with what stands on it.
    public bool Gone(KwStackPart cabin) => gone.Contains(cabin);

    private static readonly List<string> None = new List<string>();

    /// Read off `parts`, with the planned specs of the cabins being edited.
    public static KwCabinLift Edit(List<KwStackPart> parts,
                                   Dictionary<KwStackPart, KwCabinSpec> planned,
                                   ICollection<string> typed) {
      var lift = new KwCabinLift(parts);
      // Each cabin reads its settled base from now, so this loop relies on the lowest-first order.
      foreach (var cabin in lift.Cabins) lift.Carry(cabin, planned, typed);
      KwStackRiders.Follow(lift);
      return lift;
    }

    /// What goes with one cabin taken away: every cabin standing on one that
    /// goes, transitively, and what rides on them. The cabin taken itself is
    /// not among the parts returned.
    public static List<KwStackPart> Removal(List<KwStackPart> parts,
                                            KwStackPart cabin) {
      var lift = new KwCabinLift(parts);
      // The cabin removed is put in gone but gets no move, so it is left out of the parts
      // returned.
      lift.gone.Add(cabin);
      foreach (var above in lift.Cabins) {
        var under = KwCabinStack.Under(above, lift.Cabins);
        // Because cabins are taken lowest first, a cabin taken here makes the cabins above it go
        // in turn.
        if (under != null && lift.gone.Contains(under)) lift.Take(above);
      }
      KwStackRiders.Remove(lift);
      return lift.Moves.ConvertAll(move => move.Part);
    }

    /// What a cabin will be once its own edit and what was done below it
    /// settle: taken with a cabin under it that goes, rebased on one under it
    /// that changes, or else set to its own plan.
    private void Carry(KwStackPart cabin, Dictionary<KwStackPart, KwCabinSpec> planned,
                       ICollection<string> typed) {
      var under = KwCabinStack.Under(cabin, Cabins);
      var edited = planned.TryGetValue(cabin, out var spec);
      var was = cabin.At;
      if (under != null && gone.Contains(under)) {
        Take(cabin);
        return;
      }
      // A changed base takes precedence: the cabin is rebased on its new roof even when it has its
      // own edit.
      if (under != null && now.TryGetValue(under, out var top)) {
        Set(cabin, KwCabinRebase.On(was, KwCabinSizes.Of(edited ? spec : was.Spec),
                                    edited ? typed : None, under.At, top,
                                    out var moved), moved);
      } else if (edited && !new KwCabinAt(spec, was.Frame).Same(was)) {
        now[cabin] = new KwCabinAt(spec, was.Frame);
      }
    }

    /// What this cabin comes to: unchanged, taken away when it can no longer
    /// be built, or moved and possibly refitted to the new roof.
    private void Set(KwStackPart cabin, KwCabinAt set, bool moved) {
      if (set.Same(cabin.At)) return;
      // A rebase that can no longer be built takes the cabin away and does not leave it moved.
      if (set.Spec.Unbuilt != null) Take(cabin);
      else {
        now[cabin] = set;
        Carried.Add(cabin);
        if (moved) Refitted.Add(cabin);
        Moves.Add(new KwStackMove(cabin, set.Frame.Origin, set.Spec.ToString()));
      }
    }

    private void Take(KwStackPart cabin) {
      gone.Add(cabin);
      Moves.Add(KwStackMove.Taking(cabin));
    }

    internal void Add(KwStackMove move) {
      // Only the first move for a part is kept, so a later move cannot override a cabin already
      // carried or taken.
      if (move != null && !Moves.Exists(m => m.Part == move.Part)) Moves.Add(move);
    }
  }
}
