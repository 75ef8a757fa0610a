// Stand-in for the game's StatsManager: run stats, upgrade tables per player, bought items and the save files.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;

public class StatsManager : MonoBehaviour
{
    public class SaveFolder
    {
        public string name;
        public List<string> backups = new List<string>();
    }

    public static StatsManager instance;

    // Upgrade names as the tables call them ("playerUpgrade" + name).
    public static readonly string[] UpgradeNames =
        { "Health", "Stamina", "ExtraJump", "Launch", "TumbleClimb", "TumbleWings", "Speed", "CrouchRest", "Strength", "Throw", "Range", "MapPlayerCount", "DeathHeadBattery" };

    public Dictionary<string, int> runStats = new Dictionary<string, int>();
    public Dictionary<string, int> itemsPurchased = new Dictionary<string, int>();
    public Dictionary<string, int> itemsPurchasedTotal = new Dictionary<string, int>();
    public Dictionary<string, int> itemStatBattery = new Dictionary<string, int>();
    public Dictionary<string, int> playerHealth = new Dictionary<string, int>();
    public Dictionary<string, int> playerHasCrown = new Dictionary<string, int>();
    public Dictionary<string, int> playerUpgradeTumbleWings;
    public Dictionary<string, Dictionary<string, int>> dictionaryOfDictionaries = new Dictionary<string, Dictionary<string, int>>();
    // instance name -> item name of each item the team owns
    public Dictionary<string, string> item = new Dictionary<string, string>();
    public Dictionary<string, Item> itemDictionary = new Dictionary<string, Item>();
    // steam id -> slot -> item name
    public Dictionary<string, Dictionary<int, string>> playerInventory = new Dictionary<string, Dictionary<int, string>>();
    public Dictionary<string, string> playerNames = new Dictionary<string, string>();
    public List<GameManager.LobbyTypes> savedLobbyTypes = new List<GameManager.LobbyTypes> { GameManager.LobbyTypes.Private };
    public string saveFileCurrent = "";
    public string teamName = "Team";
    public float timePlayed;

    void Awake()
    {
        instance = this;
        dictionaryOfDictionaries["runStats"] = runStats;
        dictionaryOfDictionaries["itemsPurchased"] = itemsPurchased;
        dictionaryOfDictionaries["itemsPurchasedTotal"] = itemsPurchasedTotal;
        dictionaryOfDictionaries["itemStatBattery"] = itemStatBattery;
        dictionaryOfDictionaries["playerHealth"] = playerHealth;
        dictionaryOfDictionaries["playerHasCrown"] = playerHasCrown;
        foreach (var n in UpgradeNames) dictionaryOfDictionaries["playerUpgrade" + n] = new Dictionary<string, int>();
        playerUpgradeTumbleWings = dictionaryOfDictionaries["playerUpgradeTumbleWings"];
        ResetAllStats();
    }

    void Update() { timePlayed += Time.deltaTime; }

    public int RunStat(string key) => runStats.TryGetValue(key, out int v) ? v : 0;
    public Dictionary<string, int> Upgrades(string name) =>
        dictionaryOfDictionaries.TryGetValue("playerUpgrade" + name, out var d) ? d : null;
    public int UpgradeLevel(string name, string steamID) =>
        steamID != null && Upgrades(name) is Dictionary<string, int> d && d.TryGetValue(steamID, out int v) ? v : 0;

    public void ResetAllStats()
    {
        foreach (var d in dictionaryOfDictionaries.Values) d.Clear();
        item.Clear();
        playerInventory.Clear();
        runStats["level"] = 0;
        runStats["currency"] = 0;
        runStats["lives"] = 3;
        runStats["totalHaul"] = 0;
        runStats["saveLevel"] = 0;
        runStats["chargingStationCharge"] = 1;
        runStats["chargingStationChargeTotal"] = 100;
        saveFileCurrent = "";
        timePlayed = 0f;
    }

    // A player who joins gets a row in every player table.
    public void PlayerAdd(string _steamID, string _playerName)
    {
        if (string.IsNullOrEmpty(_steamID)) return;
        playerNames[_steamID] = _playerName;
        foreach (var n in UpgradeNames) { var d = Upgrades(n); if (!d.ContainsKey(_steamID)) d[_steamID] = 0; }
        if (!playerHealth.ContainsKey(_steamID)) playerHealth[_steamID] = 100;
        if (!playerHasCrown.ContainsKey(_steamID)) playerHasCrown[_steamID] = 0;
    }

    public void UpdateCrown(string _steamID)
    {
        foreach (var k in playerHasCrown.Keys.ToList()) playerHasCrown[k] = 0;
        if (!string.IsNullOrEmpty(_steamID)) playerHasCrown[_steamID] = 1;
        if (SessionManager.instance != null) SessionManager.instance.crownedPlayerSteamID = _steamID;
    }

    // ---- items ----
    public void ItemPurchase(string itemName)
    {
        itemsPurchased.TryGetValue(itemName, out int n);
        itemsPurchased[itemName] = n + 1;
        itemsPurchasedTotal.TryGetValue(itemName, out int t);
        itemsPurchasedTotal[itemName] = t + 1;
    }

    public void SetItemPurchase(Item _item, int value)
    {
        if (_item != null) itemsPurchased[_item.name] = value;
    }

    public void ItemAdd(string itemName, ItemAttributes itemAttributes = null, int photonViewID = -1)
    {
        int n = 1;
        while (item.ContainsKey(itemName + "/" + n)) n++;
        string instanceName = itemName + "/" + n;
        item[instanceName] = itemName;
        itemStatBattery[instanceName] = 100;
        if (itemAttributes != null)
        {
            if (PunManager.instance != null && photonViewID > 0) PunManager.instance.SetItemName(instanceName, photonViewID);
            else itemAttributes.instanceName = instanceName;
        }
    }

