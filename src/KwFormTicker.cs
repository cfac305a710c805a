/*
 * Unity component that calls KwForm.Tick each frame and KwForm.Lost when it is destroyed, both
 * through KwForm.Safe.
 */
using System;
using UnityEngine;

namespace Broadside
{
    /// <summary>
    /// The window's own Unity callback.
    /// </summary>
    internal sealed class KwFormTicker : MonoBehaviour
    {
        /// <summary>
        /// The delegate is made once and reused on every frame.
        /// </summary>
        private static readonly Action Tick = KwForm.Tick;

        private void Update()
        {
            KwForm.Safe("Broadside form", Tick);
        }

        private void OnDestroy()
        {
            KwForm.Safe("Broadside form", KwForm.Lost);
        }
    }
}
