using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using AllInOneHost.Game;
using UnityEngine;

namespace AllInOneHost.Features;

// Saved games on this PC: read in the background, and loaded into the lobby
// for everyone by the host.
internal static class SavedGames
{
    /// <summary>
    /// Parts 0 to 5 and the default branch make seven reads per save.
    /// </summary>
    private const int Parts = 7;

    internal static readonly List<Entry> Found = new();

    internal static bool Reading { get; private set; }
    internal static string Current
    {
        get
        {
            // An empty string when there is no stats manager or no current save.
            try { return StatsManager.instance != null ? StatsManager.instance.saveFileCurrent ?? "" : ""; }
            catch { return ""; }
        }
    }

    // Reads the list once, the first time it is wanted.
    internal static void Want() { if (!_read) ReadAgain(); }

    private static bool _read;
    private static float _since;

    // Starts a new read unless one is running (for up to 20 seconds) or the
    // game is not ready.
    internal static void ReadAgain()
    {
        // A read older than 20 s no longer blocks: one begun at 100 s can be replaced from 120 s.
        if ((Reading && Time.unscaledTime - _since < 20f) || StatsManager.instance == null) return;
        // Set before starting, so Want never starts a second automatic read, even after a failure.
        _read = true;
        Reading = true;
        _since = Time.unscaledTime;
        // When Moves.Run gives null, Reading is cleared at once so the next ReadAgain is not held
        // back.
        if (Moves.Run(ReadAll()) == null) Reading = false;
    }

    private static IEnumerator ReadAll()
    {
        var gathered = new List<Entry>();
        var folders = Ask();
        if (folders != null)
        {
            while (!folders.IsCompleted) yield return null;
            // A failed or cancelled task leaves gathered empty, and the list below is emptied.
            if (folders.Status == System.Threading.Tasks.TaskStatus.RanToCompletion && folders.Result != null)
                foreach (var folder in folders.Result)
                {
                    if (folder == null || string.IsNullOrEmpty(folder.name)) continue;
                    // Team falls back to the folder name when the save has none.
                    var one = new Entry { Folder = folder.name, Team = folder.name, Key = "lob.load." + folder.name };
                    // Reading stops at the first damaged part. The entry is still listed, flagged
                    // damaged.
                    for (int part = 0; part < Parts && !one.Damaged; part++)
                    {
                        ReadPart(one, part);
                        // One part per frame keeps a big list out of the frame too.
                        yield return null;
                    }
                    gathered.Add(one);
                }
        }
        // Found is swapped only at the end, so readers see the previous list during a read.
        Found.Clear();
        Found.AddRange(gathered);
        Reading = false;
        HostPlugin.Journal.LogInfo($"[load] saved games on this PC: {Found.Count}");
    }

    // The game's own list of save folders.
    private static System.Threading.Tasks.Task<List<StatsManager.SaveFolder>> Ask()
    {
        try { return StatsManager.instance.SaveFileGetAllAsync(); }
        catch (Exception e) { HostPlugin.Journal.LogWarning($"[load] the save list could not be read: {e.Message}"); return null; }
    }
    private static void ReadPart(Entry one, int part)
    {
        try
        {
            StatsManager sm = StatsManager.instance;
            string name = one.Folder;
            switch (part)
            {
                // Stored as completed levels, shown as the next level number, matching SetLevel.
                case 0: one.Damaged = !int.TryParse(sm.SaveFileGetRunLevel(name), out one.Level); one.Level++; break;
                case 1: one.Damaged = !int.TryParse(sm.SaveFileGetRunCurrency(name), out one.Money); break;
                case 2: one.Damaged = !int.TryParse(sm.SaveFileGetTotalHaul(name), out one.Haul); break;
                case 3: { string team = sm.SaveFileGetTeamName(name); if (!string.IsNullOrEmpty(team)) one.Team = team; } break;
                case 4: one.Date = sm.SaveFileGetDateAndTime(name) ?? ""; break;
                case 5: one.Played = sm.SaveFileGetTimePlayed(name); break;
                default:
                {
                    var names = sm.SaveFileGetPlayerNames(name);
                    if (names != null && names.Count > 0) one.Players = string.Join(", ", names.ToArray());
                    break;
                }
            }
        }
        catch (Exception e)
        {
            // Any read error flags the save, which also ends its remaining parts.
            one.Damaged = true;
            HostPlugin.Journal.LogWarning($"[load] save '{one.Folder}' could not be read: {e.Message}");
        }
    }

