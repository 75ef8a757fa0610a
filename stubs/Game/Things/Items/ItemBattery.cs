// Stand-in for the game's ItemBattery and ChargingStation: an item's battery drains in use and charges at the truck's station.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

public class ItemBattery : MonoBehaviour
{
    public float batteryLife = 100f;
    public int batteryBars = 6;
    public bool batteryActive;
    public float batteryDrainRate = 5f;
    public PhotonView photonView;
    public ItemAttributes itemAttributes;
    public BatteryVisualLogic batteryVisualLogic;
    float saveTimer;

    public void Awake()
    {
        photonView = GetComponent<PhotonView>();
        itemAttributes = GetComponent<ItemAttributes>();
        batteryVisualLogic = GetComponentInChildren<BatteryVisualLogic>(true);
    }

    void Start()
    {
        var stats = StatsManager.instance;
        if (stats != null && itemAttributes != null && !string.IsNullOrEmpty(itemAttributes.instanceName)
            && stats.itemStatBattery.TryGetValue(itemAttributes.instanceName, out int saved)) batteryLife = saved;
    }

    public void Drain(float percent)
    {
        batteryLife = Mathf.Clamp(batteryLife - percent, 0f, 100f);
        if (batteryLife <= 0f) batteryActive = false;
    }

    public void RemoveFullBar(float bars) => Drain(100f / Mathf.Max(1, batteryBars) * bars);

    public void Charge(float percent) => batteryLife = Mathf.Clamp(batteryLife + percent, 0f, 100f);

    public void BatteryToggleRPC(bool _active) { batteryActive = _active; }

    public void BatteryFullPercentChangeRPC(int _bars, bool _charging, float _life, bool _effect)
    {
        batteryLife = Mathf.Clamp(_life, 0f, 100f);
    }

    public void Update()
    {
        if (batteryActive && SemiFunc.IsMasterClientOrSingleplayer()) Drain(batteryDrainRate * Time.deltaTime);
        saveTimer -= Time.deltaTime;
        if (saveTimer > 0f) return;
        saveTimer = 1f;
        var stats = StatsManager.instance;
        if (stats != null && itemAttributes != null && !string.IsNullOrEmpty(itemAttributes.instanceName))
            stats.itemStatBattery[itemAttributes.instanceName] = Mathf.RoundToInt(batteryLife);
    }
}

public class BatteryVisualLogic : MonoBehaviour
{
    public Transform batteryBarContainer;
    public ItemBattery itemBattery;
    public int barsShown;
    void Awake()
    {
        itemBattery = GetComponentInParent<ItemBattery>();
        if (batteryBarContainer == null) { var go = new GameObject("Battery Bars"); go.transform.SetParent(transform, false); batteryBarContainer = go.transform; }
    }
    void Update()
    {
        if (itemBattery != null) barsShown = Mathf.CeilToInt(itemBattery.batteryLife / 100f * itemBattery.batteryBars);
    }
}

public class ChargingStation : MonoBehaviour
{
    public static ChargingStation instance;
    public float chargeFloat = 1f;
    public int chargeTotal = 100;
    public float chargeRate = 20f;
    public List<ItemBattery> itemsCharging = new List<ItemBattery>();
    public Transform chargeArea;
    readonly HashSet<ItemBattery> inArea = new HashSet<ItemBattery>();
    float checkTimer;

    void Awake()
    {
        instance = this;
        if (chargeArea == null) chargeArea = transform;
    }

    void Start()
    {
        var stats = StatsManager.instance;
        if (stats == null) return;
        chargeTotal = Mathf.Max(1, stats.RunStat("chargingStationChargeTotal"));
        chargeFloat = Mathf.Clamp01(stats.RunStat("chargingStationCharge"));
    }

    bool Inside(Vector3 p)
    {
        var box = chargeArea.GetComponent<Collider>();
        if (box != null) return box.bounds.Contains(p);
        return (p - chargeArea.position).sqrMagnitude < 2.25f;
    }

    // Batteries lying in the station's area that are not full join the list; those that left it go.
    // A power crystal put in the area fills the station.
    public void ChargeAreaCheck()
    {
        foreach (var a in Object.FindObjectsByType<ItemAttributes>(FindObjectsSortMode.None))
        {
            if (a == null || a.shopItem || a.itemType != SemiFunc.itemType.power_crystal || !Inside(a.transform.position) || !SemiFunc.IsMasterClientOrSingleplayer()) continue;
            chargeFloat = 1f;
            if (StatsManager.instance != null) StatsManager.instance.runStats["chargingStationCharge"] = 1;
            var body = a.GetComponent<PhysGrabObject>();
            if (body != null) body.DestroyPhysGrabObject(); else Destroy(a.gameObject);
        }
        foreach (var b in Object.FindObjectsByType<ItemBattery>(FindObjectsSortMode.None))
        {
            if (b == null) continue;
            if (Inside(b.transform.position))
            {
                if (b.batteryLife < 100f && !itemsCharging.Contains(b)) { itemsCharging.Add(b); inArea.Add(b); }
            }
            else if (inArea.Remove(b)) itemsCharging.Remove(b);
        }
    }

    void Update()
    {
        checkTimer -= Time.deltaTime;
        if (checkTimer <= 0f) { checkTimer = 0.5f; ChargeAreaCheck(); }
        itemsCharging.RemoveAll(b => b == null || b.batteryLife >= 100f);
        if (!SemiFunc.IsMasterClientOrSingleplayer() || chargeFloat <= 0f) return;
        foreach (var b in itemsCharging)
        {
            float amount = Mathf.Min(chargeRate * Time.deltaTime, 100f - b.batteryLife);
            b.Charge(amount);
            // A full station fills chargeTotal batteries' worth of one bar each.
            chargeFloat = Mathf.Max(0f, chargeFloat - amount / 100f / chargeTotal * 6f);
        }
        if (chargeFloat <= 0f && StatsManager.instance != null) StatsManager.instance.runStats["chargingStationCharge"] = 0;
    }
}
