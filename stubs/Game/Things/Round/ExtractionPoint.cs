// Stand-in for the game's ExtractionPoint: a pad that, once active, counts the haul in its area against its goal and extracts it.
using System.Collections.Generic;
using Photon.Pun;
using TMPro;
using UnityEngine;

public class ExtractionPoint : MonoBehaviour
{
    public enum State { None, Idle, Active, Success, Warning, Surplus, Extracting, Complete, Cancel, Fail, TaxReturn }

    public State currentState = State.Idle;
    public State stateSetTo = State.None;
    public bool settingState;
    public bool stateImpulse = true;
    public float stateTimer;
    public int haulGoal;
    public int haulCurrent;
    public bool haulGoalFetched;
    public bool isLocked;
    public bool isShop;
    public int extractedValue;
    public PhotonView photonView;
    public GameObject extractionArea;
    public Transform extractionTube;
    public Vector3 tubeStartPosition;
    public AnimationCurve tubeSlamDown;
    public GameObject hurtColliders;
    public GameObject hurtColliderMain;
    public Transform shopStation;
    public TextMeshPro tubeScreenText;
    public Light tubeScreenLight;
    public string tubeScreenTextString = "";
    public Color tubeScreenTextColor = Color.white;
    public float tubeScreenChangeTimer;
    public Sound soundActivate2 = new Sound();
    public string cachedLocalizedExtractionActive = "ACTIVE";
    public string cachedLocalizedExtractionReady = "READY";

    void Awake()
    {
        photonView = GetComponent<PhotonView>();
        if (extractionArea == null) { var t = transform.Find("Extraction Area"); if (t != null) extractionArea = t.gameObject; }
        if (extractionTube == null) extractionTube = transform.Find("Extraction Tube");
        if (shopStation == null) shopStation = transform.Find("Shop Station");
        if (extractionTube != null)
        {
            tubeStartPosition = extractionTube.localPosition;
            var hurt = extractionTube.Find("Hurt Colliders");
            if (hurt != null) hurtColliders = hurt.gameObject;
            tubeScreenText = extractionTube.GetComponentInChildren<TextMeshPro>(true);
            tubeScreenLight = extractionTube.GetComponentInChildren<Light>(true);
        }
        if (tubeSlamDown == null) tubeSlamDown = new AnimationCurve(new Keyframe(0f, 0f), new Keyframe(1f, 1f));
    }

    public void Start()
    {
        isShop = SemiFunc.RunIsShop();
        var round = RoundDirector.instance;
        if (round != null && !round.extractionPointList.Contains(gameObject)) round.extractionPointList.Add(gameObject);
        if (isShop && SemiFunc.IsMasterClientOrSingleplayer())
        {
            if (round != null) { round.extractionPointCurrent = this; round.extractionPointActive = true; }
            StateSet(State.Active);
        }
        SetHaulText();
    }

    // The pad's button: an idle, unlocked point asks the round to open it; in the shop it buys what is on it.
    public void OnClick()
    {
        if (isShop)
        {
            if (currentState != State.Active || !ShopHasItems() || !SemiFunc.IsMasterClientOrSingleplayer()) return;
            HaulChecker();
            if (haulCurrent > SemiFunc.StatGetRunCurrency()) { tubeScreenTextString = "TOO EXPENSIVE"; if (tubeScreenText != null) tubeScreenText.text = tubeScreenTextString; return; }
            StateSet(State.Success);
            return;
        }
        if (currentState != State.Idle || isLocked || RoundDirector.instance == null) return;
        RoundDirector.instance.RequestExtractionPointActivation(photonView != null ? photonView.ViewID : 0);
    }

