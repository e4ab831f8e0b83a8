// Stand-in for the Unity engine: Object (null semantics, Instantiate, Destroy, Find), ScriptableObject, Time, Debug.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0,
        DontUnloadUnusedAsset = 32
    }

    public class Object
    {
        internal bool destroyed;
        private string objName = "";

        public string name
        {
            get => this is Component c ? c.gameObject.objName : objName;
            set
            {
                if (this is Component c)
                {
                    c.gameObject.objName = value;
                }
                else
                {
                    objName = value;
                }
            }
        }

        public HideFlags hideFlags { get; set; }

        internal static bool IsNull(Object o) => (object)o == null || o.destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        /// <summary>
        /// Equals here is plain reference equality, so a destroyed object does not equal null.
        /// Unity's Equals treats a destroyed object as equal to null, just as == does.
        /// </summary>
        public override bool Equals(object o) => ReferenceEquals(this, o);
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => IsNull(this) ? "null" : $"{name} ({GetType().Name})";

        public static T Instantiate<T>(T original) where T : Object => (T)EngineDriver.Clone(original, null, false, null);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return (T)EngineDriver.Clone(original, null, false, (position, rotation));
        }

        internal static GameObject ClonePrefab(GameObject original, string name) => (GameObject)EngineDriver.Clone(original, name, true, null);

        public static void Destroy(Object obj) => EngineDriver.DestroyLater(obj, 0);
        public static void Destroy(Object obj, float t) => EngineDriver.DestroyLater(obj, t);
        public static void DestroyImmediate(Object obj) => EngineDriver.DestroyNow(obj);

        internal static T[] FindObjectsOfType<T>() where T : Object
        {
            var found = new List<T>();
            foreach (GameObject go in EngineDriver.Scene())
            {
                foreach (Component c in go.components)
                {
                    if (c is T t && !c.destroyed)
                    {
                        found.Add(t);
                    }
                }
            }
            return found.ToArray();
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        internal static ScriptableObject CreateInstance(Type t) => (ScriptableObject)Activator.CreateInstance(t, true);
    }

    public static class Time
    {
        /// <summary>
        /// The fixed step stays 0.02 because this stub has no setter. Unity lets code assign
        /// fixedDeltaTime.
        /// </summary>
        public static float fixedDeltaTime { get; } = 0.02f;
        public static float deltaTime { get; internal set; } = 0.02f;
        internal static float time { get; set; }
        internal static int frameCount { get; set; }
    }

    public static class Debug
    {
        internal static event Action<string, string> logged;

        public static void Log(object message) => Write("Info", message);
        public static void LogWarning(object message) => Write("Warning", message);
        public static void LogError(object message) => Write("Error", message);
        internal static void LogException(Exception e) => Write("Error", e);

        private static void Write(string level, object message)
        {
            string text = message?.ToString() ?? "Null";
            Console.Out.WriteLine($"[{level,-7}: Unity Log] {text}");
            logged?.Invoke(level, text);
        }
    }
}
