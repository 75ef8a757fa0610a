// Stand-in for the game's PlayerAvatar (+ its visuals, death head, trigger and small parts): one player's body in the level.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

/// <summary>
/// One player's body: from Awake to OnDestroy it sits in the game director's player list, and when
/// its PhotonView is missing or owned here it is marked local and made the static instance. Spawn,
/// death, revive, final heal and looks each go through a public method. In multiplayer that method
/// calls the matching RPC on the clients, and in single player it runs the RPC directly. A death
/// request is only sent while deadSet is false, and a revive only while it is true. Upgrade levels
/// and kept health come from StatsManager under the player's steamID in Start. That health entry is
/// set to 0 half a second after death.
/// </summary>
public class PlayerAvatar : MonoBehaviour, IPunObservable
{
    public static PlayerAvatar instance;

    public PhotonView photonView;
    public string playerName = "";
    public string steamID = "";
    public bool isLocal;
    public bool isDisabled, deadSet, isTumbling;
    public bool levelAnimationCompleted, outroDone;
    public bool clientPhysRiding;
    public Vector3 clientPosition, rbVelocityRaw;
    public float overridePupilNetworkTime;
    public Rigidbody rb;
    public PlayerHealth playerHealth;
    public PlayerTumble tumble;
    public PhysGrabber physGrabber;
    public PlayerAvatarVisuals playerAvatarVisuals;
    public PlayerDeathHead playerDeathHead;
    public PlayerVoiceChat voiceChat;
    public bool voiceChatFetched;
    public RoomVolumeCheck RoomVolumeCheck;
    public FlashlightController flashlightController;
    public PlayerVisionTarget PlayerVisionTarget;
    public Camera localCamera;
    public ItemUpgradePlayerTumbleWingsLogic upgradeTumbleWingsLogic;
    public bool upgradeTumbleWingsVisualsActive;
    public float upgradeTumbleWingsVisualsTimer, upgradeTumbleWingsPinkTimer;
    public float pupilSizeMultiplier = 1f, pupilSizeTimer;

    float deathDoneTimer = -1f, outroTimer;
    Vector3 lastPosition;

    void Awake()
    {
        photonView = GetComponent<PhotonView>();
        rb = GetComponent<Rigidbody>();
        playerHealth = GetComponent<PlayerHealth>();
        tumble = GetComponentInChildren<PlayerTumble>(true);
        physGrabber = GetComponentInChildren<PhysGrabber>(true);
        playerAvatarVisuals = GetComponentInChildren<PlayerAvatarVisuals>(true);
        RoomVolumeCheck = GetComponent<RoomVolumeCheck>();
        flashlightController = GetComponentInChildren<FlashlightController>(true);
        PlayerVisionTarget = GetComponentInChildren<PlayerVisionTarget>(true);
        upgradeTumbleWingsLogic = GetComponentInChildren<ItemUpgradePlayerTumbleWingsLogic>(true);
        isLocal = photonView == null || photonView.IsMine;
        if (isLocal) instance = this;
        // A body joins the level's player list as it wakes.
        if (GameDirector.instance != null && !GameDirector.instance.PlayerList.Contains(this)) GameDirector.instance.PlayerList.Add(this);
    }

    void Start()
    {
        if (GameDirector.instance != null && !GameDirector.instance.PlayerList.Contains(this)) GameDirector.instance.PlayerList.Add(this);
        var stats = StatsManager.instance;
        if (stats != null) stats.PlayerAdd(steamID, playerName);
        ApplyUpgrades(true);
        // The health kept from the last level (full when none was kept).
        if (stats != null && playerHealth != null)
            playerHealth.health = stats.playerHealth.TryGetValue(steamID ?? "", out int kept) && kept > 0 ? Mathf.Min(kept, playerHealth.maxHealth) : playerHealth.maxHealth;
        lastPosition = transform.position;
    }

    void OnDestroy()
    {
        if (GameDirector.instance != null) GameDirector.instance.PlayerList.Remove(this);
        if (instance == this) instance = null;
    }

