using System;
using System.Collections.Generic;
using UnityEngine;
using AllInOneHost.Features;

namespace AllInOneHost.Game
{
    /// <summary>
    /// The physics carts a level puts about the place, followed as they are
    /// woken rather than searched for each time anything asks after one.
    ///
    /// The scene is searched only when the carts could not be followed, and
    /// once per level for carts that woke before the mod did.
    /// </summary>
    internal static class Carts
    {
        internal static void Attach()
        {
            Hooks.For("", null);
            // Followed from the cart's own Awake and OnDestroy.
            bool born = Hooks.On(typeof(PhysGrabCart), "Awake", typeof(Carts), null, nameof(Born));
            bool gone = Hooks.On(typeof(PhysGrabCart), "OnDestroy", typeof(Carts), nameof(Gone));
            // Following needs both hooks. With only one, Known would drift, so the scene is
            // searched instead.
            _following = born && gone;
            if (!_following) HostPlugin.Journal.LogWarning("[carts] could not follow carts; the scene is searched instead");
        }

        private static bool _following;
        private static LevelGenerator _sweptFor;

        private static void Born(PhysGrabCart __instance)
        {
            // One entry per cart, since the level sweep in Fill adds carts too.
            if (__instance != null && !Known.Contains(__instance)) Known.Add(__instance);
        }

        /// <summary>
        /// Removing a cart that was never listed does nothing.
        /// </summary>
        private static void Gone(PhysGrabCart __instance) => Known.Remove(__instance);

        /// <summary>
        /// Comes back in no guaranteed order.
        /// </summary>
        private static PhysGrabCart[] Search() => UnityEngine.Object.FindObjectsByType<PhysGrabCart>(FindObjectsSortMode.None);

        /// <summary>
        /// Every active cart in the level, in the order they were found.
        ///
        /// Gathered into a list the caller keeps between laps rather than built
        /// anew. Cleared before gathering.
        /// </summary>
        internal static List<PhysGrabCart> Fill(List<PhysGrabCart> list)
        {
            list.Clear();
            // Without the hooks, the whole scene is searched on every call.
            if (!_following)
            {
                foreach (var c in Search())
                    if (c != null) list.Add(c);
                return list;
            }
            try
            {
                // Drops carts destroyed without their OnDestroy being seen.
                Known.RemoveAll(c => c == null);

                // The level is scanned when it becomes current rather than left
                // to the hook alone, since a cart switched on before the mod
                // attached would otherwise never be followed.
                var level = LevelGenerator.Instance;
                // Swept once per LevelGenerator instance, and only after World.LevelReady. A call
                // made earlier is retried on a later call.
                if (level != null && level != _sweptFor && World.LevelReady)
                {
                    // Set before the search, so a level is swept at most once even if that search
                    // throws.
                    _sweptFor = level;
                    int found = 0;
                    foreach (var c in Search())
                    {
                        if (c == null || Known.Contains(c)) continue;
                        Known.Add(c);
                        found++;
                    }
                    if (found > 0) HostPlugin.Journal.LogInfo("[carts] " + found + " cart(s) added that woke before the mod");
                }

                // Inactive carts stay in Known and are only skipped here.
                foreach (var c in Known)
                    if (c != null && c.gameObject.activeInHierarchy) list.Add(c);
            }
            catch
            {
                // Anything gone wrong with the followed list, so the scene is
                // asked instead.
                list.Clear();
                // The list was cleared first, so the result never mixes followed carts with
                // searched ones.
                foreach (var c in Search())
                    if (c != null) list.Add(c);
            }
            return list;
        }

        internal static PhysGrabCart Nearest(Vector3 from)
        {
            PhysGrabCart best = null;
            float bd = float.MaxValue;
            // Null when there are no carts. Squared distance gives the same order without a square
            // root.
            foreach (var c in All())
            {
                float d = (c.transform.position - from).sqrMagnitude;
                if (d < bd) { bd = d; best = c; }
            }
            return best;
        }

        private static readonly List<PhysGrabCart> Known = new List<PhysGrabCart>();

        /// <summary>
        /// Builds a new list each call, unlike Fill with a list the caller keeps.
        /// </summary>
        internal static List<PhysGrabCart> All() => Fill(new List<PhysGrabCart>());
    }

