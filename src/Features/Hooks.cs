using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace AllInOneHost.Features
{
    internal static class Hooks
    {
        internal static Harmony Patcher;
        internal static int Placed;
        internal static int Missed;

        // Looks the method up by name on the game type and hooks it. A
        // method that cannot be found is counted and logged, not thrown.
        internal static bool On(Type game, string method, Type owner,
                                string before = null, string after = null, string cleanup = null)
        {
            MethodBase target = null;
            // A lookup that throws, as with an ambiguous overload, is treated like a missing
            // method.
            try { target = AccessTools.Method(game, method); } catch { }
            return On(target, game.Name + "." + method, owner, before, after, cleanup);
        }
        internal static bool On(MethodBase target, string label, Type owner,
                                string before = null, string after = null, string cleanup = null)
        {
            Start();
            if (target == null) { Missed++; HostPlugin.Journal.LogWarning("Hook skipped, the game has no " + label); return false; }
            try
            {
                // A null handler name leaves that kind of patch out. A named handler that cannot
                // be found throws here and is caught below, so it counts as missed.
                Patcher.Patch(target, prefix: Handler(owner, before),
                          postfix: Handler(owner, after), finalizer: Handler(owner, cleanup));
                // Counts methods patched, not handlers.
                Placed++; Own(target);
                return true;
            }
            catch (Exception ex) { Missed++; HostPlugin.Journal.LogWarning("Hook failed on " + label + ": " + ex.Message); return false; }
        }

        // A transpiler, not a prefix: the method body itself is rewritten.
        internal static bool Rewrite(MethodBase target, string label, Type owner,
                                     string rewriter)
        {
            Start();
            if (target == null) { Missed++; HostPlugin.Journal.LogWarning("Rewrite skipped, the game has no " + label); return false; }
            try
            {
                Patcher.Patch(target, transpiler: Handler(owner, rewriter));
                Placed++; Own(target);
                return true;
            }
            catch (Exception ex) { Missed++; HostPlugin.Journal.LogWarning("Rewrite failed on " + label + ": " + ex.Message); return false; }
        }

        // Someone else's patch already written into this method. A rewrite
        // has to leave those copies in the body or their behaviour is switched
        // off as a side effect of changing ours.
        internal static bool OthersOn(MethodBase target)
        {
            try
            {
                var info = target == null ? null : Harmony.GetPatchInfo(target);
                if (info == null) return false;
                // Must match the id the Harmony instance is created with. Patches under any other
                // id count as someone else's.
                foreach (var id in info.Owners) if (id != "AllInOneHost") return true;
            }
            catch (Exception) { }
            // A null target or a failed lookup reads as no other patches.
            return false;
        }

        /// <summary>
        /// Like On, but silent: no log line, and neither Placed nor Missed changes.
        /// </summary>
        internal static bool Try(MethodBase target, Type owner, string before,
                                 string after = null, string cleanup = null)
        {
            Start();
            if (target == null) return false;
            try
            {
                Patcher.Patch(target, prefix: Handler(owner, before),
                          postfix: Handler(owner, after), finalizer: Handler(owner, cleanup));
                Own(target);
                return true;
            }
            catch (Exception) { return false; }
        }

        // Which area first hooked each method, by type and method name.
        internal static readonly Dictionary<string, string> Owners =
            new Dictionary<string, string>();

        // Names the area the following hooks belong to, and optionally the
        // check that says whether that area is live.
        private static string _area = "";
        internal static void For(string area, Func<bool> active = null)
        {
            // The area applies to every later hook until the next For. An empty area records no
            // owner.
            _area = area ?? "";
            // A second For with the same area replaces its check.
            if (active != null && _area.Length > 0) Live[_area] = active;
        }
        internal static readonly Dictionary<string, Func<bool>> Live =
            new Dictionary<string, Func<bool>>();
        internal static string Key(MethodBase m)
        {
            // Short type names only, so same-named types in different namespaces share a key and
            // the first owner is kept.
            return m == null ? ""
                : (m.DeclaringType != null ? m.DeclaringType.Name + "." : "") + m.Name;
        }
        private static void Own(MethodBase target)
        {
            if (_area.Length == 0 || target == null) return;
            // Kept for diagnostics.
            var key = Key(target);
            if (!Owners.ContainsKey(key)) Owners[key] = _area;
        }
        internal static void Start()
        {
            // Created on first use. Every patching call runs Start first.
            if (Patcher == null) Patcher = new Harmony("AllInOneHost");
        }

        // A handler that cannot be found is a fault in the plugin, so it throws.
        private static HarmonyMethod Handler(Type owner, string name)
        {
            if (name == null) return null;
            var found = AccessTools.Method(owner, name);
            if (found == null) throw new MissingMethodException(owner.Name, name);
            return new HarmonyMethod(found);
        }
    }
}
