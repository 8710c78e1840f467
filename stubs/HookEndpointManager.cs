// Stand-in for MonoMod's HookGen HookEndpointManager, which NuGet does not serve here. The detours
// are handed on to Lib.Harmony.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;
using HarmonyLib;

namespace MonoMod.RuntimeDetour.HookGen
{
    // Hooks instance methods that take no arguments and return nothing, the kind the plug-in hooks.
    // A hook is given a delegate that calls the original method (or the hook added before it) and
    // the instance.
    public static class HookEndpointManager
    {
        private static readonly Harmony harmony = new Harmony("MonoMod.RuntimeDetour.HookGen");
        private static readonly MethodInfo prefix = typeof(HookEndpointManager).GetMethod(nameof(Prefix), BindingFlags.NonPublic | BindingFlags.Static);
        private static readonly Dictionary<MethodBase, List<Delegate>> hooks = new Dictionary<MethodBase, List<Delegate>>();

        // Set just before the original method is called, so that its prefix lets it run
        [ThreadStatic]
        private static bool callingOriginal;

        public static void Add(MethodBase method, Delegate hook)
        {
            if (!hooks.TryGetValue(method, out var methodHooks))
            {
                hooks[method] = methodHooks = new List<Delegate>();
                harmony.Patch(method, new HarmonyMethod(prefix));
            }
            methodHooks.Add(hook);
        }

        public static void Remove(MethodBase method, Delegate hook)
        {
            if (hooks.TryGetValue(method, out var methodHooks) && methodHooks.Remove(hook) && methodHooks.Count == 0)
            {
                hooks.Remove(method);
                harmony.Unpatch(method, prefix);
            }
        }

        // Runs the newest hook in place of the method
        private static bool Prefix(object __instance, MethodBase __originalMethod)
        {
            if (callingOriginal)
            {
                callingOriginal = false;
                return true;
            }
            Run(__originalMethod, hooks[__originalMethod].Count - 1, __instance);
            return false;
        }

        private static void Run(MethodBase method, int index, object self)
        {
            try
            {
                if (index < 0)
                {
                    callingOriginal = true;
                    method.Invoke(self, null);
                    return;
                }
                var hook = hooks[method][index];
                var origType = hook.Method.GetParameters()[0].ParameterType;
                Action<object> orig = instance => Run(method, index - 1, instance);
                hook.DynamicInvoke(Delegate.CreateDelegate(origType, orig.Target, orig.Method), self);
            }
            catch (TargetInvocationException e)
            {
                ExceptionDispatchInfo.Throw(e.InnerException);
            }
        }
    }
}
