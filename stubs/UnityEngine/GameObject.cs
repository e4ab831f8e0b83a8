// Stand-in for the Unity engine: GameObject (components, hierarchy activity, prefab flag).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal Transform tf;
        internal bool dying;
        internal bool prefabFlag, active = true;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            tf = (Transform)Attach(new Transform());
            EngineDriver.Register(this);
        }

        internal bool isPrefab
        {
            get => prefabFlag;
            set
            {
                prefabFlag = value;
                EngineDriver.SyncTree(this);
            }
        }

        internal bool IsPrefab => prefabFlag || (tf.parentTf != null && tf.parentTf.gameObject.IsPrefab);
        internal bool IsLive => !destroyed && !dying && activeInHierarchy && !IsPrefab;

        public Transform transform => tf;
        public int layer { get; set; }
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (tf.parentTf == null || tf.parentTf.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (active == value)
            {
                return;
            }
            active = value;
            EngineDriver.SyncTree(this);
        }

        public T GetComponent<T>()
        {
            foreach (Component c in components)
            {
                if (c is T t && !c.destroyed)
                {
                    return t;
                }
            }
            return default;
        }

        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            Collect(list, false, false);
            return list.ToArray();
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy)
            {
                return default;
            }
            T own = GetComponent<T>();
            if (own != null)
            {
                return own;
            }
            foreach (Transform child in tf.children)
            {
                T found = child.gameObject.GetComponentInChildren<T>(includeInactive);
                if (found != null)
                {
                    return found;
                }
            }
            return default;
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            if (includeInactive || activeInHierarchy)
            {
                Collect(list, true, includeInactive);
            }
            return list.ToArray();
        }

        private void Collect<T>(List<T> list, bool deep, bool includeInactive)
        {
            foreach (Component c in components)
            {
                if (c is T t && !c.destroyed)
                {
                    list.Add(t);
                }
            }
            if (!deep)
            {
                return;
            }
            foreach (Transform child in tf.children)
            {
                if (includeInactive || child.gameObject.activeSelf)
                {
                    child.gameObject.Collect(list, true, includeInactive);
                }
            }
        }

        internal IEnumerable<GameObject> Tree()
        {
            yield return this;
            foreach (Transform child in tf.children.ToArray())
            {
                foreach (GameObject g in child.gameObject.Tree())
                {
                    yield return g;
                }
            }
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        internal Component AddComponent(Type type)
        {
            if (type == typeof(RectTransform) || type == typeof(Transform))
            {
                if (type == typeof(RectTransform) && !(tf is RectTransform))
                {
                    tf = tf.ReplaceWith(new RectTransform());
                }
                return tf;
            }
            // Apart from a ParticleSystem getting its renderer, RequireComponent attributes are
            // not honoured here, so required components are not added, unlike Unity's
            // AddComponent.
            Component c = Attach((Component)Activator.CreateInstance(type, true));
            if (c is ParticleSystem ps)
            {
                if (GetComponent<ParticleSystemRenderer>() == null)
                {
                    AddComponent(typeof(ParticleSystemRenderer));
                }
                ps.isPlaying = true;
            }
            EngineDriver.Sync(c);
            return c;
        }

        internal Component Attach(Component c)
        {
            c.gameObject = this;
            components.Add(c);
            return c;
        }
    }
}