    void Update()
    {
        if (!voiceChatFetched && RunManager.instance != null)
            foreach (var v in RunManager.instance.voiceChats)
                if (v != null && v.photonView != null && photonView != null && v.photonView.OwnerActorNr == photonView.OwnerActorNr)
                {
                    voiceChat = v; v.playerAvatar = this; voiceChatFetched = true;
                }
        float dt = Mathf.Max(Time.deltaTime, 0.0001f);
        rbVelocityRaw = (transform.position - lastPosition) / dt;
        lastPosition = transform.position;
        clientPosition = transform.position;
        isTumbling = tumble != null && tumble.isTumbling;
        if (pupilSizeTimer > 0f) { pupilSizeTimer -= Time.deltaTime; if (pupilSizeTimer <= 0f) pupilSizeMultiplier = 1f; }
        if (upgradeTumbleWingsVisualsTimer > 0f) { upgradeTumbleWingsVisualsTimer -= Time.deltaTime; if (upgradeTumbleWingsVisualsTimer <= 0f) upgradeTumbleWingsVisualsActive = false; }
        if (upgradeTumbleWingsPinkTimer > 0f) upgradeTumbleWingsPinkTimer -= Time.deltaTime;
        // While the run changes level every body plays a short outro (one still loading the level plays none).
        if (RunManager.instance != null && RunManager.instance.restarting && !outroDone && levelAnimationCompleted)
        {
            outroTimer += Time.deltaTime;
            if (outroTimer > 0.3f) { outroDone = true; outroTimer = 0f; }
        }
        if (deathDoneTimer > 0f)
        {
            deathDoneTimer -= Time.deltaTime;
            if (deathDoneTimer <= 0f) PlayerDeathDone();
        }
    }

    // The body's numbers follow the player's upgrade levels.
    public void ApplyUpgrades(bool _fresh = false)
    {
        var stats = StatsManager.instance;
        if (stats == null) return;
        int Lv(string n) => stats.UpgradeLevel(n, steamID);
        if (playerHealth != null)
        {
            int max = 100 + 20 * Lv("Health");
            if (!_fresh && max > playerHealth.maxHealth && !deadSet) playerHealth.health += max - playerHealth.maxHealth;
            playerHealth.maxHealth = max;
            playerHealth.health = Mathf.Min(playerHealth.health, max);
        }
        if (physGrabber != null)
        {
            physGrabber.grabRange = 4f + Lv("Range");
            physGrabber.grabStrength = 1f + 0.2f * Lv("Strength");
            physGrabber.throwStrength = 0.3f * Lv("Throw");
        }
        if (tumble != null) { tumble.tumbleLaunch = Lv("Launch"); tumble.tumbleClimb = Lv("TumbleClimb"); }
        var pc = GetComponent<PlayerController>();
        if (pc != null)
        {
            pc.EnergyStart = 40f + 10f * Lv("Stamina");
            if (_fresh) pc.EnergyCurrent = pc.EnergyStart;
            pc.SprintSpeed = 5f + Lv("Speed");
            pc.JumpExtra = Lv("ExtraJump");
            pc.CrouchRest = Lv("CrouchRest");
        }
        if (playerDeathHead != null) playerDeathHead.batteryUpgrade = Lv("DeathHeadBattery");
    }

    // ---- spawning ----
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Spawn(Vector3 position, Quaternion rotation, bool _spawnMeTime = false)
    {
        if (SemiFunc.IsMultiplayer() && photonView != null) photonView.RPC("SpawnRPC", RpcTarget.All, position, rotation, _spawnMeTime);
        else SpawnRPC(position, rotation, _spawnMeTime);
    }

    public void SpawnRPC(Vector3 _position, Quaternion _rotation, bool _spawnMeTime, PhotonMessageInfo _info = default)
    {
        transform.position = _position;
        transform.rotation = _rotation;
        lastPosition = _position;
        clientPosition = _position;
        if (tumble != null) tumble.transform.localPosition = Vector3.zero;
        if (deadSet && playerDeathHead != null) playerDeathHead.transform.position = _position + Vector3.up * 0.4f;
    }

