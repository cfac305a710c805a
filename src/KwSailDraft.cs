using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

// A mast being drawn up: its height and its sails, changed a step at a time and settled after each change.
internal sealed class KwSailDraft
{
    private const float Narrower = 0.85f;
    private const float Shorter = 0.8f;
    private const float Step = 0.25f;

    public KwSailDraft(float mast, List<KwSailSpec> sails)
    {
        Mast = mast;
        Sails = sails;
    }

    public float Mast { get; set; }
    public List<KwSailSpec> Sails { get; }
    public int Picked { get; set; }
    public KwSailSpec Pick => Sails[Picked];

    // Carried through every settle, so the mast is always fitted against the same tops.
    public KwMastTops Tops { get; set; }

    public KwMastSpec Fitted => KwMastSpec.Fit(Mast, Sails).With(Tops);

    public KwSailDraft Copy()
    {
        return new KwSailDraft(Mast, new List<KwSailSpec>(Sails)) { Tops = Tops };
    }

    // Every change ends in the mast the sails need, rounded up to the half metre and never shrunk, and
    // in sail heights on the quarter step. The picked sail keeps its place.
    public void Settle()
    {
        int moved = Moved(Picked);
        KwMastSpec fitted = Fitted;
        // Example: a fitted mast of 12.3 against 12 becomes 12.5; a fitted mast not above the
        // current one leaves it, so the mast never shrinks.
        Mast = fitted.Mast > Mast + 0.001f
            ? Mathf.Ceil(fitted.Mast * 2f - 0.001f) / 2f
            : Mast;

        Sails.Clear();

        foreach (KwSailSpec s in fitted.Sails)
        {
            Sails.Add(s.With(s.Shape, s.Width, OnStep(s.Height)));
        }

        // Clamped because the fitted list may hold fewer sails than before.
        Picked = Mathf.Clamp(moved, 0, Sails.Count - 1);
        // Tops are taken from the fit so the next settle fits against them.
        Tops = fitted.Tops;
    }

    // A height already on a quarter stays; any other is floored to one, never below a metre.
    private static float OnStep(float height)
    {
        float steps = height / Step;

        // Example: 2.6 m floors to 2.5 m, 0.8 m goes to 1 m, 2.749 m is kept as near enough on the
        // step.
        return Mathf.Abs(steps - Mathf.Round(steps)) < 0.01f
            ? height
            : Mathf.Max(Mathf.Floor(steps) * Step, 1f);
    }

    // Where the picked sail sits once the mast is settled: its place among the square sails when it is
    // one, otherwise after them.
    private int Moved(int i)
    {
        int squares = 0;
        int total = 0;

        for (int j = 0; j < Sails.Count; j++)
        {
            total += Sails[j].Square ? 1 : 0;
            squares += j < i && Sails[j].Square ? 1 : 0;
        }

        // A non-square sail lands after the squares, at most the fifth place.
        return Sails[i].Square ? squares : Mathf.Min(total, 4);
    }

    public List<int> Shapes()
    {
        int squares = 0;
        bool along = false;

        for (int i = 0; i < Sails.Count; i++)
        {
            // The picked sail is left out, so it may change into any shape the rest of the mast
            // still has room for.
            squares += i != Picked && Sails[i].Square ? 1 : 0;
            along |= i != Picked && !Sails[i].Square;
        }

        List<int> list = new List<int>();

        // Square is offered while fewer than four others are square; gaff shapes only when no
        // other sail is set along the ship.
        if (squares < 4)
        {
            list.Add(0);
        }

        if (!along)
        {
            list.AddRange(new[] { 1, 2 });
        }

        return list;
    }

    // Another square sail while there is room for one, otherwise a gaff sail when the mast has none along
    // the ship yet; a message says why nothing was added.
    public string Add()
    {
        KwMastSpec mast = Fitted;
        float room = KwSailFit.Room(mast);

        if (mast.Squares < 4 && room >= 1f)
        {
            return AddSquare(mast, room);
        }

        float under = KwSailFit.AlongRoom(mast);

        if (mast.Sails.Count == mast.Squares && under >= 1f)
        {
            return AddAlong(mast, under);
        }

        return mast.Squares >= 4 && mast.Sails.Count > mast.Squares
            ? "This mast carries all the sails it can: four square sails and one along the ship."
            : "No room on the mast for another sail: raise the mast or shorten the sails.";
    }

    private string AddSquare(KwMastSpec mast, float room)
    {
        int n = mast.Squares;
        // The first square sail is sized off the mast's first sail; each later one off the last
        // square, narrower and shorter.
        KwSailSpec anchor = n > 0 ? mast.Sails[n - 1] : mast.Sails[0];
        float width = Snap(anchor.Width * (n > 0 ? Narrower : 1f));
        // Room is floored to the quarter step, with a small allowance so 2.9999 reads as 3.
        float cap = Mathf.Floor(room / Step + 0.001f) * Step;
        float height = Mathf.Min(Snap(anchor.Height * (n > 0 ? Shorter : 1f)), cap);

        Sails.Insert(n, new KwSailSpec(0, 20f, width, height,
            KwSailCloth.ForNew(anchor.Cloth), 0f, 0, anchor.Pattern));
        Picked = n;

        string where = n > 0
            ? "on the " + KwMastSpec.SquareName(n - 1).ToLowerInvariant() + "'s yard"
            : "at the masthead";

        // The longer message says the sail was cut down to the room left.
        return height >= cap - 0.001f
            ? $"{KwMastSpec.SquareName(n)} added {where}, {height:0.##} m: all the room the mast has left."
            : KwMastSpec.SquareName(n) + " added " + where + ".";
    }

    // A gaff sail behind the mast, sized off the lowest sail and no taller than the room below allows.
    private string AddAlong(KwMastSpec mast, float under)
    {
        KwSailSpec anchor = mast.Sails[0];
        float width = Snap(anchor.Width * 0.7f);
        float height = Mathf.Min(Snap(anchor.Height),
            Mathf.Floor(under / Step + 0.001f) * Step);

        Sails.Add(new KwSailSpec(2, 20f, width, height,
            KwSailCloth.ForNew(anchor.Cloth), 0f, 0, anchor.Pattern));
        Picked = Sails.Count - 1;

        return mast.Squares < 4
            ? "No room for another square sail: gaff sail added behind the mast."
            : "The stack is full: gaff sail added behind the mast.";
    }

    public string Remove()
    {
        if (Sails.Count <= 1)
        {
            return "A mast keeps one sail at least.";
        }

        string name = Fitted.Name(Picked);

        Sails.RemoveAt(Picked);
        // The sail before the removed one becomes picked, or the first.
        Picked = Mathf.Max(0, Picked - 1);
        return name + " taken off.";
    }

    // Sizes on the quarter metre, between one and sixteen metres.
    private static float Snap(float size)
    {
        // Values are rounded to the step before clamping: 0.8 becomes 1, 17.1 becomes 16.
        return Mathf.Clamp(Mathf.Round(size / Step) * Step, 1f, 16f);
    }
}
