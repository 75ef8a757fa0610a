// Stand-in for the game's Inventory (+ InventorySpot, InventoryUI): the local player's item slots.
using System.Collections.Generic;
using TMPro;
using UnityEngine;

public class Inventory : MonoBehaviour
{
    public static Inventory instance;
    public List<InventorySpot> inventorySpots = new List<InventorySpot>();

    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }

    public List<InventorySpot> GetAllSpots() => inventorySpots;

    public void InventorySpotAddAtIndex(InventorySpot spot, int index)
    {
        while (inventorySpots.Count <= index) inventorySpots.Add(null);
        inventorySpots[index] = spot;
    }

    public bool IsItemEquipped(ItemEquippable item)
    {
        foreach (var s in inventorySpots) if (s != null && item != null && s.CurrentItem == item) return true;
        return false;
    }

    // Everything in the slots is put down (as when the player dies).
    public void ForceUnequip()
    {
        foreach (var s in inventorySpots)
        {
            if (s == null || s.CurrentItem == null) continue;
            var item = s.CurrentItem;
            s.UnequipItem();
            item.RequestUnequip();
        }
    }
}

public class InventorySpot : MonoBehaviour
{
    public int inventorySpotIndex;
    public ItemEquippable CurrentItem;
    public TMP_Text noItem;

    void Start()
    {
        if (noItem == null) noItem = GetComponentInChildren<TMP_Text>(true);
        if (Inventory.instance != null) Inventory.instance.InventorySpotAddAtIndex(this, inventorySpotIndex);
    }

    public bool IsOccupied() => CurrentItem != null;

    public void EquipItem(ItemEquippable item)
    {
        CurrentItem = item;
        var me = PlayerAvatar.instance;
        if (StatsManager.instance != null && me != null)
        {
            var attributes = item != null ? item.GetComponent<ItemAttributes>() : null;
            StatsManager.instance.PlayerInventoryUpdate(me.steamID, attributes != null ? attributes.item != null ? attributes.item.name : attributes.itemName : "", inventorySpotIndex);
        }
    }

    public void UnequipItem()
    {
        CurrentItem = null;
        var me = PlayerAvatar.instance;
        if (StatsManager.instance != null && me != null) StatsManager.instance.PlayerInventoryUpdate(me.steamID, "", inventorySpotIndex);
    }

    void Update()
    {
        if (inventorySpotIndex < 3 && SemiFunc.InputDown(InputKey.Inventory1 + inventorySpotIndex)) HandleInput();
    }

    // The slot's key was pressed: put away what is held, or take out what is in the slot.
    public void HandleInput()
    {
        var me = PlayerAvatar.instance;
        if (me == null || me.isDisabled) return;
        if (CurrentItem != null) { CurrentItem.RequestUnequip(); return; }
        var held = me.physGrabber != null && me.physGrabber.grabbedPhysGrabObject != null ? me.physGrabber.grabbedPhysGrabObject.GetComponent<ItemEquippable>() : null;
        if (held == null) return;
        me.physGrabber.ReleaseObject(-1, 0.1f);
        held.RequestEquip(inventorySpotIndex, me.photonView != null ? me.photonView.ViewID : -1);
    }
}

// The slot bar of a level: lays out its slots (made with it, one per stock slot).
public class InventoryUI : MonoBehaviour
{
    public static InventoryUI instance;
    public float itemWidth = 60f, slotCenterX;

    void Awake()
    {
        instance = this;
        LayoutSetup();
    }

    void OnDestroy() { if (instance == this) instance = null; }

    // The stock slots, made before the bar wakes.
    public static void MakeSlots(Transform bar, int count)
    {
        for (int i = 0; i < count; i++)
        {
            var go = new GameObject("Slot " + (i + 1));
            go.transform.SetParent(bar, false);
            var words = new GameObject("No Item");
            words.transform.SetParent(go.transform, false);
            var text = words.AddComponent<TextMeshProUGUI>();
            text.text = (i + 1).ToString();
            var glyph = words.AddComponent<InputGlyphText>();
            glyph.label = text;
            glyph.template = (i + 1).ToString();
            var spot = go.AddComponent<InventorySpot>();
            spot.inventorySpotIndex = i;
            spot.noItem = text;
        }
    }

    // Places the slots side by side around the centre.
    public void LayoutSetup()
    {
        var spots = GetComponentsInChildren<InventorySpot>(true);
        if (itemWidth <= 0f) itemWidth = 60f;
        float start = slotCenterX - (spots.Length - 1) * itemWidth / 2f;
        for (int i = 0; i < spots.Length; i++)
            spots[i].transform.localPosition = new Vector3(start + i * itemWidth, 0f, 0f);
    }
}
