/*
 * Stand-in for UnityEngine.UI and UnityEngine.Events (Graphic, Text, Image, Button, Toggle,
 * UnityEvent), written from the mod's calls. Nothing is drawn; a Button's onClick holds its
 * listeners and Invoke runs them, as a click would. Text measures its preferred height from a
 * plain estimate of the glyphs' size.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine.Events;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    // Listeners added at run time are not copied with the object that holds the event.
    [System.Serializable]
    public class UnityEvent
    {
        [System.NonSerialized] private List<UnityAction> m_calls;

        public void AddListener(UnityAction call) { (m_calls = m_calls ?? new List<UnityAction>()).Add(call); }
        public void Invoke() { if (m_calls != null) foreach (UnityAction call in m_calls.ToArray()) call(); }
    }
}

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class Text : Graphic
    {
        public string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public TextAnchor alignment { get; set; }
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
        public bool supportRichText { get; set; } = true;

        // Lines (wrapped at the rect's width when wrapping) times the line height; a glyph is taken
        // as half the font size wide and a line as 1.15 of it high, with rich text tags not counted.
        public float preferredHeight
        {
            get
            {
                string plain = supportRichText ? Regex.Replace(text ?? "", "<[^>]*>", "") : text ?? "";
                float width = rectTransform != null ? rectTransform.rect.width : 0f;
                int perLine = horizontalOverflow == HorizontalWrapMode.Wrap && width > 0f ? Mathf.Max(1, (int)(width / (fontSize * 0.5f))) : int.MaxValue;
                int lines = 0;
                foreach (string line in plain.Split('\n')) lines += 1 + (line.Length > 0 ? (line.Length - 1) / perLine : 0);
                return lines * fontSize * 1.15f;
            }
        }
    }

    public class Image : Graphic { }

    public class Button : MonoBehaviour
    {
        [System.Serializable]
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }

    public class Toggle : MonoBehaviour
    {
        public bool isOn { get; set; }
    }
}
