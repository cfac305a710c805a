namespace Broadside;

/// The help of the panel row under the pointer, while the pointer is free.
public sealed class KwShipPanelHover
{
    private readonly KwShipPanelView view;
    private KwPanelLine over;

    internal KwShipPanelHover(KwShipPanelView view) => this.view = view;

    public void Update(bool interactive)
    {
        KwPanelLine now = interactive ? view.At(ZInput.pointerPosition) : null;
        if (now == over) return;
        over = now;
        view.Tip(now == null || now.Tip.Length == 0 ? "" : "<b>" + now.Topic + "</b>\n" + now.Tip);
    }

    public void Reset()
    {
        over = null;
        view.Tip("");
    }
}
