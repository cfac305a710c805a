using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Broadside;

/// <summary>What a row needs to build itself: the frame, the heading to copy text from, the
/// stock button and the stock input field.</summary>
internal sealed class KwFormKit
{
    /// <summary>
    /// Gathered once per build so each row clones from the same stock pieces.
    /// </summary>
    public KwFormKit(RectTransform window, TMP_Text title, Button button, TMP_InputField field)
    {
        Window = window;
        Title = title;
        Button = button;
        Field = field;
    }

    public RectTransform Window { get; }

    public TMP_Text Title { get; }

    public Button Button { get; }

    public TMP_InputField Field { get; }
}
