// Stand-in for the game's PunManager: the network side of stats (upgrades, run stats, crown, item names, sync).
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using UnityEngine;

/// <summary>
/// Handles the network side of stats. The Upgrade helper keeps a player's level in a named
/// StatsManager table from going below zero and reapplies upgrades on the bodies with that steamID.
/// The tester command finds the matching Upgrade method by reflection, and -999 subtracts the
/// current level. Run stats, the crown and item names are set locally or sent by RPC to all
/// clients; the crown is buffered for players who join later. The master copies each stat table
/// into a Hashtable and sends them to the other clients three per message, and receivers merge only
/// entries with string keys and int values.
/// </summary>
public class PunManager : MonoBehaviour
{
    public static PunManager instance;
    public PhotonView photonView;
    public int totalHaulSynced, shoppingCostSynced;

    void Awake()
    {
        instance = this;
        photonView = GetComponent<PhotonView>();
    }

    StatsManager Stats => StatsManager.instance;

    // Raises (or lowers) one upgrade of one player and applies it to that player's body.
    int Upgrade(string name, string _steamID, int value)
    {
        var table = Stats != null ? Stats.Upgrades(name) : null;
        if (table == null || string.IsNullOrEmpty(_steamID)) return 0;
        table.TryGetValue(_steamID, out int level);
        level = Mathf.Max(0, level + value);
        table[_steamID] = level;
        foreach (var p in SemiFunc.PlayerGetList())
            if (p != null && p.steamID == _steamID) p.ApplyUpgrades();
        return level;
    }

    public int UpgradePlayerHealth(string _steamID, int value = 1) => Upgrade("Health", _steamID, value);
    public int UpgradePlayerEnergy(string _steamID, int value = 1) => Upgrade("Stamina", _steamID, value);
    public int UpgradePlayerExtraJump(string _steamID, int value = 1) => Upgrade("ExtraJump", _steamID, value);
    public int UpgradePlayerTumbleLaunch(string _steamID, int value = 1) => Upgrade("Launch", _steamID, value);
    public int UpgradePlayerTumbleClimb(string _steamID, int value = 1) => Upgrade("TumbleClimb", _steamID, value);
    public int UpgradePlayerTumbleWings(string _steamID, int value = 1) => Upgrade("TumbleWings", _steamID, value);
    public int UpgradePlayerSprintSpeed(string _steamID, int value = 1) => Upgrade("Speed", _steamID, value);
    public int UpgradePlayerCrouchRest(string _steamID, int value = 1) => Upgrade("CrouchRest", _steamID, value);
    public int UpgradePlayerGrabStrength(string _steamID, int value = 1) => Upgrade("Strength", _steamID, value);
    public int UpgradePlayerThrowStrength(string _steamID, int value = 1) => Upgrade("Throw", _steamID, value);
    public int UpgradePlayerGrabRange(string _steamID, int value = 1) => Upgrade("Range", _steamID, value);
    public int UpgradeMapPlayerCount(string _steamID, int value = 1) => Upgrade("MapPlayerCount", _steamID, value);
    public int UpgradeDeathHeadBattery(string _steamID, int value = 1) => Upgrade("DeathHeadBattery", _steamID, value);

    // The tester command: an upgrade by its table name ("Health", "TumbleWings"...); -999 clears it.
    public void TesterUpgradeCommandRPC(string _steamID, string upgradeName, int upgradeNum, PhotonMessageInfo _info = default)
    {
        if (upgradeNum == -999) upgradeNum = -(Stats != null ? Stats.UpgradeLevel(upgradeName, _steamID) : 0);
        string method = upgradeName switch
        {
            "Health" => "UpgradePlayerHealth", "Stamina" => "UpgradePlayerEnergy", "ExtraJump" => "UpgradePlayerExtraJump",
            "Launch" => "UpgradePlayerTumbleLaunch", "TumbleClimb" => "UpgradePlayerTumbleClimb", "TumbleWings" => "UpgradePlayerTumbleWings",
            "Speed" => "UpgradePlayerSprintSpeed", "CrouchRest" => "UpgradePlayerCrouchRest", "Strength" => "UpgradePlayerGrabStrength",
            "Throw" => "UpgradePlayerThrowStrength", "Range" => "UpgradePlayerGrabRange", "MapPlayerCount" => "UpgradeMapPlayerCount",
            "DeathHeadBattery" => "UpgradeDeathHeadBattery", _ => null
        };
        if (method == null) { Debug.LogWarning("[pun] no upgrade named " + upgradeName); return; }
        GetType().GetMethod(method).Invoke(this, new object[] { _steamID, upgradeNum });
    }

