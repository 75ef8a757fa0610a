// Stand-in for the game's SemiFunc: the game's static helpers (run state, players, level points, stats, input).
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

public class SemiFunc
{
    public enum itemType { item_upgrade, player_upgrade, cart, healthPack, power_crystal, grenade, melee, drone, orb, gun, tracker, mine, pocket_cart, cart_laser, staff, valuable_finder, vehicle, void_staff }
    public enum Rarity { Common, Uncommon, Rare, UltraRare }

    static RunManager Run => RunManager.instance;

    public static bool IsMultiplayer() => PhotonNetwork.InRoom;
    public static bool IsMasterClient() => PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient;
    public static bool IsMasterClientOrSingleplayer() => !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient;
    public static bool MasterOnlyRPC(PhotonMessageInfo _info) =>
        !IsMultiplayer() || _info.Sender == null || _info.Sender.IsMasterClient;

    public static bool IsLevelShop(Level _level) => Run != null && _level != null && Run.levelShop.Contains(_level);
    public static bool IsLevelArena(Level _level) => Run != null && _level != null && Run.levelArena.Contains(_level);
    public static bool RunIsShop() => Run != null && IsLevelShop(Run.levelCurrent);
    public static bool RunIsArena() => Run != null && IsLevelArena(Run.levelCurrent);
    public static bool RunIsLevel() => Run != null && Run.levels.Contains(Run.levelCurrent);
    public static bool RunIsLobby() => Run != null && Run.levelCurrent != null && Run.levelCurrent == Run.levelLobby;
    public static bool RunIsLobbyMenu() => Run != null && Run.levelCurrent != null && Run.levelCurrent == Run.levelLobbyMenu;
    public static bool MenuLevel() => Run != null && (Run.levelCurrent == Run.levelMainMenu || Run.levelCurrent == Run.levelLobbyMenu || Run.levelCurrent == Run.levelSplashScreen);
    public static int RunGetLevelsCompleted() => Run != null ? Run.levelsCompleted : 0;
    // Every fifth level finished raises the "moon" (difficulty) by one.
    public static int MoonLevel() => RunGetLevelsCompleted() / 5;
    public static void MainMenuSetMultiplayer() { if (GameManager.instance != null) GameManager.instance.gameMode = 1; }

    public static PlayerAvatar PlayerAvatarLocal() => PlayerAvatar.instance;
    public static PlayerAvatar PlayerGetLocal() => PlayerAvatar.instance;
    public static string PlayerGetName(PlayerAvatar _player) => _player != null ? _player.playerName : "";
    public static string PlayerGetSteamID(PlayerAvatar _player) => _player != null ? _player.steamID : "";
    public static List<PlayerAvatar> PlayerGetList() =>
        GameDirector.instance != null ? GameDirector.instance.PlayerList : new List<PlayerAvatar>();

    public static List<PlayerAvatar> PlayerGetAllPlayerAvatarWithinRange(float range, Vector3 position)
    {
        var list = new List<PlayerAvatar>();
        foreach (var p in PlayerGetList())
            if (p != null && !p.isDisabled && Vector3.Distance(p.transform.position, position) <= range) list.Add(p);
        return list;
    }

    // Vision here is plain distance: nothing blocks the view in the stand-in level.
    public static List<PlayerAvatar> PlayerGetAllPlayerAvatarWithinRangeAndVision(float range, Vector3 position) =>
        PlayerGetAllPlayerAvatarWithinRange(range, position);

    public static PlayerAvatar PlayerGetNearestPlayerAvatarWithinRange(float range, Vector3 position)
    {
        PlayerAvatar best = null;
        float bestD = range;
        foreach (var p in PlayerGetAllPlayerAvatarWithinRange(range, position))
        {
            float d = Vector3.Distance(p.transform.position, position);
            if (d <= bestD) { bestD = d; best = p; }
        }
        return best;
    }

    public static List<LevelPoint> LevelPointsGetAll() =>
        LevelGenerator.Instance != null ? new List<LevelPoint>(LevelGenerator.Instance.LevelPathPoints) : new List<LevelPoint>();

    public static LevelPoint LevelPointGetFurthestFromPlayer(Vector3 _position, float _minDistance)
    {
        LevelPoint best = null;
        float bestD = -1f;
        foreach (var lp in LevelPointsGetAll())
        {
            if (lp == null) continue;
            float near = float.MaxValue;
            foreach (var p in PlayerGetList())
                if (p != null && !p.isDisabled) near = Mathf.Min(near, Vector3.Distance(p.transform.position, lp.transform.position));
            if (near == float.MaxValue) near = Vector3.Distance(_position, lp.transform.position);
            if (near >= _minDistance && near > bestD) { bestD = near; best = lp; }
        }
        return best;
    }

