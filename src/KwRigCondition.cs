using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace Broadside
{
  /**
   * What the wounds say about the rig, indexed by piece, mark and sail.
   * Masts fall and sails go ragged and holed; bowsprits snap; the rudder
   * loses its weathers and then lets go. The tree only tells where each
   * wound is in the wood.
   */
  public sealed class KwRigCondition
  {
    /// <summary>
    /// Keyed by Key(piece, part), so every spar of a piece keeps its own notch list.
    /// </summary>
    readonly Dictionary<long, List<KwRigMark>> notches =
      new Dictionary<long, List<KwRigMark>>();
    /// <summary>
    /// Keyed by Key(piece, sail); one list per sail.
    /// </summary>
    readonly Dictionary<long, List<KwRigMark>> holes =
      new Dictionary<long, List<KwRigMark>>();
    readonly Dictionary<int, List<KwRigMark>> chips =
      new Dictionary<int, List<KwRigMark>>();
    readonly Dictionary<int, List<KwRigMark>> chunks =
      new Dictionary<int, List<KwRigMark>>();
    /// <summary>
    /// One fall per piece; a later fall mark replaces the earlier one.
    /// </summary>
    readonly Dictionary<int, KwRigMark> falls =
      new Dictionary<int, KwRigMark>();

    /** Per sail, read once and kept */
    readonly Dictionary<long, KwSailHurt> sails =
      new Dictionary<long, KwSailHurt>();

    /// <summary>
    /// Stays true only until the first mark is added; Working returns full drive while it holds.
    /// </summary>
    public bool Whole { get; private set; } = true;

    /// <summary>
    /// Every mark in the order added, which is the order Key(piece, types) reports them in.
    /// </summary>
    readonly List<KwRigMark> all = new List<KwRigMark>();

    KwRigCondition(KwRigParts parts)
    {
      Parts = parts;
    }

    public KwRigParts Parts { get; }

    /// <summary>
    /// Marks go in list order, so a later fall for the same piece wins.
    /// </summary>
    public static KwRigCondition Of(KwRigParts parts, List<KwRigMark> marks)
    {
      var condition = new KwRigCondition(parts);
      foreach (var mark in marks)
      {
        condition.Add(mark);
      }
      return condition;
    }

    /**
    * A text key of a piece's marks of the given types, in the order they
    * were added.
    */
    public string Key(int piece, string types)
    {
      var key = new StringBuilder();
      foreach (var mark in all)
      {
        // Types is a set of type letters, such as "nh" for notches and holes.
        if (mark.Piece == piece && types.IndexOf(mark.Type) >= 0)
        {
          key.Append(mark).Append(';');
        }
      }
      return key.ToString();
    }

    void Add(KwRigMark mark)
    {
      all.Add(mark);
      Whole = false;
      // Every letter other than n, h, c and r counts as a fall.
      switch (mark.Type)
      {
        case 'n':
          Listed(notches, Key(mark.Piece, mark.Part)).Add(mark);
          break;
        case 'h':
          Listed(holes, Key(mark.Piece, mark.Part)).Add(mark);
          break;
        case 'c':
          Listed(chips, mark.Piece).Add(mark);
          break;
        case 'r':
          Listed(chunks, mark.Piece).Add(mark);
          break;
        default:
          falls[mark.Piece] = mark;
          break;
      }
    }

    static List<KwRigMark> Listed<T>(
      Dictionary<T, List<KwRigMark>> lists, T key)
    {
      if (!lists.TryGetValue(key, out List<KwRigMark> marks))
      {
        lists[key] = marks = new List<KwRigMark>();
      }
      return marks;
    }

    /// <summary>
    /// Piece goes in the high bits and part + 1000 in the low ones, so Column (-1) becomes 999 and
    /// a boom (100) becomes 1100. For piece 2 and part 100 the key is (2 &lt;&lt; 20) ^ 1100 =
    /// 2098252.
    /// </summary>
    public static long Key(int piece, int part)
    {
      return ((long)piece << 20) ^ (part + 1000);
    }

    public List<KwRigMark> Notches(int piece, int part)
    {
      // A missing entry gives the shared None list, so callers must not add to what comes back.
      return notches.TryGetValue(Key(piece, part), out List<KwRigMark> marks)
        ? marks : None;
    }

    public List<KwRigMark> Holes(int piece, int sail)
    {
      return holes.TryGetValue(Key(piece, sail), out List<KwRigMark> marks)
        ? marks : None;
    }

    public List<KwRigMark> Chips(int piece)
    {
      return chips.TryGetValue(piece, out List<KwRigMark> marks)
        ? marks : None;
    }

    public List<KwRigMark> Chunks(int piece)
    {
      return chunks.TryGetValue(piece, out List<KwRigMark> marks)
        ? marks : None;
    }

    public bool Fallen(int piece)
    {
      return falls.ContainsKey(piece);
    }

    /**
    * A sail of a fallen piece is down when the piece is no mast, the sail
    * is unknown, or the sail sat above the break.
    */
    public bool SailDown(int piece, int sail)
    {
      if (!falls.TryGetValue(piece, out KwRigMark mark))
      {
        return false;
      }
      var mast = Parts.Get(piece);
      // The sail checks run only after a fall has been found; a fallen piece with no known mast
      // takes all its sails down.
      return mast == null || !mast.IsMast || sail < 0
        || sail >= mast.Sails.Count || Above(mast, sail, mark);
    }

    /** Along the mast from the deck -- both straight up the pivot line. */
    public static bool Above(KwRigPiece mast, int sail, KwRigMark fall)
    {
      var spar = mast.Main;
      // Top is taken as a height on the pivot line, and fall.A as a distance along the main spar.
      return spar.Along(new Vector3(0f, 0f, mast.Sails[sail].Spec.Top))
        > fall.A;
    }

    public KwRigMark? FallOf(int piece)
    {
      return falls.TryGetValue(piece, out KwRigMark mark) ? mark
        : (KwRigMark?)null;
    }

    public bool Marked(int piece)
    {
      // Only the first mark of each list is checked, since every mark in a list shares the piece
      // its key was built from.
      foreach (var pair in notches)
      {
        if (pair.Value.Count > 0 && pair.Value[0].Piece == piece)
        {
          return true;
        }
      }
      foreach (var pair in holes)
      {
        if (pair.Value.Count > 0 && pair.Value[0].Piece == piece)
        {
          return true;
        }
      }
      return chips.ContainsKey(piece) || chunks.ContainsKey(piece)
        || falls.ContainsKey(piece);
    }

    /**
    * Along the spar where the worst cut bites past half, if it does.
    */
    public float? BrokenAt(int piece, int part)
    {
      var marks = Notches(piece, part);
      if (marks.Count == 0)
      {
        return null;
      }
      var (along, bite) = KwRigSection.Worst(marks);
      // A cut past half of the section counts as broken; half or less gives null.
      return bite > 0.5f ? along : (float?)null;
    }

    public KwSailHurt Sail(int piece, int sail)
    {
      // The result is cached with no reset, so a condition must be rebuilt when its marks change.
      var key = Key(piece, sail);
      if (sails.TryGetValue(key, out KwSailHurt hurt))
      {
        return hurt;
      }
      var mast = Parts.Get(piece);
      hurt = mast == null || sail < 0 || sail >= mast.Sails.Count
        ? KwSailHurt.Whole
        : KwSailHurtRead.Of(this, mast, sail);
      return sails[key] = hurt;
    }

    /** A sail's share of its full drive: lost as it droops and holes */
    public float Working(int piece, int sail)
    {
      if (Whole)
      {
        return 1f;
      }
      if (SailDown(piece, sail))
      {
        return 0f;
      }
      var hurt = Sail(piece, sail);
      // Droop and holes come off together, and the sum is clamped to 0..1. Droop 0.3 with holes
      // 0.2 leaves 0.5.
      return Mathf.Clamp01(1f - hurt.Droop - hurt.Holed);
    }

    /** A standing bowsprit's jibs draw; with it or its foremast fallen, they do not */
    public float Jibs(KwRigPiece sprit)
    {
      // A sprit with a negative Foremast has no foremast to check.
      return !Fallen(sprit.Index)
        && (sprit.Foremast < 0 || !Fallen(sprit.Foremast)) ? 1f : 0f;
    }

    static readonly List<KwRigMark> None = new List<KwRigMark>();
  }
}
