// Stand-in for the game's ItemManager: the items of this level, and the truck filled with what the team bought.
using System.Collections.Generic;
using UnityEngine;

public class ItemManager : MonoBehaviour
{
    public static ItemManager instance;
    public List<ItemAttributes> spawnedItems = new List<ItemAttributes>();
    public List<Item> purchasedItems = new List<Item>();

    void Awake() { instance = this; }

    // Every item bought so far, spawned in the truck.
    public void GetPurchasedItems()
    {
        purchasedItems.Clear();
        var stats = StatsManager.instance;
        if (stats == null || !SemiFunc.IsMasterClientOrSingleplayer()) return;
        foreach (var pair in stats.itemDictionary)
        {
            // The bank itself, not the shop's count (SemiFunc.StatGetItemsPurchased).
            stats.itemsPurchased.TryGetValue(pair.Key, out int n);
            for (int i = 0; i < n; i++) purchasedItems.Add(pair.Value);
        }
        // Each owned copy keeps its instance name (and so its battery) from level to level.
        var names = new Dictionary<string, Queue<string>>();
        foreach (var owned in stats.item)
        {
            if (!names.TryGetValue(owned.Value, out var q)) names[owned.Value] = q = new Queue<string>();
            q.Enqueue(owned.Key);
        }
        Vector3 truck = TruckSafetySpawnPoint.instance != null ? TruckSafetySpawnPoint.instance.transform.position : Vector3.zero;
        for (int i = 0; i < purchasedItems.Count; i++)
        {
            var it = purchasedItems[i];
            if (it == null || it.prefab == null) continue;
            Vector3 at = truck + new Vector3(-1.5f + (i % 4), 0.5f + (i / 12) * 0.6f, 2f + (i / 4 % 3) * 0.8f);
            var go = LevelStock.Spawn(it.prefab.ResourcePath, at, Quaternion.identity);
            var attributes = go != null ? go.GetComponent<ItemAttributes>() : null;
            if (attributes != null && names.TryGetValue(it.name, out var left) && left.Count > 0) attributes.instanceName = left.Dequeue();
        }
    }
}
