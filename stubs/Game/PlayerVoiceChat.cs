// Stand-in for the game's PlayerVoiceChat: one player's voice object (microphone, loudness, volume), kept across levels.
using Photon.Pun;
using Photon.Voice.Unity;
using UnityEngine;

public class PlayerVoiceChat : MonoBehaviour
{
    public static PlayerVoiceChat instance;
    public PhotonView photonView;
    public PlayerAvatar playerAvatar;
    public Recorder recorder;
    public WebRtcAudioDsp webRtcAudioDsp;
    public float clipLoudness, clipLoudnessNoTTS;
    public bool isTalking, toggleMute;
    public float voiceGain = 0.5f;
    public bool TTSinstantiated;
    public TTSVoice ttsVoice;
    public bool inLobbyMixer = true;
    public bool voiceActive;
    float talkTimer, pupilAt = -10f;

    public void Awake()
    {
        photonView = GetComponent<PhotonView>();
        recorder = GetComponent<Recorder>();
        webRtcAudioDsp = GetComponent<WebRtcAudioDsp>();
        if (photonView == null || photonView.IsMine) instance = this;
    }

    public void Start()
    {
        if (RunManager.instance != null && !RunManager.instance.voiceChats.Contains(this)) RunManager.instance.voiceChats.Add(this);
        ttsVoice = new TTSVoice();
        TTSinstantiated = true;
    }

    public void Update()
    {
        // Loudness falls away unless something spoke; a spoken line keeps it up for a moment.
        if (talkTimer > 0f) { talkTimer -= Time.deltaTime; clipLoudnessNoTTS = 0.2f; }
        else clipLoudnessNoTTS = Mathf.Max(0f, clipLoudnessNoTTS - Time.deltaTime);
        clipLoudness = toggleMute ? 0f : clipLoudnessNoTTS;
        isTalking = clipLoudness > 0.01f;
        // A talking player's pupils widen a little, for everyone to see.
        if (isTalking && playerAvatar != null && playerAvatar.isLocal && Time.time - pupilAt > 0.5f)
        {
            pupilAt = Time.time;
            playerAvatar.OverridePupilSize(1.3f, 0.5f);
        }
        if (ttsVoice != null && playerAvatar != null) ttsVoice.playerAvatar = playerAvatar;
    }

    public void OnDestroy()
    {
        if (RunManager.instance != null) RunManager.instance.voiceChats.Remove(this);
        if (instance == this) instance = null;
    }

    // The microphone speaks for a while (as when the player talks).
    public void Speak(float _seconds) { talkTimer = _seconds; }

    public void PhotonVoiceCreated(PhotonVoiceCreatedParams _params) { voiceActive = true; }
    public void PhotonVoiceRemoved() { voiceActive = false; }

    // The microphone was replaced: the voice starts over.
    public void LocalVoiceReset()
    {
        voiceActive = false;
        if (recorder != null) recorder.RestartRecording();
    }

    public void ToggleMixer(bool _lobby, bool _force) { inLobbyMixer = _lobby; }
}

// The text-to-speech voice of a player's chat lines.
public class TTSVoice
{
    public PlayerAvatar playerAvatar;
    public string lastLine = "";
    public void TTSSpeakNow(string _text) { lastLine = _text; }
}
