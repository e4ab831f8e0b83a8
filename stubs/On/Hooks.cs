// Stand-in for the generated On.* hook classes: each event wraps the game's method in a chain of handlers.
using System;
using System.Collections.Generic;

namespace On
{
    // The handlers of one hooked method: the last one added runs outermost, each gets the next inner one as orig.
    internal sealed class HookChain<THook> where THook : Delegate
    {
        private readonly List<THook> handlers = new List<THook>();

        internal int Count => handlers.Count;

        /// <summary>
        /// Only stores the handler, while HookGen's On events install a MonoMod detour on the game
        /// method when a handler is added. In this stub, handlers run only where Wrap builds the
        /// chain.
        /// </summary>
        internal void Add(THook handler)
        {
            if (handler != null)
            {
                handlers.Add(handler);
            }
        }

        internal void Remove(THook handler)
        {
            int i = handler == null ? -1 : handlers.LastIndexOf(handler);
            if (i >= 0)
            {
                handlers.RemoveAt(i);
            }
        }

        internal TOrig Wrap<TOrig>(TOrig body, Func<THook, TOrig, TOrig> bind)
        {
            TOrig call = body;
            foreach (THook handler in handlers.ToArray())
            {
                call = bind(handler, call);
            }
            return call;
        }
    }
}

namespace On.RoR2
{
    public static class CharacterModel
    {
        public delegate void orig_UpdateItemDisplay(global::RoR2.CharacterModel self, global::RoR2.Inventory inventory);
        public delegate void hook_UpdateItemDisplay(orig_UpdateItemDisplay orig, global::RoR2.CharacterModel self, global::RoR2.Inventory inventory);
        public delegate void orig_SetEquipmentDisplay(global::RoR2.CharacterModel self, global::RoR2.EquipmentIndex newEquipmentIndex);
        public delegate void hook_SetEquipmentDisplay(orig_SetEquipmentDisplay orig, global::RoR2.CharacterModel self, global::RoR2.EquipmentIndex newEquipmentIndex);
        public delegate void orig_SetKeyItemDisplay(global::RoR2.CharacterModel self, global::RoR2.KeyItemIndex newKeyItemIndex);
        public delegate void hook_SetKeyItemDisplay(orig_SetKeyItemDisplay orig, global::RoR2.CharacterModel self, global::RoR2.KeyItemIndex newKeyItemIndex);

        internal static readonly HookChain<hook_UpdateItemDisplay> updateItemDisplay = new HookChain<hook_UpdateItemDisplay>();
        internal static readonly HookChain<hook_SetEquipmentDisplay> setEquipmentDisplay = new HookChain<hook_SetEquipmentDisplay>();
        internal static readonly HookChain<hook_SetKeyItemDisplay> setKeyItemDisplay = new HookChain<hook_SetKeyItemDisplay>();

        public static event hook_UpdateItemDisplay UpdateItemDisplay { add => updateItemDisplay.Add(value); remove => updateItemDisplay.Remove(value); }
        public static event hook_SetEquipmentDisplay SetEquipmentDisplay { add => setEquipmentDisplay.Add(value); remove => setEquipmentDisplay.Remove(value); }
        public static event hook_SetKeyItemDisplay SetKeyItemDisplay { add => setKeyItemDisplay.Add(value); remove => setKeyItemDisplay.Remove(value); }
    }

    public static class Language
    {
        public delegate string orig_GetLocalizedStringByToken(global::RoR2.Language self, string token);
        public delegate string hook_GetLocalizedStringByToken(orig_GetLocalizedStringByToken orig, global::RoR2.Language self, string token);
        public delegate bool orig_TokenIsRegistered(global::RoR2.Language self, string token);
        public delegate bool hook_TokenIsRegistered(orig_TokenIsRegistered orig, global::RoR2.Language self, string token);

        internal static readonly HookChain<hook_GetLocalizedStringByToken> getLocalizedStringByToken = new HookChain<hook_GetLocalizedStringByToken>();
        internal static readonly HookChain<hook_TokenIsRegistered> tokenIsRegistered = new HookChain<hook_TokenIsRegistered>();

        public static event hook_GetLocalizedStringByToken GetLocalizedStringByToken { add => getLocalizedStringByToken.Add(value); remove => getLocalizedStringByToken.Remove(value); }
        public static event hook_TokenIsRegistered TokenIsRegistered { add => tokenIsRegistered.Add(value); remove => tokenIsRegistered.Remove(value); }
    }

    public static class BodyCatalog
    {
        public delegate System.Collections.IEnumerator orig_Init();
        public delegate System.Collections.IEnumerator hook_Init(orig_Init orig);

        internal static readonly HookChain<hook_Init> init = new HookChain<hook_Init>();

        public static event hook_Init Init { add => init.Add(value); remove => init.Remove(value); }
    }
}

namespace On.RoR2.UI
{
    public static class HUD
    {
        public delegate void orig_Awake(global::RoR2.UI.HUD self);
        public delegate void hook_Awake(orig_Awake orig, global::RoR2.UI.HUD self);

        internal static readonly HookChain<hook_Awake> awake = new HookChain<hook_Awake>();

        public static event hook_Awake Awake { add => awake.Add(value); remove => awake.Remove(value); }
    }
}
