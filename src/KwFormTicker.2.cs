using UnityEngine;

namespace Broadside;

/// <summary>Ticks the popup's rows from its own canvas, and reports the canvas lost when it
/// goes.</summary>
internal sealed class KwFormTicker : MonoBehaviour
{
    private static readonly System.Action Tick = KwForm.Tick;

    /// <summary>
    /// Each call goes through Safe so a failing tick is reported under this name rather than left
    /// to escape Update.
    /// </summary>
    private void Update() => KwForm.Safe("Broadside form", Tick);

    /// <summary>
    /// Destroying the canvas, as on a scene change, lets the form drop its references.
    /// </summary>
    private void OnDestroy() => KwForm.Safe("Broadside form", KwForm.Lost);
}
