// Stand-in for the game's PlayerEyes: where a player's eyes look (a held thing's grab point, or a transform).
using UnityEngine;

public class PlayerEyes : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public Vector3 lookAt;
    void Awake() { playerAvatar = GetComponentInParent<PlayerAvatar>(); }
    // The point of the held thing nearest the eyes.
    public Vector3 ClosestPhysGrabPoint() => playerAvatar.physGrabber.grabbedPhysGrabObject.centerPoint;
    public void LookAtTransform(Transform _transform) { lookAt = _transform.position; }
    void Update()
    {
        if (playerAvatar == null || playerAvatar.physGrabber == null) return;
        if (playerAvatar.physGrabber.grabbed) lookAt = ClosestPhysGrabPoint();
        else if (Camera.main != null) LookAtTransform(Camera.main.transform);
    }
}
