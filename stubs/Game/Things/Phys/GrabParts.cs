// Stand-in for the game's grab helpers: grab areas, fixed grab points, value screens and the not-valuable health.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

public class PhysGrabObjectGrabArea : MonoBehaviour
{
    [System.Serializable]
    public class GrabArea
    {
        public Transform grabAreaTransform;
        public List<Collider> grabAreaColliders = new List<Collider>();
    }
    public List<GrabArea> grabAreas = new List<GrabArea>();
}

public class StaticGrabObject : MonoBehaviour
{
    public List<PhysGrabber> playerGrabbing = new List<PhysGrabber>();
    public PhotonView photonView;
    public bool dead;
    void Awake() { photonView = GetComponent<PhotonView>(); }
    public void GrabLinkRPC(int playerPhotonID)
    {
        var grabber = PhotonView.Find(playerPhotonID).GetComponent<PhysGrabber>();
        if (!playerGrabbing.Contains(grabber)) playerGrabbing.Add(grabber);
    }
    public void DestroyPhysGrabObject()
    {
        if (photonView != null && PhotonNetwork.InRoom) photonView.RPC("DestroyPhysGrabObjectRPC", RpcTarget.All);
        else DestroyPhysGrabObjectRPC();
    }
    public void DestroyPhysGrabObjectRPC() { dead = true; Destroy(gameObject); }
    // A lever or handle: held, it counts its holders.
    void Update() { playerGrabbing.RemoveAll(g => g == null || !g.grabbed); }
}

public class NotValuableObject : MonoBehaviour
{
    public float healthMax = 100f;
    public int healthCurrent = 100;
}

public class ValueScreen : MonoBehaviour
{
    public int valueCurrent;
    public string text = "$0";
    public void UpdateValue(int newValue)
    {
        valueCurrent = newValue;
        text = "$" + SemiFunc.DollarGetString(newValue);
    }
}