    public void LoadingLevelAnimationCompleted()
    {
        if (SemiFunc.IsMultiplayer() && photonView != null) photonView.RPC("LoadingLevelAnimationCompletedRPC", RpcTarget.All);
        else LoadingLevelAnimationCompletedRPC();
    }

    public void LoadingLevelAnimationCompletedRPC(PhotonMessageInfo _info = default) { levelAnimationCompleted = true; }

    public void UpdateMyPlayerVoiceChat(int _voiceChatViewID, PhotonMessageInfo _info = default)
    {
        var view = PhotonView.Find(_voiceChatViewID);
        var chat = view != null ? view.GetComponent<PlayerVoiceChat>() : null;
        if (chat == null) return;
        voiceChat = chat;
        chat.playerAvatar = this;
        voiceChatFetched = true;
    }

    // The owner sends where the body is; the others hear it as the client position.
    public void OnPhotonSerializeView(PhotonStream stream, PhotonMessageInfo info)
    {
        if (stream.IsWriting) { stream.SendNext(transform.position); stream.SendNext(isTumbling); }
        else if (stream.ReceiveNext() is Vector3 at) clientPosition = at;
    }

    // ---- death and revive ----
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayerDeath(int enemyIndex)
    {
        if (deadSet || !SemiFunc.IsMasterClientOrSingleplayer()) return;
        if (SemiFunc.IsMultiplayer() && photonView != null) photonView.RPC("PlayerDeathRPC", RpcTarget.All, enemyIndex);
        else PlayerDeathRPC(enemyIndex);
    }

    public void PlayerDeathRPC(int enemyIndex, PhotonMessageInfo _info = default)
    {
        if (deadSet) return;
        deadSet = true;
        isDisabled = true;
        if (playerHealth != null) playerHealth.health = 0;
        if (physGrabber != null && physGrabber.grabbed) physGrabber.ReleaseObject(-1, 0.1f);
        if (tumble != null) tumble.isTumbling = false;
        if (playerDeathHead != null)
        {
            playerDeathHead.transform.position = transform.position + Vector3.up * 0.5f;
            playerDeathHead.gameObject.SetActive(true);
        }
        if (playerAvatarVisuals != null) playerAvatarVisuals.gameObject.SetActive(false);
        deathDoneTimer = 0.5f;
        Debug.Log("[player] " + playerName + " died" + (enemyIndex >= 0 ? " (enemy " + enemyIndex + ")" : ""));
    }

