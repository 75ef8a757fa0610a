// Stand-in for the game's ItemAttributes: an item in the world, with its catalogue entry, instance name and shop price.
using Photon.Pun;
using UnityEngine;

public class ItemAttributes : MonoBehaviour
{
    public Item item;
    public string itemName = "";
    public string instanceName = "";
    public SemiFunc.itemType itemType;
    public int value;
    public bool shopItem;
    public PhotonView photonView;

    void Awake() { photonView = GetComponent<PhotonView>(); }

    void Start()
    {
        if (item != null) { itemName = item.itemName; itemType = item.itemType; }
        shopItem = SemiFunc.RunIsShop();
        if (shopItem && SemiFunc.IsMasterClientOrSingleplayer() && value <= 0)
        {
            int price = item != null ? Random.Range(item.valueMin, item.valueMax + 1) : 1;
            if (photonView != null && PhotonNetwork.InRoom) photonView.RPC("GetValueRPC", RpcTarget.All, price);
            else GetValueRPC(price);
        }
        if (!shopItem && ItemManager.instance != null && !ItemManager.instance.spawnedItems.Contains(this))
            ItemManager.instance.spawnedItems.Add(this);
    }

    void OnDestroy() { if (ItemManager.instance != null) ItemManager.instance.spawnedItems.Remove(this); }

    public void GetValueRPC(int _value) { value = _value; }
}
