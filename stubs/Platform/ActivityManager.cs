// Stand-in for the game's platform activity layer (Assets.RoR2.Scripts.Platform): the survivor reported to the platform.
using System;
using System.Reflection;

namespace Assets.RoR2.Scripts.Platform
{
    public abstract class BaseActivity
    {
        public enum ActivitySurvivor
        {
            NONE,
            COMMANDO
        }
    }

    public class ActivityManager
    {
        private const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        private static readonly MethodInfo getter = typeof(ActivityManager).GetProperty(nameof(CurrentSurvivor), Members).GetGetMethod(true);
        private static readonly MethodInfo original = typeof(ActivityManager).GetMethod(nameof(GetCurrentSurvivor), Members);

        internal ActivityManager()
        {
        }

        // MonoMod hooks on this getter replace the game's answer.
        public BaseActivity.ActivitySurvivor CurrentSurvivor => global::MonoMod.RuntimeDetour.Hook.Run(getter, this, original, self => self.GetCurrentSurvivor());

        // The local user's chosen survivor by name; the default survivor, Commando, when there is none or it is unknown.
        private BaseActivity.ActivitySurvivor GetCurrentSurvivor()
        {
            global::RoR2.SurvivorDef survivor = global::RoR2.LocalUserManager.GetFirstLocalUser()?.userProfile?.GetSurvivorPreference();
            string name = survivor != null ? survivor.cachedName : null;
            return name != null && Enum.TryParse(name, true, out BaseActivity.ActivitySurvivor value) && Enum.IsDefined(typeof(BaseActivity.ActivitySurvivor), value)
                && value != BaseActivity.ActivitySurvivor.NONE
                ? value
                : BaseActivity.ActivitySurvivor.COMMANDO;
        }
    }
}
