// Stand-in for MonoMod.RuntimeDetour: a Hook detours a stand-in method to a delegate until it is disposed.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace MonoMod.RuntimeDetour
{
    public class Hook : IDisposable
    {
        private static readonly List<Hook> active = new List<Hook>();
        private readonly MethodBase from;
        private readonly Delegate to;
        private readonly Type origType;

        // to's first parameter is the orig delegate; the instance and the arguments follow.
        public Hook(MethodBase from, Delegate to)
        {
            this.from = from ?? throw new ArgumentNullException(nameof(from));
            this.to = to ?? throw new ArgumentNullException(nameof(to));
            ParameterInfo[] parameters = to.GetType().GetMethod("Invoke").GetParameters();
            if (parameters.Length == 0 || !typeof(Delegate).IsAssignableFrom(parameters[0].ParameterType))
            {
                throw new ArgumentException("The detour's first parameter must be the orig delegate.", nameof(to));
            }
            origType = parameters[0].ParameterType;
            active.Add(this);
        }

        internal static int ActiveCount => active.Count;

        public void Dispose() => active.Remove(this);

        // Runs an instance method without arguments through its detours: the last hook made is outermost, and the
        // innermost one's orig is the original body, an open instance delegate made from original.
        internal static TRet Run<TSelf, TRet>(MethodBase method, TSelf self, MethodInfo original, Func<TSelf, TRet> direct)
        {
            Hook[] hooks = active.Where(h => h.from.Equals(method)).ToArray();
            if (hooks.Length == 0)
            {
                return direct(self);
            }
            Delegate orig = Delegate.CreateDelegate(hooks[0].origType, original);
            for (int i = 1; i < hooks.Length; i++)
            {
                orig = Delegate.CreateDelegate(hooks[i].origType, new Link<TSelf, TRet>(hooks[i - 1].to, orig), typeof(Link<TSelf, TRet>).GetMethod("Invoke", BindingFlags.Instance | BindingFlags.NonPublic));
            }
            return Link<TSelf, TRet>.Call(hooks[hooks.Length - 1].to, orig, self);
        }

        private sealed class Link<TSelf, TRet>
        {
            private readonly Delegate to, orig;

            internal Link(Delegate to, Delegate orig)
            {
                this.to = to;
                this.orig = orig;
            }

            internal TRet Invoke(TSelf self) => Call(to, orig, self);

            internal static TRet Call(Delegate to, Delegate orig, TSelf self)
            {
                try
                {
                    return (TRet)to.DynamicInvoke(orig, self);
                }
                catch (TargetInvocationException e)
                {
                    ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                    throw;
                }
            }
        }
    }
}
