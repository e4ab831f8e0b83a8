// Stand-in for the Unity engine's player loop: messages by name, ticks, coroutines, Invoke timers, cloning, destruction.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    internal static class EngineDriver
    {
        private const int Awake = 0, Start = 1, Update = 2, FixedUpdate = 3, OnEnable = 4, OnDisable = 5, OnDestroy = 6;
        private const float Eps = 1e-4f;
        private const BindingFlags Declared = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        /// <summary>
        /// Only these seven messages are ever sent, so methods such as LateUpdate are never called
        /// in this stub, unlike Unity.
        /// </summary>
        private static readonly string[] messageNames = { "Awake", "Start", "Update", "FixedUpdate", "OnEnable", "OnDisable", "OnDestroy" };
        private static readonly Dictionary<Type, MethodInfo[]> messages = new Dictionary<Type, MethodInfo[]>();
        private static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
        private static readonly Dictionary<Type, FieldInfo[]> fields = new Dictionary<Type, FieldInfo[]>();
        private static readonly Dictionary<Type, bool> needsRemap = new Dictionary<Type, bool>();
        private static readonly List<GameObject> all = new List<GameObject>();
        private static readonly List<(Object obj, float due)> pendingDestroy = new List<(Object, float)>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static readonly List<(MonoBehaviour owner, string method, float due)> invokes = new List<(MonoBehaviour, string, float)>();

        internal static void Register(GameObject go) => all.Add(go);

        internal static List<GameObject> Scene() => all.Where(g => g.IsLive).ToList();

        internal static void Tick()
        {
            Time.frameCount++;
            // Each tick advances time by exactly fixedDeltaTime and runs exactly one FixedUpdate
            // per Update, unlike Unity, where frame time follows real time and a frame can run
            // zero or several fixed steps.
            Time.time = (float)(Time.frameCount * (double)Time.fixedDeltaTime);
            ForEachLive(c =>
            {
                if (!c.started && c.onEnabled)
                {
                    c.started = true;
                    Send(c, Start);
                }
            });
            Time.deltaTime = Time.fixedDeltaTime;
            ForEachLive(c => Tick(c, FixedUpdate));
            foreach (Coroutine co in coroutines.ToArray())
            {
                if (!co.done && co.wait is WaitForFixedUpdate)
                {
                    Step(co);
                }
            }
            ForEachLive(c => Tick(c, Update));
            foreach (Coroutine co in coroutines.ToArray())
            {
                // Any yield value other than WaitForSeconds and WaitForFixedUpdate just waits one
                // frame here, unlike Unity, where yielding another Coroutine waits for it to
                // finish and WaitForEndOfFrame resumes at the end of the same frame.
                bool ready = co.wait is WaitForSeconds ? Time.time >= co.resumeAt - Eps && co.yieldFrame < Time.frameCount
                    : !(co.wait is WaitForFixedUpdate) && co.yieldFrame < Time.frameCount;
                if (!co.done && ready)
                {
                    Step(co);
                }
            }
            foreach (var inv in invokes.ToArray())
            {
                if (inv.due <= Time.time + Eps && invokes.Remove(inv) && !inv.owner.destroyed)
                {
                    Call(inv.owner, inv.method);
                }
            }
            EndOfFrame();
        }

        internal static void Run(float seconds)
        {
            double end = Time.time + (double)seconds;
            while (Time.time < end - Eps)
            {
                Tick();
            }
        }

        private static void EndOfFrame()
        {
            while (true)
            {
                var due = pendingDestroy.Where(p => p.due <= Time.time + Eps).ToList();
                if (due.Count == 0)
                {
                    break;
                }
                pendingDestroy.RemoveAll(p => due.Contains(p));
                due.ForEach(p => DestroyNow(p.obj));
            }
            all.RemoveAll(g => g.destroyed);
        }

        private static void ForEachLive(Action<Component> action)
        {
            foreach (GameObject go in all.ToArray())
            {
                if (!go.IsLive)
                {
                    continue;
                }
                foreach (Component c in go.components.ToArray())
                {
                    if (!c.destroyed && go.IsLive)
                    {
                        action(c);
                    }
                }
            }
        }

        private static void Tick(Component c, int message)
        {
            if (c.started && c.onEnabled)
            {
                Send(c, message);
            }
        }

        // Brings a component's Awake/OnEnable/OnDisable state in line with its object's activity and prefab status.
        internal static void Sync(Component c)
        {
            if (c.IsLive && !c.awoken)
            {
                c.awoken = true;
                Send(c, Awake);
            }
            bool on = c.IsLive;
            if (on && !c.onEnabled)
            {
                c.onEnabled = true;
                Send(c, OnEnable);
            }
            else if (!on && c.onEnabled)
            {
                c.onEnabled = false;
                Send(c, OnDisable);
            }
            if (!c.IsLive && c.awoken && c is MonoBehaviour mb)
            {
                mb.StopAllCoroutines();
            }
        }

        internal static void SyncTree(GameObject go)
        {
            foreach (GameObject g in go.Tree().ToList())
            {
                foreach (Component c in g.components.ToArray())
                {
                    Sync(c);
                }
            }
        }

        private static void Send(Component c, int message)
        {
            if (!messages.TryGetValue(c.GetType(), out MethodInfo[] ms))
            {
                ms = messages[c.GetType()] = messageNames.Select(n => FindMethod(c.GetType(), n)).ToArray();
            }
            Invoke(c, ms[message]);
        }

        internal static void Call(MonoBehaviour target, string method)
        {
            var key = (target.GetType(), method);
            if (!methods.TryGetValue(key, out MethodInfo m))
            {
                m = methods[key] = FindMethod(target.GetType(), method);
            }
            if (m == null)
            {
                Debug.LogError($"Invoke: {target.GetType().Name} has no method named {method} to run.");
            }
            Invoke(target, m);
        }

        private static MethodInfo FindMethod(Type type, string name)
        {
            for (Type t = type; t != null && t != typeof(Object); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(name, Declared, null, Type.EmptyTypes, null);
                if (m != null)
                {
                    return m;
                }
            }
            return null;
        }

        private static void Invoke(Component c, MethodInfo m)
        {
            if (m == null)
            {
                return;
            }
            try
            {
                // A message method returning IEnumerator, such as a coroutine Start, has its
                // result discarded here, so its body never runs, unlike Unity, which starts it as
                // a coroutine.
                m.Invoke(c, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException);
            }
        }

        // Runs a coroutine until its next yield.
        internal static void Step(Coroutine co)
        {
            bool more = false;
            try
            {
                UnityEngine.Networking.NetworkPeers.AsPeer(co.peer, () => more = co.routine.MoveNext());
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                co.Finish();
                return;
            }
            if (co.done)
            {
                return;
            }
            if (!more)
            {
                co.Finish();
                return;
            }
            co.wait = co.routine.Current;
            co.yieldFrame = Time.frameCount;
            if (co.wait is WaitForSeconds w)
            {
                co.resumeAt = Time.time + w.seconds;
            }
        }

        internal static void DestroyLater(Object obj, float t)
        {
            if (!Object.IsNull(obj))
            {
                pendingDestroy.Add((obj, Time.time + t));
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (Object.IsNull(obj))
            {
                return;
            }
            if (obj is GameObject go)
            {
                if (go.dying)
                {
                    return;
                }
                List<GameObject> tree = go.Tree().ToList();
                tree.ForEach(g => g.dying = true);
                var comps = tree.SelectMany(g => g.components).ToList();
                comps.ForEach(Sync);
                comps.Where(c => c.awoken).ToList().ForEach(c => Send(c, OnDestroy));
                tree.ForEach(g => g.destroyed = true);
                comps.ForEach(Forget);
                go.tf.parentTf?.children.Remove(go.tf);
                go.tf.parentTf = null;
            }
            else if (obj is Transform)
            {
                Debug.LogError("Destroy: a Transform goes only with its GameObject; destroy that instead.");
            }
            else if (obj is Component c)
            {
                if (c.dying)
                {
                    return;
                }
                c.dying = true;
                Sync(c);
                if (c.awoken)
                {
                    Send(c, OnDestroy);
                }
                c.gameObject.components.Remove(c);
                Forget(c);
            }
            else
            {
                obj.destroyed = true;
            }
        }

        private static void Forget(Component c)
        {
            c.destroyed = true;
            invokes.RemoveAll(i => ReferenceEquals(i.owner, c));
            coroutines.RemoveAll(co => ReferenceEquals(co.owner, c) && (co.done = true));
        }

        // Instantiate: clones a GameObject hierarchy, remapping references into the copied hierarchy.
        internal static Object Clone(Object original, string newName, bool asPrefab, (Vector3 pos, Quaternion rot)? place)
        {
            if (Object.IsNull(original))
            {
                throw new ArgumentException("Instantiate: there is no original to clone (null).");
            }
            // Only a GameObject can be cloned here, and passing a component throws a cast
            // exception, unlike Unity, where Instantiate of a component clones its whole
            // GameObject and returns the copied component.
            var src = (GameObject)original;
            var map = new Dictionary<Object, Object>();
            var pairs = new List<(Component, Component)>();
            GameObject root = CopyTree(src, null, map, pairs);
            foreach (var (from, to) in pairs)
            {
                // Every declared field is copied, private and non-serialized ones included, unlike
                // Unity's Instantiate, which copies only serialized fields and leaves the others
                // at their initial values.
                CopyFields(from, to, from is Transform ? typeof(Transform) : typeof(Component), map);
            }
            root.name = newName ?? src.name + "(Clone)";
            root.prefabFlag = asPrefab;
            root.tf.position = place?.pos ?? src.tf.position;
            root.tf.rotation = place?.rot ?? src.tf.rotation;
            SyncTree(root);
            return root;
        }

        private static GameObject CopyTree(GameObject src, Transform parent, Dictionary<Object, Object> map, List<(Component, Component)> pairs)
        {
            var go = new GameObject(src.name) { layer = src.layer, active = src.activeSelf };
            if (src.tf is RectTransform)
            {
                go.tf = go.tf.ReplaceWith(new RectTransform());
            }
            go.tf.localPosition = src.tf.localPosition;
            go.tf.localRotation = src.tf.localRotation;
            go.tf.localScale = src.tf.localScale;
            go.tf.parentTf = parent;
            parent?.children.Add(go.tf);
            map[src] = go;
            map[src.tf] = go.tf;
            pairs.Add((src.tf, go.tf));
            foreach (Component c in src.components)
            {
                if (!(c is Transform) && !c.destroyed)
                {
                    Component copy = go.Attach((Component)Activator.CreateInstance(c.GetType(), true));
                    map[c] = copy;
                    pairs.Add((c, copy));
                }
            }
            foreach (Transform child in src.tf.children)
            {
                CopyTree(child.gameObject, go.tf, map, pairs);
            }
            return go;
        }

        private static void CopyFields(object from, object to, Type stop, Dictionary<Object, Object> map)
        {
            for (Type t = from.GetType(); t != stop && t != null; t = t.BaseType)
            {
                foreach (FieldInfo f in Fields(t))
                {
                    f.SetValue(to, CopyValue(f.GetValue(from), f.GetValue(to), map));
                }
            }
        }

        private static FieldInfo[] Fields(Type t)
        {
            if (!fields.TryGetValue(t, out FieldInfo[] fs))
            {
                fs = fields[t] = t.GetFields(Declared);
            }
            return fs;
        }

        // Copies one field value: engine objects are remapped, arrays and lists are copied with remapped elements,
        // structs get their fields remapped, other collections and delegates keep the fresh instance's own value.
        private static object CopyValue(object v, object fresh, Dictionary<Object, Object> map)
        {
            switch (v)
            {
                case null:
                    return null;
                case Object o:
                    return map.TryGetValue(o, out Object r) ? r : o;
                case string _:
                    return v;
                case Array a:
                    var arr = (Array)a.Clone();
                    if (NeedsRemap(a.GetType().GetElementType()))
                    {
                        for (int i = 0; i < arr.Length; i++)
                        {
                            arr.SetValue(CopyValue(arr.GetValue(i), null, map), i);
                        }
                    }
                    return arr;
                case IList list when v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>):
                    var copy = (IList)Activator.CreateInstance(v.GetType());
                    foreach (object e in list)
                    {
                        copy.Add(CopyValue(e, null, map));
                    }
                    return copy;
                case Delegate _:
                case Coroutine _:
                    return fresh;
                case ICollection _:
                    return fresh ?? v;
                case ValueType _:
                    if (NeedsRemap(v.GetType()))
                    {
                        foreach (FieldInfo f in v.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                        {
                            f.SetValue(v, CopyValue(f.GetValue(v), null, map));
                        }
                    }
                    return v;
                default:
                    return v;
            }
        }

        private static bool NeedsRemap(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string))
            {
                return false;
            }
            if (!t.IsValueType)
            {
                return true;
            }
            if (!needsRemap.TryGetValue(t, out bool need))
            {
                needsRemap[t] = false;
                need = needsRemap[t] = t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Any(f => NeedsRemap(f.FieldType));
            }
            return need;
        }
    }
}
