// Stand-in for the Unity engine: Animator (stored parameters), RuntimeAnimatorController and AnimationClip.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AnimatorCullingMode
    {
        AlwaysAnimate
    }

    public class Animator : Behaviour
    {
        internal readonly Dictionary<string, object> parameters = new Dictionary<string, object>();
        internal readonly List<string> triggers = new List<string>();

        public RuntimeAnimatorController runtimeAnimatorController { get; internal set; }
        public AnimatorCullingMode cullingMode { get; set; }

        public void SetTrigger(string name)
        {
            parameters[name] = true;
            // A trigger stays true and stays in this list, since no transition ever consumes it,
            // unlike Unity, which resets a trigger once a transition uses it.
            triggers.Add(name);
        }

        public void SetBool(string name, bool value) => parameters[name] = value;
        public bool GetBool(string name) => parameters.TryGetValue(name, out object v) && v is bool b && b;
        public void SetFloat(string name, float value) => parameters[name] = value;
    }

    public class RuntimeAnimatorController : Object
    {
        public AnimationClip[] animationClips { get; internal set; } = new AnimationClip[0];
    }

    public class AnimationClip : Object
    {
        public float length { get; internal set; }
    }
}