    internal sealed class Entry
    {
        internal string Folder = "";      // the stats key of the save (what LoadGame is called with)
        internal string Team = "";        // team name, falls back to the folder name
        internal string Date = "";
        internal string Players = "";     // the players of the save, comma separated
        internal int Level;
        internal int Money;
        internal int Haul;
        internal float Played;
        internal bool Damaged;
        internal string Key = "";
        internal string Head = "";
        internal string HeadNow = "" ;
        internal string Facts = "";
        internal int Lang = -1;
    }

    internal static string PlayedText(float seconds)
    {
        // Partial minutes are dropped and negatives clamp to zero. 3725 s gives "1 h 02 min", 59 s
        // gives "0 min".
        int minutes = Math.Max(0, (int)(seconds / 60f));
        int h = minutes / 60;
        minutes %= 60;
        if (h <= 0) return minutes.ToString(CultureInfo.InvariantCulture) + " min";
        return h.ToString(CultureInfo.InvariantCulture) + " h " + minutes.ToString("00", CultureInfo.InvariantCulture) + " min";
    }

    // What stands between the request and the loading. Only the host of an
    // online lobby can do this.
    internal static string Blocked()
    {
        if (!World.Host) return "Only the host can load a saved game.";
        if (!World.Online) return "In singleplayer, load a saved game from the game's own menu.";
        if (World.Arena) return "Not possible in the arena.";
        try
        {
            RunManager rm = RunManager.instance;
            if (rm == null || rm.restarting || World.Loading) return "Wait until the level has loaded.";
            // The main menu, tutorial and recording levels are refused.
            if (rm.levelCurrent == rm.levelMainMenu || rm.levelCurrent == rm.levelTutorial || rm.levelCurrent == rm.levelRecording)
                return "Only inside a lobby.";
        }
        catch { return "Wait until the level has loaded."; }
        // Null means nothing blocks the load.
        return null;
    }

    internal static string Load(Entry pick)
    {
        string block = Blocked();
        if (block != null) return block;
        // Damaged saves are refused, since their fields stopped at the failed part.
        if (pick == null || pick.Damaged) return "This save is damaged. Restore it in the game's own save menu.";
        try
        {
            RunManager rm = RunManager.instance;
            StatsManager sm = StatsManager.instance;
            // The run's progress goes back first.
            rm.ResetProgress();
            sm.LoadGame(pick.Folder, null);
            // The charging station total read from the save is set again after
            // the level change.
            int charge;
            bool hadCharge = sm.runStats.TryGetValue("chargingStationChargeTotal", out charge);
            rm.levelPrevious = rm.levelLobbyMenu;
            rm.ChangeLevel(false, false, RunManager.ChangeLevelType.LobbyMenu);
            if (hadCharge) PunManager.instance.SetRunStatSet("chargingStationChargeTotal", charge);
            HostPlugin.Journal.LogInfo($"[load] loaded save '{pick.Folder}' ({pick.Team}, level {pick.Level}) for everyone.");
            // Null means success; any text is the reason it failed.
            return null;
        }
        catch (Exception e)
        {
            HostPlugin.Journal.LogWarning($"[load] loading save '{pick.Folder}' failed: {e}");
            return "The save could not be loaded. The log has the details.";
        }
    }
}
