// Stand-in for the game's PhysGrabObject: a physical thing players grab, move and break; destroyed over the network.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

public class PhysGrabObject : MonoBehaviour
{
    public Rigidbody rb;
    public PhotonView photonView;
    public PhotonTransformView photonTransformView;
    public PhysGrabObjectImpactDetector impactDetector;
    public RoomVolumeCheck roomVolumeCheck;
    public List<PhysGrabber> playerGrabbing = new List<PhysGrabber>();
    public bool grabbed;
    public bool grabbedLocal;
    public bool dead;
    public bool isActive = true;
    public bool isValuable, isEnemy, isNonValuable, isCart;
    public bool heavyBreakImpulse;
    public Vector3 centerPoint;
    public Vector3 midPointOffset;
    public float massOriginal = 1f;
    public float frozenTimer;
    public float overrideKinematicTimer;
    public float overrideIndestructibleTimer;
    public float overrideZeroGravityTimer;
    public float overrideMassTimer;
    public float overrideMassGoal;
    public float timerAlterDeactivate;
    public Vector3 spawnPosition;
    public PlayerAvatar lastPlayerGrabbing;

    void Awake()
    {
        rb = GetComponent<Rigidbody>();
        photonView = GetComponent<PhotonView>();
        photonTransformView = GetComponent<PhotonTransformView>();
        impactDetector = GetComponent<PhysGrabObjectImpactDetector>();
        roomVolumeCheck = GetComponent<RoomVolumeCheck>();
        isValuable = GetComponent<ValuableObject>() != null;
        isNonValuable = GetComponent<NotValuableObject>() != null;
        isCart = GetComponent<PhysGrabCart>() != null;
        isEnemy = GetComponent<EnemyRigidbody>() != null;
        if (rb != null) massOriginal = rb.mass;
        spawnPosition = transform.position;
        centerPoint = transform.position;
    }

    public void Teleport(Vector3 position, Quaternion rotation)
    {
        if (impactDetector != null) impactDetector.ImpactDisable(0.5f);
        transform.SetPositionAndRotation(position, rotation);
        if (rb != null)
        {
            rb.position = position;
            rb.rotation = rotation;
            rb.linearVelocity = Vector3.zero;
            rb.angularVelocity = Vector3.zero;
            rb.WakeUp();
        }
        centerPoint = position + midPointOffset;
    }

    public void OverrideIndestructible(float time) => overrideIndestructibleTimer = Mathf.Max(overrideIndestructibleTimer, time);
    public void OverrideKinematic(float time) { overrideKinematicTimer = Mathf.Max(overrideKinematicTimer, time); if (rb != null) rb.isKinematic = true; }
    public void OverrideZeroGravity(float time) { overrideZeroGravityTimer = Mathf.Max(overrideZeroGravityTimer, time); if (rb != null) rb.useGravity = false; }
    public void OverrideMass(float value, float time) { overrideMassGoal = value; overrideMassTimer = time; if (rb != null) rb.mass = value; }

    public void GrabStarted(PhysGrabber player)
    {
        if (player == null) return;
        // The local player takes over what he picks up.
        if (player.isLocal && photonView != null && PhotonNetwork.InRoom && photonView.OwnerActorNr != PhotonNetwork.LocalPlayer.ActorNumber) photonView.TransferOwnership(PhotonNetwork.LocalPlayer);
        if (!SemiFunc.IsMultiplayer()) GrabPlayerAdd(player);
        else if (photonView != null && player.photonView != null) photonView.RPC("GrabStartedRPC", RpcTarget.MasterClient, player.photonView.ViewID);
    }

    public void GrabStartedRPC(int playerPhotonID, PhotonMessageInfo _info = default)
    {
        var view = PhotonView.Find(playerPhotonID);
        var grabber = view != null ? view.GetComponent<PhysGrabber>() : null;
        if (grabber != null) GrabPlayerAdd(grabber);
    }

