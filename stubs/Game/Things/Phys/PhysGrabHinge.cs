// Stand-in for the game's PhysGrabHinge: a door that swings on its hinge, breaks off when hit hard and can be destroyed.
using Photon.Pun;
using UnityEngine;

public class PhysGrabHinge : MonoBehaviour
{
    public PhysGrabObject physGrabObject;
    public PhysGrabObjectImpactDetector impactDetector;
    public PhotonView photonView;
    public HingeJoint joint;
    public bool broken;
    public bool dead;
    public bool closed = true;
    public float hingeAngle;
    public float swingSpeed;
    public Vector3 hingePoint;
    public Quaternion closedRotation;

    void Awake()
    {
        physGrabObject = GetComponent<PhysGrabObject>();
        impactDetector = GetComponent<PhysGrabObjectImpactDetector>();
        photonView = GetComponent<PhotonView>();
        joint = GetComponent<HingeJoint>();
        if (impactDetector != null) impactDetector.isHinge = true;
        hingePoint = transform.position;
        closedRotation = transform.rotation;
    }

    // Pushed open (or shut) by a player or a thing; a hard knock breaks it off the hinge.
    public void Push(float angularSpeed)
    {
        if (broken || dead) return;
        swingSpeed += angularSpeed;
        if (Mathf.Abs(angularSpeed) > 400f) HingeBreak();
    }

    public void HingeBreak()
    {
        if (broken || !SemiFunc.IsMasterClientOrSingleplayer()) return;
        if (photonView != null && PhotonNetwork.InRoom) photonView.RPC("HingeBreakRPC", RpcTarget.All);
        else HingeBreakRPC(default);
    }

    public void HingeBreakRPC(PhotonMessageInfo _info)
    {
        broken = true;
        closed = false;
        if (impactDetector != null) impactDetector.isBrokenHinge = true;
        if (physGrabObject != null) physGrabObject.heavyBreakImpulse = true;
        WallTagSet();
        // Off its hinge the door is a loose thing: it leaves the hinge layer.
        foreach (var t in GetComponentsInChildren<Transform>(true)) t.gameObject.layer = LayerMask.NameToLayer("PhysGrabObject");
    }

    public void DestroyHinge()
    {
        if (dead || !SemiFunc.IsMasterClientOrSingleplayer()) return;
        if (photonView != null && PhotonNetwork.InRoom) photonView.RPC("DestroyHingeRPC", RpcTarget.All);
        else DestroyHingeRPC();
    }

    // A dead door leaves play but stays in the scene, switched off.
    public void DestroyHingeRPC()
    {
        if (!broken) HingeBreakRPC(default);
        dead = true;
        gameObject.SetActive(false);
    }

    // A broken door no longer counts as wall.
    public string WallTagSet()
    {
        string tag = broken ? "Untagged" : "Wall";
        foreach (var c in GetComponentsInChildren<Collider>(true)) c.gameObject.tag = tag;
        return tag;
    }

    void Update()
    {
        if (dead) return;
        // Held by a player, the door follows the hand round its hinge.
        if (physGrabObject != null && physGrabObject.grabbed && !broken) swingSpeed += 90f * Time.deltaTime;
        // A player walking through pushes it open.
        if (!broken && Time.frameCount % 10 == 0 && SemiFunc.PlayerGetNearestPlayerAvatarWithinRange(1f, transform.position + transform.right * 0.6f) != null && Mathf.Abs(hingeAngle) < 80f) Push(45f);
    }

    void FixedUpdate()
    {
        if (broken || dead) return;
        float dt = Time.fixedDeltaTime;
        hingeAngle = Mathf.Clamp(hingeAngle + swingSpeed * dt, -100f, 100f);
        swingSpeed = Mathf.MoveTowards(swingSpeed, 0f, 180f * dt);
        closed = Mathf.Abs(hingeAngle) < 2f;
        transform.rotation = closedRotation * Quaternion.AngleAxis(hingeAngle, Vector3.up);
    }
}

public class ShopKeycardDoor : MonoBehaviour
{
    public static ShopKeycardDoor instance;
    public PhysGrabObject hingedPhysGrabObject;
    public bool locked = true;
    void Awake() { instance = this; if (hingedPhysGrabObject == null) hingedPhysGrabObject = GetComponentInChildren<PhysGrabObject>(); }
}
