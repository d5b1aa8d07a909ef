// Stand-in for TextMeshPro: world-space text that keeps its string and layout settings. Nothing
// is drawn; the host reads the text of the labels that are shown.
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft,
        Left,
        Center,
        Right,
        BottomLeft,
        Bottom,
    }

    public enum TextWrappingModes
    {
        NoWrap,
        Normal,
    }

    public enum TextOverflowModes
    {
        Overflow,
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        public string text = "";
        public float fontSize = 36f;
        public TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft;
        public TextWrappingModes textWrappingMode = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode = TextOverflowModes.Overflow;
    }

    public class TextMeshPro : TMP_Text
    {
    }
}
