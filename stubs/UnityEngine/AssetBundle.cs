// Stand-in for the Unity engine: AssetBundle, read from this stand-in's own plain text bundle format:
//   # comment                   blank lines and lines starting with '#' are skipped; nesting is by indentation (spaces)
//   bundle <name>               the first line
//   <Type> <path>               an asset of that engine type (Texture2D, Sprite, Material, Mesh, AnimationClip, ...)
//     name = <name>             default: the file name of <path> without extension
//     <member> = <value>        a field or writable property of the asset (any access level)
//   Material: shader = <built-in shader name>, keyword = <KEYWORD>, _Prop = <float> | <r g b [a]> | @<texture>
//   GameObject (a prefab):      <member> = <value> of the object or else of its transform
//     child <name>              a child object with its own block
//     <ComponentType>           a component with a block of <member> = <value>
//   Values: numbers, true/false, enum names, "x y z" for vectors, colours and rects, @<asset name or path> for a
//   reference to another asset of the bundle, and arrays separated by ','.
// Assets are built on first load and cached; names and paths match ignoring case.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace UnityEngine
{
    public sealed class AssetBundle : Object
    {
        private static readonly HashSet<string> loadedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, Type> typeCache = new Dictionary<string, Type>();
        private const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        private readonly List<Entry> entries = new List<Entry>();
        private bool unloaded;

        private sealed class Node
        {
            internal string text;
            internal int line;
            internal readonly List<Node> children = new List<Node>();
        }

        private sealed class Entry
        {
            internal Type type;
            internal string path, name;
            internal Node node;
            internal Object asset;
            internal bool building;
        }

        private AssetBundle()
        {
        }

        public static AssetBundle LoadFromStream(Stream stream)
        {
            string text;
            using (var reader = new StreamReader(stream, Encoding.UTF8, true, 4096, true))
            {
                // The whole stream is read here and left open, so it may be closed after loading,
                // unlike Unity, which needs the stream to stay readable while the bundle is
                // loaded.
                text = reader.ReadToEnd();
            }
            var bundle = new AssetBundle();
            try
            {
                Node root = Parse(text);
                Need(root.children.Count > 0 && root.children[0].text.StartsWith("bundle "), root, "the data does not start with 'bundle <name>'");
                bundle.name = root.children[0].text.Substring(7).Trim();
                foreach (Node n in root.children.Skip(1))
                {
                    int space = n.text.IndexOf(' ');
                    Need(space > 0, n, "an asset needs '<Type> <path>'");
                    string path = n.text.Substring(space + 1).Trim();
                    Node nameNode = n.children.FirstOrDefault(c => Key(c) == "name");
                    bundle.entries.Add(new Entry
                    {
                        type = ResolveType(n.text.Substring(0, space), typeof(Object), n),
                        path = path,
                        name = nameNode != null ? Value(nameNode) : Path.GetFileNameWithoutExtension(path),
                        node = n,
                    });
                }
            }
            catch (FormatException e)
            {
                Debug.LogError($"AssetBundle.LoadFromStream: not a readable bundle: {e.Message}");
                return null;
            }
            if (!loadedNames.Add(bundle.name))
            {
                Debug.LogError($"AssetBundle.LoadFromStream: the bundle '{bundle.name}' is loaded already");
                return null;
            }
            return bundle;
        }

        public Object LoadAsset(string name) => LoadAsset(name, typeof(Object));

        public T LoadAsset<T>(string name) where T : Object => (T)LoadAsset(name, typeof(T));

        internal Object LoadAsset(string name, Type type)
        {
            if (name == null)
            {
                throw new ArgumentNullException(nameof(name));
            }
            if (unloaded)
            {
                Debug.LogError($"AssetBundle '{this.name}' is unloaded");
                return null;
            }
            Entry entry = Lookup(name, type);
            try
            {
                return entry != null ? Build(entry) : null;
            }
            catch (FormatException e)
            {
                Debug.LogError($"AssetBundle '{this.name}': cannot load '{name}': {e.Message}");
                return null;
            }
        }

        internal void Unload(bool unloadAllLoadedObjects)
        {
            unloaded = true;
            loadedNames.Remove(name);
            foreach (Entry e in entries.Where(e => unloadAllLoadedObjects && e.asset != null))
            {
                DestroyImmediate(e.asset);
            }
        }

        private Entry Lookup(string name, Type type) => entries.FirstOrDefault(e => type.IsAssignableFrom(e.type)
            && (string.Equals(e.path, name, StringComparison.OrdinalIgnoreCase) || string.Equals(e.name, name, StringComparison.OrdinalIgnoreCase)));

        private Object Build(Entry e)
        {
            if ((object)e.asset != null)
            {
                return e.asset;
            }
            Need(!e.building, e.node, $"'{e.path}' refers to itself");
            e.building = true;
            try
            {
                Object obj;
                if (e.type == typeof(GameObject))
                {
                    var go = new GameObject(e.name) { isPrefab = true };
                    FillObject(go, e.node);
                    obj = go;
                }
                else
                {
                    obj = e.type == typeof(Material) ? new Material(FindShader(e.node))
                        : e.type == typeof(Texture2D) ? new Texture2D(1, 1, TextureFormat.RGBA32, false)
                        : (Object)Activator.CreateInstance(e.type, true);
                    obj.name = e.name;
                    foreach (Node n in e.node.children)
                    {
                        if (obj is Material m && (Key(n) == "shader" || Key(n) == "keyword" || Key(n).StartsWith("_")))
                        {
                            SetMaterialProperty(m, n);
                        }
                        else
                        {
                            SetMember(obj, n);
                        }
                    }
                }
                return e.asset = obj;
            }
            finally
            {
                e.building = false;
            }
        }

        private static Shader FindShader(Node n)
        {
            Node s = n.children.FirstOrDefault(c => Key(c) == "shader");
            Need(s != null, n, "a material needs 'shader = <name>'");
            Shader shader = Shader.Find(Value(s));
            Need(shader != null, s, $"unknown shader '{Value(s)}'");
            return shader;
        }

        private void SetMaterialProperty(Material m, Node n)
        {
            string key = Key(n), value = Value(n);
            if (key == "keyword")
            {
                m.EnableKeyword(value);
            }
            else if (key != "shader")
            {
                if (value.StartsWith("@"))
                {
                    m.SetTexture(key, (Texture)Convert(value, typeof(Texture), n));
                    return;
                }
                float[] f = Numbers(value, n);
                Need(f.Length == 1 || f.Length == 3 || f.Length == 4, n, $"'{value}' is no float or colour");
                if (f.Length == 1)
                {
                    m.SetFloat(key, f[0]);
                }
                else
                {
                    m.SetColor(key, new Color(f[0], f[1], f[2], f.Length == 4 ? f[3] : 1f));
                }
            }
        }

        // Children are parented before their components are added, so that nothing in a prefab gets messages.
        private void FillObject(GameObject go, Node node)
        {
            var claimed = new HashSet<Component>();
            foreach (Node n in node.children)
            {
                if (n.text.StartsWith("child "))
                {
                    var child = new GameObject(n.text.Substring(6).Trim());
                    child.transform.SetParent(go.transform, false);
                    FillObject(child, n);
                }
                else if (n.text.Contains("="))
                {
                    SetMember(FindMember(go.GetType(), Key(n)) != null ? (object)go : go.transform, n);
                }
                else
                {
                    Type type = ResolveType(n.text, typeof(Component), n);
                    Component c = go.GetComponents<Component>().FirstOrDefault(x => x.GetType() == type && !claimed.Contains(x)) ?? go.AddComponent(type);
                    claimed.Add(c);
                    foreach (Node m in n.children)
                    {
                        SetMember(c, m);
                    }
                }
            }
        }

        private void SetMember(object target, Node n)
        {
            MemberInfo member = FindMember(target.GetType(), Key(n));
            Need(member != null, n, $"{target.GetType().Name} has no member '{Key(n)}'");
            if (member is FieldInfo f)
            {
                f.SetValue(target, Convert(Value(n), f.FieldType, n));
                return;
            }
            var p = (PropertyInfo)member;
            p.SetValue(target, Convert(Value(n), p.PropertyType, n));
        }

        // A field or a writable property.
        private static MemberInfo FindMember(Type type, string key)
        {
            for (Type t = type; t != null; t = t.BaseType)
            {
                FieldInfo field = t.GetField(key, Members);
                if (field != null)
                {
                    return field;
                }
                PropertyInfo prop = t.GetProperty(key, Members);
                if (prop != null && prop.SetMethod != null)
                {
                    return prop;
                }
            }
            return null;
        }

        private object Convert(string s, Type t, Node n)
        {
            try
            {
                if (t == typeof(string))
                {
                    return s;
                }
                if (t.IsEnum)
                {
                    return Enum.Parse(t, s, true);
                }
                if (t.IsPrimitive)
                {
                    return System.Convert.ChangeType(s, t, CultureInfo.InvariantCulture);
                }
            }
            catch (Exception ex) when (ex is ArgumentException || ex is FormatException || ex is OverflowException)
            {
                throw new FormatException($"line {n.line}: '{s}' is no {t.Name}");
            }
            if (t.IsArray)
            {
                string[] parts = s.Length == 0 ? new string[0] : s.Split(',').Select(x => x.Trim()).ToArray();
                Array array = Array.CreateInstance(t.GetElementType(), parts.Length);
                for (int i = 0; i < parts.Length; i++)
                {
                    array.SetValue(Convert(parts[i], t.GetElementType(), n), i);
                }
                return array;
            }
            if (typeof(Object).IsAssignableFrom(t))
            {
                Need(s.StartsWith("@"), n, $"a reference to {t.Name} is written '@<name>'");
                Entry e = Lookup(s.Substring(1), t);
                Need(e != null, n, $"the bundle has no {t.Name} '{s.Substring(1)}'");
                return Build(e);
            }
            float[] f = Numbers(s, n);
            ConstructorInfo ctor = t.IsValueType ? t.GetConstructor(Enumerable.Repeat(typeof(float), f.Length).ToArray()) : null;
            Need(ctor != null, n, $"cannot read '{s}' as {t.Name}");
            return ctor.Invoke(f.Cast<object>().ToArray());
        }

        private static float[] Numbers(string s, Node n)
        {
            var result = new List<float>();
            foreach (string part in s.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                Need(float.TryParse(part, NumberStyles.Float, CultureInfo.InvariantCulture, out float v), n, $"'{part}' is no number");
                result.Add(v);
            }
            return result.ToArray();
        }

        private static Type ResolveType(string name, Type baseType, Node n)
        {
            if (!typeCache.TryGetValue(name, out Type type))
            {
                Type[] found = typeof(Object).Assembly.GetTypes().Where(t => t.Name == name || t.FullName == name).ToArray();
                Need(found.Length < 2, n, $"type name '{name}' is ambiguous; write it with its namespace");
                typeCache[name] = type = found.FirstOrDefault();
            }
            Need(type != null && baseType.IsAssignableFrom(type) && !type.IsAbstract, n, $"'{name}' is no {baseType.Name} type");
            return type;
        }

        private static Node Parse(string text)
        {
            var root = new Node { line = 0 };
            var open = new List<(int indent, Node node)> { (-1, root) };
            string[] lines = text.Replace("\r", "").Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                string trimmed = lines[i].Trim();
                if (trimmed.Length == 0 || trimmed.StartsWith("#"))
                {
                    continue;
                }
                int indent = lines[i].Length - lines[i].TrimStart(' ').Length;
                Need(lines[i][indent] != '\t', root, $"line {i + 1}: indent with spaces");
                while (open[open.Count - 1].indent >= indent)
                {
                    open.RemoveAt(open.Count - 1);
                }
                var node = new Node { text = trimmed, line = i + 1 };
                open[open.Count - 1].node.children.Add(node);
                open.Add((indent, node));
            }
            return root;
        }

        private static string Key(Node n) => n.text.Contains("=") ? n.text.Substring(0, n.text.IndexOf('=')).Trim() : "";

        private static string Value(Node n) => n.text.Substring(n.text.IndexOf('=') + 1).Trim();

        private static void Need(bool ok, Node n, string problem)
        {
            if (!ok)
            {
                throw new FormatException(n.line > 0 ? $"line {n.line}: {problem}" : problem);
            }
        }
    }
}
