// Stand-in for the hook assemblies the mod loader generates: On.Celeste events wrap a stand-in
// method (each hook gets the next as orig, the last one added runs first); adding an IL.Celeste
// event creates an ILHook on the stand-in method, removing it disposes that hook.
using System;
using System.Collections.Generic;
using System.Reflection;
using Monocle;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;

namespace On.Celeste
{
    static class Hooks
    {
        public static TOrig Chain<THook, TOrig>(THook hooks, TOrig body, Func<THook, TOrig, TOrig> wrap) where THook : Delegate
        {
            foreach (THook hook in hooks?.GetInvocationList() ?? Array.Empty<Delegate>())
            {
                body = wrap(hook, body);
            }
            return body;
        }
    }

    public static class Strawberry
    {
        public delegate void orig_OnPlayer(global::Celeste.Strawberry self, global::Celeste.Player player);
        public delegate void hook_OnPlayer(orig_OnPlayer orig, global::Celeste.Strawberry self, global::Celeste.Player player);
        public static event hook_OnPlayer OnPlayer;

        public delegate void orig_OnCollect(global::Celeste.Strawberry self);
        public delegate void hook_OnCollect(orig_OnCollect orig, global::Celeste.Strawberry self);
        public static event hook_OnCollect OnCollect;

        public delegate void orig_Added(global::Celeste.Strawberry self, Scene scene);
        public delegate void hook_Added(orig_Added orig, global::Celeste.Strawberry self, Scene scene);
        public static event hook_Added Added;

        internal static void CallOnPlayer(global::Celeste.Strawberry self, global::Celeste.Player player) =>
            Hooks.Chain<hook_OnPlayer, orig_OnPlayer>(OnPlayer, (s, p) => s.orig_OnPlayer(p), (hook, next) => (s, p) => hook(next, s, p))(self, player);

        internal static void CallOnCollect(global::Celeste.Strawberry self) =>
            Hooks.Chain<hook_OnCollect, orig_OnCollect>(OnCollect, s => s.orig_OnCollect(), (hook, next) => s => hook(next, s))(self);

        internal static void CallAdded(global::Celeste.Strawberry self, Scene scene) =>
            Hooks.Chain<hook_Added, orig_Added>(Added, (s, sc) => s.orig_Added(sc), (hook, next) => (s, sc) => hook(next, s, sc))(self, scene);
    }

    public static class MapData
    {
        public delegate void orig_Load(global::Celeste.MapData self);
        public delegate void hook_Load(orig_Load orig, global::Celeste.MapData self);
        public static event hook_Load Load;

        internal static void CallLoad(global::Celeste.MapData self) =>
            Hooks.Chain<hook_Load, orig_Load>(Load, s => s.orig_Load(), (hook, next) => s => hook(next, s))(self);
    }
}

namespace IL.Celeste
{
    static class ILHooks
    {
        static readonly Dictionary<ILContext.Manipulator, ILHook> hooks = new();

        /// <summary>
        /// The method is looked up by name alone, so a name with several overloads would make
        /// GetMethod throw, where each generated IL event targets a single overload.
        /// </summary>
        public static void Add(Type type, string method, ILContext.Manipulator manipulator) =>
            hooks[manipulator] = new ILHook(type.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic), manipulator);

        public static void Remove(ILContext.Manipulator manipulator)
        {
            if (hooks.Remove(manipulator, out ILHook hook))
            {
                hook.Dispose();
            }
        }
    }

    public static class StrawberriesCounter
    {
        public static event ILContext.Manipulator Render
        {
            add => ILHooks.Add(typeof(global::Celeste.StrawberriesCounter), "Render", value);
            remove => ILHooks.Remove(value);
        }
    }

    public static class OuiChapterPanel
    {
        public static event ILContext.Manipulator Render
        {
            add => ILHooks.Add(typeof(global::Celeste.OuiChapterPanel), "Render", value);
            remove => ILHooks.Remove(value);
        }
    }

    public static class HeartGem
    {
        public static event ILContext.Manipulator CollectRoutine
        {
            add => ILHooks.Add(typeof(global::Celeste.HeartGem), "CollectRoutine", value);
            remove => ILHooks.Remove(value);
        }
    }
}
