// Stand-in for the generated MMHOOK events (On.*): hooks wrap the original method, the last one added outermost.
using System.Collections.Generic;

namespace On.RoR2
{
    public static class LocalUser
    {
        public delegate void orig_ApplyUserProfileBindingsToRewiredPlayer(global::RoR2.LocalUser self);
        public delegate void hook_ApplyUserProfileBindingsToRewiredPlayer(orig_ApplyUserProfileBindingsToRewiredPlayer orig, global::RoR2.LocalUser self);

        static readonly List<hook_ApplyUserProfileBindingsToRewiredPlayer> hooks = new List<hook_ApplyUserProfileBindingsToRewiredPlayer>();
        public static event hook_ApplyUserProfileBindingsToRewiredPlayer ApplyUserProfileBindingsToRewiredPlayer
        {
            add { hooks.Add(value); }
            remove { hooks.Remove(value); }
        }

        /// <summary>
        /// Hooks run only when this is called, unlike MMHOOK, which detours the game's method
        /// itself.
        /// </summary>
        internal static void Call(orig_ApplyUserProfileBindingsToRewiredPlayer orig, global::RoR2.LocalUser self)
        {
            foreach (var h in hooks.ToArray()) { var inner = orig; orig = s => h(inner, s); }
            orig(self);
        }
    }
}
