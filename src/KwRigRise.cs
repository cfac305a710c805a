using Object = UnityEngine.Object;
using UnityEngine;

namespace Broadside
{
  /// <summary>Grows a piece up out of its foot over one second, so that a freshly built
  /// or mended part rises into place rather than appearing at once.</summary>
  /// <remarks>A fitting on the piece follows it up. The rise ends early once the piece
  /// starts to fall.</remarks>
  public sealed class KwRigRise : MonoBehaviour
  {
    public const float Seconds = 1f;

    /// <summary>How much of the wood a fresh appearance starts at.</summary>
    public const float From = 0.15f;

    KwRigLook look;
    Transform fitting;
    Vector3 foot;
    Vector3 fittingAt;
    float        time;
    Vector3 size = Vector3.one;
    float from = From;

    /// <summary>Rise a freshly built piece.</summary>
    public static void Begin(KwRigLook look)
    {
      KwRigRise rise = Made(look.gameObject);
      rise.look = look;
      rise.fitting = look.Fitting;
      rise.foot = look.Piece.ToShip(look.Piece.Main.A);
      rise.fittingAt = look.Piece.Piece.Position;
      KwRigSound.Play("sfx_build_hammer_wood", look.transform.parent.TransformPoint(rise.foot));
      rise.Show(KwRigRise.From);
    }

    /// <summary>Grow a mended blade back from what was left of it.</summary>
    public static void Grow(Transform blade, float left)
    {
      KwRigRise rise = Made(blade.gameObject);

      // Clamped to From…1, so a nearly gone blade still starts visibly and the rise never shrinks
      // it.
      rise.from = Mathf.Clamp(left, KwRigRise.From, 1f);
      KwRigSound.Play("sfx_build_hammer_wood", blade.position);
      rise.Show(rise.from);
    }

    /// <summary>Reuses a rise already under way, showing its finished wood first, or
    /// starts a new one.</summary>
    static KwRigRise Made(GameObject on)
    {
      KwRigRise rise = on.GetComponent<KwRigRise>();

      // A rise already under way snaps to full size first, so the new rise starts from a settled
      // pose.
      if (rise != null)
        rise.Show(1f);
      else
      {
        rise = on.AddComponent<KwRigRise>();
        // The scale is captured only on creation; a reused rise keeps its original size, not a
        // half-grown one.
        rise.size = on.transform.localScale;
      }

      rise.time = 0f;
      return rise;
    }

    void LateUpdate()
    {
      time += Time.deltaTime;
      float f = Mathf.Clamp01(time / KwRigRise.Seconds);

      // Done – or the piece has started to fall.
      if (f >= 1f || look != null && look.GetComponent<KwMastFall>() != null)
      {
        Show(1f);
        Destroy(this);
        return;
      }

      // Cubic ease-out: fast at first and slowing to full size; halfway in time it reaches 87.5%.
      float e = 1f - (1f - f) * (1f - f) * (1f - f);
      Show(Mathf.Lerp(from, 1f, e));
    }

    void Show(float scale)
    {
      transform.localScale = size * scale;

      // A grown blade has no look and only scales; Begin's pieces also move up from their foot.
      if (look == null)
        return;

      // The wood grows upward out of its own foot.
      transform.localPosition = foot * (1f - scale);

      if (fitting != null)
      {
        fitting.localPosition = foot + (fittingAt - foot) * scale;
        fitting.localScale = Vector3.one * scale;
      }
    }
  }
}
