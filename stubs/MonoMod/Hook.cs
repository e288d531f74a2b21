// Replacement for MonoMod.RuntimeDetour.Hook: detours a method to a static hook whose first
// parameter is a delegate to the original, by handing on to Lib.Harmony (a prefix that calls the
// hook, and steps aside while the hook calls the original).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace MonoMod.RuntimeDetour
{
    public sealed class Hook : IDisposable
    {
#if NET
        static readonly HarmonyLib.Harmony harmony = new HarmonyLib.Harmony("StandIn.Hook");
        static readonly Dictionary<MethodBase, Hook> hooks = new Dictionary<MethodBase, Hook>();
        [ThreadStatic] static bool original;
        readonly MethodBase from;
        readonly MethodInfo to;
        readonly Delegate trampoline;
        readonly MethodInfo prefix;

        public Hook(MethodBase from, MethodInfo to)
        {
            this.from = from ?? throw new ArgumentNullException(nameof(from));
            this.to = to ?? throw new ArgumentNullException(nameof(to));
            var invoke = to.GetParameters()[0].ParameterType.GetMethod("Invoke");
            var parameters = invoke.GetParameters().Select(p => Expression.Parameter(p.ParameterType, p.Name)).ToArray();
            var call = Expression.Call(typeof(Hook).GetMethod(nameof(CallOriginal), BindingFlags.Static | BindingFlags.NonPublic), Expression.Constant(from),
                Expression.NewArrayInit(typeof(object), parameters.Select(p => Expression.Convert(p, typeof(object)))));
            Expression body = invoke.ReturnType == typeof(void) ? (Expression)call : Expression.Convert(call, invoke.ReturnType);
            trampoline = Expression.Lambda(to.GetParameters()[0].ParameterType, body, parameters).Compile();
            hooks[from] = this;
            bool returns = from is MethodInfo info && info.ReturnType != typeof(void);
            prefix = typeof(Hook).GetMethod(returns ? nameof(PrefixResult) : nameof(PrefixVoid), BindingFlags.Static | BindingFlags.NonPublic);
            harmony.Patch(from, prefix: new HarmonyLib.HarmonyMethod(prefix));
        }

        static object CallOriginal(MethodBase method, object[] all)
        {
            original = true;
            try { return method.Invoke(method.IsStatic ? null : all[0], method.IsStatic ? all : all.Skip(1).ToArray()); }
            catch (TargetInvocationException e) { throw e.InnerException; }
            finally { original = false; }
        }

        static object Run(MethodBase method, object instance, object[] args)
        {
            var hook = hooks[method];
            var all = new object[] { hook.trampoline }.Concat(method.IsStatic ? args : new[] { instance }.Concat(args)).ToArray();
            try { return hook.to.Invoke(null, all); }
            catch (TargetInvocationException e) { throw e.InnerException; }
        }

        static bool PrefixVoid(MethodBase __originalMethod, object __instance, object[] __args)
        {
            if (original) { original = false; return true; }
            Run(__originalMethod, __instance, __args);
            return false;
        }

        static bool PrefixResult(MethodBase __originalMethod, object __instance, object[] __args, ref object __result)
        {
            if (original) { original = false; return true; }
            __result = Run(__originalMethod, __instance, __args);
            return false;
        }

        public void Dispose()
        {
            if (!hooks.Remove(from)) return;
            harmony.Unpatch(from, prefix);
        }
#else
        // The netstandard2.1 build is only what src/ compiles against; the net10.0 build runs.
        public Hook(MethodBase from, MethodInfo to) => throw new PlatformNotSupportedException("Run the net10.0 build of StandIn.");
        public void Dispose() { }
#endif
    }
}
