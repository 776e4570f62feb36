// Stand-in for MonoMod.RuntimeDetour and the hook classes MonoMod generates (On.Celeste...,
// On.Monocle...): each event keeps the hooks on one method, and every call of that method runs
// through them as through a detour.
using Monocle;
using MonoMod.RuntimeDetour;
using System;
using System.Collections.Generic;

namespace MonoMod.RuntimeDetour
{
    public class HookChain<THook> where THook : Delegate
    {
        private readonly List<THook> hooks = new List<THook>();

        public void Add(THook hook)
        {
            hooks.Add(hook);
        }

        public void Remove(THook hook)
        {
            hooks.Remove(hook);
        }

        // Each hook gets the one added before it as orig, the first one the method's own body, so
        // the newest hook is outermost.
        public TOrig Build<TOrig>(TOrig body, Func<THook, TOrig, TOrig> bind)
        {
            TOrig orig = body;
            foreach (THook hook in hooks.ToArray())
                orig = bind(hook, orig);
            return orig;
        }
    }
}

namespace On.Celeste
{
    public static class PlayerHair
    {
        public delegate MTexture orig_GetHairTexture(global::Celeste.PlayerHair self, int index);
        public delegate MTexture hook_GetHairTexture(orig_GetHairTexture orig, global::Celeste.PlayerHair self, int index);
        public delegate void orig_Render(global::Celeste.PlayerHair self);
        public delegate void hook_Render(orig_Render orig, global::Celeste.PlayerHair self);

        internal static readonly HookChain<hook_GetHairTexture> GetHairTextureHooks = new HookChain<hook_GetHairTexture>();
        internal static readonly HookChain<hook_Render> RenderHooks = new HookChain<hook_Render>();

        public static event hook_GetHairTexture GetHairTexture
        {
            add { GetHairTextureHooks.Add(value); }
            remove { GetHairTextureHooks.Remove(value); }
        }

        public static event hook_Render Render
        {
            add { RenderHooks.Add(value); }
            remove { RenderHooks.Remove(value); }
        }
    }
}

namespace On.Monocle
{
    public static class Image
    {
        public delegate void orig_Render(global::Monocle.Image self);
        public delegate void hook_Render(orig_Render orig, global::Monocle.Image self);

        internal static readonly HookChain<hook_Render> RenderHooks = new HookChain<hook_Render>();

        public static event hook_Render Render
        {
            add { RenderHooks.Add(value); }
            remove { RenderHooks.Remove(value); }
        }
    }
}
