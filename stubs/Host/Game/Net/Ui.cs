// Stand-in for the game's screens, console and message panels: what they are asked to show is kept in lists.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);
    public delegate List<string> ConsoleOptionsFetcher();

    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    // Every line any console was asked to show, for the start program to print.
    public static readonly List<string> Output = new List<string>();

    public class ConsoleEventArgs
    {
        public string[] Args;
        public Terminal Context;

        public ConsoleEventArgs(string line, Terminal context)
        {
            Context = context;
            Args = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public int Length => Args.Length;
        public string this[int i] => Args[i];
    }

    public class ConsoleCommand
    {
        public string Command;
        public string Description;
        public bool IsCheat;
        public bool IsNetwork;
        public bool OnlyServer;
        public bool IsSecret;
        public bool AllowInDevBuild;
        public bool OnlyAdmin;
        public bool AlwaysRefreshTabOptions;
        public bool RemoteCommand;
        public bool Hidden;
        private readonly ConsoleEvent action;

        /// <summary>
        /// The options fetcher is dropped in this stub, so a command has no tab-completion options.
        /// The game's console keeps it for tab completion.
        /// </summary>
        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false, bool isNetwork = false,
            bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false, bool onlyAdmin = false,
            ConsoleOptionsFetcher optionsFetcher = null, bool alwaysRefreshTabOptions = false, bool remoteCommand = false, bool hidden = false)
        {
            Command = command.ToLower();
            Description = description;
            this.action = action;
            IsCheat = isCheat;
            IsNetwork = isNetwork;
            OnlyServer = onlyServer;
            IsSecret = isSecret;
            AllowInDevBuild = allowInDevBuild;
            OnlyAdmin = onlyAdmin;
            AlwaysRefreshTabOptions = alwaysRefreshTabOptions;
            RemoteCommand = remoteCommand;
            Hidden = hidden;
            commands[Command] = this;
        }

        public void RunAction(ConsoleEventArgs args) => action(args);
    }

    public virtual void Awake() => InitTerminal();

    /// <summary>
    /// Registers nothing in this stub, where the game's console adds its built-in commands here.
    /// TryRunCommand only finds commands that other code has built.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void InitTerminal() { }

    public void AddString(string text) => Output.Add(text);

    // Runs a typed line through the registered commands, in the console's context; false when no command has its first word.
    public static bool TryRunCommand(string text)
    {
        var args = new ConsoleEventArgs(text, Console.instance);
        if (args.Length == 0 || !commands.TryGetValue(args[0].ToLower(), out ConsoleCommand command)) return false;
        command.RunAction(args);
        return true;
    }
}

public class Console : Terminal
{
    public static Console instance;
    public bool m_visible;

    public override void Awake()
    {
        instance = this;
        base.Awake();
    }

    public static bool IsVisible() => instance != null && instance.m_visible;

    // The host's standard streams, which this game type's name shadows for code in the global namespace.
    public static void WriteLine(object value) => System.Console.WriteLine(value);
    public static void WriteLine(string value) => System.Console.WriteLine(value);
    public static string ReadLine() => System.Console.ReadLine();
}

public class Chat : Terminal
{
    public static Chat instance;
    public bool m_wasFocused;
    public bool m_visible;

    public override void Awake()
    {
        instance = this;
        base.Awake();
    }

    public bool HasFocus() => m_wasFocused;
    public bool IsChatDialogWindowVisible() => m_visible;
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;
    // Every message shown, for the start program to print.
    public static readonly List<string> Shown = new List<string>();
    public TMP_Text m_messageCenterText;

    public void Awake()
    {
        instance = this;
        ZRoutedRpc.instance?.Register<int, string>("ShowMessage", (sender, type, text) => ShowMessage((MessageType)type, text));
    }

    /// <summary>
    /// Records every message at once, with its amount, and ignores the icon. The game's MessageHud
    /// queues top-left messages and shows them in turn.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool insertFront = false, bool silent = false)
    {
        Shown.Add(type + ": " + Localization.instance.Localize(text) + (amount > 0 ? " x" + amount : ""));
        if (type == MessageType.Center && m_messageCenterText != null) m_messageCenterText.text = text;
    }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public GameObject m_rootObject;
    public BuildUi m_buildUi;
    public GameObject[] m_requirementItems = new GameObject[0];
    public TMP_Text m_pieceDescription;
    public GameObject m_pieceSelectionWindow;
    public bool m_radialOpen;
    public TMP_Text m_hoverName;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() => instance = this;

    public void Update()
    {
        Player player = Player.m_localPlayer;
        if (player != null) UpdateCrosshair(player, 0f);
    }

    /// <summary>
    /// Does nothing in this stub, where the game's Hud updates the crosshair and the hover text for
    /// what the player is aiming at.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCrosshair(Player player, float bowDrawPercentage) { }

    /// <summary>
    /// Adds the piece's name and description to the message list in this stub, where the game's Hud
    /// fills its piece description panel.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupPieceInfo(Piece piece)
    {
        if (piece != null) MessageHud.Shown.Add("Piece: " + Localization.instance.Localize(piece.m_name + ": " + piece.m_description));
    }

    public static bool IsPieceSelectionVisible() => instance != null && instance.m_pieceSelectionWindow != null && instance.m_pieceSelectionWindow.activeSelf;
    public static bool InRadial() => instance != null && instance.m_radialOpen;
}