    // Called by the round director when this point is the one opened.
    public void ActivateByDirector(int goal)
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        HaulGoalSet(goal);
        StateSet(State.Active);
    }

    public void StateSet(State newState)
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer() || newState == currentState) return;
        settingState = true;
        stateSetTo = newState;
        if (photonView != null && PhotonNetwork.InRoom) photonView.RPC("StateSetRPC", RpcTarget.All, newState);
        else StateSetRPC(newState, default);
    }

    public void StateSetRPC(State state, PhotonMessageInfo _info)
    {
        settingState = false;
        stateSetTo = State.None;
        if (state == currentState) return;
        currentState = state;
        stateTimer = 0f;
        stateImpulse = true;
        settingState = false;
        stateSetTo = State.None;
        if (state == State.Active) soundActivate2.Play(transform.position);
        SetHaulText();
    }

    public void HaulGoalSet(int value)
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        if (photonView != null && PhotonNetwork.InRoom) photonView.RPC("HaulGoalSetRPC", RpcTarget.All, value);
        else HaulGoalSetRPC(value, default);
    }

    public void HaulGoalSetRPC(int value, PhotonMessageInfo _info)
    {
        haulGoal = value;
        haulGoalFetched = true;
        SetHaulText();
    }

    public void ExtractionPointSurplusRPC(int surplus, PhotonMessageInfo _info)
    {
        if (RoundDirector.instance != null) RoundDirector.instance.extractionPointSurplus = surplus;
        HaulChecker();
    }

    public bool InArea(Vector3 point)
    {
        var col = extractionArea != null ? extractionArea.GetComponent<Collider>() : null;
        if (col != null) { var b = col.bounds; b.Expand(new Vector3(0f, 2f, 0f)); return b.Contains(point); }
        Vector3 d = point - transform.position;
        return Mathf.Abs(d.x) < 2f && Mathf.Abs(d.z) < 2f && d.y > -1f && d.y < 3f;
    }

    // What lies in the area: valuables make the haul, boxes are marked; in the shop, items make the cost.
    public void HaulChecker()
    {
        var round = RoundDirector.instance;
        if (isShop)
        {
            int cost = 0;
            foreach (var item in Object.FindObjectsByType<ItemAttributes>(FindObjectsSortMode.None))
                if (item != null && item.shopItem && InArea(item.transform.position)) cost += item.value;
            if (ShopManager.instance != null) ShopManager.instance.totalCost = cost;
            haulCurrent = cost;
        }
        else
        {
            int haul = 0;
            bool current = round != null && round.extractionPointCurrent == this;
            var list = current ? round.dollarHaulList : new List<GameObject>();
            list.Clear();
            foreach (var v in Object.FindObjectsByType<ValuableObject>(FindObjectsSortMode.None))
            {
                if (v == null || !InArea(v.transform.position)) continue;
                list.Add(v.gameObject);
                haul += Mathf.RoundToInt(v.dollarValueCurrent);
            }
            if (current) round.currentHaul = haul;
            haulCurrent = haul + (current ? round.extractionPointSurplus : 0);
        }
        SetHaulText();
    }

    public void SetHaulText()
    {
        if (isShop) { UpdateHaulTextShop(); return; }
        tubeScreenTextString = currentState == State.Idle ? cachedLocalizedExtractionReady
            : currentState == State.Active ? "$" + SemiFunc.DollarGetString(haulCurrent) + " / $" + SemiFunc.DollarGetString(haulGoal)
            : currentState.ToString().ToUpperInvariant();
        if (tubeScreenText != null) tubeScreenText.text = tubeScreenTextString;
    }

    public void UpdateHaulTextShop()
    {
        int cost = ShopManager.instance != null ? ShopManager.instance.totalCost : haulCurrent;
        tubeScreenTextString = "$" + cost + "K / $" + SemiFunc.StatGetRunCurrency() + "K";
        if (tubeScreenText != null) tubeScreenText.text = tubeScreenTextString;
    }

    public bool ShopHasItems()
    {
        foreach (var item in Object.FindObjectsByType<ItemAttributes>(FindObjectsSortMode.None))
            if (item != null && item.shopItem && InArea(item.transform.position)) return true;
        return false;
    }

    // Buys the first item on the pad the team can pay for.
    public void DestroyTheFirstPhysObjectsInShopList()
    {
        foreach (var item in Object.FindObjectsByType<ItemAttributes>(FindObjectsSortMode.None))
        {
            if (item == null || !item.shopItem || !InArea(item.transform.position)) continue;
            int money = SemiFunc.StatGetRunCurrency();
            if (item.value > money) continue;
            SemiFunc.StatSetRunCurrency(money - item.value);
            if (StatsManager.instance != null && item.item != null)
            {
                StatsManager.instance.ItemPurchase(item.item.name);
                StatsManager.instance.ItemAdd(item.item.name);
            }
            item.shopItem = false;
            var body = item.GetComponent<PhysGrabObject>();
            if (body != null) body.DestroyPhysGrabObject(); else Destroy(item.gameObject);
            if (CurrencyUI.instance != null) CurrencyUI.instance.FetchCurrency();
            break;
        }
        HaulChecker();
    }

    public void DestroyAllPhysObjectsInShoppingList()
    {
        for (int i = 0; i < 64 && ShopHasItems(); i++)
        {
            int before = SemiFunc.StatGetRunCurrency();
            DestroyTheFirstPhysObjectsInShopList();
            if (SemiFunc.StatGetRunCurrency() == before) break;
        }
    }

    // Boxes on the pad: the first (or every) one is extracted; true when one was.
    public bool ExtractCosmeticWorldObject(bool all)
    {
        var round = RoundDirector.instance;
        if (round == null) return false;
        bool any = false;
        foreach (var box in new List<CosmeticWorldObject>(round.cosmeticWorldObjects))
        {
            // A box already on its way out (destroyed at the end of the frame) is not taken twice.
            if (box == null || !InArea(box.transform.position) || (box.physGrabObject != null && box.physGrabObject.dead)) continue;
            if (box.photonView != null && PhotonNetwork.InRoom) box.photonView.RPC("ExtractRPC", RpcTarget.All);
            else box.ExtractRPC();
            any = true;
            if (!all) break;
        }
        return any;
    }

    // The haul goes: the money (valuables and what was put in) is added, the valuables and boxes in the area are destroyed.
    void Extract()
    {
        var round = RoundDirector.instance;
        HaulChecker();
        int paid = haulCurrent;
        extractedValue = paid;
        if (round != null)
        {
            foreach (var go in new List<GameObject>(round.dollarHaulList))
            {
                if (go == null) continue;
                var body = go.GetComponent<PhysGrabObject>();
                if (body != null) body.DestroyPhysGrabObject(); else Destroy(go);
            }
            round.dollarHaulList.Clear();
            round.totalHaul += paid;
            round.currentHaul = 0;
            round.extractionPointSurplus = 0;
        }
        ExtractCosmeticWorldObject(true);
        int thousands = Mathf.RoundToInt(paid / 1000f);
        SemiFunc.StatSetRunCurrency(SemiFunc.StatGetRunCurrency() + thousands);
        if (StatsManager.instance != null) StatsManager.instance.runStats["totalHaul"] = StatsManager.instance.RunStat("totalHaul") + thousands;
        if (CurrencyUI.instance != null) CurrencyUI.instance.FetchCurrency();
    }

    void TubeSlam()
    {
        if (hurtColliders == null) return;
        foreach (var hurt in hurtColliders.GetComponentsInChildren<HurtCollider>(true)) hurt.HurtInside();
    }

    void Update()
    {
        float dt = Time.deltaTime;
        stateTimer += dt;
        bool first = stateImpulse;
        stateImpulse = false;
        bool master = SemiFunc.IsMasterClientOrSingleplayer();
        // The haul is looked at every frame until the point extracts.
        if (currentState is not (State.Extracting or State.Complete)) HaulChecker();
        if (!master) return;
        switch (currentState)
        {
            case State.Active:
                if (!isShop && haulGoalFetched && haulGoal > 0 && haulCurrent >= haulGoal) StateSet(State.Success);
                break;
            case State.Success:
            case State.Warning:
            case State.Surplus:
                if (!isShop && haulCurrent < haulGoal) { StateSet(State.Cancel); break; }
                if (currentState == State.Success && stateTimer > 1f) StateSet(!isShop && haulCurrent > haulGoal ? State.Surplus : State.Warning);
                else if (currentState == State.Surplus && stateTimer > 1f) StateSet(State.Warning);
                else if (currentState == State.Warning && stateTimer > 1.5f) StateSet(State.Extracting);
                break;
            case State.Extracting:
                if (first) { TubeSlam(); if (!isShop) Extract(); }
                if (isShop && stateTimer > 0.2f)
                {
                    // One item a tick; once nothing more is bought, the rest goes at once and the pad is ready again.
                    int before = SemiFunc.StatGetRunCurrency();
                    if (ShopHasItems()) DestroyTheFirstPhysObjectsInShopList();
                    if (ShopHasItems() && SemiFunc.StatGetRunCurrency() != before) stateTimer = 0f;
                    else { DestroyAllPhysObjectsInShoppingList(); StateSet(State.Active); }
                }
                else if (stateTimer > 1.5f) StateSet(State.Complete);
                break;
            case State.Complete:
                if (first && RoundDirector.instance != null) RoundDirector.instance.ExtractionCompleted(this);
                break;
            case State.Cancel:
            case State.Fail:
                if (stateTimer > 1f) StateSet(State.Active);
                break;
        }
    }
}

// A sound the game plays at a spot; the stand-in counts the plays.
public class Sound
{
    public int plays;
    public Vector3 lastPosition;
    public void Play(Vector3 position, float volumeMultiplier = 1f, float falloffMultiplier = 1f, float offscreenVolumeMultiplier = 1f, float offscreenFalloffMultiplier = 1f)
    {
        plays++;
        lastPosition = position;
    }
}
