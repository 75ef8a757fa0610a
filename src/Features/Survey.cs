using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace AllInOneHost.Features;

/// <summary>
/// Survey: puts the level's valuables on the map. Each one not yet discovered runs the
/// game's own <c>Discover()</c>, and each one without a map marker gets one from the map.
///
/// This happens at several points: once when the level is built, on each valuable as it
/// starts, in follow-up passes at fixed times after the level is ready, and when the
/// option is switched on. Switched off, it removes again what it showed.
/// </summary>
internal static class Survey
{
    private static int _levelKey, _moment;
    private static float _levelBegan;
    private static readonly float[] Moments = { 0.5f, 2f, 5f, 10f }; // seconds after the level is ready

    /// <summary>
    /// What this mod has put on the map. The toggle acts on this set only.
    /// </summary>
    private static readonly HashSet<ValuableObject> Revealed = new();

    internal static void Attach()
    {
        Hooks.For("Reveal Valuables", () => Opt.Run.RevealValuables.Value);
        Hooks.On(typeof(LevelGenerator), "GenerateDone", typeof(Survey), null, nameof(AfterLevelBuilt));
        Hooks.On(typeof(ValuableObject), "Start", typeof(Survey), null, nameof(AfterValuableStart));

        Opt.Run.RevealValuables.SettingChanged += (_, _) => Switched();
        Hub.Join("Reveal valuables", Frame, null);
    }

    /// <summary>
    /// Switched on mid-level reveals everything now; switched off hides what this mod showed.
    /// </summary>
    private static void Switched()
    {
        try
        {
            // Switching before the level is ready does nothing here. The level-built pass and the
            // timed passes cover it.
            if (!AllInOneHost.Game.World.LevelReady) return;
            if (Opt.Run.RevealValuables.Value)
                HostPlugin.Journal.LogInfo($"[reveal] on: {RevealAll()} valuable(s) put on the map");
            else
                HostPlugin.Journal.LogInfo($"[reveal] off: {HideRevealed()} valuable(s) this mod had shown are off the map again (what you found yourself stays)");
        }
        catch (Exception) { /* best effort */ }
    }

    /// <summary>
    /// Every valuable this mod revealed is marked undiscovered again, its map markers are
    /// destroyed, and the list is cleared. Returns how many valuables were hidden.
    /// </summary>
    internal static int HideRevealed()
    {
        int off = 0;
        try
        {
            var marks = Resources.FindObjectsOfTypeAll<MapValuable>()
                .Where(mark => mark != null && mark.gameObject.scene.IsValid()).ToList();   // live level objects (prefabs have no scene)
            foreach (var loot in Revealed)
            {
                if (loot == null) continue;
                loot.discovered = false;
                loot.discoveredReminder = false;
                foreach (var mark in marks.Where(mark => mark != null && mark.target == loot))
                    UnityEngine.Object.Destroy(mark.gameObject);
                // This counts every live entry, including ones whose markers were already gone.
                off++;
            }
        }
        catch (Exception e) { HostPlugin.Journal.LogWarning($"[reveal] hide: {e.Message}"); }
        // This is outside the try, so the set is emptied even when a hide fails partway. The
        // returned count then covers only the valuables handled before the failure.
        Revealed.Clear();
        return off;
    }

    private static void AfterLevelBuilt()                        // the level has been generated
    {
        Revealed.Clear();                                        // the previous level's marks go with that level
        try
        {
            if (Opt.Run.RevealValuables.Value)
                HostPlugin.Journal.LogInfo($"[reveal] level ready: {RevealAll()} valuable(s) on the map");
        }
        catch (Exception e) { HostPlugin.Journal.LogWarning($"[reveal] {e.Message}"); }
    }

    private static void Frame()                                  // passes at a few moments into the level. Every pass only fills in what is missing
    {
        try
        {
            if (!Opt.Run.RevealValuables.Value) return;
            LevelGenerator level = LevelGenerator.Instance;
            // Resetting the key while no level is generated makes the next generated level start
            // its passes from zero, even with the same generator instance.
            if (level == null || !level.Generated) { _levelKey = 0; return; }

            int key = level.GetInstanceID();                     // every level is a fresh generator: a new level starts its own passes
            if (key != _levelKey)
            { _levelKey = key; _levelBegan = Time.time; _moment = 0; }

            // At most one pass per frame, in the order of Moments. If the level is ready at 100 s,
            // passes run at 100.5, 102, 105 and 110 s. After the last one, _moment equals
            // Moments.Length and no more passes run for this level.
            if (_moment >= Moments.Length || Time.time - _levelBegan < Moments[_moment]) return;
            _moment++;
            int shown = RevealAll();
            // Only the first and last pass are logged.
            if (_moment == 1 || _moment == Moments.Length)
                HostPlugin.Journal.LogInfo($"[reveal] level start ({_moment}/{Moments.Length}): {shown} valuable(s) on the map");
        }
        catch (Exception e) { _moment = Moments.Length; HostPlugin.Journal.LogWarning($"[reveal] {e.Message}"); }
    }   // a failing pass ends this level's passes

    private static void AfterValuableStart(ValuableObject __instance)   // a valuable has started: show it on the map once the level is ready
    {
        try
        {
            if (!Opt.Run.RevealValuables.Value || !AllInOneHost.Game.World.LevelReady) return;
            Reveal(__instance);
        }
        catch (Exception) { /* best effort */ }
    }

    /// <summary>
    /// Runs the normal discovery on every valuable in the level, then adds a map marker to
    /// the ones still missing one, with the map's own method. Returns how many it touched.
    /// </summary>
    internal static int RevealAll()
    {
        // If the lookup fails, marked stays null and each Reveal searches for markers on its own.
        HashSet<ValuableObject> marked = null;                   // one scene query per pass, not one per valuable
        try { marked = new HashSet<ValuableObject>(
            Resources.FindObjectsOfTypeAll<MapValuable>().Where(mark => mark != null && mark.target != null).Select(mark => mark.target)); }
        catch (Exception) { /* the marker lookup has its own fallback */ }
        return UnityEngine.Object.FindObjectsByType<ValuableObject>(FindObjectsSortMode.None)
            .Count(loot => Reveal(loot, marked));
    }

    private static bool Reveal(ValuableObject loot, HashSet<ValuableObject> marked = null)
    {
        // Disabled or inactive valuables are skipped and not counted.
        if (loot == null || !loot.enabled || !loot.gameObject.activeInHierarchy) return false;
        try
        {
            // Capturing the old flag first means only valuables that were undiscovered go into
            // Revealed, so switching off never hides one the player found.
            bool found = loot.discovered;
            loot.discovered = true;
            if (!found) { Revealed.Add(loot); loot.Discover(ValuableDiscoverGraphic.State.Normal); }

            // the map marker, if that valuable does not have one yet
            Map map = Map.Instance;
            if (map == null) return true;
            // marked is taken before the pass, but each valuable comes up once per pass, so no
            // marker is added twice.
            if (!(marked != null ? marked.Contains(loot)
                : Resources.FindObjectsOfTypeAll<MapValuable>().Any(mark => mark != null && mark.target == loot)))
                map.AddValuable(loot);
            return true;
        }
        catch (Exception e) { HostPlugin.Journal.LogWarning($"[reveal] {loot.name}: {e.Message}"); return false; }
    }
}
