using System;
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Broadside
{
    /// <summary>The board writes the hull's name on itself, in letters.
    /// <para>The board gets its own two small texts, one on each face.
    /// They are copies of the vanilla <c>sign</c> prefab's own text
    /// canvas, the same lettering the vanilla signs use. Each copy is
    /// moved onto the board and shrunk until the name fits. Nothing
    /// moves again: the texts are made when the board exists and are
    /// just set when the name changes.</para>
    /// <para>The copies carry no click-rays.</para></summary>
    public static class KwNameText
    {
        /// <summary>How far a face's text stands off its face.</summary>
        private const float Off = 0.004f;

        /// <summary>The smallest the name is written at. A name longer
        /// than the board shrinks down to this size, never below.</summary>
        private const float Smallest = 0.03f;

        /// <summary>Adds the hull's name texts to a built board: one
        /// copy of the sign's lettering on each face. Returns the texts
        /// so <see cref="Show"/> can set the name; empty if the sign
        /// prefab is not there to copy.</summary>
        public static List<TMP_Text> Add(Transform board)
        {
            List<TMP_Text> texts = new List<TMP_Text>();
            // Copying needs the drawn game and a live scene with the vanilla sign prefab; without
            // either, the board gets no texts and Show has nothing to set.
            Sign prefab = KwShipBody.Drawn && ZNetScene.instance != null && ZNetScene.instance.GetPrefab("sign") != null
                ? ZNetScene.instance.GetPrefab("sign").GetComponent<Sign>()
                : null;
            // A sign whose text widget is missing gives nothing to copy, so the list stays empty
            // rather than holding a null.
            if (prefab == null || prefab.m_textWidget == null) return texts;

            // Both faces, so the name reads from either side.
            foreach (bool front in new[] { true, false })
            {
                TMP_Text text = Face(board, prefab, front);
                // A copy with no TMP_Text inside is left on the board but not returned, so Show
                // never touches it.
                if (text != null) texts.Add(text);
            }

            return texts;
        }

        /// <summary>Writes the name on the board's faces.</summary>
        public static void Show(List<TMP_Text> texts, string name)
        {
            foreach (TMP_Text text in texts)
                if (text != null) text.text = name;
        }

        // --- building ---------------------------------------------

        /// <summary>Builds one face's text: a copy of the sign's own
        /// lettering canvas, set just off the face and turned to face
        /// away from it. Its click-rays are removed.</summary>
        private static TMP_Text Face(Transform board, Sign sign, bool front)
        {
            // The whole canvas is copied, not just the text, so the copy keeps the sign's font,
            // material and canvas setup; with no parent canvas the widget alone is copied.
            Canvas canvas = sign.m_textWidget.GetComponentInParent<Canvas>(true);
            Transform root = canvas != null ? canvas.transform : sign.m_textWidget.transform;
            GameObject canvasCopy = UnityEngine.Object.Instantiate(root.gameObject, board, false);
            canvasCopy.name = front ? "name_front" : "name_back";
            // The copy keeps the canvas's size relative to its sign.
            canvasCopy.transform.localScale = Relative(
                root.lossyScale,
                sign.transform.lossyScale);
            // The front sits much further out than the back's Off; both offsets are in the mesh's
            // own axes and go through KwMesh.ToUnity.
            canvasCopy.transform.localPosition = KwMesh.ToUnity(
                new Vector3(front ? 0.054f : -Off, 0f, 0f));
            // Each face's text looks away from the board, so the name reads the right way round
            // from its own side.
            canvasCopy.transform.localRotation = Quaternion.LookRotation(
                front ? Vector3.back : Vector3.forward, Vector3.up);

            // The copies take no clicks.
            foreach (GraphicRaycaster raycast in canvasCopy.GetComponentsInChildren<GraphicRaycaster>(true))
                UnityEngine.Object.Destroy(raycast);
            TMP_Text text = canvasCopy.GetComponentInChildren<TMP_Text>(true);
            if (text != null) Fit(canvasCopy.transform, text, board);
            return text;
        }

        /// <summary>Sizes one face's text against the board's scale and
        /// sets its lettering up: auto-sized, one line, centred, no
        /// rich text, empty.</summary>
        private static void Fit(Transform canvas, TMP_Text text, Transform board)
        {
            // The text is snapped to the canvas pose first so its lossyScale below is measured in
            // place.
            text.transform.SetPositionAndRotation(canvas.position, canvas.rotation);

            // The text's world scale over the board's, floored at 0.00001 so no division by zero;
            // sizes below are divided by it to come out in board units. For example, at a ratio of
            // 0.01 the 1.3 by 0.24 box becomes 130 by 24.
            float relative = Mathf.Max(0.00001f,
                text.transform.lossyScale.x/Mathf.Max(0.00001f,
                    board.lossyScale.x));
            RectTransform rect = text.rectTransform;
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = new Vector2(1.3f, 0.24f)/relative;
            // The canvas rect is sized to the same board-relative box, measured from the canvas's
            // own scale.
            if (canvas is RectTransform copy)
                copy.sizeDelta = new Vector2(1.3f, 0.24f)/
                    Mathf.Max(0.00001f, canvas.lossyScale.x/
                        Mathf.Max(0.00001f, board.lossyScale.x));
            // Reapply the copied pose after writing both sizes.
            text.transform.SetPositionAndRotation(canvas.position, canvas.rotation);
            // Auto-sizing shrinks a long name between the two bounds; at a ratio of 0.01 that is
            // font sizes 3 to 21.6.
            text.enableAutoSizing = true;
            text.fontSizeMin = Smallest/relative;
            text.fontSizeMax = 0.216f/relative;
            // One line only: a long name shrinks instead of wrapping off the board.
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.alignment = TextAlignmentOptions.Center;
            // With rich text off, a name containing tags is shown as typed.
            text.richText = false;
            text.text = "";
        }

        /// <summary>A scale over another one, axis by axis: what a
        /// child must be given to undo its parent's scale.</summary>
        private static Vector3 Relative(Vector3 scale, Vector3 of)
        {
            // Each axis is floored at 0.00001 so a zero-scaled parent gives a huge value, not a
            // division by zero. For example, a scale of 0.5 over 2 gives 0.25.
            return new Vector3(
                scale.x/Mathf.Max(0.00001f, of.x),
                scale.y/Mathf.Max(0.00001f, of.y),
                scale.z/Mathf.Max(0.00001f, of.z));
        }
    }
}
