/*
 * Stand-in for Jotunn.Managers, written from the mod's calls.
 * - CommandManager keeps the console commands; TryRun, the stand-in's own, is where the game
 *   console hands a typed line.
 * - GUIManager builds plain UI GameObjects (panel, text, button) under its front canvas.
 * - PrefabManager and ItemManager clone prefabs into a hidden holder and register them with the
 *   game's prefab and item lists; VanillaReady, the stand-in's own, is called by the start program
 *   once the game's prefabs exist: it raises both vanilla events, then registers what they made.
 * - NetworkManager makes the custom RPCs and keeps them by name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;
using UnityEngine;
using UnityEngine.UI;

namespace Jotunn.Managers
{
    public class CommandManager
    {
        public static CommandManager Instance { get; } = new CommandManager();
        readonly Dictionary<string, ConsoleCommand> _commands = new Dictionary<string, ConsoleCommand>(StringComparer.OrdinalIgnoreCase);

        public void AddConsoleCommand(ConsoleCommand command) => _commands[command.Name] = command;

        // The stand-in's own: true when the line's first word names a registered command, which
        // then runs with the other words as its arguments.
        public static bool TryRun(string line)
        {
            string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0 || !Instance._commands.TryGetValue(words[0], out var command)) return false;
            command.Run(words.Skip(1).ToArray());
            return true;
        }
    }

    public class GUIManager
    {
        public static GUIManager Instance { get; } = new GUIManager();
        static GameObject _front;
        static int _blocks;

        public static GameObject CustomGUIFront => _front != null ? _front : (_front = new GameObject("CustomGUIFront", typeof(RectTransform)));
        // Input stays blocked while more BlockInput(true) than BlockInput(false) calls were made.
        public static bool InputBlocked => _blocks > 0;

        // No font files here: both stay null.
        public Font AveriaSerif;
        public Font AveriaSerifBold;
        public Color ValheimOrange = new Color(1f, 0.63f, 0.24f);

        public static void BlockInput(bool block) => _blocks = Math.Max(0, _blocks + (block ? 1 : -1));

        public GameObject CreateWoodpanel(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            float width, float height, bool draggable)
            => Place(new GameObject("Woodpanel", typeof(RectTransform), typeof(Image)), parent, anchorMin, anchorMax, position, width, height);

        public GameObject CreateText(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            Font font, int fontSize, Color color, bool outline, Color outlineColor, float width, float height,
            bool addContentSizeFitter = false)
        {
            var go = Place(new GameObject("Text", typeof(RectTransform), typeof(Text)), parent, anchorMin, anchorMax, position, width, height);
            var label = go.GetComponent<Text>();
            label.text = text; label.font = font; label.fontSize = fontSize; label.color = color;
            return go;
        }

        public GameObject CreateButton(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            float width, float height)
        {
            var go = Place(new GameObject("Button", typeof(RectTransform), typeof(Image), typeof(Button)), parent, anchorMin, anchorMax, position, width, height);
            var label = Place(new GameObject("Text", typeof(RectTransform), typeof(Text)), go.transform, Vector2.zero, Vector2.one, Vector2.zero, 0f, 0f);
            label.GetComponent<Text>().text = text;
            return go;
        }

        static GameObject Place(GameObject go, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height)
        {
            go.transform.SetParent(parent, false);
            var rect = go.GetComponent<RectTransform>();
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.anchoredPosition = position;
            rect.sizeDelta = new Vector2(width, height);
            return go;
        }
    }

    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();
        public static event Action OnVanillaPrefabsAvailable;
        readonly Dictionary<string, GameObject> _prefabs = new Dictionary<string, GameObject>();
        GameObject _holder;

        // A registered custom prefab first, then the game's prefabs, then its items.
        public GameObject GetPrefab(string name)
        {
            if (_prefabs.TryGetValue(name, out var custom) && custom != null) return custom;
            GameObject found = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            if (found == null && ObjectDB.instance != null) found = ObjectDB.instance.GetItemPrefab(name);
            return found;
        }

        // The copy lies under an inactive holder, so it never wakes or runs as a live object.
        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            GameObject source = GetPrefab(baseName);
            if (source == null) return null;
            if (_holder == null)
            {
                _holder = new GameObject("Prefabs");
                _holder.SetActive(false);
            }
            GameObject go = UnityEngine.Object.Instantiate(source, _holder.transform);
            go.name = name;
            return go;
        }

        public void AddPrefab(CustomPrefab prefab)
        {
            _prefabs[prefab.Prefab.name] = prefab.Prefab;
            Register();
        }

        // Puts every custom prefab and item into the game's lists that do not hold it yet.
        internal void Register()
        {
            foreach (GameObject go in _prefabs.Values.Concat(ItemManager.Instance.Items.Select(i => i.ItemPrefab)))
                if (ZNetScene.instance != null && !ZNetScene.instance.m_prefabs.Contains(go)) ZNetScene.instance.m_prefabs.Add(go);
            foreach (CustomItem item in ItemManager.Instance.Items)
                if (ObjectDB.instance != null && !ObjectDB.instance.m_items.Contains(item.ItemPrefab)) ObjectDB.instance.m_items.Add(item.ItemPrefab);
        }

        // The stand-in's own; see the head of the file.
        public static void VanillaReady()
        {
            OnVanillaPrefabsAvailable?.Invoke();
            ItemManager.RaiseVanillaItems();
            Instance.Register();
        }
    }

    public class ItemManager
    {
        public static ItemManager Instance { get; } = new ItemManager();
        public static event Action OnVanillaItemsAvailable;
        public readonly List<CustomItem> Items = new List<CustomItem>();

        public void AddItem(CustomItem item)
        {
            Items.Add(item);
            PrefabManager.Instance.Register();
        }

        internal static void RaiseVanillaItems() => OnVanillaItemsAvailable?.Invoke();
    }

    public class NetworkManager
    {
        public static NetworkManager Instance { get; } = new NetworkManager();
        // Every RPC by name, so a test can find the one to replay a sent package into.
        public readonly Dictionary<string, CustomRPC> Rpcs = new Dictionary<string, CustomRPC>();

        public CustomRPC AddRPC(string name, CoroutineHandler onServer, CoroutineHandler onClient)
            => Rpcs[name] = new CustomRPC(name, onServer, onClient);
    }
}
