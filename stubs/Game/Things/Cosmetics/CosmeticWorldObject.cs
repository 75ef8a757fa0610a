// Stand-in for the game's CosmeticWorldObject: a cosmetic box found in a level; extracted, it is counted, and the level's end pays its rarity's token.
using Photon.Pun;
using UnityEngine;

public class CosmeticWorldObject : MonoBehaviour
{
    public SemiFunc.Rarity rarity;
    public PhysGrabObject physGrabObject;
    public NotValuableObject notValuableObject;
    public PhotonView photonView;
    public bool inExtraction;
    public bool tutorialActive = true;
    public bool extracted;
    public float healTimer;
    public float healthAmountTarget = 1f;
    public Vector3 spawnPosition;

    void Awake()
    {
        physGrabObject = GetComponent<PhysGrabObject>();
        notValuableObject = GetComponent<NotValuableObject>();
        photonView = GetComponent<PhotonView>();
    }

    public void Start()
    {
        spawnPosition = transform.position;
        if (RoundDirector.instance != null && !RoundDirector.instance.cosmeticWorldObjects.Contains(this))
            RoundDirector.instance.cosmeticWorldObjects.Add(this);
    }

    void OnDestroy()
    {
        if (RoundDirector.instance != null) RoundDirector.instance.cosmeticWorldObjects.Remove(this);
    }

    // A knocked box mends itself a while after the last knock; at no health it is lost.
    public void HealthLogic()
    {
        if (notValuableObject == null) return;
        float share = notValuableObject.healthMax > 0f ? Mathf.Clamp01(notValuableObject.healthCurrent / notValuableObject.healthMax) : 1f;
        if (share < healthAmountTarget - 0.001f) { healTimer = 3f; HealthShare(share); }
        if (healTimer > 0f)
        {
            healTimer -= Time.deltaTime;
            if (healTimer <= 0f && notValuableObject.healthCurrent > 0)
            {
                notValuableObject.healthCurrent = Mathf.RoundToInt(notValuableObject.healthMax);
                HealthShare(1f);
            }
        }
    }

    void HealthShare(float share)
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        if (photonView != null && PhotonNetwork.InRoom) photonView.RPC("HealthUpdateRPC", RpcTarget.All, share);
        else HealthUpdateRPC(share);
    }

    public void HealthUpdateRPC(float _healthAmount) { healthAmountTarget = _healthAmount; }

    // Extracted at a point: counted by the round (up to the level's allowance); its token comes at the level's end.
    public void ExtractRPC()
    {
        if (extracted) return;
        var round = RoundDirector.instance;
        var loot = ValuableDirector.instance;
        int ceiling = loot != null ? loot.CosmeticWorldObjectLevelLoopsClampedGet() : 0;
        if (round != null && round.cosmeticWorldObjectsExtracted.Count <= ceiling)
        {
            extracted = true;
            round.cosmeticWorldObjectsExtracted.Add(this);
        }
        if (SemiFunc.IsMasterClientOrSingleplayer() && physGrabObject != null) physGrabObject.DestroyPhysGrabObject();
    }

    void Update()
    {
        HealthLogic();
        if (Time.frameCount % 15 != 0 || RoundDirector.instance == null) return;
        bool inside = false;
        foreach (var go in RoundDirector.instance.extractionPointList)
        {
            var ep = go != null ? go.GetComponent<ExtractionPoint>() : null;
            if (ep != null && ep.InArea(transform.position)) inside = true;
        }
        inExtraction = inside;
    }
}

public class CosmeticAsset : MonoBehaviour
{
    public SemiFunc.Rarity rarity;
    public string assetName = "";
}
