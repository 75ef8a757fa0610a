// Stand-in for the game's PhysGrabber (+ PhysGrabBeam): a player's grab beam that holds one physics object in front of them.
using System.Collections;
using Photon.Pun;
using UnityEngine;

/// <summary>
/// Every frame, Update picks the nearest PhysGrabObject whose position lies within grabRange of a
/// point 1.2 units above the avatar, without checking direction. The grab key releases what is
/// held, or grabs that object, or, if nothing is in reach, clicks the ExtractionPoint above a
/// StaticGrabObject in reach. A new grab waits until grabDisableTimer runs out. Releasing ends the
/// grab, throws the object forward when throwStrength is above zero, and hides the beam on every
/// client by RPC when in multiplayer. PhysGrabBeam computes eight points of a curve from itself to
/// the held object or to the grab point.
/// </summary>
public class PhysGrabber : MonoBehaviour
{
    public static PhysGrabber instance;
    public PlayerAvatar playerAvatar;
    public PhotonView photonView;
    public bool isLocal;
    public bool grabbed;
    public PhysGrabObject grabbedPhysGrabObject;
    public PhysGrabObject currentlyLookingAtPhysGrabObject;
    public float grabRange = 4f, grabStrength = 1f, throwStrength;
    public float physGrabBeamOverCharge;
    public bool physGrabBeamActive;
    public PhysGrabBeam physGrabBeamScript;
    public Transform physGrabPoint;
    public bool thirdPerson;
    public float grabDisableTimer, overrideGrabLookAtTimer;

    void Awake()
    {
        playerAvatar = GetComponentInParent<PlayerAvatar>();
        photonView = playerAvatar != null ? playerAvatar.GetComponent<PhotonView>() : GetComponent<PhotonView>();
        isLocal = photonView == null || photonView.IsMine;
        if (isLocal) instance = this;
        var point = new GameObject("Phys Grab Point");
        point.transform.SetParent(transform, false);
        point.transform.localPosition = new Vector3(0f, 1.2f, 1.5f);
        physGrabPoint = point.transform;
        physGrabBeamScript = GetComponentInChildren<PhysGrabBeam>(true);
    }

    void Start() { StartCoroutine(LateStart()); }

    // One frame after start the player's id is known: the grab numbers follow their upgrades.
    IEnumerator LateStart()
    {
        yield return null;
        if (playerAvatar != null) playerAvatar.ApplyUpgrades();
    }

    void OnDestroy() { if (instance == this) instance = null; }

    void Update()
    {
        if (grabDisableTimer > 0f) grabDisableTimer -= Time.deltaTime;
        if (overrideGrabLookAtTimer > 0f) overrideGrabLookAtTimer -= Time.deltaTime;
        if (playerAvatar == null) return;
        currentlyLookingAtPhysGrabObject = Nearest();
        if (isLocal && !playerAvatar.isDisabled && SemiFunc.InputDown(InputKey.Grab))
        {
            if (grabbed) ReleaseObject(-1, 0.1f);
            else if (currentlyLookingAtPhysGrabObject != null && grabDisableTimer <= 0f) GrabStart(currentlyLookingAtPhysGrabObject);
            else if (currentlyLookingAtPhysGrabObject == null && grabDisableTimer <= 0f) PressButton();
        }
        if (grabbed && (grabbedPhysGrabObject == null || playerAvatar.isDisabled)) ReleaseObject(-1, 0.1f);
        if (grabbed) ObjectTurning();
        // Holding a monster strains the beam until it gives way.
        if (grabbed && grabbedPhysGrabObject != null && grabbedPhysGrabObject.isEnemy && SemiFunc.IsMasterClientOrSingleplayer())
            SemiFunc.EnemyOvercharge(this, 0.2f * Time.deltaTime);
    }

    // With no physics object in reach, a button (a static grab object) in reach is pressed: its extraction point is clicked.
    void PressButton()
    {
        Vector3 eye = playerAvatar.transform.position + Vector3.up * 1.2f;
        foreach (var button in Object.FindObjectsByType<StaticGrabObject>(FindObjectsSortMode.None))
        {
            var point = button != null && Vector3.Distance(eye, button.transform.position) <= grabRange ? button.GetComponentInParent<ExtractionPoint>() : null;
            if (point != null) { point.OnClick(); return; }
        }
    }

