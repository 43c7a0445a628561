// Stand-in for the game's HUD and menus (Hud, MessageHud, Chat, Console, Menu, TextInput, InventoryGui,
// UITooltip, Minimap, GameCamera, ZInput, Localization), written from the mod's calls. Nothing is drawn:
// messages, chat lines, console output, the crosshair's line, a chest's contents and the large map's
// texts go to stdout.
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using Object = UnityEngine.Object;
using UnityEngine.UI;

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public bool m_userHidden;
    string m_hoverText = "";
    bool m_dead;

    public static bool IsUserHidden() => instance != null && instance.m_userHidden;

    // The crosshair's line, shown when it changes: what the local player's crosshair is on, by its
    // shown name and hover text for a creature, by name for anything else; and the local player's death
    // and respawn.
    void Update()
    {
        bool dead = Player.m_localPlayer != null && Player.m_localPlayer.IsDead();
        if (dead != m_dead) System.Console.WriteLine(dead ? "[hud] you died" : "[hud] you stand again at the spawn point");
        m_dead = dead;
        GameObject go = Player.m_localPlayer != null ? Player.m_localPlayer.GetHoverObject() : null;
        var c = go != null ? go.GetComponent<Character>() : null;
        string text = go == null ? "" : c != null ? c.GetHoverName() + ": " + c.GetHoverText() : Utils.GetPrefabName(go);
        if (text != m_hoverText && text.Length > 0) System.Console.WriteLine("[hover] " + text);
        m_hoverText = text;
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft, Center }

    public static MessageHud instance;

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool flag1 = false, bool flag2 = true) =>
        System.Console.WriteLine("[message " + type + "] " + text);
}

public class Chat : MonoBehaviour
{
    public static Chat instance;

    public bool HasFocus() => false;

    public void SetNpcText(GameObject talker, Vector3 offset, float cullDistance, float ttl, string topic, string text, bool large) =>
        System.Console.WriteLine("[say " + (talker != null ? talker.name : "?") + "] " + text);
}

public class Console : MonoBehaviour
{
    public static Console instance;

    public static bool IsVisible() => false;

    public void Print(string text) => System.Console.WriteLine(text);

    // A line typed into the console goes to the commands Jotunn's CommandManager keeps.
    public void TryRunCommand(string text)
    {
        Print("> " + text);
        if (!Jotunn.Managers.CommandManager.TryRun(text)) Print("Unknown command: " + text);
    }
}

public static class Menu
{
    public static bool IsVisible() => false;
}

public static class TextInput
{
    public static bool IsVisible() => false;
}

// Shown with a chest, the screen keeps it in use until it closes: on Escape, or when the player is
// more than 4 m from the chest.
public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public RectTransform m_player;
    private bool m_visible;
    private Container m_currentContainer;

    public static bool IsVisible() => instance != null && instance.m_visible;

    public void Show(Container container = null)
    {
        m_visible = true;
        m_currentContainer = container;
        if (container != null) System.Console.WriteLine("[chest] " + string.Join(", ", container.GetInventory().GetAllItems()
            .ConvertAll(i => (i.m_dropPrefab != null ? i.m_dropPrefab.name : i.m_shared.m_name) + " " + i.m_stack)));
    }

    public void Hide()
    {
        m_visible = false;
        if (m_currentContainer != null) m_currentContainer.SetInUse(false);
        m_currentContainer = null;
    }

    private void Update()
    {
        if (m_currentContainer != null && (Input.GetKeyDown(KeyCode.Escape) || Player.m_localPlayer == null
            || Vector3.Distance(Player.m_localPlayer.transform.position, m_currentContainer.transform.position) > 4f)) Hide();
    }

    // The stand-in's own, not the game's: up to amount of the first item whose name holds the text is
    // dragged from the open chest to the player's inventory (or back); how many moved.
    public int Move(string text, int amount, bool take)
    {
        if (m_currentContainer == null || Player.m_localPlayer == null) return 0;
        Inventory from = take ? m_currentContainer.GetInventory() : Player.m_localPlayer.GetInventory();
        Inventory to = take ? Player.m_localPlayer.GetInventory() : m_currentContainer.GetInventory();
        ItemDrop.ItemData item = from.GetAllItems().Find(i => (i.m_dropPrefab != null ? i.m_dropPrefab.name : i.m_shared.m_name)
            .IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0);
        if (item == null) return 0;
        int n = Mathf.Min(amount, item.m_stack);
        ItemDrop.ItemData moved = item.Clone();
        moved.m_stack = n;
        moved.m_equipped = false;
        if (!to.AddItem(moved)) return 0;
        if (!take && n == item.m_stack) Player.m_localPlayer.UnequipItem(item, false);
        from.RemoveItem(item, n);
        return n;
    }
}

