/*
 * Stand-in for TextMeshPro: text components that hold what they are given; nothing is drawn.
 */
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public sealed class TMP_FontAsset : Object
    {
    }

    public enum TextAlignmentOptions
    {
        Left,
        Center,
    }

    public enum TextWrappingModes
    {
        NoWrap,
        Normal,
    }

    public enum TextOverflowModes
    {
        Overflow,
        Ellipsis,
    }

    public class TMP_Text : Graphic
    {
        /// <summary>
        /// Plain fields here; TextMeshPro's setters instead mark the text for rebuilding.
        /// </summary>
        public TMP_FontAsset font;
        public string text;
        public float fontSize;
        public TextAlignmentOptions alignment;
        public TextWrappingModes textWrappingMode;
        public TextOverflowModes overflowMode;
        public bool richText = true;
        public float outlineWidth;
        public Color32 outlineColor;
    }

    public sealed class TextMeshProUGUI : TMP_Text
    {
    }
}
