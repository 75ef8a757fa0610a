// Stand-in for the game's ValuableDirector: on the host it fills the level's volumes with valuables and cosmetic boxes.
using System.Collections;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

public class ValuableDirector : MonoBehaviour
{
    [System.Serializable]
    public class CosmeticWorldObjectSetup
    {
        public SemiFunc.Rarity rarity;
        public PrefabRef prefab;
        public ValuableVolume.Type volume = ValuableVolume.Type.Small;
        public AnimationCurve chanceCurve;
    }

    public static ValuableDirector instance;
    public PhotonView PhotonView;
    public List<CosmeticWorldObjectSetup> cosmeticWorldObjectSetups = new List<CosmeticWorldObjectSetup>();
    public int cosmeticWorldObjectTargetAmount;
    public int totalMaxAmount = 12;
    public float totalMaxValue = 40000f;
    public int valuableSpawnAmount;
    public float valuableSpawnValue;
    public bool setupComplete;
    public List<ValuableObject> spawned = new List<ValuableObject>();

    void Awake()
    {
        instance = this;
        PhotonView = GetComponent<PhotonView>();
        LevelStock.FillBoxSetups(this);
    }

    public int CosmeticWorldObjectLevelLoopsGet() => SemiFunc.RunGetLevelsCompleted() / 2;

    public int CosmeticWorldObjectLevelLoopsClampedGet() => Mathf.Clamp(CosmeticWorldObjectLevelLoopsGet(), 0, 2);

    // The host's fill of the level: valuables in the volumes first, then the cosmetic box rolls.
    public IEnumerator SetupHost()
    {
        var volumes = new List<ValuableVolume>[7];
        for (int t = 0; t < 7; t++) volumes[t] = new List<ValuableVolume>();
        foreach (var v in Object.FindObjectsByType<ValuableVolume>(FindObjectsSortMode.None))
            if (v != null && !v.used) volumes[(int)v.VolumeType].Add(v);
        var index = new int[7];
        var level = RunManager.instance != null ? RunManager.instance.levelCurrent : null;
        var presets = level != null ? level.ValuablePresets : null;
        int round = 0;
        while (presets != null && presets.Count > 0 && valuableSpawnAmount < totalMaxAmount && valuableSpawnValue < totalMaxValue)
        {
            bool placed = false;
            for (int t = 6; t >= 0 && valuableSpawnAmount < totalMaxAmount; t--)
            {
                if (index[t] >= volumes[t].Count) continue;
                var list = presets[round % presets.Count].Of((ValuableVolume.Type)t);
                if (list == null || list.Count == 0) continue;
                var spot = volumes[t][index[t]++];
                spot.used = true;
                var go = LevelStock.Spawn(list[Random.Range(0, list.Count)].ResourcePath, spot.transform.position, spot.transform.rotation);
                var vo = go != null ? go.GetComponent<ValuableObject>() : null;
                if (vo == null) continue;
                vo.DollarValueSetLogic();
                spawned.Add(vo);
                valuableSpawnAmount++;
                valuableSpawnValue += vo.dollarValueCurrent;
                placed = true;
            }
            round++;
            if (!placed) break;
            yield return null;
        }

        int loops = CosmeticWorldObjectLevelLoopsClampedGet();
        float progress = Mathf.Clamp01(SemiFunc.RunGetLevelsCompleted() / 10f);
        for (int i = 0; i <= loops; i++)
        {
            int roll = Random.Range(0, 100);
            foreach (var setup in cosmeticWorldObjectSetups)
            {
                int chance = setup.chanceCurve != null ? Mathf.RoundToInt(setup.chanceCurve.Evaluate(progress) * 100f) : 0;
                if (roll >= chance) continue;
                SpawnCosmeticWorldObject(setup.rarity, index, volumes);
                break;
            }
            yield return null;
        }
        if (PhotonView != null && PhotonNetwork.InRoom) PhotonView.RPC("VolumesAndSwitchSetupRPC", RpcTarget.All);
        else VolumesAndSwitchSetupRPC();
    }

    // One box of the rarity in the next free volume of its setup's kind.
    public void SpawnCosmeticWorldObject(SemiFunc.Rarity _cosmeticRarity, int[] _volumeIndex, List<ValuableVolume>[] _volumes)
    {
        CosmeticWorldObjectSetup setup = null;
        foreach (var s in cosmeticWorldObjectSetups) if (s != null && s.rarity == _cosmeticRarity) { setup = s; break; }
        if (setup == null || setup.prefab == null) return;
        int v = (int)setup.volume;
        if (_volumeIndex == null || _volumes == null || v >= _volumes.Length || _volumes[v] == null || _volumeIndex[v] >= _volumes[v].Count) return;
        var spot = _volumes[v][_volumeIndex[v]++];
        spot.used = true;
        if (LevelStock.Spawn(setup.prefab.ResourcePath, spot.transform.position, spot.transform.rotation) != null)
            cosmeticWorldObjectTargetAmount++;
    }

    public void CosmeticWorldObjectTargetSetRPC(int _amount) { cosmeticWorldObjectTargetAmount = _amount; }

    public void VolumesAndSwitchSetupRPC() { setupComplete = true; }
}