public class UITooltip : MonoBehaviour
{
    public GameObject m_tooltipPrefab;
    public string m_text;
}

// The map keeps its pins; UpdatePins gives each new one a UI element with an icon image and a name label.
public class Minimap : MonoBehaviour
{
    public enum MapMode { None, Small, Large }
    public enum PinType { Icon0, Icon1, Icon2, Icon3, Icon4, EventArea, None }

    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Vector3 m_pos;
        public bool m_save;
        public bool m_checked;
        public long m_ownerID;
        public Sprite m_icon;
        public float m_worldSize;
        public bool m_animate;
        public RectTransform m_uiElement;
        public Image m_iconElement;
        public PinNameData m_NamePinData;
    }

    public class PinNameData
    {
        public TMP_Text PinNameText;
        public GameObject PinNameGameObject;
    }

    public static Minimap instance;
    public MapMode m_mode = MapMode.Small;
    public GameObject m_smallRoot;
    public GameObject m_largeRoot;
    public float m_removeRadius = 128f;
    public float m_showNamesZoom = 0.5f;
    public float LargeZoom = 0.1f;
    private bool m_pinUpdateRequired;
    private readonly List<PinData> m_pins = new List<PinData>();

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0, Splatform.PlatformUserID author = default)
    {
        var pin = new PinData { m_name = name, m_type = type, m_pos = pos, m_save = save, m_checked = isChecked, m_ownerID = ownerID };
        m_pins.Add(pin);
        m_pinUpdateRequired = true;
        return pin;
    }

    public void RemovePin(PinData pin)
    {
        if (pin.m_uiElement != null) Object.Destroy(pin.m_uiElement.gameObject);
        m_pins.Remove(pin);
    }

    // The map key switches between the small map and the large one, whose texts show as it opens, and
    // where each notch of the mouse wheel up zooms in by a tenth (down, out), between 0.01 and 1.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (Input.GetKeyDown(KeyCode.M))
        {
            m_mode = m_mode == MapMode.Large ? MapMode.Small : MapMode.Large;
            m_pinUpdateRequired = true;
            if (m_mode == MapMode.Large) foreach (Text t in m_largeRoot.GetComponentsInChildren<Text>()) System.Console.WriteLine("[map] " + t.text.Replace("\n", " / "));
        }
        if (m_mode == MapMode.Large) LargeZoom = Mathf.Clamp(LargeZoom * (float)Math.Pow(0.9, Input.mouseScrollDelta.y), 0.01f, 1f);
        if (m_pinUpdateRequired)
        {
            m_pinUpdateRequired = false;
            UpdatePins();
        }
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void UpdatePins()
    {
        GameObject root = m_mode == MapMode.Large ? m_largeRoot : m_smallRoot;
        foreach (PinData pin in m_pins)
        {
            if (pin.m_uiElement == null && root != null)
            {
                var ui = new GameObject("pin", typeof(RectTransform), typeof(Image));
                ui.transform.SetParent(root.transform, false);
                pin.m_uiElement = ui.GetComponent<RectTransform>();
                pin.m_iconElement = ui.GetComponent<Image>();
                var label = new GameObject("name", typeof(RectTransform), typeof(TMP_Text));
                label.transform.SetParent(ui.transform, false);
                pin.m_NamePinData = new PinNameData { PinNameText = label.GetComponent<TMP_Text>(), PinNameGameObject = label };
                pin.m_NamePinData.PinNameText.text = pin.m_name;
            }
        }
    }

    // The map is not drawn, so a screen point is taken as the world point at the map's centre, the player.
    private Vector3 ScreenToWorldPoint(Vector3 screen) =>
        Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
}

// The camera's pose only: it stands where it was put; LateUpdate is where patches move it.
public class GameCamera : MonoBehaviour
{
    public Camera m_skyCamera;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void LateUpdate() { }
}

public static class ZInput
{
    public static Vector3 pointerPosition => Vector3.zero;
}

// No translation table: text comes back as given.
public class Localization
{
    public static Localization instance = new Localization();
    private string m_language = "English";

    public string Localize(string text) => text;
    public string GetSelectedLanguage() => m_language;
    public void SetLanguage(string language) => m_language = language;
}
