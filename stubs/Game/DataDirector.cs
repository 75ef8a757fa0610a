// Stand-in for the game's DataDirector (+ MetaManager, ModdedCheck, ItemUpgrade): settings, server names, cosmetic tokens, the mod list, upgrade pickups.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

public class DataDirector : MonoBehaviour
{
    public enum Setting { MasterVolume, MusicVolume, SfxVolume, MicVolume, LightsDistance, ShadowQuality, ShadowDistance, RenderSize, FramerateLimit, RenderVSync }

    public static DataDirector instance;
    public string networkServerName = "";
    public string networkJoinServerName = "";
    public Dictionary<Setting, int> settings = new Dictionary<Setting, int>
    {
        [Setting.MasterVolume] = 100, [Setting.MusicVolume] = 50, [Setting.SfxVolume] = 100, [Setting.MicVolume] = 100,
        [Setting.LightsDistance] = 3, [Setting.ShadowQuality] = 2, [Setting.ShadowDistance] = 2, [Setting.RenderSize] = 1,
        [Setting.FramerateLimit] = 60, [Setting.RenderVSync] = 0,
    };

    void Awake() { instance = this; }

    public int SettingValueFetch(Setting _setting) => settings.TryGetValue(_setting, out int v) ? v : 0;

    // A lost run: the save goes unless the lobby kind is one the game keeps saves of.
    public void SaveDeleteCheck()
    {
        var stats = StatsManager.instance;
        var gm = GameManager.instance;
        if (stats == null || string.IsNullOrEmpty(stats.saveFileCurrent)) return;
        if (gm != null && stats.savedLobbyTypes.Contains(gm.lobbyType) && !(RunManager.instance != null && RunManager.instance.gameOver)) return;
        stats.SaveFileDelete(stats.saveFileCurrent);
        Debug.Log("[data] save deleted: " + stats.saveFileCurrent);
        stats.saveFileCurrent = "";
    }
}

public class MetaManager : MonoBehaviour
{
    public static MetaManager instance;
    public List<CosmeticAsset> cosmeticAssets = new List<CosmeticAsset>();
    // The tokens held, one rarity value each; the machine spends the last one.
    public List<int> cosmeticTokens = new List<int>();
    // Indexes into cosmeticAssets of what is unlocked.
    public List<int> cosmeticUnlocks = new List<int>();
    public int saves;

    void Awake() { instance = this; }

    public void CosmeticTokenAdd(SemiFunc.Rarity _rarity)
    {
        cosmeticTokens.Add((int)_rarity);
        Save();
    }

    // A cosmetic of this rarity that is not unlocked yet, or null.
    public CosmeticAsset CosmeticLockedGet(SemiFunc.Rarity _rarity)
    {
        for (int i = 0; i < cosmeticAssets.Count; i++)
        {
            var a = cosmeticAssets[i];
            if (a != null && (int)a.rarity == (int)_rarity && !cosmeticUnlocks.Contains(i)) return a;
        }
        return null;
    }

    // Tokens and unlocks live outside the run, in their own file.
    public void Save()
    {
        saves++;
        string path = Path.Combine(Application.persistentDataPath, "meta.txt");
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllLines(path, new[] { "tokens=" + string.Join(",", cosmeticTokens), "unlocks=" + string.Join(",", cosmeticUnlocks) });
    }
}

public class ModdedCheck : MonoBehaviour
{
    public class ModData
    {
        public string modGuid, modName, modVersion;
    }

    static readonly string[] Known = { "Assembly-CSharp", "UnityEngine", "Photon", "Steamworks", "BepInEx", "0Harmony", "HarmonySharedState", "Start", "netstandard", "mscorlib" };

    // The assemblies loaded besides the game's own and the system's: the mods.
    public static List<ModData> GetLoadedMods()
    {
        var list = new List<ModData>();
        foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
        {
            var n = a.GetName();
            if (a.IsDynamic || Array.IndexOf(Known, n.Name) >= 0 || n.Name.StartsWith("System") || n.Name.StartsWith("Microsoft")
                || n.Name.StartsWith("xunit") || n.Name.StartsWith("MonoMod") || n.Name.StartsWith("Mono.") || n.Name.StartsWith("testhost")) continue;
            list.Add(new ModData { modGuid = n.Name, modName = n.Name, modVersion = n.Version != null ? n.Version.ToString() : "" });
        }
        return list;
    }
}

// An upgrade pickup: used, it raises its upgrade for the player holding it and is gone.
public class ItemUpgrade : MonoBehaviour
{
    public ItemAttributes itemAttributes;
    public bool used;

    void Awake() { itemAttributes = GetComponent<ItemAttributes>(); }

    // Held by the local player, the interact key uses it.
    void Update()
    {
        var grab = GetComponent<PhysGrabObject>();
        var me = PlayerAvatar.instance;
        if (me != null && grab != null && grab.playerGrabbing.Contains(me.physGrabber) && SemiFunc.InputDown(InputKey.Interact)) PlayerUpgrade();
    }

    static readonly Dictionary<string, string> Methods = new Dictionary<string, string>
    {
        ["Health"] = "UpgradePlayerHealth", ["Energy"] = "UpgradePlayerEnergy", ["Extra Jump"] = "UpgradePlayerExtraJump",
        ["Tumble Launch"] = "UpgradePlayerTumbleLaunch", ["Tumble Climb"] = "UpgradePlayerTumbleClimb", ["Tumble Wings"] = "UpgradePlayerTumbleWings",
        ["Sprint Speed"] = "UpgradePlayerSprintSpeed", ["Crouch Rest"] = "UpgradePlayerCrouchRest", ["Grab Strength"] = "UpgradePlayerGrabStrength",
        ["Grab Throw"] = "UpgradePlayerThrowStrength", ["Grab Range"] = "UpgradePlayerGrabRange", ["Player Count"] = "UpgradeMapPlayerCount",
        ["Battery"] = "UpgradeDeathHeadBattery",
    };

    // The player holding it (else the local one) gets the upgrade its item name says.
    public void PlayerUpgrade()
    {
        if (used || !SemiFunc.IsMasterClientOrSingleplayer()) return;
        PlayerAvatar who = null;
        var grab = GetComponent<PhysGrabObject>();
        if (grab != null && grab.playerGrabbing.Count > 0 && grab.playerGrabbing[0] != null) who = grab.playerGrabbing[0].playerAvatar;
        if (who == null) who = PlayerAvatar.instance;
        string itemName = itemAttributes != null && itemAttributes.item != null ? itemAttributes.item.name : name;
        string method = null;
        foreach (var kv in Methods) if (itemName.EndsWith(kv.Key)) method = kv.Value;
        if (who == null || method == null || PunManager.instance == null) return;
        used = true;
        typeof(PunManager).GetMethod(method).Invoke(PunManager.instance, new object[] { who.steamID, 1 });
        if (StatsManager.instance != null && itemAttributes != null) StatsManager.instance.ItemRemove(itemAttributes.instanceName);
        Destroy(gameObject);
    }
}