    // Enemies do not see this player while on.
    public void TesterNoAggroCommandRPC(string _steamID, bool _on, PhotonMessageInfo _info = default)
    {
        var director = EnemyDirector.instance;
        if (director == null || director.debugNoVision == null) return;
        director.debugNoVision.Remove(_steamID);
        if (_on) director.debugNoVision.Add(_steamID);
    }

    public void SetRunStatSet(string _statName, int _value)
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        if (SemiFunc.IsMultiplayer()) photonView.RPC("SetRunStatSetRPC", RpcTarget.All, _statName, _value);
        else SetRunStatSetRPC(_statName, _value);
    }

    public void SetRunStatSetRPC(string _statName, int _value, PhotonMessageInfo _info = default)
    {
        if (Stats != null) Stats.runStats[_statName] = _value;
    }

    public void CrownPlayerSync(string _steamID)
    {
        if (SemiFunc.IsMultiplayer()) photonView.RPC("CrownPlayerRPC", RpcTarget.AllBuffered, _steamID);
        else CrownPlayerRPC(_steamID);
    }

    public void CrownPlayerRPC(string _steamID, PhotonMessageInfo _info = default)
    {
        if (SessionManager.instance != null) SessionManager.instance.crownedPlayerSteamID = _steamID;
    }

    public void SetItemName(string _name, int photonViewID)
    {
        if (SemiFunc.IsMultiplayer()) photonView.RPC("SetItemNameRPC", RpcTarget.All, _name, photonViewID);
        else SetItemNameLOGIC(_name, photonViewID);
    }

    public void SetItemNameRPC(string _name, int photonViewID, PhotonMessageInfo _info = default) => SetItemNameLOGIC(_name, photonViewID);

    public void SetItemNameLOGIC(string _name, int photonViewID)
    {
        var view = PhotonView.Find(photonViewID);
        var attributes = view != null ? view.GetComponent<ItemAttributes>() : null;
        if (attributes != null) attributes.instanceName = _name;
    }

    // The master sends every stat table to the others, three tables a message.
    public void SyncAllDictionaries(bool _forceSync = false)
    {
        if (!SemiFunc.IsMasterClient() || Stats == null) return;
        var chunk = new Hashtable();
        var keys = new List<string>(Stats.dictionaryOfDictionaries.Keys);
        for (int i = 0; i < keys.Count; i++)
        {
            var copy = new Hashtable();
            foreach (var e in Stats.dictionaryOfDictionaries[keys[i]]) copy[e.Key] = e.Value;
            chunk[keys[i]] = copy;
            if (chunk.Count >= 3 || i == keys.Count - 1)
            {
                photonView.RPC("ReceiveSyncData", RpcTarget.Others, chunk, i == keys.Count - 1);
                chunk = new Hashtable();
            }
        }
    }

    public void ReceiveSyncData(Hashtable data, bool finalChunk, PhotonMessageInfo _info = default)
    {
        if (Stats == null || PhotonNetwork.IsMasterClient) return;
        foreach (var kv in data)
        {
            if (!(kv.Key is string name) || !(kv.Value is Hashtable rows)) continue;
            if (!Stats.dictionaryOfDictionaries.TryGetValue(name, out var d)) Stats.dictionaryOfDictionaries[name] = d = new Dictionary<string, int>();
            foreach (var r in rows) if (r.Key is string k && r.Value is int v) d[k] = v;
        }
    }

    public void SyncHaul(int _totalHaul, PhotonMessageInfo _info = default)
    {
        totalHaulSynced = _totalHaul;
        if (Stats != null) Stats.runStats["totalHaul"] = _totalHaul;
    }

    public void UpdateShoppingCostRPC(int _cost, PhotonMessageInfo _info = default)
    {
        shoppingCostSynced = _cost;
        if (ShopManager.instance != null) ShopManager.instance.totalCost = _cost;
    }
}
