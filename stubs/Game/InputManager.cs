// Stand-in for the game's InputManager (+ InputKey, CursorManager, ChatManager, InputGlyphText): the game's own keys, the cursor and the chat line.
using System.Collections.Generic;
using Photon.Pun;
using TMPro;
using UnityEngine;

public enum InputKey { Jump, Crouch, Sprint, Left, Right, Forward, Back, Tumble, Grab, Interact, Inventory1, Inventory2, Inventory3, Chat, Menu }

public class InputManager : MonoBehaviour
{
    public static InputManager instance;
    public Dictionary<InputKey, KeyCode> keys = new Dictionary<InputKey, KeyCode>
    {
        [InputKey.Jump] = KeyCode.Space, [InputKey.Crouch] = KeyCode.LeftControl, [InputKey.Sprint] = KeyCode.LeftShift,
        [InputKey.Left] = KeyCode.A, [InputKey.Right] = KeyCode.D, [InputKey.Forward] = KeyCode.W, [InputKey.Back] = KeyCode.S,
        [InputKey.Tumble] = KeyCode.Q, [InputKey.Grab] = KeyCode.G, [InputKey.Interact] = KeyCode.E,
        [InputKey.Inventory1] = KeyCode.Alpha1, [InputKey.Inventory2] = KeyCode.Alpha2, [InputKey.Inventory3] = KeyCode.Alpha3,
        [InputKey.Chat] = KeyCode.T, [InputKey.Menu] = KeyCode.Escape,
    };
    public float disableTimer, disableAimingTimer;
    public List<InputKey> allowedWhileDisabled = new List<InputKey>();

    void Awake() { instance = this; }

    void Update()
    {
        if (disableTimer > 0f) disableTimer -= Time.deltaTime;
        if (disableAimingTimer > 0f) disableAimingTimer -= Time.deltaTime;
    }

    bool Allowed(InputKey key) =>
        (disableTimer <= 0f || allowedWhileDisabled.Contains(key)) && (ChatManager.instance == null || !ChatManager.instance.chatActive || key == InputKey.Chat);

    public bool KeyDown(InputKey key) => Allowed(key) && keys.TryGetValue(key, out var k) && Input.GetKeyDown(k);
    public bool KeyHold(InputKey key) => Allowed(key) && keys.TryGetValue(key, out var k) && Input.GetKey(k);
    public float Axis(InputKey plus, InputKey minus) => (KeyHold(plus) ? 1f : 0f) - (KeyHold(minus) ? 1f : 0f);

    public void DisableControlsExcept(float time, List<InputKey> _except)
    {
        disableTimer = Mathf.Max(disableTimer, time);
        allowedWhileDisabled = _except ?? new List<InputKey>();
    }

    public void DisableAiming(float time) { disableAimingTimer = Mathf.Max(disableAimingTimer, time); }
}

public class CursorManager : MonoBehaviour
{
    public static CursorManager instance;
    public float unlockTimer;
    void Awake() { instance = this; }

    public void Unlock(float _time)
    {
        unlockTimer = Mathf.Max(unlockTimer, _time);
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
    }

    void Update()
    {
        if (unlockTimer <= 0f) return;
        unlockTimer -= Time.deltaTime;
        if (unlockTimer <= 0f && MenuManager.instance != null && MenuManager.instance.currentPage == null) Cursor.lockState = CursorLockMode.Locked;
    }
}

// The chat line: T opens it, typed text goes in, Return sends it to everyone.
public class ChatManager : MonoBehaviour
{
    public static ChatManager instance;
    public bool chatActive;
    public string chatMessage = "";
    public List<string> chatHistory = new List<string>();

    void Awake() { instance = this; }

    void Update()
    {
        if (!chatActive)
        {
            if (SemiFunc.InputDown(InputKey.Chat) && PlayerAvatar.instance != null && (MenuManager.instance == null || MenuManager.instance.currentPage == null))
            { chatActive = true; chatMessage = ""; }
            return;
        }
        foreach (char c in Input.inputString)
        {
            if (c == '\b') { if (chatMessage.Length > 0) chatMessage = chatMessage.Substring(0, chatMessage.Length - 1); }
            else if (c == '\n' || c == '\r') { }
            else if (chatMessage.Length < 50) chatMessage += c;
        }
        if (Input.GetKeyDown(KeyCode.Return)) { if (chatMessage.Trim().Length > 0) ChatMessageSend(chatMessage.Trim()); chatActive = false; }
        else if (Input.GetKeyDown(KeyCode.Escape)) chatActive = false;
    }

    public void ChatMessageSend(string _message)
    {
        var me = PlayerAvatar.instance;
        if (me == null) return;
        if (SemiFunc.IsMultiplayer() && me.photonView != null) me.photonView.RPC("ChatMessageSendRPC", RpcTarget.All, _message);
        else ChatMessageSendRPC(me, _message);
    }

    public void ChatMessageSendRPC(PlayerAvatar _player, string _message)
    {
        chatHistory.Add(_player.playerName + ": " + _message);
        if (chatHistory.Count > 20) chatHistory.RemoveAt(0);
        if (_player.voiceChat != null) { _player.voiceChat.Speak(1f); if (_player.voiceChat.ttsVoice != null) _player.voiceChat.ttsVoice.TTSSpeakNow(_message); }
        if (TruckScreenText.instance != null && _player.RoomVolumeCheck != null && _player.RoomVolumeCheck.inTruck)
            TruckScreenText.instance.ChatMessageSend(_player.playerName, _message);
    }

    void OnGUI()
    {
        if (!chatActive) return;
        GameGui.Label(new Rect(20f, Screen.height - 60f, 500f, 24f), "Chat: " + chatMessage + "_");
    }
}

public class InputGlyphText : MonoBehaviour
{
    public TMP_Text label;
    public string template = "";
    void Awake() { if (label == null) label = GetComponent<TMP_Text>(); }
    void Update() { if (label != null && !string.IsNullOrEmpty(template)) label.text = template; }
}
