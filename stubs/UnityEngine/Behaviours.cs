// Stand-in for the Unity engine: Component, Behaviour, MonoBehaviour (coroutines, Invoke) and the yield instructions.
using System.Collections;

namespace UnityEngine
{
    public class Component : Object
    {
        internal bool awoken, onEnabled, started, dying;

        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        internal bool IsLive => !destroyed && !dying && gameObject.IsLive;

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    /// <summary>
    /// Behaviour here has no enabled property, so isActiveAndEnabled only mirrors the onEnabled
    /// flag that EngineDriver.Sync sets from the object's liveness, unlike Unity, where it also
    /// follows the component's own enabled switch.
    /// </summary>
    public class Behaviour : Component
    {
        public bool isActiveAndEnabled => onEnabled;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (!gameObject.IsLive || destroyed)
            {
                Debug.LogError($"StartCoroutine: '{name}' is inactive, so the coroutine is not run.");
                return null;
            }
            var co = new Coroutine { owner = this, peer = UnityEngine.Networking.NetworkPeers.current, routine = routine };
            EngineDriver.coroutines.Add(co);
            EngineDriver.Step(co);
            return co;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null && routine.owner == this)
            {
                routine.Finish();
            }
        }

        public void StopAllCoroutines()
        {
            foreach (Coroutine co in EngineDriver.coroutines.ToArray())
            {
                if (ReferenceEquals(co.owner, this))
                {
                    co.Finish();
                }
            }
        }

        public void Invoke(string methodName, float time) => EngineDriver.invokes.Add((this, methodName, Time.time + time));

        public void CancelInvoke(string methodName) => EngineDriver.invokes.RemoveAll(i => ReferenceEquals(i.owner, this) && i.method == methodName);
    }

    public sealed class Coroutine
    {
        internal MonoBehaviour owner;
        // The peer whose process started it: it resumes there.
        internal int peer;
        internal IEnumerator routine;
        internal object wait;
        internal float resumeAt;
        internal int yieldFrame;
        internal bool done;

        internal void Finish()
        {
            done = true;
            EngineDriver.coroutines.Remove(this);
        }
    }

    public sealed class WaitForSeconds
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }

    public sealed class WaitForFixedUpdate
    {
    }
}
