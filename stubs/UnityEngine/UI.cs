// Stand-in for the Unity engine's UI: UnityEngine.UI Slider and Image, and a placeholder for UnityEngine.Events.
namespace UnityEngine.Events
{
    internal sealed class UnityEvent
    {
    }
}

namespace UnityEngine.UI
{
    public class Slider : MonoBehaviour
    {
        private float min, max = 1, current;

        public bool interactable { get; set; } = true;
        public float minValue { get => min; set { min = value; this.value = current; } }
        public float maxValue { get => max; set { max = value; this.value = current; } }
        /// <summary>
        /// Only clamps; Unity's Slider also raises onValueChanged when the value changes.
        /// </summary>
        public float value { get => current; set => current = Mathf.Clamp(value, min, max); }
    }

    public class Image : MonoBehaviour
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
    }
}
