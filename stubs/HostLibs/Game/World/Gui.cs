// Stand-in for the game's HUD and menus (Hud, MessageHud, Chat, Console, Menu, TextInput, InventoryGui,
// UITooltip, Minimap, GameCamera, ZInput, Localization), written from the mod's calls. Nothing is drawn:
// messages, chat lines and console output go to stdout.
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

    public static bool IsUserHidden() => instance != null && instance.m_userHidden;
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

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public RectTransform m_player;
    private bool m_visible;

    public static bool IsVisible() => instance != null && instance.m_visible;
    public void Show() => m_visible = true;
    public void Hide() => m_visible = false;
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

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void Update()
    {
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
