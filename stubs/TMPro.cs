// Stand-in for the TextMeshPro UI text library: a text component holding what it would draw.
using UnityEngine;

namespace TMPro
{
    public class TMP_FontAsset : Object { }

    public enum TextAlignmentOptions { TopLeft = 257, Left = 4097 }

    public class TextMeshProUGUI : MonoBehaviour
    {
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public Color color { get; set; } = Color.white;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.Left;
        public bool enableWordWrapping { get; set; } = true;
        public bool raycastTarget { get; set; } = true;
        public string text { get; set; } = "";
    }
}