    public void ItemRemove(string instanceName)
    {
        if (instanceName == null || !item.TryGetValue(instanceName, out string itemName)) return;
        item.Remove(instanceName);
        itemStatBattery.Remove(instanceName);
        if (itemsPurchased.TryGetValue(itemName, out int n)) itemsPurchased[itemName] = Mathf.Max(0, n - 1);
    }

    public void PlayerInventoryUpdate(string _steamID, string itemName, int spot)
    {
        if (string.IsNullOrEmpty(_steamID)) return;
        if (!playerInventory.TryGetValue(_steamID, out var slots)) playerInventory[_steamID] = slots = new Dictionary<int, string>();
        slots[spot] = itemName ?? "";
    }

    // ---- saves: one plain text file per save under persistentDataPath/saves/NAME/NAME.txt ----
    static string SavesRoot => Path.Combine(Application.persistentDataPath, "saves");
    static string SavePath(string name) => Path.Combine(SavesRoot, name, name + ".txt");

    public void SaveFileCreate()
    {
        ResetAllStats();
        saveFileCurrent = "SAVE - " + DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss", CultureInfo.InvariantCulture);
        SaveFileSave();
    }

    public void SaveFileSave()
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        if (string.IsNullOrEmpty(saveFileCurrent))
            saveFileCurrent = "SAVE - " + DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss", CultureInfo.InvariantCulture);
        if (RunManager.instance != null) runStats["level"] = RunManager.instance.levelsCompleted;
        var lines = new List<string>
        {
            "teamName=" + teamName,
            "dateAndTime=" + DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
            "timePlayed=" + timePlayed.ToString(CultureInfo.InvariantCulture),
        };
        foreach (var p in playerNames) lines.Add("player." + p.Key + "=" + p.Value);
        foreach (var i in item) lines.Add("item." + i.Key + "=" + i.Value);
        foreach (var d in dictionaryOfDictionaries)
            foreach (var e in d.Value) lines.Add("dict." + d.Key + "." + e.Key + "=" + e.Value.ToString(CultureInfo.InvariantCulture));
        string path = SavePath(saveFileCurrent);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllLines(path, lines);
        Debug.Log("[stats] saved " + saveFileCurrent);
    }

    static Dictionary<string, string> Read(string name)
    {
        var map = new Dictionary<string, string>();
        string path = SavePath(name);
        if (!File.Exists(path)) return map;
        foreach (var line in File.ReadAllLines(path))
        {
            int eq = line.IndexOf('=');
            if (eq > 0) map[line.Substring(0, eq)] = line.Substring(eq + 1);
        }
        return map;
    }

    public void LoadGame(string fileName, List<string> backupList = null)
    {
        var map = Read(fileName);
        if (map.Count == 0) throw new FileNotFoundException("no save named " + fileName);
        ResetAllStats();
        saveFileCurrent = fileName;
        playerNames.Clear();
        foreach (var kv in map)
        {
            if (kv.Key == "teamName") teamName = kv.Value;
            else if (kv.Key == "timePlayed") float.TryParse(kv.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out timePlayed);
            else if (kv.Key.StartsWith("player.")) playerNames[kv.Key.Substring(7)] = kv.Value;
            else if (kv.Key.StartsWith("item.")) item[kv.Key.Substring(5)] = kv.Value;
            else if (kv.Key.StartsWith("dict."))
            {
                string rest = kv.Key.Substring(5);
                int dot = rest.IndexOf('.');
                if (dot < 0 || !int.TryParse(kv.Value, out int v)) continue;
                string table = rest.Substring(0, dot);
                if (!dictionaryOfDictionaries.TryGetValue(table, out var d)) dictionaryOfDictionaries[table] = d = new Dictionary<string, int>();
                d[rest.Substring(dot + 1)] = v;
            }
        }
        if (RunManager.instance != null) RunManager.instance.levelsCompleted = RunStat("level");
        Debug.Log("[stats] loaded " + fileName);
    }

    public void SaveFileDelete(string name)
    {
        string dir = Path.Combine(SavesRoot, name);
        if (Directory.Exists(dir)) Directory.Delete(dir, true);
    }

    public List<SaveFolder> SaveFileGetAll()
    {
        var list = new List<SaveFolder>();
        if (!Directory.Exists(SavesRoot)) return list;
        foreach (var dir in Directory.GetDirectories(SavesRoot).OrderByDescending(d => d))
        {
            string name = Path.GetFileName(dir);
            if (File.Exists(SavePath(name))) list.Add(new SaveFolder { name = name });
        }
        return list;
    }

    public Task<List<SaveFolder>> SaveFileGetAllAsync() => Task.FromResult(SaveFileGetAll());

    static string Get(string name, string key) => Read(name).TryGetValue(key, out var v) ? v : null;
    public string SaveFileGetTeamName(string fileName) => Get(fileName, "teamName");
    public string SaveFileGetDateAndTime(string fileName) => Get(fileName, "dateAndTime");
    public string SaveFileGetRunLevel(string fileName) => Get(fileName, "dict.runStats.level");
    public string SaveFileGetRunCurrency(string fileName) => Get(fileName, "dict.runStats.currency");
    public string SaveFileGetTotalHaul(string fileName) => Get(fileName, "dict.runStats.totalHaul");
    public float SaveFileGetTimePlayed(string fileName) =>
        float.TryParse(Get(fileName, "timePlayed"), NumberStyles.Float, CultureInfo.InvariantCulture, out float f) ? f : 0f;
    public List<string> SaveFileGetPlayerNames(string fileName) =>
        Read(fileName).Where(kv => kv.Key.StartsWith("player.")).Select(kv => kv.Value).ToList();
}