    void GrabPlayerAdd(PhysGrabber player)
    {
        if (!playerGrabbing.Contains(player)) playerGrabbing.Add(player);
        grabbed = true;
        if (photonView != null && player.photonView != null) photonView.RPC("GrabLinkRPC", RpcTarget.All, player.photonView.ViewID);
    }

    public void GrabLinkRPC(int playerPhotonID)
    {
        var grabber = PhotonView.Find(playerPhotonID).GetComponent<PhysGrabber>();
        grabbedLocal = grabber.isLocal || grabbedLocal;
        // The host's word reaches every program: the thing is held by him there too.
        if (!playerGrabbing.Contains(grabber)) playerGrabbing.Add(grabber);
        grabbed = true;
    }

    public void GrabEnded(PhysGrabber player)
    {
        GrabPlayerRemove(player);
        // The release goes to the host as the grab does, and the host tells everyone.
        if (SemiFunc.IsMultiplayer() && photonView != null && player != null && player.photonView != null)
            photonView.RPC("GrabEndedRPC", RpcTarget.MasterClient, player.photonView.ViewID);
    }

    public void GrabEndedRPC(int playerPhotonID, PhotonMessageInfo _info = default) => photonView.RPC("GrabUnlinkRPC", RpcTarget.All, playerPhotonID);

    public void GrabUnlinkRPC(int playerPhotonID)
    {
        var view = PhotonView.Find(playerPhotonID);
        if (view != null) GrabPlayerRemove(view.GetComponent<PhysGrabber>());
    }

    void GrabPlayerRemove(PhysGrabber player)
    {
        playerGrabbing.Remove(player);
        grabbed = playerGrabbing.Count > 0;
        if (player != null && player.isLocal) grabbedLocal = false;
    }

    // Each held frame the thing is pulled toward its holder's grab point.
    public void PhysicsGrabbingManipulation()
    {
        var holder = playerGrabbing[0];
        Vector3 to = holder.physGrabPoint != null ? holder.physGrabPoint.position : holder.transform.position + holder.transform.forward * 1.5f;
        transform.position = Vector3.Lerp(transform.position, to, 0.5f);
        if (rb != null) rb.position = transform.position;
    }

    public void DeathPitEffectCreate() { Debug.Log("[things] " + name + " fell into a pit"); }

    public void DestroyPhysGrabObject()
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        if (photonView != null && PhotonNetwork.InRoom) photonView.RPC("DestroyPhysGrabObjectRPC", RpcTarget.All);
        else DestroyPhysGrabObjectRPC();
    }

    public void DestroyPhysGrabObjectRPC()
    {
        if (dead) return;
        dead = true;
        foreach (var g in new List<PhysGrabber>(playerGrabbing)) if (g != null) g.ReleaseObject(-1, 0.1f);
        playerGrabbing.Clear();
        Destroy(gameObject);
    }

    void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;
        centerPoint = transform.position + midPointOffset;
        if (playerGrabbing.Count > 0)
        {
            if (playerGrabbing[0] != null) lastPlayerGrabbing = playerGrabbing[0].playerAvatar;
            PhysicsGrabbingManipulation();
        }
        if (overrideIndestructibleTimer > 0f) overrideIndestructibleTimer -= dt;
        if (frozenTimer > 0f) frozenTimer -= dt;
        if (timerAlterDeactivate > 0f) timerAlterDeactivate -= dt;
        if (overrideKinematicTimer > 0f) { overrideKinematicTimer -= dt; if (overrideKinematicTimer <= 0f && rb != null) rb.isKinematic = false; }
        if (overrideZeroGravityTimer > 0f) { overrideZeroGravityTimer -= dt; if (overrideZeroGravityTimer <= 0f && rb != null) rb.useGravity = true; }
        if (overrideMassTimer > 0f) { overrideMassTimer -= dt; if (overrideMassTimer <= 0f && rb != null) rb.mass = massOriginal; }
    }
}
