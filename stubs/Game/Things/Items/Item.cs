// Stand-in for the game's Item: one entry of the item catalogue (name, kind, price, prefab).
using UnityEngine;

public class Item : ScriptableObject
{
    public string itemName = "";
    public string description = "";
    public LocalizedName itemNameLocalized;
    public SemiFunc.itemType itemType;
    public PrefabRef prefab;
    public bool disabled;
    public string status = "available";
    public int valueMin = 1, valueMax = 2;
    public bool hasBattery;
}