    // The body is gone for good for this round: what was held drops.
    public void PlayerDeathDone()
    {
        if (isLocal && Inventory.instance != null) Inventory.instance.ForceUnequip();
        if (StatsManager.instance != null && !string.IsNullOrEmpty(steamID)) StatsManager.instance.playerHealth[steamID] = 0;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Revive(bool _revivedByTruck)
    {
        if (!deadSet) return;
        if (SemiFunc.IsMultiplayer() && photonView != null) photonView.RPC("ReviveRPC", RpcTarget.All, _revivedByTruck);
        else ReviveRPC(_revivedByTruck);
    }

    public void ReviveRPC(bool _revivedByTruck, PhotonMessageInfo _info = default)
    {
        if (!deadSet) return;
        Vector3 at = playerDeathHead != null ? playerDeathHead.transform.position : transform.position;
        at.y = 0f;
        deadSet = false;
        isDisabled = false;
        deathDoneTimer = -1f;
        transform.position = at;
        if (tumble != null) tumble.transform.localPosition = Vector3.zero;
        if (playerDeathHead != null) playerDeathHead.gameObject.SetActive(false);
        if (playerAvatarVisuals != null) playerAvatarVisuals.gameObject.SetActive(true);
        if (playerHealth != null)
        {
            playerHealth.health = _revivedByTruck ? playerHealth.maxHealth : 1;
            playerHealth.Save();
        }
        Debug.Log("[player] " + playerName + " revived");
    }

    // End of a level: everyone standing in it is healed to full.
    public void FinalHeal()
    {
        if (SemiFunc.IsMultiplayer() && photonView != null) photonView.RPC("FinalHealRPC", RpcTarget.All);
        else FinalHealRPC();
    }

    public void FinalHealRPC(PhotonMessageInfo _info = default)
    {
        if (playerHealth == null || deadSet) return;
        playerHealth.health = playerHealth.maxHealth;
        playerHealth.Save();
    }

    // ---- looks ----
    public void OverridePupilSize(float _multiplier, float _time)
    {
        if (SemiFunc.IsMultiplayer() && photonView != null && photonView.IsMine) photonView.RPC("OverridePupilSizeActivate", RpcTarget.Others, _multiplier, _time);
        OverridePupilSizeActivate(_multiplier, _time);
    }

    public void OverridePupilSizeActivate(float _multiplier, float _time, PhotonMessageInfo _info = default)
    {
        pupilSizeMultiplier = _multiplier;
        pupilSizeTimer = _time;
        overridePupilNetworkTime = Time.time;
    }

    public void OverrideTumbleWings(bool _pink, float _time)
    {
        if (SemiFunc.IsMultiplayer() && photonView != null) photonView.RPC("UpgradeTumbleWingsVisualsActiveRPC", RpcTarget.All, true, _pink);
        else UpgradeTumbleWingsVisualsActiveRPC(true, _pink);
        upgradeTumbleWingsVisualsTimer = _time;
        if (_pink) upgradeTumbleWingsPinkTimer = _time;
    }

    public void UpgradeTumbleWingsVisualsActiveRPC(bool _active, bool _pink, PhotonMessageInfo _info = default)
    {
        upgradeTumbleWingsVisualsActive = _active;
        if (_active && upgradeTumbleWingsVisualsTimer <= 0f) upgradeTumbleWingsVisualsTimer = 1f;
        if (_pink && upgradeTumbleWingsPinkTimer <= 0f) upgradeTumbleWingsPinkTimer = 1f;
    }

    public void ChatMessageSendRPC(string _message, PhotonMessageInfo _info = default)
    {
        if (ChatManager.instance != null) ChatManager.instance.ChatMessageSendRPC(this, _message);
    }

    public int Actor => photonView != null ? photonView.OwnerActorNr : 0;
}

public class PlayerAvatarVisuals : MonoBehaviour
{
    public Transform bodyTopUpTransform;
    public PlayerAvatarRightArm playerAvatarRightArm;
    public float showSelfTimer;

    void Awake()
    {
        if (bodyTopUpTransform == null)
        {
            var top = new GameObject("Body Top Up");
            top.transform.SetParent(transform, false);
            top.transform.localPosition = new Vector3(0f, 1.2f, 0f);
            bodyTopUpTransform = top.transform;
        }
        if (playerAvatarRightArm == null) playerAvatarRightArm = GetComponentInChildren<PlayerAvatarRightArm>(true);
    }

    void Update() { if (showSelfTimer > 0f) showSelfTimer -= Time.deltaTime; }

    public void ShowSelfOverride(float _time) { showSelfTimer = _time; }
}

public class PlayerAvatarRightArm : MonoBehaviour
{
    public Transform grabberOrb;
}

public class FlashlightController : MonoBehaviour
{
    public bool thirdPerson, lightActive = true;
    public void SetThirdPerson(bool _thirdPerson) { thirdPerson = _thirdPerson; }
}

public class PlayerVisionTarget : MonoBehaviour
{
    public Transform VisionTransform;
    void Awake() { if (VisionTransform == null) VisionTransform = transform; }
}

// The head that is left of a dead player: it can be carried, and the player revives where it is.
public class PlayerDeathHead : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public PhysGrabObject physGrabObject;
    public RoomVolumeCheck roomVolumeCheck;
    public PhotonView photonView;
    public int batteryUpgrade;