    public static LevelPoint LevelPointGetPlayerDistance(Vector3 _position, float _minDistance, float _maxDistance, bool _startRoomOnly = false)
    {
        var fits = new List<LevelPoint>();
        foreach (var lp in LevelPointsGetAll())
        {
            if (lp == null) continue;
            if (_startRoomOnly && (lp.Room == null || !lp.Room.Truck)) continue;
            float d = Vector3.Distance(_position, lp.transform.position);
            if (d >= _minDistance && d <= _maxDistance) fits.Add(lp);
        }
        return fits.Count > 0 ? fits[Random.Range(0, fits.Count)] : null;
    }

    public static bool GetRoomVolumeAtPosition(Vector3 _position, out RoomVolume _roomVolume, out Vector3 _localPosition)
    {
        _roomVolume = null;
        _localPosition = Vector3.zero;
        foreach (var room in Object.FindObjectsByType<RoomVolume>(FindObjectsSortMode.None))
        {
            if (room != null && room.Contains(_position))
            {
                _roomVolume = room;
                _localPosition = _position - room.transform.position;
                return true;
            }
        }
        return false;
    }

    // An enemy spawns on the master only; true when it was placed.
    public static bool EnemySpawn(Enemy enemy)
    {
        if (enemy == null || !IsMasterClientOrSingleplayer()) return false;
        var lp = LevelPointGetFurthestFromPlayer(enemy.transform.position, 5f);
        if (lp != null) enemy.transform.position = lp.transform.position;
        return true;
    }

    // A grab beam holding an enemy builds up overcharge; true when the beam gave way.
    public static bool EnemyOvercharge(PhysGrabber _grabber, float _amount)
    {
        if (_grabber == null) return false;
        _grabber.physGrabBeamOverCharge += _amount;
        if (_grabber.physGrabBeamOverCharge < 1f) return false;
        _grabber.physGrabBeamOverCharge = 0f;
        _grabber.ReleaseObject(-1, 1f);
        return true;
    }

    public static int LayerMaskGetPhysGrabObject() => LayerMask.GetMask("PhysGrabObject");

    public static string DollarGetString(int value) => value.ToString("#,0", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// In this stub the call only writes the emoji and the message to the Unity log, and the size
    /// and both colours are ignored; the game itself shows the message on screen in those colours.
    /// </summary>
    public static void UIBigMessage(string message, string emoji, float size, Color colorMain, Color colorFlash)
    {
        Debug.Log("[big message] " + emoji + " " + message);
    }

    // Input goes through the game's own keys (InputManager), so a disabled control reads as up.
    public static bool InputDown(InputKey key) => InputManager.instance != null && InputManager.instance.KeyDown(key);
    public static bool InputHold(InputKey key) => InputManager.instance != null && InputManager.instance.KeyHold(key);
    public static float InputMovementX() => InputManager.instance != null ? InputManager.instance.Axis(InputKey.Right, InputKey.Left) : 0f;
    public static float InputMovementY() => InputManager.instance != null ? InputManager.instance.Axis(InputKey.Forward, InputKey.Back) : 0f;
    public static bool NoTextInputsActive() => ChatManager.instance == null || !ChatManager.instance.chatActive;

    // ---- stats ----
    public static int StatGetRunCurrency() => StatsManager.instance != null ? StatsManager.instance.RunStat("currency") : 0;
    public static void StatSetRunCurrency(int value) { if (StatsManager.instance != null) StatsManager.instance.runStats["currency"] = value; }
    public static void StatSetRunLevel(int value) { if (StatsManager.instance != null) StatsManager.instance.runStats["level"] = value; }
    public static void StatSetSaveLevel(int value) { if (StatsManager.instance != null) StatsManager.instance.runStats["saveLevel"] = value; }
    public static int StatGetItemsPurchased(string itemName) =>
        StatsManager.instance != null && itemName != null && StatsManager.instance.itemsPurchased.TryGetValue(itemName, out int n) ? n : 0;

    public static void SaveFileCreate() { if (StatsManager.instance != null) StatsManager.instance.SaveFileCreate(); }
    public static void SaveFileSave() { if (StatsManager.instance != null) StatsManager.instance.SaveFileSave(); }
    public static void SaveFileLoad(string saveFileName, List<string> backups) { if (StatsManager.instance != null) StatsManager.instance.LoadGame(saveFileName, backups); }
}