    /// <summary>
    /// Things the level puts about the place, followed as they are spawned
    /// rather than searched for each time anything asks after them.
    ///
    /// Each kind is kept in a list as it comes into being. A kind that could
    /// not be followed keeps the scene search.
    /// </summary>
    internal static class Census
    {
        // Each kind followed from the call that brings one into being.
        internal static void Attach()
        {
            Hooks.For("", null);
            Follow(typeof(ItemValuableBox), "Start");
            Follow(typeof(ItemVehicle), "Awake");
            Follow(typeof(Enemy), "Awake");
            // Only death-pit colliders are kept, judged once at Awake.
            Follow(typeof(HurtCollider), "Awake", c => ((HurtCollider)c).deathPit);
            Follow(typeof(MapCustomEntity), "Logic");
            Follow(typeof(ItemBattery), "Awake");
            Follow(typeof(ItemOrbIndestructible), "Start");
            Follow(typeof(ItemDroneIndestructible), "Start");
            Follow(typeof(FloaterAttackLogic), "OnEnable");
        }

        private static void Follow(Type kind, string birth, Func<UnityEngine.Component, bool> keep = null)
        {
            var r = new Roll { Keep = keep };
            // A second Follow for the same kind replaces the earlier roll and its contents.
            Rolls[kind] = r;
            // When the hook fails, Fill falls back to the scene search for this kind.
            r.Followed = Hooks.On(kind, birth, typeof(Census), null, nameof(Born));
            if (!r.Followed) HostPlugin.Journal.LogWarning("[census] could not follow " + kind.Name + "; the scene is searched for it instead");
        }

        private sealed class Roll
        {
            internal bool Followed;
            internal Func<UnityEngine.Component, bool> Keep;

            // In the order they came to exist.
            internal readonly List<UnityEngine.Component> Known = new List<UnityEngine.Component>();

            // What it has been offered under, so one that comes back into being
            // is not held twice over and a second count of the same one does not
            // let it pass for two.
            internal readonly HashSet<int> Ids = new HashSet<int>();
        }

        private static readonly Dictionary<Type, Roll> Rolls = new Dictionary<Type, Roll>();

        private static void Born(UnityEngine.Component __instance)
        {
            try
            {
                if (__instance == null) return;
                // Looked up by exact runtime type, so a subclass is only counted if its own type
                // is followed.
                if (!Rolls.TryGetValue(__instance.GetType(), out var r)) return;
                if (r.Keep != null && !r.Keep(__instance)) return;
                // An instance already seen is not listed again.
                if (r.Ids.Add(__instance.GetInstanceID())) r.Known.Add(__instance);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Every active one of the kind the level holds, in the order they came
        /// to exist. Clears the list first.
        /// </summary>
        internal static void Fill<T>(List<T> into) where T : UnityEngine.Component
        {
            into.Clear();
            // A type that was never followed, or whose hook failed, is found by scene search in no
            // set order.
            if (!Rolls.TryGetValue(typeof(T), out var r) || !r.Followed)
            {
                foreach (var f in UnityEngine.Object.FindObjectsByType<T>(FindObjectsSortMode.None))
                    if (f != null) into.Add(f);
                return;
            }
            // Walked from the end so RemoveAt does not shift entries that have not been visited
            // yet.
            for (int i = r.Known.Count - 1; i >= 0; i--)
            {
                var w = r.Known[i];
                // Destroyed entries leave Known, but their ids stay in Ids until Renumber runs.
                if (w == null) r.Known.RemoveAt(i);
                else if (w.gameObject.activeInHierarchy) into.Add((T)w);
            }

            // The ids are rebuilt once they run well ahead of what is still held.
            if (r.Ids.Count > r.Known.Count + 256) Renumber(r);

            // Walked backwards above, so turned round to the order they came to exist.
            into.Reverse();
        }

        /// <summary>
        /// Example: with 40 held and 297 ids, 297 &gt; 296, so the ids are rebuilt from the 40
        /// still held.
        /// </summary>
        private static void Renumber(Roll roll)
        {
            roll.Ids.Clear();
            foreach (var w in roll.Known) if (w != null) roll.Ids.Add(w.GetInstanceID());
        }
    }
}
