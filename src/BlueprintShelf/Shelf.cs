/*
 * Builds and runs a two-list file window on the game's inventory canvas. The left list browses
 * local saved files through Settings.Files, and the right list browses the pool names the server
 * last sent to ShelfPool. A ticker object that survives scene changes calls Tick every frame; Tick
 * drives the pool's answer timeout, re-reads the folder every two seconds and redraws when the
 * file store's Version changes. Row clicks change each Side's picked set and then Redraw refills
 * both lists. Share, Take and Delete turn the picks into file names for the pool or the file
 * store, and Delete asks on the confirm overlay first. The canvas is built on the first successful
 * Open, so every UI field is null until then.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BlueprintShelf;

/// <summary>
/// A window of saved files opened from a station: the player's own folder on the left, the
/// server's shared pool on the right, the owner's buttons and the shelf's own below.
/// </summary>
public sealed class Shelf
{
    /// <summary>
    /// Each list shows a fixed window of this many rows; a longer list scrolls by moving
    /// Side.Offset rather than adding rows.
    /// </summary>
    private const int Rows = 14;
    /// <summary>
    /// Row height in pixels; a list box is Rows * RowHeight + 8 tall, which is 372 for 14 rows.
    /// </summary>
    private const float RowHeight = 26f;
    // Two clicks on one row within this many seconds open it.
    private const float DoubleClick = 0.35f;
    // Seconds between reads of the folder for outside edits.
    private const float PollEvery = 2f;

    /// <summary>
    /// Every shelf made by Create. The ZNet.Awake patch is applied only when the first one is
    /// added, because NetWoke walks all of them.
    /// </summary>
    private static readonly List<Shelf> shelves = new List<Shelf>();

    private readonly ShelfPool pool;
    /// <summary>
    /// The left list; false makes Fill and Files read Settings.Files rather than the pool names.
    /// </summary>
    private readonly Side own = new Side(false);
    private readonly Side shared = new Side(true);
    private GameObject canvas;
    private TMP_FontAsset font;
    private TextMeshProUGUI status;
    private GameObject asking;
    private TextMeshProUGUI question;
    /// <summary>
    /// The action waiting on the confirm overlay. Answer clears it before running it, so it fires
    /// at most once.
    /// </summary>
    private Action yes;
    /// <summary>
    /// Every bottom button with its enable test, re-checked each Tick while open; a null test
    /// leaves the button always enabled.
    /// </summary>
    private readonly List<(Button button, Func<bool> enabled)> presses = new List<(Button, Func<bool>)>();
    private float polled;
    /// <summary>
    /// The Settings.Files.Version last drawn, -1 until the first Redraw sets it.
    /// </summary>
    private int drawn = -1;
    /// <summary>
    /// The side, absolute entry index and unscaled time of the previous row click, kept for
    /// double-click detection.
    /// </summary>
    private (Side side, int row, float at) lastClick;

    /// <summary>One list of the window, and what is picked in it.</summary>
    private sealed class Side
    {
        /// <summary>
        /// True for the pool list, whose folders are the pool's parts and whose entries come from
        /// ShelfPool.Names.
        /// </summary>
        public readonly bool Pool;
        public string Folder = "";
        /// <summary>
        /// The shown entries in order: an optional up entry named after the parent folder, then the
        /// folders, then the files.
        /// </summary>
        public readonly List<(string name, ShelfKind kind, bool up)> Entries = new List<(string, ShelfKind, bool)>();
        /// <summary>
        /// Names of the picked entries; Fill trims this to names that are still listed.
        /// </summary>
        public readonly HashSet<string> Picked = new HashSet<string>();
        /// <summary>
        /// Anchor is the entry index that shift ranges extend from; Offset is the entry index shown
        /// in the top row.
        /// </summary>
        public int Anchor, Offset;
        public TextMeshProUGUI Head;
        /// <summary>
        /// Per-row widgets, made once by Column and reused on every redraw.
        /// </summary>
        public readonly Image[] Marks = new Image[Rows];
        public readonly Image[] Icons = new Image[Rows];
        public readonly TextMeshProUGUI[] Texts = new TextMeshProUGUI[Rows];

        public Side(bool pool) => Pool = pool;
    }

    /// <summary>Turns the mouse wheel over a list into a scroll of its rows.</summary>
    private sealed class Wheel : MonoBehaviour, IScrollHandler
    {
        /// <summary>
        /// Receives -1 when the wheel turns up and 1 when it turns down, so turning up shows
        /// earlier rows.
        /// </summary>
        public Action<int> Turn;

        public void OnScroll(PointerEventData eventData)
        {
            // Only the sign of the vertical delta counts, so any wheel notch moves exactly one
            // row.
            float turn = eventData?.scrollDelta.y ?? 0f;
            if (turn != 0f) Turn(turn > 0f ? -1 : 1);
        }
    }

    /// <summary>Keeps the shelf going across scenes, open or not.</summary>
    private sealed class Ticker : MonoBehaviour
    {
        public Shelf Shelf;

        private void Update() => PatchGuard.Guard.Run(Shelf.Settings.Name, Shelf.Tick);
    }

    /// <summary>
    /// Private, so shelves come only from Create, which also registers the calls and starts the
    /// ticker.
    /// </summary>
    private Shelf(ShelfSettings settings)
    {
        Settings = settings;
        pool = new ShelfPool(settings, this);
    }

    public ShelfSettings Settings { get; }

    /// <summary>The station the window was opened from; null while it is closed.</summary>
    public Component Station { get; private set; }

    /// <summary>
    /// Needs a station and a built, active canvas; Close nulls Station, so a closed window counts
    /// as not open even before its canvas hides.
    /// </summary>
    public bool IsOpen => Station != null && canvas != null && canvas.activeSelf;

    /// <summary>The files picked in the player's own list, as names.</summary>
    public List<string> PickedFiles { get; } = new List<string>();

    /// <summary>The folder the player's own list shows, "" at the top.</summary>
    public string Folder => own.Folder;

    /// <summary>
    /// Names the top level with the 'home' word instead of an empty string.
    /// </summary>
    internal string FolderLabel => Folder.Length == 0 ? Settings.Words["home"] : Folder;

    /// <summary>
    /// Makes a shelf. Its calls are registered now, if the network is up, and again each time the
    /// network wakes; Escape closes its window.
    /// </summary>
    public static Shelf Create(ShelfSettings settings, Harmony harmony)
    {
        var shelf = new Shelf(settings);
        // Only the first shelf patches ZNet.Awake; NetWoke then re-registers every shelf in the
        // list.
        if (shelves.Count == 0)
            harmony.Patch(AccessTools.Method(typeof(ZNet), "Awake"), postfix: new HarmonyMethod(typeof(Shelf), nameof(NetWoke)));
        shelves.Add(shelf);
        // If the routed RPC system already exists, the calls are registered now; later sessions
        // get theirs from NetWoke.
        if (ZRoutedRpc.instance != null) shelf.pool.Register(ZRoutedRpc.instance);
        WindowInput.GameWindow.Install(harmony);
        WindowInput.GameWindow.Add(() => shelf.IsOpen, shelf.Close, () => false);
        settings.Files.Changed();
        var host = new GameObject("Shelf " + settings.Name);
        // Keeps the ticker, and so polling and the pool timeout, alive across scene loads.
        UnityEngine.Object.DontDestroyOnLoad(host);
        host.AddComponent<Ticker>().Shelf = shelf;
        return shelf;
    }

    /// <summary>
    /// Harmony postfix on ZNet.Awake; it registers every shelf's calls on whatever routed RPC
    /// instance exists at that point.
    /// </summary>
    private static void NetWoke()
    {
        foreach (Shelf shelf in shelves)
            if (ZRoutedRpc.instance != null) shelf.pool.Register(ZRoutedRpc.instance);
    }

    /// <summary>Opens the window for a station, asking the server what the pool holds.</summary>
    public void Open(Component station)
    {
        // Build needs InventoryGui. Without it the canvas stays null and this open is dropped; the
        // next Open tries again.
        if (canvas == null) Build();
        if (canvas == null) return;
        Station = station;
        // Hides any question left over from an earlier opening.
        asking.SetActive(false);
        canvas.SetActive(true);
        // Asks for a fresh pool listing; the answer redraws through ShelfPool.Listed, and the
        // local list is drawn at once below.
        pool.Ask("List", new ZPackage());
        Redraw();
    }

    public void Close()
    {
        // Clearing Station makes IsOpen false, which stops Tick from redrawing or updating the
        // buttons.
        Station = null;
        if (canvas != null) canvas.SetActive(false);
    }

    /// <summary>Asks a yes or no question over the window; yes runs <paramref name="onYes"/>.</summary>
    public void Confirm(string title, string text, Action onYes)
    {
        // Questions are dropped while the window is closed.
        if (!IsOpen) return;
        question.text = "<b>" + title + "</b>\n\n" + text;
        // Only the latest action is kept; a second Confirm before an answer replaces the first.
        yes = onYes;
        asking.SetActive(true);
    }

    /// <summary>Shows a line under the lists and writes it to the log.</summary>
    internal void Say(string text)
    {
        Settings.Log?.LogInfo(text);
        // status is null until Build, so messages that arrive before the first open reach only the
        // log.
        if (status != null) status.text = text;
    }

    /// <summary>"name" for one, else the count.</summary>
    internal static string Label(List<string> names) => names.Count == 1 ? ShelfPaths.Leaf(names[0]) : names.Count.ToString();

    private void Tick()
    {
        // The pool timeout runs even while the window is closed, so a late 'no answer' message is
        // still shown.
        pool.Tick();
        // Uses unscaled time, so polling continues while game time is paused; the folder is read
        // at most once every two seconds.
        if (Time.unscaledTime - polled > PollEvery)
        {
            polled = Time.unscaledTime;
            Settings.Files.Poll();
        }
        // Everything below touches the UI and runs only while the window is open.
        if (!IsOpen) return;
        // An outside change to the folder moves the version, and that moved version triggers the
        // redraw.
        if (drawn != Settings.Files.Version) Redraw();
        // Button states are re-evaluated every frame, because picks change without notifying the
        // buttons.
        foreach (var (button, enabled) in presses) button.interactable = enabled == null || enabled();
        // F2 renames only when exactly one own entry is picked; shared picks never trigger it.
        if (ZInput.GetKeyDown(KeyCode.F2) && own.Picked.Count == 1) Rename();
    }

    internal void Redraw()
    {
        if (canvas == null) return;
        drawn = Settings.Files.Version;
        Fill(own);
        Fill(shared);
        PickedFiles.Clear();
        // Only own picks that are files go in, in list order; picked folders and shared picks are
        // left out.
        PickedFiles.AddRange(own.Entries.Where(e => e.kind == ShelfKind.File && own.Picked.Contains(e.name)).Select(e => e.name));
    }

    private void Fill(Side side)
    {
        side.Entries.Clear();
        // Inside a folder, the first entry is the up row, named after the parent so that clicking
        // it moves there.
        if (side.Folder.Length > 0) side.Entries.Add((ShelfPaths.Parent(side.Folder), ShelfKind.Folder, true));
        if (side.Pool)
        {
            // At the pool's top, each distinct parent part becomes a folder, so 'a/x', 'a/y' and
            // 'b/z' give folders 'a' and 'b'; inside a part, the names whose parent equals the
            // folder are listed as files.
            if (side.Folder.Length == 0)
                side.Entries.AddRange(pool.Names.Select(ShelfPaths.Parent).Distinct().Select(n => (n, ShelfKind.Folder, false)));
            else
                side.Entries.AddRange(pool.Names.Where(n => ShelfPaths.Parent(n) == side.Folder).Select(n => (n, ShelfKind.File, false)));
        }
        else
        {
            side.Entries.AddRange(Settings.Files.Folders(side.Folder).Select(n => (n, ShelfKind.Folder, false)));
            side.Entries.AddRange(Settings.Files.Files(side.Folder, false).Select(n => (n, ShelfKind.File, false)));
        }
        // Drops picks whose entries are gone, such as files deleted outside the game.
        side.Picked.IntersectWith(side.Entries.Select(e => e.name));
        // Clamps Offset so the last page stays full. With 20 entries and 14 rows the largest
        // offset is 6, and with 14 or fewer entries it is pinned at 0; this also undoes negative
        // offsets from the wheel.
        side.Offset = Mathf.Clamp(side.Offset, 0, Mathf.Max(0, side.Entries.Count - Rows));
        string where = side.Folder.Length == 0 ? "" : " / " + side.Folder;
        // Own heads read 'yours / home / folder'; pool heads read 'pool / part'.
        side.Head.text = Settings.Words[side.Pool ? "pool" : "yours"] + (side.Pool ? where : " / " + Settings.Words["home"] + where);
        for (int i = 0; i < Rows; i++)
        {
            int at = side.Offset + i;
            // Rows past the last entry get blank text, no icon and the clear mark.
            bool shown = at < side.Entries.Count;
            var entry = shown ? side.Entries[at] : default;
            side.Texts[i].text = !shown ? "" : entry.up ? Settings.Words["up"] : ShelfPaths.Leaf(entry.name);
            // The up row has no icon; other rows ask Settings.Icon by kind, if an icon function is
            // set.
            Sprite icon = shown && !entry.up ? Settings.Icon?.Invoke(entry.kind) : null;
            side.Icons[i].sprite = icon;
            side.Icons[i].enabled = icon != null;
            // Picked rows are tinted orange; all others get the near-clear colour that Column gave
            // the rows.
            side.Marks[i].color = shown && !entry.up && side.Picked.Contains(entry.name) ? new Color(0.9f, 0.6f, 0.2f, 0.45f) : new Color(0f, 0f, 0f, 0.01f);
        }
    }

    private void Click(Side side, int row)
    {
        // row is the visible index; adding Offset gives the index into Entries.
        int at = side.Offset + row;
        // Clicks on blank rows past the end are ignored.
        if (at >= side.Entries.Count) return;
        var entry = side.Entries[at];
        // A double click is a second click on the same entry index of the same side within 0.35
        // seconds of unscaled time.
        bool twice = lastClick.side == side && lastClick.row == at && Time.unscaledTime - lastClick.at < DoubleClick;
        lastClick = (side, at, Time.unscaledTime);
        // A folder opens on a double click and the up row on a single click. Entering a folder
        // drops its picks and scrolls to the top, while a single click on a folder picks it like a
        // file.
        if (entry.kind == ShelfKind.Folder && (twice || entry.up))
        {
            side.Folder = entry.name;
            side.Picked.Clear();
            side.Offset = 0;
        }
        else if (!entry.up)
        {
            (side == own ? shared : own).Picked.Clear();
            // Picking in one list has just cleared the other, so picks never span both lists.
            bool ctrl = ZInput.GetKey(KeyCode.LeftControl) || ZInput.GetKey(KeyCode.RightControl);
            bool shift = ZInput.GetKey(KeyCode.LeftShift) || ZInput.GetKey(KeyCode.RightShift);
            // Without Ctrl the click replaces the picks; with Ctrl it adds to them, or removes an
            // already picked entry.
            if (!ctrl) side.Picked.Clear();
            if (shift)
            {
                // Shift picks every non-up entry between the anchor and the click, in either
                // direction: anchor 2 and click 5 pick entries 2 to 5.
                for (int i = Mathf.Min(side.Anchor, at); i <= Mathf.Max(side.Anchor, at) && i < side.Entries.Count; i++)
                    if (!side.Entries[i].up) side.Picked.Add(side.Entries[i].name);
            }
            else if (ctrl && side.Picked.Contains(entry.name)) side.Picked.Remove(entry.name);
            else side.Picked.Add(entry.name);
            // Shift clicks leave the anchor where it is, so repeated shift clicks all extend from
            // the same entry.
            if (!shift) side.Anchor = at;
        }
        Redraw();
    }

    /// <summary>The files picked in a list, folders standing for every file under them.</summary>
    private List<string> Files(Side side) => side.Entries.Where(e => side.Picked.Contains(e.name)).SelectMany(e =>
        e.kind == ShelfKind.File ? new[] { e.name }
        : side.Pool ? pool.Names.Where(n => ShelfPaths.Parent(n) == e.name)
        : Settings.Files.Files(e.name, true)).Distinct().ToList();

    /// <summary>
    /// The local player's name, or "" when there is no player; it is the part that files are shared
    /// into and removed from.
    /// </summary>
    private static string Me() => Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : "";

    private void Share()
    {
        List<string> files = Files(own);
        // With nothing to send, the 'nothing' message is shown instead of making a call.
        if (files.Count == 0) Say(Settings.Words["nothing"]);
        else pool.Share(Me(), files);
    }

    private void Take()
    {
        List<string> files = Files(shared);
        if (files.Count == 0) Say(Settings.Words["nothing"]);
        else pool.Take(files);
    }

    private void Delete()
    {
        // Own picks take precedence; shared picks are used only when nothing of the player's own
        // is picked.
        Side side = own.Picked.Count > 0 ? own : shared;
        List<string> picked = side.Picked.ToList();
        if (picked.Count == 0)
        {
            Say(Settings.Words["nothing"]);
            return;
        }
        if (side.Pool)
        {
            // The file list is fixed when the question is asked, not when Yes is pressed.
            List<string> files = Files(shared);
            // Removal is sent to the server with the local name as the part; the server skips any
            // name from another part.
            Confirm(Settings.Words["delete"], Settings.Words["removeask", Label(picked)], () => pool.Remove(Me(), files));
            return;
        }
        Confirm(Settings.Words["delete"], Settings.Words["deleteask", Label(picked)], () =>
        {
            // Deletes each picked entry by its kind, folders included, using the picked copy taken
            // when the question was asked.
            foreach (var entry in own.Entries.Where(e => picked.Contains(e.name)))
                Settings.Files.Delete(entry.name, entry.kind);
            own.Picked.Clear();
            // Polls at once so the redraw shows the deletion without waiting for the two-second
            // poll.
            Settings.Files.Poll();
            Redraw();
        });
    }

    private void Rename()
    {
        // F2 calls this only when one own entry is picked; First looks that entry up among the
        // listed entries.
        var entry = own.Entries.First(e => own.Picked.Contains(e.name));
        ShelfPrompt.Ask(Settings.Words["rename", ShelfPaths.Leaf(entry.name)], ShelfPaths.Leaf(entry.name), 40, typed =>
            PatchGuard.Guard.Run(Settings.Name, () =>
            {
                // The typed name is trimmed and its slashes become underscores, so 'a/b' becomes
                // 'a_b'.
                Settings.Files.Rename(entry.name, entry.kind, typed.Trim().Replace('/', '_'));
                own.Picked.Clear();
                Settings.Files.Poll();
                Redraw();
            }));
    }

    private void Build()
    {
        // The window is made beside the inventory GUI and borrows its first text font; without the
        // inventory GUI nothing is built.
        InventoryGui gui = InventoryGui.instance;
        if (gui == null) return;
        font = gui.GetComponentInChildren<TMP_Text>(true)?.font;
        canvas = new GameObject(Settings.CanvasName, typeof(RectTransform));
        // Made inactive before anything is added, so the window stays hidden until Open.
        canvas.SetActive(false);
        canvas.layer = gui.gameObject.layer;
        canvas.transform.SetParent(gui.transform.parent, false);
        Canvas on = canvas.AddComponent<Canvas>();
        on.renderMode = RenderMode.ScreenSpaceOverlay;
        // A sorting order of 20 draws this overlay above canvases with lower orders.
        on.sortingOrder = 20;
        canvas.AddComponent<CanvasScaler>();
        canvas.AddComponent<GraphicRaycaster>();

        // A 900 by 600 box centred on the screen; every child is placed from its top-left corner
        // with Place.
        RectTransform window = Box("Window", canvas.transform, new Color(0.1f, 0.08f, 0.06f, 0.94f));
        window.anchorMin = window.anchorMax = new Vector2(0.5f, 0.5f);
        window.sizeDelta = new Vector2(900f, 600f);
        Place(Text("Title", window, Settings.Words["title"], 26f, TextAlignmentOptions.Center).rectTransform, 0f, 10f, 900f, 36f);
        // The lists sit at x 20 and x 460, each 420 wide, with a 20 pixel gap between them.
        Column(own, window, 20f);
        Column(shared, window, 460f);

        var buttons = new List<(string, Func<bool>, Action)>();
        // The owner's buttons come first, then the shelf's own four; Settings.Buttons may be null.
        foreach (ShelfButton button in Settings.Buttons ?? new List<ShelfButton>()) buttons.Add((button.Label, button.Enabled, button.Click));
        buttons.Add((Settings.Words["share"], () => own.Picked.Count > 0, Share));
        buttons.Add((Settings.Words["take"], () => shared.Picked.Count > 0, Take));
        buttons.Add((Settings.Words["delete"], () => own.Picked.Count + shared.Picked.Count > 0, Delete));
        buttons.Add((Settings.Words["close"], null, Close));
        // The buttons split 860 pixels evenly: eight buttons get 107.5 each and are drawn 99.5
        // wide, leaving 8 pixel gaps.
        float wide = 860f / buttons.Count;
        for (int i = 0; i < buttons.Count; i++)
        {
            var (label, enabled, click) = buttons[i];
            presses.Add((Press(window, label, click, 20f + i * wide, 470f, wide - 8f), enabled));
        }

        status = Text("Status", window, "", 17f, TextAlignmentOptions.Left);
        Place(status.rectTransform, 20f, 515f, 860f, 24f);
        Place(Text("Hint", window, Settings.Words["hint"], 14f, TextAlignmentOptions.Left).rectTransform, 20f, 542f, 860f, 50f);

        // A dark box over the whole window, added last so it lies on top and takes the clicks
        // while a question is up.
        RectTransform ask = Box("Confirm", window, new Color(0f, 0f, 0f, 0.8f));
        ask.anchorMin = Vector2.zero;
        ask.anchorMax = Vector2.one;
        ask.offsetMin = ask.offsetMax = Vector2.zero;
        asking = ask.gameObject;
        question = Text("Question", ask, "", 20f, TextAlignmentOptions.Center);
        Place(question.rectTransform, 150f, 180f, 600f, 160f);
        Press(ask, Settings.Words["yes"], () => Answer(true), 280f, 360f, 160f);
        Press(ask, Settings.Words["no"], () => Answer(false), 460f, 360f, 160f);
        asking.SetActive(false);
    }

    private void Answer(bool agreed)
    {
        asking.SetActive(false);
        // yes is cleared before the action runs, so a repeated click cannot run it twice.
        Action then = yes;
        yes = null;
        if (agreed && then != null) PatchGuard.Guard.Run(Settings.Name, then);
    }

    private void Column(Side side, RectTransform window, float x)
    {
        side.Head = Text("Head", window, "", 18f, TextAlignmentOptions.Left);
        Place(side.Head.rectTransform, x, 56f, 420f, 26f);
        RectTransform list = Box("List", window, new Color(0f, 0f, 0f, 0.35f));
        Place(list, x, 84f, 420f, Rows * RowHeight + 8f);
        // Wheel steps change Offset without clamping; the Fill inside Redraw clamps it back into
        // range.
        list.gameObject.AddComponent<Wheel>().Turn = step =>
        {
            side.Offset += step;
            Redraw();
        };
        for (int i = 0; i < Rows; i++)
        {
            // Copies i, because a for-loop variable is shared by every lambda made in the loop.
            int row = i;
            RectTransform line = Box("Row" + i, list, new Color(0f, 0f, 0f, 0.01f));
            // Rows start 4 pixels in from the list's edge and are 26 apart, each 24 tall.
            Place(line, 4f, 4f + i * RowHeight, 412f, RowHeight - 2f);
            side.Marks[i] = line.GetComponent<Image>();
            Button press = line.gameObject.AddComponent<Button>();
            // The row's background image is its button graphic, and it is the same image Fill
            // tints to show a pick.
            press.targetGraphic = side.Marks[i];
            press.onClick.AddListener(() => PatchGuard.Guard.Run(Settings.Name, () => Click(side, row)));
            RectTransform icon = Box("Icon", line, Color.white);
            Place(icon, 2f, 1f, RowHeight - 4f, RowHeight - 4f);
            side.Icons[i] = icon.GetComponent<Image>();
            // The icon takes no raycasts, so clicks on it reach the row's button.
            side.Icons[i].raycastTarget = false;
            Place(Text("Name", line, "", 16f, TextAlignmentOptions.Left).rectTransform, RowHeight + 2f, 0f, 380f, RowHeight - 2f);
            side.Texts[i] = line.Find("Name").GetComponent<TextMeshProUGUI>();
        }
    }

    /// <summary>
    /// Every box carries an Image, which gives it a background and makes it a hit area.
    /// </summary>
    private static RectTransform Box(string name, Transform parent, Color colour)
    {
        var made = new GameObject(name, typeof(RectTransform));
        made.transform.SetParent(parent, false);
        made.AddComponent<Image>().color = colour;
        return (RectTransform)made.transform;
    }

    /// <summary>Sets a part by its top-left corner, measured down from its parent's top-left.</summary>
    private static void Place(RectTransform part, float x, float y, float width, float height)
    {
        // With anchors and pivot at the top-left, anchoredPosition is the top-left corner's
        // offset; y is negated because UI y grows upward.
        part.anchorMin = part.anchorMax = part.pivot = new Vector2(0f, 1f);
        part.anchoredPosition = new Vector2(x, -y);
        part.sizeDelta = new Vector2(width, height);
    }

    private TextMeshProUGUI Text(string name, Transform parent, string text, float size, TextAlignmentOptions alignment)
    {
        var made = new GameObject(name, typeof(RectTransform));
        made.transform.SetParent(parent, false);
        TextMeshProUGUI label = made.AddComponent<TextMeshProUGUI>();
        // If Build found no font, the component keeps the font it already has.
        if (font != null) label.font = font;
        label.text = text;
        label.fontSize = size;
        label.alignment = alignment;
        label.color = Color.white;
        // Labels never catch raycasts, so they never block the buttons beneath them.
        label.raycastTarget = false;
        return label;
    }

    private Button Press(RectTransform parent, string label, Action click, float x, float y, float width)
    {
        RectTransform box = Box(label, parent, new Color(0.35f, 0.25f, 0.15f, 1f));
        Place(box, x, y, width, 36f);
        Button button = box.gameObject.AddComponent<Button>();
        button.targetGraphic = box.GetComponent<Image>();
        // Every click runs through PatchGuard.Guard.Run under the shelf's name.
        button.onClick.AddListener(() => PatchGuard.Guard.Run(Settings.Name, click));
        TextMeshProUGUI text = Text("Text", box, label, 16f, TextAlignmentOptions.Center);
        // Stretches the label over the whole button.
        text.rectTransform.anchorMin = Vector2.zero;
        text.rectTransform.anchorMax = Vector2.one;
        text.rectTransform.offsetMin = text.rectTransform.offsetMax = Vector2.zero;
        return button;
    }
}