    // The closest physics object in front of the player within reach.
    PhysGrabObject Nearest()
    {
        PhysGrabObject best = null;
        float bestD = grabRange;
        Vector3 eye = playerAvatar.transform.position + Vector3.up * 1.2f;
        foreach (var o in Object.FindObjectsByType<PhysGrabObject>(FindObjectsSortMode.None))
        {
            if (o == null || (playerAvatar.tumble != null && o == playerAvatar.tumble.physGrabObject)) continue;
            float d = Vector3.Distance(eye, o.transform.position);
            if (d <= bestD) { bestD = d; best = o; }
        }
        return best;
    }

    public void GrabStart(PhysGrabObject _object)
    {
        if (_object == null) return;
        if (grabbed) ReleaseObject(-1, 0f);
        grabbed = true;
        grabbedPhysGrabObject = _object;
        physGrabBeamActive = true;
        if (physGrabBeamScript != null) physGrabBeamScript.Show(true);
        _object.GrabStarted(this);
    }

    // The held object turns with the player (the object itself follows the grab point).
    void ObjectTurning()
    {
        if (grabbedPhysGrabObject == null || overrideGrabLookAtTimer > 0f) return;
        grabbedPhysGrabObject.transform.rotation = playerAvatar.transform.rotation;
    }

    public void OverrideDisableGrabLookAt(float _time) { overrideGrabLookAtTimer = _time; }

    public void ReleaseObject(int photonViewID = -1, float _disableTimer = 0.1f)
    {
        var held = grabbedPhysGrabObject;
        if (held != null)
        {
            held.GrabEnded(this);
            if (throwStrength > 0f && held.rb != null) held.rb.linearVelocity = playerAvatar.transform.forward * (2f + 4f * throwStrength);
        }
        grabbed = false;
        grabbedPhysGrabObject = null;
        grabDisableTimer = _disableTimer;
        PhysGrabBeamDeactivate();
    }

    public void PhysGrabBeamDeactivate()
    {
        if (SemiFunc.IsMultiplayer() && photonView != null && photonView.IsMine) photonView.RPC("PhysGrabBeamDeactivateRPC", RpcTarget.All);
        else PhysGrabBeamDeactivateRPC();
    }

    public void PhysGrabBeamDeactivateRPC(PhotonMessageInfo _info = default)
    {
        physGrabBeamActive = false;
        physGrabBeamOverCharge = 0f;
        if (physGrabBeamScript != null) physGrabBeamScript.Show(false);
    }

    public void SetThirdPerson(bool _thirdPerson) { thirdPerson = _thirdPerson; }
}

public class PhysGrabBeam : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public LineRenderer lineRenderer;
    public LineRenderer lineRendererOverCharge;
    public bool mirrorClient;
    public Transform PhysGrabPoint, PhysGrabPointOrigin, PhysGrabPointPuller;
    public Vector3[] curve = new Vector3[0];

    void Awake()
    {
        playerAvatar = GetComponentInParent<PlayerAvatar>();
        lineRenderer = GetComponent<LineRenderer>();
        PhysGrabPointOrigin = transform;
        var puller = new GameObject("Puller");
        puller.transform.SetParent(transform, false);
        PhysGrabPointPuller = puller.transform;
        if (lineRenderer != null) lineRenderer.enabled = false;
    }

    public void Show(bool _on)
    {
        if (lineRenderer != null) lineRenderer.enabled = _on;
        if (!_on && lineRendererOverCharge != null) lineRendererOverCharge.enabled = false;
    }

    void LateUpdate()
    {
        var grabber = playerAvatar != null ? playerAvatar.physGrabber : null;
        if (grabber == null || lineRenderer == null || !lineRenderer.enabled) return;
        PhysGrabPoint = grabber.grabbedPhysGrabObject != null ? grabber.grabbedPhysGrabObject.transform : grabber.physGrabPoint;
        PhysGrabPointPuller.position = (PhysGrabPointOrigin.position + PhysGrabPoint.position) * 0.5f;
        DrawCurve(PhysGrabPointOrigin.position, PhysGrabPoint.position, PhysGrabPointPuller.position);
    }

    void DrawCurve(Vector3 _start, Vector3 _end, Vector3 _mid)
    {
        curve = new Vector3[8];
        for (int i = 0; i < curve.Length; i++)
        {
            float t = i / 7f;
            curve[i] = Vector3.Lerp(Vector3.Lerp(_start, _mid, t), Vector3.Lerp(_mid, _end, t), t);
        }
    }
}