public class KeyHints : MonoBehaviour
{
    public static KeyHints instance;
    public void Awake() => instance = this;
}

public class Menu : MonoBehaviour
{
    public static Menu instance;
    public GameObject m_root;

    public void Awake() => instance = this;

    /// <summary>
    /// Does nothing in this stub, where the game's Menu opens and closes the pause menu on key
    /// input.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update() { }

    public static bool IsVisible() => instance != null && instance.m_root != null && instance.m_root.activeSelf;
}

public interface TextReceiver
{
    string GetText();
    void SetText(string text);
}

public class TextInput : MonoBehaviour
{
    public static TextInput instance;
    public GameObject m_panel;
    public TextReceiver m_queuedSign;

    public void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsVisible() => instance != null && instance.m_panel != null && instance.m_panel.activeSelf;

    /// <summary>
    /// Topic and charLimit are ignored in this stub, where the game's TextInput shows the topic and
    /// limits the length of the text typed.
    /// </summary>
    public void RequestText(TextReceiver sign, string topic, int charLimit)
    {
        m_queuedSign = sign;
        m_panel?.SetActive(true);
    }
}

public class Sign : MonoBehaviour, TextReceiver
{
    public TMP_Text m_textWidget;
    public string m_name = "sign";
    public int m_characterLimit = 50;
    public ZNetView m_nview;

    public void Awake() => m_nview = GetComponent<ZNetView>();
    public string GetText() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_text, "") : "";

    public void SetText(string text)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_text, text);
        if (m_textWidget != null) m_textWidget.text = text;
    }
}

public class Minimap : MonoBehaviour
{
    public enum PinType { Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4, Shout, None, Boss, Player, RandomEvent, Ping, EventArea }

    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Sprite m_icon;
        public Vector3 m_pos;
    }

    public static Minimap instance;
    public List<PinData> m_pins = new List<PinData>();
    public bool m_pinUpdateRequired;
    public GameObject m_largeShipMarker;
    public bool m_open;

    public void Awake() => instance = this;
    public static bool IsOpen() => instance != null && instance.m_open;

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L, string author = null)
    {
        var pin = new PinData { m_pos = pos, m_type = type, m_name = name };
        m_pins.Add(pin);
        m_pinUpdateRequired = true;
        return pin;
    }

    public void RemovePin(PinData pin)
    {
        m_pins.Remove(pin);
        m_pinUpdateRequired = true;
    }
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public InventoryGrid m_playerGrid;
    public RectTransform m_crafting;
    public UnityEngine.UI.Button m_craftButton;
    public Container m_currentContainer;
    public bool m_visible;

    public void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update() { }

    public static bool IsVisible() => instance != null && instance.m_visible;
}

public class InventoryGrid : MonoBehaviour
{
    public Inventory m_inventory;
    public GameObject m_elementPrefab;

    // Moves an item here from another inventory, swapping with what the slot held.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DropItem(Inventory fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos)
    {
        ItemDrop.ItemData there = m_inventory.GetItemAt(pos.x, pos.y);
        if (there == item) return true;
        if (there != null && fromInventory != m_inventory)
        {
            m_inventory.RemoveItem(there);
            fromInventory.AddItem(there, item.m_gridPos);
        }
        fromInventory.RemoveItem(item, amount);
        return m_inventory.AddItem(item, amount, pos.x, pos.y);
    }
}

public class ByUsagePieceList
{
    public List<int> m_availableTags = new List<int>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateAvailableTags(PieceTable pieceTable)
    {
        m_availableTags.Clear();
        var values = (Piece.UsageTagFlags[])Enum.GetValues(typeof(Piece.UsageTagFlags));
        for (int i = 0; i < values.Length; i++)
            if (values[i] != Piece.UsageTagFlags.None && pieceTable.m_availablePieces.Any(p => (p.m_usage & values[i]) != 0)) m_availableTags.Add(i);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetTagDisplayName(int index)
    {
        var values = (Piece.UsageTagFlags[])Enum.GetValues(typeof(Piece.UsageTagFlags));
        int tag = index >= 0 && index < m_availableTags.Count ? m_availableTags[index] : -1;
        return tag >= 0 && tag < values.Length ? values[tag].ToString() : "";
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetAvailablePiecesWithTag(int tagId, PieceTable pieceTable, IList<Piece> resultOut)
    {
        var values = (Piece.UsageTagFlags[])Enum.GetValues(typeof(Piece.UsageTagFlags));
        if (tagId < 0 || tagId >= values.Length) return;
        foreach (Piece piece in pieceTable.m_availablePieces)
            if ((piece.m_usage & values[tagId]) != 0) resultOut.Add(piece);
    }
}

public class BuildUiTagButton : MonoBehaviour
{
    public int m_tagId;
}

public class BuildUi : MonoBehaviour
{
    public List<BuildUiTagButton> m_tagButtons = new List<BuildUiTagButton>();
    public TMP_InputField m_searchField;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetCurrentTag(int tagId) { }
}

public class Localization
{
    public static Localization instance = new Localization();

    /// <summary>
    /// Returns the text unchanged in this stub. The game's Localization replaces $-prefixed tokens
    /// with strings in the current language.
    /// </summary>
    public string Localize(string text) => text;
}
