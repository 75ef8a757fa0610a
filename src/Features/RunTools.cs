using System;
using System.Collections;
using System.Collections.Generic;
using AllInOneHost.Game;
using AllInOneHost.Ui;
using UnityEngine;

namespace AllInOneHost.Features;

// Run tools for the host: saving, cash, the level number, the truck, breaking
// doors, the next map, the charging station and the enemy respawn pace.
internal static class RunTools
{
    // '' = no pick this run; anything else is a map's exact label from Places.Levels().
    internal static string MapPick = "";

    // Quick loops. The charge and the respawn rate are enforced several times a
    // second; the heal runs once a second.
    private const float QuickGap = 0.25f;
    private const float SlowGap = 1f;
    private static float _quick;
    private static float _slow;

    internal static void Attach()
    {
        // A lambda, so MapPick is read each time the condition is asked, not once at attach time.
        Hooks.For("Next Map", () => MapPick.Length > 0);

        // After the game chose the next level in SetRunLevel, the picked map is
        // put in its place.
        Hooks.On(typeof(RunManager), "SetRunLevel", typeof(RunTools), after: nameof(LevelChosen));

        Hub.Join("Run tools", Frame);
    }

    // ---- the loop ---------------------------------------------------------

    private static void Frame()
    {
        // Unscaled time keeps the loops running while the game's time scale is slowed or zero.
        float dt = Time.unscaledDeltaTime;
        _quick += dt;
        _slow += dt;
        if (_quick >= QuickGap)
        {
            // Reset to zero, not reduced by the gap, so a long hitch gives one run instead of a
            // burst. A 1 s frame runs the quick work once, not four times.
            _quick = 0f;
            Guarded("charge", KeepStationFull);
            Guarded("pace", PaceEnemies);
        }
        if (_slow >= SlowGap)
        {
            _slow = 0f;
            Guarded("heal", HealAtStation);
        }
    }

    // One failing feature must never cost the others their per-frame work.
    private static readonly HashSet<string> Warned = new();

    private static void Guarded(string tag, Action work)
    {
        try { work(); }
        catch (Exception e)
        {
            // HashSet.Add is false for a known tag, so each feature warns once per session. The
            // work is still retried on every tick.
            if (Warned.Add(tag))
            {
                HostPlugin.Journal.LogWarning($"[run] {tag} stopped on an error: {e.Message}");
            }
        }
    }

    // ---- save and playback cash ------------------------------------------

    internal static string SaveNow()
    {
        // Writes the run to the save file now.
        try { SemiFunc.SaveFileSave(); HostPlugin.Journal.LogInfo("[run] the run was written to the save file"); return "The run is saved."; }
        catch (Exception e)
        {
            HostPlugin.Journal.LogWarning($"[run] saving failed: {e.Message}");
            return "Saving failed. The log has the details.";
        }
    }

    // Run cash in thousands, the game's own stat.
    internal static int CashNow()
    {
        // Zero on failure, so a display shows $0K rather than breaking.
        try { return SemiFunc.StatGetRunCurrency(); }
        catch (Exception) { return 0; }
    }

    // Sets it, never below zero.
    internal static string SetCash(int thousands)
    {
        if (!World.Host) return "Only the host can change the cash.";
        try
        {
            int value = Mathf.Max(0, thousands);
            SemiFunc.StatSetRunCurrency(value);
            // The shop's haul text and the currency display are refreshed.
            RoundDirector rd = RoundDirector.instance;
            if (rd != null && rd.extractionPointCurrent != null) rd.extractionPointCurrent.UpdateHaulTextShop();
            CurrencyUI currency = CurrencyUI.instance;
            if (currency != null) currency.FetchCurrency();
            HostPlugin.Journal.LogInfo($"[run] cash is now ${value}K");
            return Tr.F("Cash is now ${0}K.", value);
        }
        catch (Exception e)
        {
            HostPlugin.Journal.LogWarning($"[run] cash: {e.Message}");
            return "The cash could not be changed. The log has the details.";
        }
    }

