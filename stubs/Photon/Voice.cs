// Stand-in for the game's voice chat library: microphone voices with processor chains fed from a WAV file, remote streams and speakers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Photon.Pun;
using Photon.Realtime;
using Photon.Voice.PUN;
using Photon.Voice.Unity;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Photon.Voice
{
    public enum LogLevel { Error, Warning, Info, Debug, Trace }

    public interface IProcessor<T> : IDisposable
    {
        T[] Process(T[] buf);
    }

    public class VoiceInfo
    {
        public int SamplingRate { get; set; } = 48000;
        public int Channels { get; set; } = 1;
        public int FrameDurationUs { get; set; } = 20000;
        public object UserData { get; set; }
        // Samples per channel in one frame.
        public int FrameSize => SamplingRate * FrameDurationUs / 1000000;
        public override string ToString() => SamplingRate + " Hz, " + Channels + " ch, " + FrameDurationUs / 1000 + " ms, data " + UserData;
    }

    public class FrameOut<T>
    {
        public T[] Buf { get; private set; }
        public bool EndOfStream { get; private set; }
        public FrameOut(T[] buf, bool endOfStream) { Buf = buf; EndOfStream = endOfStream; }
    }

    public class LocalVoice : IDisposable
    {
        private static int _ids;
        public object disposeLock = new object();
        public VoiceInfo Info { get; }
        public int Id { get; } = ++_ids;
        public bool TransmitEnabled { get; set; } = true;
        public bool IsDisposed { get; protected set; }
        // Frames that went out after the processors (stand-in counter).
        public long FramesSent;
        public LocalVoice(VoiceInfo info) { Info = info ?? new VoiceInfo(); }
        public virtual void Dispose() { lock (disposeLock) IsDisposed = true; }
        public override string ToString() => GetType().Name + " #" + Id + " (" + Info + ")";
    }

    public class LocalVoiceFramedBase : LocalVoice
    {
        public int FrameSize { get; }
        public LocalVoiceFramedBase(VoiceInfo info) : base(info) { FrameSize = Info.FrameSize * Info.Channels; }
    }

    public class LocalVoiceFramed<T> : LocalVoiceFramedBase
    {
        // Pre-processors first (preProcessorsCnt of them), then post-processors.
        public List<IProcessor<T>> processors = new List<IProcessor<T>>();
        public int preProcessorsCnt;
        public T[] LastSent;

        public LocalVoiceFramed(VoiceInfo info) : base(info) { }

        public void AddPostProcessor(params IProcessor<T>[] processors)
        {
            lock (disposeLock) this.processors.AddRange(processors);
        }

        // One frame through the chain; a processor returning null drops it. Returns what went out.
        public T[] PushData(T[] buf)
        {
            // In Photon Voice, PushData returns nothing and passes the processed frame on to an
            // encoder. Here, no frame is encoded or sent. FramesSent and LastSent only record what
            // would have gone out, and the processed buffer is returned to the caller.
            lock (disposeLock)
            {
                if (IsDisposed || buf == null) return null;
                foreach (IProcessor<T> p in processors.ToArray())
                {
                    buf = p.Process(buf);
                    if (buf == null) return null;
                }
                if (TransmitEnabled) { FramesSent++; LastSent = buf; }
                return buf;
            }
        }

        public override void Dispose()
        {
            lock (disposeLock)
            {
                if (IsDisposed) return;
                foreach (IProcessor<T> p in processors) { try { p.Dispose(); } catch (Exception) { } }
                processors.Clear();
                IsDisposed = true;
            }
        }
    }

    public class LocalVoiceAudio<T> : LocalVoiceFramed<T>
    {
        public LocalVoiceAudio(VoiceInfo info) : base(info) { }
    }

    public class LocalVoiceAudioFloat : LocalVoiceAudio<float>
    {
        public LocalVoiceAudioFloat(VoiceInfo info) : base(info) { }
    }

    public class LocalVoiceAudioShort : LocalVoiceAudio<short>
    {
        public LocalVoiceAudioShort(VoiceInfo info) : base(info) { }
    }

    // The voice server connection of the voice client.
    public class LoadBalancingTransport2 : LoadBalancingClient { }

    // A sound file that plays as the microphone, looping: PCM 8/16/24/32 bit or 32-bit float WAV.
    public sealed class WavSource
    {
        public int Rate = 48000, Channels = 1, Bits = 32;
        public float[] Samples = new float[0];
        private int _at;

        public static WavSource Read(string path)
        {
            byte[] b = File.ReadAllBytes(path);
            if (b.Length < 12 || System.Text.Encoding.ASCII.GetString(b, 0, 4) != "RIFF" || System.Text.Encoding.ASCII.GetString(b, 8, 4) != "WAVE")
                throw new InvalidDataException("not a WAV file");
            var w = new WavSource();
            int format = 0, pos = 12;
            while (pos + 8 <= b.Length)
            {
                string id = System.Text.Encoding.ASCII.GetString(b, pos, 4);
                int size = BitConverter.ToInt32(b, pos + 4), body = pos + 8;
                size = Math.Min(size, b.Length - body);
                if (id == "fmt ")
                {
                    format = BitConverter.ToUInt16(b, body);
                    w.Channels = BitConverter.ToUInt16(b, body + 2);
                    w.Rate = BitConverter.ToInt32(b, body + 4);
                    w.Bits = BitConverter.ToUInt16(b, body + 14);
                    if (format == 0xFFFE && size >= 26) format = BitConverter.ToUInt16(b, body + 24);
                }
                else if (id == "data")
                {
                    if (format != 1 && format != 3) throw new InvalidDataException("WAV format " + format + " is not PCM or float");
                    int step = w.Bits / 8, n = size / step;
                    w.Samples = new float[n];
                    for (int i = 0; i < n; i++)
                    {
                        int o = body + i * step;
                        w.Samples[i] = format == 3 && w.Bits == 32 ? BitConverter.ToSingle(b, o)
                            : w.Bits == 8 ? (b[o] - 128) / 128f
                            : w.Bits == 16 ? BitConverter.ToInt16(b, o) / 32768f
                            : w.Bits == 24 ? ((b[o] << 8 | b[o + 1] << 16 | b[o + 2] << 24) >> 8) / 8388608f
                            : BitConverter.ToInt32(b, o) / 2147483648f;
                    }
                }
                pos = body + size + (size & 1);
            }
            if (format == 0 || w.Channels < 1 || w.Rate < 1) throw new InvalidDataException("the WAV file has no format chunk");
            return w;
        }

        public void Next(float[] frame)
        {
            if (Samples.Length == 0) { Array.Clear(frame, 0, frame.Length); return; }
            for (int i = 0; i < frame.Length; i++) { frame[i] = Samples[_at++]; if (_at >= Samples.Length) _at = 0; }
        }
    }

    internal static class Messages
    {
        // Calls `method` on every component of the object that declares it (with the argument when it takes one).
        internal static void Send(GameObject go, string method, object arg)
        {
            if (go == null) return;
            foreach (MonoBehaviour part in go.GetComponents<MonoBehaviour>())
            {
                MethodInfo m = null;
                for (Type t = part.GetType(); t != null && m == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .FirstOrDefault(x => x.Name == method && x.GetParameters().Length <= 1);
                if (m == null) continue;
                try { m.Invoke(part, m.GetParameters().Length == 1 ? new[] { arg } : new object[0]); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            }
        }

        internal static float Rms(float[] f) { double s = 0; foreach (float x in f) s += x * x; return f.Length == 0 ? 0f : (float)Math.Sqrt(s / f.Length); }
        internal static float Rms(short[] f) { double s = 0; foreach (short x in f) s += (x / 32768.0) * (x / 32768.0); return f.Length == 0 ? 0f : (float)Math.Sqrt(s / f.Length); }
    }
}

namespace Photon.Voice.Unity
{
    public class PhotonVoiceCreatedParams
    {
        public LocalVoice Voice { get; set; }
        public VoiceInfo Info { get; set; }
    }

    public static class UnityLogger
    {
        public static void Log(LogLevel level, Object obj, string tag, string objName, string fmt, params object[] args)
        {
            string text = args != null && args.Length > 0 ? string.Format(System.Globalization.CultureInfo.InvariantCulture, fmt ?? "", args) : fmt ?? "";
            string line = "[PV] [" + level.ToString()[0] + "] [" + tag + "] [" + objName + "] " + text;
            if (level == LogLevel.Error) Debug.LogError(line, obj);
            else if (level == LogLevel.Warning) Debug.LogWarning(line, obj);
            else if (level == LogLevel.Info) Debug.Log(line, obj);
        }
    }

    // The microphone: each 20 ms it takes a frame from Recorder.MicrophoneFile (silence without one) through its voice's processors.
    public class Recorder : MonoBehaviour
    {
        public static string MicrophoneFile;
        public LocalVoice voice;
        public bool RecordingEnabled = true;
        public bool TransmitEnabled = true;
        public object UserData;
        // Levels (RMS, 0..1) of the last frame before and after the processors; frames pushed so far.
        public float LevelIn, LevelOut;
        public long FramesPushed;
        private WavSource _source;
        private float[] _frame = new float[0];
        private short[] _shorts = new short[0];
        private float _due;

        public bool IsRecording => voice != null && !voice.IsDisposed;

        private void Start()
        {
            PhotonView view = GetComponentInParent<PhotonView>();
            if (PunVoiceClient.Instance != null && PunVoiceClient.Instance.PrimaryRecorder == null && (view == null || view.IsMine)) PunVoiceClient.Instance.PrimaryRecorder = this;
            if (RecordingEnabled && (view == null || view.IsMine)) StartRecording();
        }

        public void StartRecording()
        {
            if (IsRecording) return;
            _source = null;
            string file = MicrophoneFile;
            if (!string.IsNullOrEmpty(file))
            {
                try { _source = WavSource.Read(file); }
                catch (Exception e) { UnityLogger.Log(LogLevel.Warning, this, "Recorder", name, "Microphone file {0} could not be read ({1}); recording silence", file, e.Message); }
            }
            PhotonView view = GetComponentInParent<PhotonView>();
            var info = new VoiceInfo { SamplingRate = _source?.Rate ?? 48000, Channels = _source?.Channels ?? 1, UserData = UserData ?? (view != null ? view.ViewID : null) };
            // Unlike Photon Voice's Recorder, which captures from a microphone device, this one
            // chooses a short voice for a 16-bit file and a float voice otherwise. Frames are cut
            // from the looping WAV samples, or from silence.
            voice = _source != null && _source.Bits == 16 ? new LocalVoiceAudioShort(info) : new LocalVoiceAudioFloat(info);
            voice.TransmitEnabled = TransmitEnabled;
            _frame = new float[((LocalVoiceFramedBase)voice).FrameSize];
            _shorts = new short[_frame.Length];
            _due = 0f;
            UnityLogger.Log(LogLevel.Info, this, "Recorder", name, "Recording started: {0}, {1}", voice.GetType().Name, info);
            Messages.Send(gameObject, "PhotonVoiceCreated", new PhotonVoiceCreatedParams { Voice = voice, Info = info });
        }

        public void StopRecording()
        {
            if (voice == null) return;
            LocalVoice gone = voice;
            voice = null;
            gone.Dispose();
            UnityLogger.Log(LogLevel.Info, this, "Recorder", name, "Recording stopped");
            if (this != null) Messages.Send(gameObject, "PhotonVoiceRemoved", null);
        }

        public bool RestartRecording()
        {
            StopRecording();
            StartRecording();
            return IsRecording;
        }

        private void Update()
        {
            if (!IsRecording || !RecordingEnabled) return;
            voice.TransmitEnabled = TransmitEnabled;
            _due += Time.unscaledDeltaTime;
            // Catch-up is capped at 10 frames (200 ms) per Update, and any backlog left over is
            // discarded. A long pause therefore loses audio instead of bursting it, which a real
            // microphone stream would not do.
            for (int n = 0; _due >= 0.02f && n < 10; n++)
            {
                _due -= 0.02f;
                Frame();
            }
            if (_due > 0.02f) _due = 0f;
        }

        // One frame from the file (or silence) through the voice's processors.
        public void Frame()
        {
            if (!IsRecording) return;
            if (_source != null) _source.Next(_frame); else Array.Clear(_frame, 0, _frame.Length);
            FramesPushed++;
            if (voice is LocalVoiceFramed<short> s)
            {
                var buf = new short[_frame.Length];
                for (int i = 0; i < buf.Length; i++) buf[i] = (short)Math.Clamp((int)Math.Round(_frame[i] * 32768f), short.MinValue, short.MaxValue);
                LevelIn = Messages.Rms(buf);
                short[] sent = s.PushData(buf);
                LevelOut = sent != null ? Messages.Rms(sent) : 0f;
            }
            else if (voice is LocalVoiceFramed<float> f)
            {
                var buf = (float[])_frame.Clone();
                LevelIn = Messages.Rms(buf);
                float[] sent = f.PushData(buf);
                LevelOut = sent != null ? Messages.Rms(sent) : 0f;
            }
        }

        private void OnDestroy() => StopRecording();
    }

    public class WebRtcAudioDsp : MonoBehaviour
    {
        /// <summary>
        /// These settings are only stored, and no echo cancellation, gain control or noise
        /// suppression is ever applied to any frame. IsSupported is fixed at true, while the real
        /// component depends on a native WebRTC library being available on the platform.
        /// </summary>
        public bool AEC { get; set; } = true;
        public bool AGC { get; set; } = true;
        public bool Bypass { get; set; }
        public bool HighPass { get; set; }
        public bool NoiseSuppression { get; set; } = true;
        public bool IsSupported => true;
    }

    // A voice stream of a remote player, as the voice server delivers it.
    public class RemoteVoiceLink
    {
        public VoiceInfo VoiceInfo { get; }
        public int PlayerId { get; }
        public int VoiceId { get; }
        public byte ChannelId { get; }
        // Stand-in only: whether the remote player is sending (frames keep arriving while true).
        public bool Sending = true;
        public long FramesDecoded;
        public event Action<FrameOut<float>> FloatFrameDecoded;
        public event Action RemoteVoiceRemoved;

        public RemoteVoiceLink(VoiceInfo info, int playerId, int voiceId, byte channelId)
        {
            VoiceInfo = info; PlayerId = playerId; VoiceId = voiceId; ChannelId = channelId;
        }

        /// <summary>
        /// Frames reach a stream only through this call. Here VoiceConnection feeds each sending
        /// stream zero-filled buffers, so linked speakers never receive a remote player's actual
        /// audio.
        /// </summary>
        public void Decode(float[] frame) { FramesDecoded++; FloatFrameDecoded?.Invoke(new FrameOut<float>(frame, false)); }
        public void Remove() => RemoteVoiceRemoved?.Invoke();
        public override string ToString() => "RemoteVoice #" + VoiceId + " player " + PlayerId + " (" + VoiceInfo + ")";
    }

    public class Speaker : MonoBehaviour
    {
        public RemoteVoiceLink RemoteVoice { get; private set; }
        public bool IsLinked => RemoteVoice != null;
        public bool IsPlaying => IsLinked && _playing && isActiveAndEnabled;
        // Frames played since linked, and the level (RMS) of the last one.
        public long FramesPlayed;
        public float Level;
        private bool _playing;

        private void Start() => PunVoiceClient.Instance?.Want(this);

        public bool Link(RemoteVoiceLink stream)
        {
            if (stream == null) return false;
            if (RemoteVoice == stream) return true;
            if (RemoteVoice != null) Unlink();
            RemoteVoice = stream;
            stream.FloatFrameDecoded += Heard;
            stream.RemoteVoiceRemoved += Ended;
            _playing = true;
            return true;
        }

        public void Unlink()
        {
            if (RemoteVoice == null) return;
            RemoteVoice.FloatFrameDecoded -= Heard;
            RemoteVoice.RemoteVoiceRemoved -= Ended;
            RemoteVoice = null;
            _playing = false;
        }

        public void StopPlayback() => _playing = false;

        public bool RestartPlayback()
        {
            if (!IsLinked) return false;
            _playing = true;
            return true;
        }

        private void Heard(FrameOut<float> frame)
        {
            // Photon Voice's Speaker plays decoded frames through a Unity AudioSource. This one
            // plays nothing and only counts frames and measures their RMS level.
            if (!_playing || frame.Buf == null) return;
            FramesPlayed++;
            Level = Messages.Rms(frame.Buf);
        }

        private void Ended() => Unlink();
        private void OnDestroy() => Unlink();
    }

    // The voice client: it follows the game room, gives each remote player's voice a stream and links it to their speaker.
    public class VoiceConnection : MonoBehaviour
    {
        public LoadBalancingTransport2 Client { get; } = new LoadBalancingTransport2();
        public Recorder PrimaryRecorder { get; set; }
        public List<RemoteVoiceLink> cachedRemoteVoices = new List<RemoteVoiceLink>();
        public event Action<RemoteVoiceLink> RemoteVoiceAdded;
        // Seconds after a drop before the client joins the room again.
        public float RejoinDelay = 2f;
        private float _downAt, _due;
        private int _voiceIds;

        protected virtual void Awake()
        {
            Client.StateChanged += OnVoiceStateChanged;
            LocalRoom.Left += PlayerGone;
        }

        protected virtual void OnDestroy() => LocalRoom.Left -= PlayerGone;

        public void OnVoiceStateChanged(ClientState fromState, ClientState toState)
        {
            UnityLogger.Log(LogLevel.Info, this, "VoiceConnection", name, "Voice client state {0} -> {1}", fromState, toState);
            if (toState == ClientState.Disconnected)
            {
                _downAt = Time.unscaledTime;
                foreach (RemoteVoiceLink r in cachedRemoteVoices.ToList()) r.Remove();
                cachedRemoteVoices.Clear();
            }
            else if (toState == ClientState.Joined)
                foreach (Speaker s in Object.FindObjectsOfType<Speaker>()) Want(s);
        }

        // Stand-in only: the voice connection drops (it joins again after RejoinDelay while the game room lasts).
        public void Drop(DisconnectCause cause) => Client.Disconnect(cause);

        protected virtual void Update()
        {
            // No server is contacted. While a PUN room exists, the voice client's state is set
            // straight to Joined, copying the room and local player. After a Disconnected state
            // this waits RejoinDelay seconds first.
            if (PhotonNetwork.InRoom && Client.State != ClientState.Joined && (Client.State != ClientState.Disconnected || Time.unscaledTime - _downAt >= RejoinDelay))
            {
                Client.CurrentRoom = PhotonNetwork.CurrentRoom;
                Client.LocalPlayer = PhotonNetwork.LocalPlayer;
                Client.State = ClientState.Joined;
            }
            else if (!PhotonNetwork.InRoom && Client.State == ClientState.Joined) Client.Disconnect(DisconnectCause.DisconnectByClientLogic);
            if (Client.State != ClientState.Joined) return;
            _due += Time.unscaledDeltaTime;
            for (int n = 0; _due >= 0.02f && n < 10; n++)
            {
                _due -= 0.02f;
                // Each 20 ms tick gives every sending stream a buffer of FrameSize times Channels
                // zeros. At the 48000 Hz mono default, that is 960 samples of silence.
                foreach (RemoteVoiceLink r in cachedRemoteVoices.ToList()) if (r.Sending) r.Decode(new float[r.VoiceInfo.FrameSize * r.VoiceInfo.Channels]);
            }
            if (_due > 0.02f) _due = 0f;
        }

        // A speaker on a remote player's voice object gets that player's stream.
        public void Want(Speaker speaker)
        {
            if (speaker == null || speaker.IsLinked || Client.State != ClientState.Joined) return;
            PhotonView view = speaker.GetComponentInParent<PhotonView>();
            if (view == null || view.IsMine || view.Owner == null) return;
            RemoteVoiceLink stream = cachedRemoteVoices.LastOrDefault(r => Equals(r.VoiceInfo.UserData, view.ViewID)) ?? AddRemoteVoice(view.Owner.ActorNumber, view.ViewID);
            if (!speaker.IsLinked) LinkSpeaker(speaker, stream);
        }

        // A new stream from a player; linked to the speaker of the view named by userData.
        public RemoteVoiceLink AddRemoteVoice(int playerId, object userData)
        {
            var stream = new RemoteVoiceLink(new VoiceInfo { UserData = userData }, playerId, ++_voiceIds, 0);
            cachedRemoteVoices.Add(stream);
            RemoteVoiceAdded?.Invoke(stream);
            Speaker speaker = userData is int id && PhotonView.Find(id) != null ? PhotonView.Find(id).GetComponent<Speaker>() : null;
            if (speaker != null && speaker.RemoteVoice != stream) LinkSpeaker(speaker, stream);
            return stream;
        }

        public void LinkSpeaker(Speaker speaker, RemoteVoiceLink remoteVoice)
        {
            if (speaker != null && remoteVoice != null) speaker.Link(remoteVoice);
        }

        private void PlayerGone(Player p)
        {
            foreach (RemoteVoiceLink r in cachedRemoteVoices.Where(r => r.PlayerId == p.ActorNumber).ToList())
            {
                cachedRemoteVoices.Remove(r);
                r.Remove();
            }
        }
    }
}

namespace Photon.Voice.PUN
{
    public class PunVoiceClient : VoiceConnection
    {
        public static PunVoiceClient Instance { get; private set; }

        protected override void Awake()
        {
            base.Awake();
            if (Instance == null || Instance == this) Instance = this;
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            if (Instance == this) Instance = null;
        }

        // Made with the room when the game has none.
        public static void Ensure()
        {
            if (Instance != null) return;
            var go = new GameObject("VoiceConnection");
            Object.DontDestroyOnLoad(go);
            go.AddComponent<PunVoiceClient>();
        }
    }

    public class PhotonVoiceView : MonoBehaviour
    {
        public Recorder RecorderInUse;
        public Speaker SpeakerInUse;
    }
}
