// Stand-in for the game's PlayerTumble: a player falling over into a carriable body, and getting back up.
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

/// <summary>
/// Keeps one player's tumble state. Update counts the timers down and, on the local tumble key,
/// toggles a request; getting up is refused while tumbleHoldTimer runs. The master (or a
/// single-player game) settles requests, and other clients forward them to it by RPC. TumbleSet
/// then sends the state to every client, where TumbleSetRPC sets the avatar's flag and the
/// rigidbody's kinematic state. When a remote avatar stands up, it lands on the highest non-player
/// surface within 50 units below it.
/// </summary>
public class PlayerTumble : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public PhysGrabObject physGrabObject;
    public PhotonView photonView;
    public Rigidbody rb;
    public Collider[] colliders;
    public bool isTumbling, isPlayerInputTriggered;
    public bool tumbleOverride;
    public float tumbleOverrideTimer, tumbleStunTimer, hurtColliderPauseTimer, overrideDisableLookAtCamera;
    public float tumbleHoldTimer, enemyHurtOverrideTimer, customGravityDisableTimer, moveSoundDisableTimer;
    public int tumbleLaunch, tumbleClimb;

    void Awake()
    {
        playerAvatar = GetComponentInParent<PlayerAvatar>();
        physGrabObject = GetComponent<PhysGrabObject>();
        rb = GetComponent<Rigidbody>();
        colliders = GetComponentsInChildren<Collider>(true);
        photonView = GetComponent<PhotonView>();
    }

    void Update()
    {
        float dt = Time.deltaTime;
        if (tumbleOverrideTimer > 0f) { tumbleOverrideTimer -= dt; if (tumbleOverrideTimer <= 0f) tumbleOverride = false; }
        if (tumbleStunTimer > 0f)
        {
            tumbleStunTimer -= dt;
            // Knocked over by a blow (not by one's own key): up again once the stun wears off.
            if (tumbleStunTimer <= 0f && isTumbling && !isPlayerInputTriggered && SemiFunc.IsMasterClientOrSingleplayer()) TumbleSet(false, false, false);
        }
        if (hurtColliderPauseTimer > 0f) hurtColliderPauseTimer -= dt;
        if (overrideDisableLookAtCamera > 0f) overrideDisableLookAtCamera -= dt;
        if (tumbleHoldTimer > 0f) tumbleHoldTimer -= dt;
        if (enemyHurtOverrideTimer > 0f) enemyHurtOverrideTimer -= dt;
        if (customGravityDisableTimer > 0f) customGravityDisableTimer -= dt;
        if (moveSoundDisableTimer > 0f) moveSoundDisableTimer -= dt;
        if (playerAvatar == null) return;
        // The body follows the tumbling part while it lies, and the other way round while it stands.
        if (isTumbling && !playerAvatar.deadSet)
        {
            Vector3 at = transform.position;
            playerAvatar.transform.position = at;
        }
        transform.localPosition = Vector3.zero;
        if (playerAvatar.isLocal && !playerAvatar.isDisabled && SemiFunc.InputDown(InputKey.Tumble)) TumbleRequest(!isTumbling, true);
    }

    // Asked by the body's owner; the master decides.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TumbleRequest(bool _isTumbling, bool _playerInput)
    {
        var pc = playerAvatar != null ? playerAvatar.GetComponent<PlayerController>() : null;
        if (_isTumbling && pc != null && pc.DebugNoTumble) return;
        // A held tumble: the player cannot get up by themselves until the hold runs out.
        if (!_isTumbling && tumbleHoldTimer > 0f) return;
        if (SemiFunc.IsMasterClientOrSingleplayer()) TumbleSet(_isTumbling, _playerInput, false);
        else photonView.RPC("TumbleRequestRPC", RpcTarget.MasterClient, _isTumbling, _playerInput);
    }

    public void TumbleRequestRPC(bool _isTumbling, bool _playerInput, PhotonMessageInfo _info = default)
    {
        TumbleSet(_isTumbling, _playerInput, false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TumbleSet(bool _isTumbling, bool _playerInput, bool _fromHurt)
    {
        if (isTumbling == _isTumbling && !_fromHurt) return;
        if (SemiFunc.IsMultiplayer() && photonView != null) photonView.RPC("TumbleSetRPC", RpcTarget.All, _isTumbling, _playerInput);
        else TumbleSetRPC(_isTumbling, _playerInput);
    }

    public void TumbleSetRPC(bool _isTumbling, bool _playerInput, PhotonMessageInfo _info = default)
    {
        isTumbling = _isTumbling;
        isPlayerInputTriggered = _playerInput;
        if (_isTumbling && playerAvatar != null && playerAvatar.physGrabber != null) playerAvatar.physGrabber.OverrideDisableGrabLookAt(0.5f);
        if (playerAvatar != null) playerAvatar.isTumbling = _isTumbling;
        if (rb != null) rb.isKinematic = !_isTumbling;
        if (!_isTumbling && playerAvatar != null)
        {
            var at = transform.position;
            at.y = Mathf.Max(0f, at.y);
            // A remote body drops onto what is under it, as its own game lets it fall.
            float floor = float.NegativeInfinity;
            if (!playerAvatar.isLocal)
                foreach (var hit in Physics.RaycastAll(at + Vector3.up * 0.1f, Vector3.down, 50f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
                    if (hit.collider.GetComponentInParent<PlayerAvatar>() == null && hit.point.y > floor) floor = hit.point.y;
            if (floor > float.NegativeInfinity) at.y = floor;
            playerAvatar.transform.position = at;
            transform.localPosition = Vector3.zero;
        }
    }

    public void OverrideTumbleHold(float _time) { tumbleHoldTimer = _time; }
    public void OverrideEnemyHurt(float _time) { enemyHurtOverrideTimer = _time; }
    public void DisableCustomGravity(float _time) { customGravityDisableTimer = _time; }
    public void OverrideDisableTumbleMoveSound(float _time) { moveSoundDisableTimer = _time; }
}
