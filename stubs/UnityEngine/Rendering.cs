// Stand-in for the Unity engine: renderers, MeshFilter, Gradient, AnimationCurve and UnityEngine.Rendering enums.
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum RenderQueue
    {
        Transparent = 3000
    }

    public enum ShadowCastingMode
    {
        Off,
        On
    }
}

namespace UnityEngine
{
    public class Renderer : Component
    {
        private Material[] materials = new Material[0];

        public bool enabled { get; set; } = true;
        public bool receiveShadows { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;

        public Material[] sharedMaterials
        {
            get => (Material[])materials.Clone();
            set => materials = value == null ? new Material[0] : (Material[])value.Clone();
        }

        public Material sharedMaterial
        {
            get => materials.Length > 0 ? materials[0] : null;
            set
            {
                if (materials.Length == 0)
                {
                    materials = new Material[1];
                }
                materials[0] = value;
            }
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public bool updateWhenOffscreen { get; set; }
        public Mesh sharedMesh { get; internal set; }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; internal set; }
    }

    public class Gradient
    {
        internal GradientColorKey[] colorKeys = new GradientColorKey[0];
        internal GradientAlphaKey[] alphaKeys = new GradientAlphaKey[0];

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }
    }

    public struct GradientColorKey
    {
        internal Color color;
        internal float time;

        public GradientColorKey(Color col, float time)
        {
            color = col;
            this.time = time;
        }
    }

    public struct GradientAlphaKey
    {
        internal float alpha, time;

        public GradientAlphaKey(float alpha, float time)
        {
            this.alpha = alpha;
            this.time = time;
        }
    }

    public class AnimationCurve
    {
        internal readonly Keyframe[] keys;
        public AnimationCurve(params Keyframe[] keys) => this.keys = keys;
    }

    public struct Keyframe
    {
        internal float time, value;

        public Keyframe(float time, float value)
        {
            this.time = time;
            this.value = value;
        }
    }
}
