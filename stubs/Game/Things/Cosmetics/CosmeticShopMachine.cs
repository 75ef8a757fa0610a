// Stand-in for the game's CosmeticShopMachine: a token goes in, the machine spins and gives a locked cosmetic or money.
using System.Collections.Generic;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

public class CosmeticShopMachine : MonoBehaviour
{
    public enum State { StateReady, Charge, Spin, StateFetchReward, Prize, StateOutcome, StateWasitworth, StateStartrainbow, StateRainbow, Launch, StateRshowcurrency, StateRcoinwait }

    public static CosmeticShopMachine instance;
    public PhotonView photonView;
    public InfoTextTrigger infoTextTrigger;
    public State stateCurrent = State.StateReady;
    public bool stateImpulse = true;
    public float stateTimer;
    public PlayerAvatar interactingPlayer;
    public bool interactingPlayerStuck;
    public SemiFunc.Rarity interactingRarity;
    // The cosmetic's number in the meta list, -1 for money, -2 while not known.
    public int interactingReward = -2;
    public int moneyGiven;

    void Awake()
    {
        instance = this;
        photonView = GetComponent<PhotonView>();
        infoTextTrigger = GetComponentInChildren<InfoTextTrigger>();
    }

    public static int MoneyOf(SemiFunc.Rarity rarity) => rarity switch
    {
        SemiFunc.Rarity.Common => 2, SemiFunc.Rarity.Uncommon => 4, SemiFunc.Rarity.Rare => 8, _ => 15,
    };

    // The local player puts his top token in.
    public void Interact()
    {
        var meta = MetaManager.instance;
        var me = SemiFunc.PlayerGetLocal();
        if (stateCurrent != State.StateReady || interactingPlayer != null || me == null || meta == null || meta.cosmeticTokens.Count == 0) return;
        int rarity = meta.cosmeticTokens[meta.cosmeticTokens.Count - 1];
        if (SemiFunc.IsMasterClientOrSingleplayer()) InteractSet(me, rarity);
        else photonView.RPC("InteractClientRPC", RpcTarget.MasterClient, rarity);
    }

