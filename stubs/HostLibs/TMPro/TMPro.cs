/*
 * Stand-in for TMPro's text component and its layout enums, written from the mod's calls. The
 * alignment keeps the horizontal part in its low byte and the vertical part above it, as the mod's
 * masking of it implies.
 */
namespace TMPro
{
    public enum TextAlignmentOptions { Center = 0x202 }
    public enum HorizontalAlignmentOptions { Center = 0x2 }
    public enum TextWrappingModes { NoWrap, Normal }
    public enum TextOverflowModes { Overflow }

    public class TMP_Text : UnityEngine.MonoBehaviour
    {
        public string text { get; set; } = "";
        public TextAlignmentOptions alignment { get; set; }
        public HorizontalAlignmentOptions horizontalAlignment
        {
            get => (HorizontalAlignmentOptions)((int)alignment & 0xFF);
            set => alignment = (TextAlignmentOptions)(((int)alignment & ~0xFF) | (int)value);
        }
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode { get; set; }
    }
}