    void Awake()
    {
        photonView = GetComponent<PhotonView>();
        physGrabObject = GetComponent<PhysGrabObject>();
        roomVolumeCheck = GetComponent<RoomVolumeCheck>();
    }

    public void SetupRPC(int _playerViewID, PhotonMessageInfo _info = default)
    {
        var view = PhotonView.Find(_playerViewID);
        var body = view != null ? view.GetComponent<PlayerAvatar>() : null;
        if (body == null) return;
        playerAvatar = body;
        body.playerDeathHead = this;
    }
}

public class PlayerTrigger : MonoBehaviour
{
    public PlayerAvatar PlayerAvatar;
}

public class PlayerCollisionStand : MonoBehaviour
{
    public static PlayerCollisionStand instance;
    public CapsuleCollider Collider;
    void Awake() { instance = this; if (Collider == null) Collider = GetComponent<CapsuleCollider>(); }
}

// The wings of the tumble wings upgrade: out while the body flies, lifting it while jump is held.
public class ItemUpgradePlayerTumbleWingsLogic : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public Transform transformWings, transformWingLeft, transformWingRight;
    public AudioSource localAudioSource;
    public WingSound soundWingsLoop = new WingSound();
    public Color originalWingBaseColor = Color.white, originalWingFresnelColor = Color.white;
    public float flapTimer;

    public class WingSound
    {
        public bool playing;
        public void Play() { playing = true; }
        public void Stop() { playing = false; }
    }

    void Awake()
    {
        playerAvatar = GetComponentInParent<PlayerAvatar>();
        localAudioSource = GetComponent<AudioSource>();
        if (transformWings == null)
        {
            var wings = new GameObject("Wings");
            wings.transform.SetParent(transform, false);
            transformWings = wings.transform;
            transformWingLeft = MakeWing("Wing Left", -0.3f);
            transformWingRight = MakeWing("Wing Right", 0.3f);
            wings.SetActive(false);
        }
    }

    Transform MakeWing(string name, float x)
    {
        var go = new GameObject(name);
        go.transform.SetParent(transformWings, false);
        go.transform.localPosition = new Vector3(x, 0f, 0f);
        // Each wing wears the game's wing colours, its base and its rim.
        var look = new Material((Shader)null) { name = "Wing" };
        look.SetColor("_BaseColor", originalWingBaseColor);
        look.SetColor("_FresnelColor", originalWingFresnelColor);
        go.AddComponent<MeshRenderer>().sharedMaterial = look;
        return go.transform;
    }

    void Update()
    {
        if (playerAvatar == null) return;
        bool show = playerAvatar.upgradeTumbleWingsVisualsActive && !playerAvatar.deadSet;
        if (transformWings.gameObject.activeSelf != show) transformWings.gameObject.SetActive(show);
        LoopSound();
    }

    // With the upgrade, wings lift a tumbling body while the jump key is held.
    void FixedUpdate()
    {
        if (playerAvatar == null || playerAvatar.tumble == null || !playerAvatar.tumble.isTumbling || !playerAvatar.isLocal) return;
        if (StatsManager.instance == null || StatsManager.instance.UpgradeLevel("TumbleWings", playerAvatar.steamID) <= 0 || !SemiFunc.InputHold(InputKey.Jump)) return;
        flapTimer += Time.fixedDeltaTime;
        playerAvatar.upgradeTumbleWingsVisualsActive = true;
        playerAvatar.upgradeTumbleWingsVisualsTimer = 0.5f;
        playerAvatar.tumble.transform.position += Vector3.up * (2f * Time.fixedDeltaTime);
    }

    void LoopSound()
    {
        bool on = playerAvatar != null && playerAvatar.upgradeTumbleWingsVisualsActive;
        if (on && !soundWingsLoop.playing) soundWingsLoop.Play();
        else if (!on && soundWingsLoop.playing) soundWingsLoop.Stop();
    }
}
