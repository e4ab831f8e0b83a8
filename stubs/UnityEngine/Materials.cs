// Stand-in for the Unity engine: Shader (a table of built-in shaders and their properties), Material and Mesh.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        private static Dictionary<string, Shader> builtIn;
        private readonly HashSet<string> properties;
        internal readonly int renderQueue;

        private Shader(string name, int renderQueue, params string[] properties)
        {
            this.name = name;
            this.renderQueue = renderQueue;
            this.properties = new HashSet<string>(properties);
        }

        internal bool HasProperty(string property) => properties.Contains(property);

        public static Shader Find(string name)
        {
            if (builtIn == null)
            {
                builtIn = new Dictionary<string, Shader>();
                foreach (Shader s in new[]
                {
                    new Shader("Standard", 2000, "_MainTex", "_Color", "_EmissionMap", "_EmissionColor", "_SpecColor", "_Glossiness", "_Metallic"),
                    new Shader("Particles/Alpha Blended", 3000, "_MainTex", "_TintColor", "_InvFade"),
                    new Shader("Legacy Shaders/Particles/Alpha Blended", 3000, "_MainTex", "_TintColor", "_InvFade"),
                    new Shader("Legacy Shaders/Particles/Additive", 3000, "_MainTex", "_TintColor", "_InvFade"),
                    new Shader("Sprites/Default", 3000, "_MainTex", "_Color"),
                })
                {
                    builtIn[s.name] = s;
                }
            }
            // Only the five shaders listed above can be found, and any other name gives null,
            // unlike Unity, where Shader.Find also finds the project's own shaders included in the
            // build.
            return name != null && builtIn.TryGetValue(name, out Shader shader) ? shader : null;
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
        private readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        private readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        private readonly HashSet<string> keywords = new HashSet<string>();

        public Material(Shader shader)
        {
            this.shader = shader ?? throw new ArgumentNullException(nameof(shader));
            renderQueue = shader.renderQueue;
        }

        public Material(Material source)
        {
            if (source == null)
            {
                throw new ArgumentNullException(nameof(source));
            }
            shader = source.shader;
            name = source.name;
            renderQueue = source.renderQueue;
            textures = new Dictionary<string, Texture>(source.textures);
            colors = new Dictionary<string, Color>(source.colors);
            floats = new Dictionary<string, float>(source.floats);
            keywords = new HashSet<string>(source.keywords);
        }

        public Shader shader { get; set; }
        public int renderQueue { get; set; }

        public bool HasProperty(string name) => shader != null && shader.HasProperty(name);
        public void SetTexture(string name, Texture value) => textures[name] = value;
        public void SetColor(string name, Color value) => colors[name] = value;
        public void SetFloat(string name, float value) => floats[name] = value;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);

        internal Texture GetTexture(string name) => textures.TryGetValue(name, out Texture t) ? t : null;
        internal Color GetColor(string name) => colors.TryGetValue(name, out Color c) ? c : default;
    }

    public sealed class Mesh : Object
    {
        /// <summary>
        /// This constructor is internal, so code outside the assembly cannot write new Mesh(),
        /// unlike Unity, where Mesh has a public constructor.
        /// </summary>
        internal Mesh()
        {
        }

        internal Vector3[] vertices { get; set; } = new Vector3[0];
        public int vertexCount => vertices?.Length ?? 0;
    }
}
