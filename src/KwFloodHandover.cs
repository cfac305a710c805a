using UnityEngine;

namespace Broadside
{
  /// <summary>Decides, hold by hold, when the sea outside takes over a breached hold's water. A wet
  /// hold is handed to the sea once the smoothed gap between its level and the sea's closes to
  /// Handover. It is handed back once that gap has opened past Return and its water has fallen under
  /// Kept of the most it held. Also latches whether the whole hull is sinking.</summary>
  public sealed class KwFloodHandover
  {
    // The smoothed gap at or under which a wet hold is handed to the sea.
    public const float Handover = 0.05f;
    // The smoothed gap past which a hold the sea holds may be handed back.
    public const float Return = 0.25f;
    /// <summary>
    /// The gap is smoothed with a time constant of this many seconds; after one second a step
    /// change has moved about 28% of the way.
    /// </summary>
    private const float Smooth = 3f;

    // Seconds the deck has to stay under before the hull counts as sinking, and seconds clear of
    // that before sinking is given up again.
    private const float Under = 1f;
    private const float Clear = 3f;

    public bool Sinking { get; private set; }

    private bool[] own = new bool[0];
    private float[] gaps = new float[0];
    private float[] volumes = new float[0]; // the most water held since the hold was handed over
    private bool[] known = new bool[0]; // last frame's wet states, to tell whether the gap can be smoothed
    private float under, clear;

    // The share of water that, with the deck under, counts towards sinking.
    private const float Flooded = 0.25f;

    // The share of its most water a hold the sea holds has to fall under before it is handed back.
    private const float Kept = 0.9f;

    public bool Sea(int k)
    {
      // Once the hull is sinking, every hold counts as the sea's, whatever its own state. An index
      // out of range counts as not held.
      return Sinking || (k >= 0 && k < own.Length && own[k]);
    }

    /// <summary>One frame of one hold. A wet hold whose smoothed gap has closed is handed to the sea;
    /// a dry one, or one whose gap has opened and whose water has fallen, is handed back. Returns
    /// whether the hold changed hands.</summary>
    public bool Step(int k, int count, bool wet, float volume, float gap, float dt)
    {
      // Resizing clears every hold's state, so a change in the number of holds starts them all
      // afresh.
      Size(count);
      // The gap is smoothed over Smooth seconds. The first reading, and the first after the hold
      // was dry, is taken as it stands.
      gaps[k] = known[k] ? Mathf.Lerp(gaps[k], gap, 1f - Mathf.Exp(-dt / Smooth)) : gap;
      // Remembering wetness rather than a flag means a hold that dries out takes its next gap
      // unsmoothed.
      known[k] = wet;
      var was = own[k];
      if (!wet) own[k] = false;
      else if (!own[k] && gaps[k] <= Handover) { own[k] = true; volumes[k] = volume; }
      else if (own[k] && gaps[k] > Return && volume < Kept * volumes[k]) own[k] = false;
      // While the sea holds it, the hold remembers the most water it has had.
      if (own[k]) volumes[k] = Mathf.Max(volumes[k], volume);
      // The volume floor is only set at handover, so a hold must lose a tenth of its peak, not of
      // its handover volume, before it is handed back.
      return own[k] != was;
    }

    /// <summary>Advances the sinking latch by one frame: the deck has to stay under with enough of the
    /// water in for Under seconds to start it, and be clear of that for Clear seconds to stop it.
    /// Returns whether Sinking changed.</summary>
    public bool Sink(bool deckUnder, float share, float dt)
    {
      var was = Sinking;
      // Any frame that fails the test resets the other timer, so both spans have to be unbroken.
      if (deckUnder && share >= Flooded) { under += dt; clear = 0f; }
      else { clear += dt; under = 0f; }
      if (!Sinking && under >= Under) Sinking = true;
      else if (Sinking && clear >= Clear) Sinking = false;
      return Sinking != was;
    }

    private void Size(int count)
    {
      if (own.Length == count) return;
      own = new bool[count];
      gaps = new float[count];
      volumes = new float[count];
      known = new bool[count];
    }
  }
}