    public void InteractClientRPC(int _rarity, PhotonMessageInfo _info)
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        PlayerAvatar who = null;
        foreach (var p in SemiFunc.PlayerGetList())
            if (p != null && p.photonView != null && _info.Sender != null && p.photonView.Owner == _info.Sender) who = p;
        if (who != null) InteractSet(who, _rarity);
    }

    public void InteractSet(PlayerAvatar _player, int _rarity)
    {
        if (_player == null || stateCurrent != State.StateReady) return;
        int viewId = _player.photonView != null ? _player.photonView.ViewID : 0;
        if (photonView != null && PhotonNetwork.InRoom) photonView.RPC("InteractSetRPC", RpcTarget.All, viewId, _rarity);
        else InteractSetRPC(viewId, _rarity);
        if (SemiFunc.IsMasterClientOrSingleplayer()) UpdateState(State.Charge);
    }

    public void InteractSetRPC(int _playerViewID, int _rarity)
    {
        interactingPlayer = null;
        foreach (var p in SemiFunc.PlayerGetList()) if (p != null && p.photonView != null && p.photonView.ViewID == _playerViewID) interactingPlayer = p;
        if (interactingPlayer == null) interactingPlayer = SemiFunc.PlayerGetLocal();
        interactingRarity = (SemiFunc.Rarity)_rarity;
        interactingReward = -2;
        interactingPlayerStuck = false;
    }

    public void UpdateState(State _state)
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        if (photonView != null && PhotonNetwork.InRoom) photonView.RPC("UpdateStateRPC", RpcTarget.All, _state);
        else UpdateStateRPC(_state);
    }

    public void UpdateStateRPC(State _state)
    {
        stateCurrent = _state;
        stateImpulse = true;
        stateTimer = _state switch
        {
            State.StateReady => 0.5f, State.Charge => 1.5f, State.Spin => 2f, State.StateFetchReward => 1f, State.Prize => 1f,
            State.StateRainbow => 2f, State.StateRshowcurrency => 1.5f, _ => 1f,
        };
        if (_state == State.StateReady) { interactingPlayer = null; interactingReward = -2; interactingPlayerStuck = false; }
    }

    public void StateReadyLogic() { stateImpulse = false; }

    public void StateInteract()
    {
        stateImpulse = false;
        if (stateTimer <= 0f) UpdateState(State.Spin);
    }

    public void StateSpin()
    {
        stateImpulse = false;
        if (stateTimer <= 0f) UpdateState(State.StateFetchReward);
    }

    // The player's client asks the master what came out.
    public void StateFetchReward()
    {
        if (stateImpulse)
        {
            stateImpulse = false;
            if (interactingPlayer == SemiFunc.PlayerGetLocal() || SemiFunc.IsMasterClientOrSingleplayer())
            {
                if (SemiFunc.IsMultiplayer() && !SemiFunc.IsMasterClient()) photonView.RPC("RewardFetchClientRPC", RpcTarget.MasterClient, -1);
                else RewardFetchClientRPC(-1, default);
            }
            return;
        }
        // Once the reward is known: money, or the prize.
        if (stateTimer <= 0f && interactingReward != -2) UpdateState(interactingReward == -1 ? State.StateRshowcurrency : State.Prize);
    }

    // The master picks a locked cosmetic of the token's rarity (or the one asked for); none left means money.
    public void RewardFetchClientRPC(int _index, PhotonMessageInfo _info)
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        var meta = MetaManager.instance;
        int reward = -1;
        if (meta != null)
        {
            if (_index >= 0 && _index < meta.cosmeticAssets.Count) reward = _index;
            else
            {
                var asset = meta.CosmeticLockedGet(interactingRarity);
                reward = asset != null ? meta.cosmeticAssets.IndexOf(asset) : -1;
            }
        }
        if (photonView != null && PhotonNetwork.InRoom) photonView.RPC("RewardFetchMasterRPC", RpcTarget.All, reward);
        else RewardFetchMasterRPC(reward);
    }

    public void RewardFetchMasterRPC(int _reward)
    {
        interactingReward = _reward;
        RewardSet();
    }

    // The reward step: the player's own client spends his token and keeps the cosmetic won.
    public void RewardSet()
    {
        var meta = MetaManager.instance;
        if (meta != null && interactingPlayer == SemiFunc.PlayerGetLocal())
        {
            int at = meta.cosmeticTokens.LastIndexOf((int)interactingRarity);
            if (at >= 0) meta.cosmeticTokens.RemoveAt(at);
            meta.Save();
            if (CosmeticTokenUI.instance != null) CosmeticTokenUI.instance.Setup();
        }
        if (interactingReward >= 0)
        {
            if (meta != null && interactingPlayer == SemiFunc.PlayerGetLocal() && !meta.cosmeticUnlocks.Contains(interactingReward))
            {
                meta.cosmeticUnlocks.Add(interactingReward);
                meta.Save();
            }
            UpdateState(State.Prize);
        }
    }

    // Money instead of a cosmetic, paid once on the state's first frame.
    public void StateRewardCurrency()
    {
        if (stateImpulse)
        {
            stateImpulse = false;
            if (SemiFunc.IsMasterClientOrSingleplayer())
            {
                int money = MoneyOf(interactingRarity);
                moneyGiven += money;
                SemiFunc.StatSetRunCurrency(SemiFunc.StatGetRunCurrency() + money);
                if (CurrencyUI.instance != null) CurrencyUI.instance.FetchCurrency();
            }
        }
        if (stateTimer <= 0f) UpdateState(State.StateRcoinwait);
    }

    void Next(State next)
    {
        stateImpulse = false;
        if (stateTimer <= 0f) UpdateState(next);
    }

    void Update()
    {
        if (stateTimer > 0f) stateTimer -= Time.deltaTime;
        var me = SemiFunc.PlayerGetLocal();
        bool near = me != null && (me.transform.position - transform.position).sqrMagnitude < 9f;
        if (infoTextTrigger != null) infoTextTrigger.active = near;
        if (near && SemiFunc.InputDown(InputKey.Interact)) Interact();
        switch (stateCurrent)
        {
            case State.StateReady: StateReadyLogic(); break;
            case State.Charge: StateInteract(); break;
            case State.Spin: StateSpin(); break;
            case State.StateFetchReward: StateFetchReward(); break;
            case State.Prize: Next(State.StateOutcome); break;
            case State.StateOutcome: Next(State.StateWasitworth); break;
            case State.StateWasitworth: Next(State.StateStartrainbow); break;
            case State.StateStartrainbow: Next(State.StateRainbow); break;
            case State.StateRainbow: Next(State.Launch); break;
            case State.Launch: Next(State.StateReady); break;
            case State.StateRshowcurrency: StateRewardCurrency(); break;
            case State.StateRcoinwait: Next(State.StateReady); break;
        }
    }
}

public class CosmeticShopMachineAnimator : MonoBehaviour
{
    public CosmeticShopMachine controller;
    public int tokensShown;
    public SemiFunc.Rarity tokenShownRarity;
    void Awake() { controller = GetComponentInParent<CosmeticShopMachine>(); }
    // Shows the inserting player's token going in.
    public void TokenLogic()
    {
        tokenShownRarity = controller.interactingRarity;
        if (controller.interactingPlayer != null && controller.stateImpulse) tokensShown++;
    }
    void Update() { if (controller != null) TokenLogic(); }
}

public class InfoTextTrigger : MonoBehaviour
{
    public bool active;
    public string text = "";
}