    // ---- level numbers ----------------------------------------------------

    internal static string SetLevel(int number)
    {
        if (!World.Host) return "Only the host can change the level.";
        RunManager rm = RunManager.instance;
        if (rm == null) return "The game is not ready.";
        try
        {
            // The game counts completed levels, one less than the shown number. Asking for 5
            // stores 4, and 0 or less becomes level 1.
            int value = Mathf.Max(1, number) - 1;
            rm.levelsCompleted = value;
            SemiFunc.StatSetRunLevel(value);
            // This goes to the shop first; the new number applies to the level after it.
            rm.ChangeLevel(false, false, RunManager.ChangeLevelType.Shop);
            HostPlugin.Journal.LogInfo($"[run] level number set to {value + 1}");
            return Tr.F("Level {0} is next. The shop is loading.", value + 1);
        }
        catch (Exception e)
        {
            HostPlugin.Journal.LogWarning($"[run] level: {e.Message}");
            return "The level could not be changed. The log has the details.";
        }
    }

    // ---- the truck --------------------------------------------------------

    internal static string ToTruck()
    {
        if (!World.Host) return "Only the host can do this.";
        // The truck is the first stop of kind "Other".
        Places.Stop truck = Places.Levels().Find(s => s.Kind == "Other");
        if (truck == null) return "The truck level was not found.";
        return Places.Travel(truck.Level) ? "To the truck." : "The truck could not be loaded. The log has the details.";
    }

    // ---- break the doors (host only, instant, online and offline) ---------

    internal static IEnumerator BreakDoors(Action<string> tell)
    {
        if (!World.Host) { tell("Only the host can break the doors."); yield break; }
        if (!World.LevelReady) { tell("Doors can only be broken inside a level."); yield break; }

        // Unsorted is the cheaper search. Inactive hinges are not returned.
        PhysGrabHinge[] all = UnityEngine.Object.FindObjectsByType<PhysGrabHinge>(FindObjectsSortMode.None);
        List<PhysGrabHinge> doors = new List<PhysGrabHinge>(all.Length);
        // The shop keycard door is left alone: the game's lock keeps using it.
        int keycards = 0;
        foreach (PhysGrabHinge h in all)
        {
            if (h == null) continue;
            if (IsKeycardDoor(h)) keycards++;
            else doors.Add(h);
        }
        if (keycards > 0)
            HostPlugin.Journal.LogInfo("[run] doors: the shop keycard door stays, the game's lock keeps using it");
        if (doors.Count == 0) { tell("There are no doors here."); yield break; }

        int broken = 0;
        for (int i = 0; i < doors.Count; i++)
        {
            PhysGrabHinge h = doors[i];
            // One failing door must not stop the rest. broken counts every listed door reached, so
            // the progress ends at doors.Count.
            try { if (h != null) h.DestroyHinge(); } catch { }
            // Reports after every second door and after the last. Five doors report at 2, 4 and 5.
            if (++broken % 2 == 0 || i == doors.Count - 1)
            {
                tell("Breaking doors: " + broken + " of " + doors.Count);
                // One frame per two doors keeps the game drawing.
                yield return null;
            }
        }
        HostPlugin.Journal.LogInfo($"[run] doors broken: {broken}");
        tell(broken + " door(s) broken.");
    }

    // The shop keycard door: the hinge of the game's keycard door, or one that
    // holds it or is held by it.
    internal static bool IsKeycardDoor(PhysGrabHinge hinge)
    {
        try
        {
            ShopKeycardDoor sk = ShopKeycardDoor.instance;
            if (sk == null || sk.hingedPhysGrabObject == null || hinge == null) return false;
            Transform h = hinge.transform;
            Transform s = sk.hingedPhysGrabObject.transform;
            // Either may be nested in the other, so both parent directions are checked.
            return h == s || h.IsChildOf(s) || s.IsChildOf(h);
        }
        catch { return false; }
    }

    // ---- next maps --------------------------------------------------------

    internal static List<Places.Stop> Maps()
    {
        return Places.Levels().FindAll(s => s.Kind == "Maps");
    }

