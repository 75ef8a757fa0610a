// Stand-in for the Unity engine: audio clips holding samples, audio sources and the microphone, with no sound.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's audio clips, sources and microphone without producing sound. Clips keep
    /// their samples in an array, and sources track play state against Time. StepAll pulls streamed
    /// clips and feeds recording clips from HostSignal.
    /// </summary>
    public enum AudioDataLoadState { Unloaded, Loading, Loaded, Failed }

    public class AudioClip : Object
    {
        public delegate void PCMReaderCallback(float[] data);
        public delegate void PCMSetPositionCallback(int position);
        internal float[] _data;
        internal PCMReaderCallback _reader;
        internal PCMSetPositionCallback _setPos;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public bool stream { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) => Create(name, lengthSamples, channels, frequency, stream, null, null);
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream, PCMReaderCallback pcmreadercallback) => Create(name, lengthSamples, channels, frequency, stream, pcmreadercallback, null);
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream, PCMReaderCallback pcmreadercallback, PCMSetPositionCallback pcmsetpositioncallback)
        {
            if (lengthSamples <= 0 || channels <= 0 || frequency <= 0) throw new ArgumentException("AudioClip.Create: length, channels and frequency must be positive");
            return new AudioClip
            {
                name = name, samples = lengthSamples, channels = channels, frequency = frequency, stream = stream,
                _data = new float[lengthSamples * channels], _reader = pcmreadercallback, _setPos = pcmsetpositioncallback,
            };
        }

        // Offsets are in sample frames; reading and writing wrap round the clip's end.
        public bool GetData(float[] data, int offsetSamples)
        {
            if (data == null || _data.Length == 0 || offsetSamples < 0) return false;
            int start = (offsetSamples % samples) * channels;
            for (int i = 0; i < data.Length; i++) data[i] = _data[(start + i) % _data.Length];
            return true;
        }
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null || offsetSamples < 0) return false;
            int start = (offsetSamples % samples) * channels;
            for (int i = 0; i < data.Length; i++) _data[(start + i) % _data.Length] = data[i];
            return true;
        }
        // A streamed clip asks its reader for the next samples, the way playback would.
        internal void Pull(int frames)
        {
            if (_reader == null || frames <= 0) return;
            var buf = new float[frames * channels];
            _reader(buf);
            for (int i = 0; i < buf.Length; i++) _data[(_pulled * channels + i) % _data.Length] = buf[i];
            _pulled = (_pulled + frames) % samples;
        }
        int _pulled;
    }

    public class AudioSettings
    {
        public static int outputSampleRate { get; set; } = 48000;
    }
    public enum AudioSpeakerMode { Mono = 1, Stereo = 2 }

    public class AudioSource : Behaviour
    {
        static readonly List<AudioSource> All = new List<AudioSource>();
        internal override void Attached() => All.Add(this);
        internal override void Detached() => All.Remove(this);
        bool _playing, _paused;
        float _startedAt, _oneShotUntil = -1f, _pausedAt;
        public AudioClip clip { get; set; }
        public bool loop { get; set; }
        public bool mute { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public int priority { get; set; } = 128;
        public bool bypassEffects { get; set; }
        public bool bypassListenerEffects { get; set; }
        public bool bypassReverbZones { get; set; }
        public bool ignoreListenerPause { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float spread { get; set; }
        // What was asked to play: one-shots by clip, for whoever wants to check.
        public int OneShots { get; private set; }
        public AudioClip LastOneShot { get; private set; }

        float Elapsed => (_paused ? _pausedAt : Time._unscaled) - _startedAt;
        public bool isPlaying
        {
            get
            {
                if (_dead || _go == null || !isActiveAndEnabled) return false;
                if (_oneShotUntil > Time._unscaled) return true;
                if (!_playing || _paused || clip == null) return false;
                return loop || clip.stream || Elapsed * Math.Abs(pitch) < clip.length;
            }
        }
        public float time
        {
            get => clip == null || !_playing ? 0f : (loop ? Elapsed * pitch % Math.Max(clip.length, 1e-6f) : Math.Min(Elapsed * pitch, clip.length));
            set => _startedAt = Time._unscaled - value / Math.Max(Math.Abs(pitch), 1e-6f);
        }
        public void Play() { _playing = true; _paused = false; _startedAt = Time._unscaled; clip?._setPos?.Invoke(0); }
        /// <summary>
        /// The delay is ignored and play starts at once, while Unity waits that many samples first.
        /// </summary>
        public void Play(ulong delay) => Play();
        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);
        /// <summary>
        /// Nothing is heard here and volumeScale is unused; the call only counts the clip and keeps
        /// isPlaying true for the clip's length.
        /// </summary>
        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null) return;
            OneShots++;
            LastOneShot = clip;
            _oneShotUntil = Math.Max(_oneShotUntil, Time._unscaled + clip.length);
        }
        public void Stop() { _playing = false; _paused = false; _oneShotUntil = -1f; }
        public void Pause() { if (_playing && !_paused) { _paused = true; _pausedAt = Time._unscaled; } }

        // Streamed clips are pulled at their rate while they play.
        internal static void StepAll(float dt)
        {
            foreach (AudioSource s in All.ToArray())
                if (!s._dead && s.isPlaying && s.clip != null && s.clip.stream && !s._paused)
                    s.clip.Pull((int)Math.Round(s.clip.frequency * dt * Math.Abs(s.pitch)));
        }
    }

    public class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
        /// <summary>
        /// Settable only: nothing here reads it, while in Unity setting it pauses audio sources.
        /// </summary>
        public static bool pause { get; set; }
    }

    // Records from what the host feeds in (HostSignal), silence otherwise.
    public class Microphone
    {
        sealed class Rec { public AudioClip Clip; public bool Loop; public double Head; public int Written; public bool On; }
        static readonly Dictionary<string, Rec> Recs = new Dictionary<string, Rec>();
        static readonly List<string> _devices = new List<string> { "Microphone" };
        static float[] _signal = new float[0];
        static int _signalRate = 48000, _signalAt;

        /// <summary>
        /// One fixed device name here, while Unity lists the machine's real recording devices.
        /// </summary>
        public static string[] devices => _devices.ToArray();
        public static void HostSignal(float[] mono, int frequency) { _signal = mono ?? new float[0]; _signalRate = Math.Max(1, frequency); _signalAt = 0; }

        static string Key(string d) => string.IsNullOrEmpty(d) ? (_devices.Count > 0 ? _devices[0] : "") : d;
        public static AudioClip Start(string deviceName, bool loop, int lengthSec, int frequency)
        {
            string k = Key(deviceName);
            if (!_devices.Contains(k) || lengthSec <= 0 || frequency <= 0) return null;
            var clip = AudioClip.Create("Microphone", lengthSec * frequency, 1, frequency, false);
            Recs[k] = new Rec { Clip = clip, Loop = loop, On = true };
            return clip;
        }
        public static void End(string deviceName) { if (Recs.TryGetValue(Key(deviceName), out Rec r)) r.On = false; }
        public static bool IsRecording(string deviceName) => Recs.TryGetValue(Key(deviceName), out Rec r) && r.On && r.Clip;
        public static int GetPosition(string deviceName) => Recs.TryGetValue(Key(deviceName), out Rec r) && r.On ? (int)r.Head % r.Clip.samples : 0;

        internal static void StepAll(float dt)
        {
            foreach (Rec r in Recs.Values)
            {
                if (!r.On || !r.Clip) continue;
                int n = (int)(r.Head + r.Clip.frequency * dt) - (int)r.Head;
                var buf = new float[n];
                for (int i = 0; i < n; i++)
                {
                    if (_signal.Length == 0) break;
                    int at = (int)((long)(_signalAt + i) * _signalRate / r.Clip.frequency) % _signal.Length;
                    buf[i] = _signal[at];
                }
                _signalAt += n;
                r.Clip.SetData(buf, (int)r.Head % r.Clip.samples);
                r.Head += r.Clip.frequency * dt;
                if (!r.Loop && r.Head >= r.Clip.samples) { r.Head = r.Clip.samples - 1; r.On = false; }
            }
        }
    }
}
