// Stand-in for the game's ValuableObject: a valuable with its price (original and what is left), found and counted in a haul.
using Photon.Pun;
using UnityEngine;

public class ValuableObject : MonoBehaviour
{
    public Value valuePreset;
    public ValuableVolume.Type volumeType = ValuableVolume.Type.Small;
    public float dollarValueOriginal = 100f;
    public float dollarValueCurrent = 100f;
    public bool dollarValueSet;
    public bool discovered;
    public bool discoveredReminder;
    public PhysGrabObject physGrabObject;
    public PhysGrabObjectImpactDetector impactDetector;
    public PhotonView photonView;
    public RoomVolumeCheck roomVolumeCheck;

    void Awake()
    {
        physGrabObject = GetComponent<PhysGrabObject>();
        impactDetector = GetComponent<PhysGrabObjectImpactDetector>();
        photonView = GetComponent<PhotonView>();
        roomVolumeCheck = GetComponent<RoomVolumeCheck>();
    }

    public void Start()
    {
        if (!dollarValueSet && SemiFunc.IsMasterClientOrSingleplayer()) DollarValueSetLogic();
    }

    // The price is drawn from the preset's range, rounded to tens.
    public void DollarValueSetLogic()
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        float min = valuePreset != null ? valuePreset.valueMin : 100f, max = valuePreset != null ? valuePreset.valueMax : 200f;
        float value = Mathf.Round(Random.Range(min, max) / 10f) * 10f;
        dollarValueSet = false;
        if (photonView != null && PhotonNetwork.InRoom) photonView.RPC("DollarValueSetRPC", RpcTarget.All, value);
        else DollarValueSetRPC(value);
    }

    public void DollarValueSetRPC(float value)
    {
        if (!dollarValueSet) dollarValueOriginal = value;
        dollarValueCurrent = value;
        dollarValueSet = true;
    }

    public void Discover(ValuableDiscoverGraphic.State _state)
    {
        if (discovered) return;
        if (photonView != null && PhotonNetwork.InRoom) photonView.RPC("DiscoverRPC", RpcTarget.All);
        else DiscoverRPC();
    }

    public void DiscoverRPC()
    {
        discovered = true;
        if (Map.Instance != null) Map.Instance.AddValuable(this);
    }

    public void AddToDollarHaulListRPC()
    {
        if (RoundDirector.instance != null && !RoundDirector.instance.dollarHaulList.Contains(gameObject)) RoundDirector.instance.dollarHaulList.Add(gameObject);
    }

    void Update()
    {
        // A player who comes close finds it.
        if (discovered || Time.frameCount % 20 != 0) return;
        var p = SemiFunc.PlayerGetNearestPlayerAvatarWithinRange(6f, transform.position);
        if (p != null) Discover(ValuableDiscoverGraphic.State.Normal);
    }
}

// The price range of a kind of valuable.
public class Value
{
    public float valueMin;
    public float valueMax;
    public Value(float min, float max) { valueMin = min; valueMax = max; }
}