    // The game picks the next level in SetRunLevel; the picked map replaces it.
    private static void LevelChosen(RunManager __instance)
    {
        // With no pick, or on a client, the game's own choice stands.
        if (MapPick.Length == 0 || __instance == null || !World.Host) return;
        try
        {
            IEnumerable<Places.Stop> stops = Maps();
            Places.Stop stop = null;
            // Exact label match. A label no longer listed leaves the game's choice and keeps the
            // pick.
            foreach (Places.Stop m in stops) if (m.Label == MapPick) { stop = m; break; }
            if (stop == null) return;
            __instance.levelCurrent = stop.Level;
            HostPlugin.Journal.LogInfo($"[run] next level uses the picked map {MapPick}");
            // A one-time pick, or one not kept between levels, is cleared.
            if (PickOnce || !Opt.Run.KeepMapChoice.Value) MapPick = "";
        }
        catch (Exception e)
        {
            HostPlugin.Journal.LogWarning($"[run] next map: {e.Message}");
        }
    }

    // Travels now: to the picked map, or to any map but this one.
    internal static string ChangeNow()
    {
        try
        {
            List<Places.Stop> maps = Maps();
            if (maps.Count == 0) return "No maps were found.";
            Places.Stop stop = MapPick.Length > 0 ? maps.Find(s => s.Label == MapPick) : null;
            if (stop == null)
            {
                // A missing RunManager throws here and ends in the catch below.
                Level here = RunManager.instance.levelCurrent;
                var other = maps.FindAll(s => s.Level != here);
                // The current map is left out unless it is the only one, then it is reloaded.
                // Range's upper end is exclusive: three others give index 0 to 2.
                stop = (other.Count > 0 ? other : maps)[UnityEngine.Random.Range(0, (other.Count > 0 ? other : maps).Count)];
            }
            if (!Places.Travel(stop.Level)) return "The map could not be changed. The log has the details.";
            return "Changing to " + stop.Label + "…";
        }
        catch (Exception e)
        {
            HostPlugin.Journal.LogWarning($"[run] change map: {e.Message}");
            return "The map could not be changed.";
        }
    }

    // ---- the charging station ---------------------------------------------

    private static void KeepStationFull()
    {
        if (!Opt.Run.StationInfinite.Value) return;
        ChargingStation station = ChargingStation.instance;
        if (station == null) return;
        // Both the fraction and the total are written so the two agree.
        station.chargeFloat = 1f;
        station.chargeTotal = 100;
    }

    // Heals every living player within range of the station, up to full health.
    private static void HealAtStation()
    {
        if (!Opt.Run.StationHeals.Value || !World.Host) return;
        ChargingStation station = ChargingStation.instance;
        if (station == null) return;
        Vector3 at = station.transform.position;
        float range = Opt.Run.HealRange.Value;
        // Squared distances skip the square root: a range of 5 compares against 25.
        float rangeSq = range * range;
        foreach (PlayerAvatar p in World.Everyone())
        {
            if (p == null || p.playerHealth == null || World.Dead(p)) continue;
            if ((p.transform.position - at).sqrMagnitude > rangeSq) continue;
            int health = p.playerHealth.health;
            int max = p.playerHealth.maxHealth;
            // Capped at the missing health, and run once a second, so HealRate is per second. Rate
            // 10 at 95 of 100 heals 5.
            if (health < max) p.playerHealth.HealOther(Mathf.Min(Opt.Run.HealRate.Value, max - health), false);
        }
    }

    // ---- pace -------------------------------------------------------------
    // The enemy respawn rate is the director's despawnedDecreaseMultiplier; the
    // setting divides the game's own rate by its value.

    // A one-time map pick: cleared once it was used.
    internal static bool PickOnce;

    // The director the rate belongs to; a new one starts the bookkeeping over.
    private static EnemyDirector _director;

    /// <summary>
    /// The game's own rate, as remembered without the setting's division.
    /// </summary>
    private static float _gamePace = 1f;

