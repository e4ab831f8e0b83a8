// Stand-in for TextMesh Pro: TMP_Text, TextMeshProUGUI, TMP_FontAsset and TextAlignmentOptions.
using UnityEngine;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        Midline = 4112
    }

    public class TMP_FontAsset : ScriptableObject
    {
    }

    /// <summary>
    /// The properties only store values: nothing is laid out or rendered when text or font changes,
    /// unlike TextMesh Pro.
    /// </summary>
    public class TMP_Text : MonoBehaviour
    {
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public float fontSize { get; set; } = 36;
        public TextAlignmentOptions alignment { get; set; }
        public bool enableWordWrapping { get; set; } = true;
        public bool raycastTarget { get; set; } = true;
        public string text { get; set; } = "";
        public Color color { get; set; } = Color.white;
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}
