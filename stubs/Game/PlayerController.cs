// Stand-in for the game's PlayerController (+ collision controller, camera parts): moves this client's own body from the game's input.
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Moves the body it sits on in each physics step by writing the rigidbody's velocity from SemiFunc
/// input: walking, half speed while crouching, sprinting while energy lasts, jumping and extra
/// jumps, and its own gravity. A disabled or tumbling body is held still. In this stub the floor is
/// wherever y is at or below 0.01. The camera classes below follow PlayerController.instance and
/// PlayerAvatar.instance.
/// </summary>
public class PlayerController : MonoBehaviour
{
    public static PlayerController instance;
    public PlayerAvatar playerAvatarScript;
    public Rigidbody rb;
    public Collider col;
    public PlayerCollisionController CollisionController;
    public float CustomGravity = 20f;
    public bool DebugEnergy, DebugNoTumble;
    public float InputDisableTimer, tumbleInputDisableTimer;
    public float EnergyStart = 40f, EnergyCurrent = 40f;
    public float MoveSpeed = 2.5f, SprintSpeed = 5f, JumpForce = 6f;
    public int JumpExtra, JumpExtraCurrent, CrouchRest;
    public bool sprinting, Crouching;

    void Awake()
    {
        instance = this;
        playerAvatarScript = GetComponent<PlayerAvatar>();
        rb = GetComponent<Rigidbody>();
        col = GetComponent<Collider>();
        CollisionController = GetComponent<PlayerCollisionController>();
    }

    void Start() { EnergyCurrent = EnergyStart; }

    void OnDestroy() { if (instance == this) instance = null; }

    public void InputDisable(float time) { InputDisableTimer = Mathf.Max(InputDisableTimer, time); }

    void Update()
    {
        if (InputDisableTimer > 0f) InputDisableTimer -= Time.deltaTime;
        if (tumbleInputDisableTimer > 0f) tumbleInputDisableTimer -= Time.deltaTime;
    }

    // One physics step: input sets the body's velocity (the engine then moves it).
    [MethodImpl(MethodImplOptions.NoInlining)]
    void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;
        var body = playerAvatarScript;
        if (rb == null || body == null) return;
        bool lying = body.isDisabled || (body.tumble != null && body.tumble.isTumbling);
        Vector3 v = rb.linearVelocity;
        if (!lying)
        {
            // The engine moves the body by its velocity and rests it on the floor.
            bool grounded = transform.position.y <= 0.01f;
            if (CustomGravity > 0f && grounded) { if (v.y < 0f) v.y = 0f; JumpExtraCurrent = JumpExtra; }
            if (CollisionController != null) CollisionController.Step(v, grounded);

            bool input = InputDisableTimer <= 0f;
            float x = input ? SemiFunc.InputMovementX() : 0f, y = input ? SemiFunc.InputMovementY() : 0f;
            Crouching = input && SemiFunc.InputHold(InputKey.Crouch);
            sprinting = input && !Crouching && SemiFunc.InputHold(InputKey.Sprint) && (x != 0f || y != 0f) && (EnergyCurrent > 0f || DebugEnergy);
            float speed = sprinting ? SprintSpeed : MoveSpeed * (Crouching ? 0.5f : 1f);
            Vector3 wish = transform.forward * y + transform.right * x;
            if (wish.sqrMagnitude > 1f) wish = wish.normalized;
            v.x = wish.x * speed;
            v.z = wish.z * speed;
            if (input && SemiFunc.InputDown(InputKey.Jump) && (grounded || JumpExtraCurrent > 0))
            {
                if (!grounded) JumpExtraCurrent--;
                v.y = JumpForce;
            }
            if (CustomGravity > 0f && !grounded) v.y -= CustomGravity * dt;
        }
        else v = Vector3.zero;
        rb.linearVelocity = v;

        // Sprinting uses energy; standing still (more when crouching) gives it back.
        if (sprinting && !DebugEnergy) EnergyCurrent = Mathf.Max(0f, EnergyCurrent - 5f * dt);
        else if (!sprinting) EnergyCurrent = Mathf.Min(EnergyStart, EnergyCurrent + (Crouching ? 2f + CrouchRest : 2f) * dt);
        if (DebugEnergy) EnergyCurrent = EnergyStart;
    }
}

// Tracks how far the body has been falling.
public class PlayerCollisionController : MonoBehaviour
{
    public float fallDistance;
    public bool Grounded;
    public void ResetFalling() { fallDistance = 0f; }

    public void Step(Vector3 velocity, bool grounded)
    {
        Grounded = grounded;
        if (grounded) { fallDistance = 0f; return; }
        if (velocity.y < 0f) fallDistance += -velocity.y * Time.fixedDeltaTime;
    }
}

// The camera's bob while walking.
public class CameraBob : MonoBehaviour
{
    public Vector3 positionResult;
    public Quaternion rotationResult = Quaternion.identity;
    float phase;

    void Update()
    {
        var pc = PlayerController.instance;
        bool moving = pc != null && pc.rb != null && new Vector3(pc.rb.linearVelocity.x, 0f, pc.rb.linearVelocity.z).sqrMagnitude > 0.01f;
        phase = moving ? phase + Time.deltaTime * (pc.sprinting ? 12f : 8f) : 0f;
        positionResult = new Vector3(0f, moving ? Mathf.Sin(phase) * 0.03f : 0f, 0f);
        rotationResult = Quaternion.identity;
        transform.localPosition = positionResult;
        transform.localRotation = rotationResult;
    }
}

// The camera's place: at the local body's eyes unless overridden for a while.
public class CameraPosition : MonoBehaviour
{
    public static CameraPosition instance;
    public bool overridePositionActive;
    public float overridePositionTimer;
    public Vector3 overridePosition;

    void Awake() { instance = this; }

    void Update()
    {
        if (overridePositionTimer > 0f) { overridePositionTimer -= Time.deltaTime; if (overridePositionTimer <= 0f) overridePositionActive = false; }
        var me = PlayerAvatar.instance;
        if (overridePositionActive) transform.position = overridePosition;
        else if (me != null) { transform.position = me.transform.position + Vector3.up * 1.5f; transform.rotation = me.transform.rotation; }
    }
}