    // The respawn rate last written by the respawn-speed setting. A value we did
    // not write marks another intervention, which is merged into the game's
    // remembered rate.
    private static float _ourPace = -1f;
    /// <summary>
    /// The multiplier the waiting timers were last scaled for.
    /// </summary>
    private static float _speedUsed = 1f;

    private static void PaceEnemies()
    {
        if (!World.Host) return;
        EnemyDirector ed = EnemyDirector.instance;
        if (ed == null) return;
        // Values below 1 act as 1; the setting only speeds respawns up.
        float mul = Mathf.Max(1f, Opt.Run.EnemyReturnRate.Value);

        // A new director (new level) starts from its own rate.
        if (ed != _director)
        {
            _director = ed;
            _ourPace = -1f;
            _speedUsed = 1f;
        }
        float now = ed.despawnedDecreaseMultiplier;
        // Nothing written by us yet: the current value is the game's rate.
        if (_ourPace < 0f) _gamePace = now;
        // Somebody else changed the rate: merge that change into the game's
        // remembered rate.
        else if (Mathf.Abs(now - _ourPace) > 0.0001f)
        {
            // Their change is taken as how far they lowered our value. Game 1, setting 2x: we
            // write 0.5; a drop to 0.4 counts 0.1, the game's rate becomes 0.9, and 0.45 is
            // written.
            float theirs = now > 0f ? _ourPace - now : Mathf.Max(0.0001f, ed.despawnedDecreasePercent);
            _gamePace = Mathf.Max(0f, _gamePace - theirs);
        }

        // True whenever the setting moved since the timers were last scaled.
        bool reapply = Mathf.Abs(mul - _speedUsed) > 0.01f;
        bool normal = mul <= 1.01f;
        // Normal before and now: nothing is written, and the game's rate is read afresh next tick.
        if (normal && _speedUsed <= 1.01f) { _ourPace = -1f; return; }

        // Going back to normal writes the remembered game rate once. _ourPace returns to -1 so
        // later ticks adopt the game's value again.
        float want = normal ? _gamePace : _gamePace / mul;
        ed.despawnedDecreaseMultiplier = want;
        _ourPace = normal ? -1f : want;

        // A change of the rate leaves each waiting enemy on its time (taken from
        // the old rate), so those are re-timed to the new one as well.
        if (!reapply) return;
        // Old over new multiplier: 1x to 2x halves each wait, 40 s to 20 s. No wait drops under 1
        // s.
        float k = _speedUsed / mul;
        int moved = 0;
        if (ed.enemiesSpawned != null) foreach (EnemyParent e in ed.enemiesSpawned)
        {
            // Only despawned enemies still counting down are re-timed.
            if (e == null || e.Spawned || e.DespawnedTimer <= 0f) continue;
            e.DespawnedTimer = Mathf.Max(1f, e.DespawnedTimer * k);
            moved++;
        }
        HostPlugin.Journal.LogInfo($"[run] respawn speed {mul:0.0}x (before {_speedUsed:0.0}x), waiting enemies re-timed: {moved}");
        _speedUsed = mul;
    }

    // Puts the director's respawn timers and the respawn-speed setting back to normal.
    internal static string ResetDirector()
    {
        try
        {
            EnemyDirector ed = EnemyDirector.instance;
            if (ed == null) return "There is no enemy director here.";
            ed.despawnedDecreaseMultiplier = 1f;
            // The timer is in seconds: 2 minutes gives 120.
            ed.despawnedDecreaseTimer = 60f * ed.despawnedDecreaseMinutes;
            // The setting and bookkeeping are reset too, so the next pace tick does not write a
            // divided rate again.
            Opt.Run.EnemyReturnRate.Value = 1f;
            _ourPace = -1f;
            _speedUsed = 1f;
            HostPlugin.Journal.LogInfo("[run] enemy director timers started over");
            return "Enemy director timers are reset.";
        }
        catch (Exception e)
        {
            HostPlugin.Journal.LogWarning($"[run] director reset: {e.Message}");
            return "The reset did not work.";
        }
    }
}
