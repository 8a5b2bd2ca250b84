// Stand-in for TextMesh Pro's text components (TMP_Text, TextMeshProUGUI) and their options: plain
// properties holding what the code sets, and the layout in the text's box (glyphs half an em wide).
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft = 257, Top = 258, Left = 513, Center = 514 }
    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1, Masking = 2, Truncate = 3 }
    public enum TextWrappingModes { NoWrap = 0, Normal = 1 }

    public class TMP_FontAsset : Object { }

    public abstract class TMP_Text : MaskableGraphic
    {
        string content = "";
        public string text { get => content; set => content = value ?? ""; }
        public TMP_FontAsset font { get; set; }
        public bool richText { get; set; } = true;
        public float fontSize { get; set; } = 18;
        public float fontSizeMin { get; set; } = 18;
        public float fontSizeMax { get; set; } = 72;
        public bool enableAutoSizing { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode { get; set; }

        // The size auto-sizing picks and how a text too wide for its box shows; "" when it shows as written.
        internal string Layout()
        {
            float width = (transform as RectTransform)?.sizeDelta.x ?? 0, nominal = enableAutoSizing ? fontSizeMax : fontSize, size = nominal;
            var lines = text.Split('\n');
            if (width <= 0 || text == "") return "";
            if (enableAutoSizing) size = Mathf.Clamp(width / (lines.Max(l => l.Length) * .5f), fontSizeMin, fontSizeMax);
            int shown = lines.Sum(l => System.Math.Max(1, (int)System.Math.Ceiling(l.Length * size * .5f / width - .001f)));
            return (size < nominal ? $" ({size:0.#}pt)" : "") + (shown == lines.Length ? "" : textWrappingMode == TextWrappingModes.NoWrap ? " (overflows)" : $" (wraps to {shown} lines)");
        }
    }

    public class TextMeshProUGUI : TMP_Text { }
}
