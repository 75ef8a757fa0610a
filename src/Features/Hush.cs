using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx.Bootstrap;
using HarmonyLib;
using Photon.Pun;
using Photon.Voice;
using Photon.Voice.Unity;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace AllInOneHost.Features;

/// <summary>
/// Noise suppression for your own microphone.
/// <para>
/// Our own filter is put at the front of your voice's processing chain, and the game's built-in
/// noise filter is switched off while ours works (and put back as it was otherwise). The game's
/// microphone test in its settings screen is filtered too, and the filtered microphone can be
/// played back to you. When another noise suppression mod is loaded, this one stands aside.
/// </para>
/// </summary>
internal static class Hush
{
    private const int FallbackRate = 48000;

    private static Denoiser _mine;              // filters your voice
    private static Denoiser _test;              // filters the microphone test
    private static EchoLoop _echo;

    private static PlayerVoiceChat _chat;
    private static LocalVoice _voice;
    private static Tap _tap;

    private static WebRtcAudioDsp _dsp;
    private static bool _dspKnown;
    private static bool _dspHadNoiseFilter;

    private static float _nextLook;
    /// <summary>
    /// The start far in the past keeps TestRecent false until the test has really run.
    /// </summary>
    private static float _testSeenAt = -100f;    // the last time the microphone test was running
    private static AudioClip _testClip;
    private static int _testRead;

    private static bool _made;
    private static bool _broken;
    private static bool _otherFound;
    private static float _otherCheckedAt = -100f;

    // ---- the microphone test and its playback ------------------------------------------------------

    private static float[] _testBuffer = new float[4096];
    private static AudioSource _speaker;
    private static AudioClip _speakerClip;
    private static int _speakerRate = FallbackRate;
    private static GameObject _holder;

    // ---- wiring -----------------------------------------------------------------------------------

    internal static void Attach()
    {
        // a stale microphone test loop setting is switched off at start
        if (Opt.Me.HushMicTest.Value) Opt.Me.HushMicTest.Value = false;

        // Any of these settings changes the filters, the playback and the game's filter together.
        Opt.Me.Hush.SettingChanged       += (_, _) => PushSettings();
        Opt.Me.HushStrength.SettingChanged += (_, _) => PushSettings();
        Opt.Me.HushNatural.SettingChanged += (_, _) => PushSettings();
        Opt.Me.HushMicTest.SettingChanged += (_, _) => PushSettings();


        Hooks.For("Noise Suppression", () => Active);

        Hooks.On(typeof(PlayerVoiceChat), nameof(PlayerVoiceChat.PhotonVoiceCreated),
            typeof(Hush), after: nameof(AfterVoiceMade));
        Hooks.On(typeof(PlayerVoiceChat), nameof(PlayerVoiceChat.LocalVoiceReset),
            typeof(Hush), before: nameof(BeforeVoiceDropped));   // the microphone is replaced
        Hooks.On(typeof(PlayerVoiceChat), nameof(PlayerVoiceChat.PhotonVoiceRemoved),
            typeof(Hush), after: nameof(AfterVoiceRemoved));
        Hooks.On(typeof(PlayerVoiceChat), nameof(PlayerVoiceChat.OnDestroy),
            typeof(Hush), before: nameof(BeforeVoiceDropped));

        // the game's own microphone settings screen reads the microphone for its level meter
        Hooks.On(typeof(MenuSliderMicrophone), nameof(MenuSliderMicrophone.MicrophonePreviewRead),
            typeof(Hush), after: nameof(AfterTestRead));
        Hooks.On(typeof(MenuSliderMicrophone), nameof(MenuSliderMicrophone.MicrophonePreviewStop),
            typeof(Hush), after: nameof(AfterTestStopped));

        Hub.Join("Noise suppression", Frame);
    }

    /// <summary>Is another loaded mod a noise suppression one? Looked up at most every two
    /// seconds, by the plugins' ids and names.</summary>
    internal static bool OtherFilterLoaded => LookForOtherFilter();

    private static bool LookForOtherFilter()
    {
        float now = Time.unscaledTime;
        // At most one plugin scan every two seconds. The -100 start makes the first call scan at
        // once.
        if (now - _otherCheckedAt < 2f) return _otherFound;
        _otherCheckedAt = now; _otherFound = false;
        try
        {
            foreach (KeyValuePair<string, BepInEx.PluginInfo> item in Chainloader.PluginInfos)
            {
                // Our own plugin id is skipped, so this mod never counts as another filter.
                if (item.Key == "AllInOneHost") continue;   // only the other mods on this install
                string name = item.Value != null && item.Value.Metadata != null
                    ? item.Value.Metadata.Name : string.Empty;
                if (SaysNoiseFilter(item.Key) || SaysNoiseFilter(name)) { _otherFound = true; break; }
            }
        }
        catch (Exception) { _otherFound = false; }
        return _otherFound;
    }

    private static bool SaysNoiseFilter(string text)
    {
        if (string.IsNullOrEmpty(text)) return false;
        // Example: "Noise-Suppression" and "noise_suppressor" both become strings containing
        // "noisesuppress".
        string squashed = text.ToLowerInvariant().Replace(" ", "").Replace("-", "").Replace("_", "").Replace(".", "");
        return squashed.Contains("noisesuppress");
    }

    /// <summary>
    /// Off whenever another noise suppression mod is loaded, so the voice is never filtered by
    /// both.
    /// </summary>
    private static bool Active => Opt.Me.Hush != null && Opt.Me.Hush.Value && !OtherFilterLoaded;

    /// <summary>The noise reduction strength (0..100); 85 while the setting is missing.</summary>
    internal static int Strength => Opt.Me.HushStrength == null ? 85 : Opt.Me.HushStrength.Value;

    private static bool EnsureMade()
    {
        if (_made) return true;
        // After one failed start the filter is never tried again. StatusLine reports this state.
        if (_broken) return false;
        try
        {
            _mine = new Denoiser();
            _test = new Denoiser();
            _echo = new EchoLoop();
            // Set before PushSettings, which does nothing while _made is false.
            _made = true;
            PushSettings();
            HostPlugin.Journal.LogInfo("[voice] noise suppression ready (own filter, blocks of about 10 ms)"
                     + (OtherFilterLoaded ? "; another noise suppression mod is loaded, so that one filters" : "") + ".");
            return true;
        }
        catch (Exception ex)
        {
            _broken = true;
            HostPlugin.Journal.LogWarning("[voice] the noise filter could not start: " + ex.Message);
            return false;
        }
    }

    internal static void PushSettings()
    {
        if (!_made) return;
        bool on = Active;
        // Values outside 0..100 are clamped before they reach the filters.
        int amount = Mathf.Clamp(Opt.Me.HushStrength.Value, 0, 100);
        bool nat = Opt.Me.HushNatural.Value;
        foreach (Denoiser d in new[] { _mine, _test })
        {
            d.Running = on;
            d.Amount = amount;
            d.Natural = nat;
        }

        // The playback only runs while the filter is active.
        _echo.Playing = Opt.Me.HushMicTest.Value & on;
        FitGameFilter();
    }

    // ---- your voice ----------------------------------------------------------------------------------

    private static bool OwnChat(PlayerVoiceChat chat)
    {
        if (chat == null) return false;
        if (chat == PlayerVoiceChat.instance) return true;     // ours, before the view exists
        PhotonView view = chat.photonView;
        // Outside multiplayer any chat with a view counts as ours. Online only the view we own
        // does.
        return view != null && (!SemiFunc.IsMultiplayer() || view.IsMine);
    }

    /// <summary>The microphone voice behind a voice chat, through its recorder.</summary>
    private static LocalVoice VoiceOf(PlayerVoiceChat chat)
    {
        Recorder rec = chat.recorder;
        if (rec == null) rec = chat.GetComponent<Recorder>();
        return rec != null ? rec.voice : null;
    }

    /// <summary>The processing chain of a framed voice, or null.</summary>
    private static IList ChainOf(LocalVoice voice)
    {
        if (voice is LocalVoiceFramed<short> shorts) return shorts.processors;
        if (voice is LocalVoiceFramed<float> floats) return floats.processors;
        return null;
    }

    private static void AfterVoiceMade(PlayerVoiceChat __instance, PhotonVoiceCreatedParams _params)
    {
        try
        {
            if (!OwnChat(__instance) || !EnsureMade()) return;
            // The voice from the event is preferred. The recorder's voice is the fallback.
            LocalVoice voice = _params != null ? _params.Voice : null;
            if (voice == null) voice = VoiceOf(__instance);
            if (voice != null) Hook(__instance, voice);
        }
        catch (Exception ex) { HostPlugin.Journal.LogWarning("[voice] new voice: " + ex.Message); }
    }

    private static void BeforeVoiceDropped(PlayerVoiceChat __instance) => Dropped(__instance);
    private static void AfterVoiceRemoved(PlayerVoiceChat __instance) => Dropped(__instance);

    private static void Dropped(PlayerVoiceChat chat)
    {
        try
        {
            if (chat == null || !_made) return;
            // The chat we hooked is dropped even when OwnChat no longer recognises it, for example
            // once its view is gone.
            if (chat != _chat && !OwnChat(chat)) return;
            Unhook();
            _mine.Forget();
        }
        catch (Exception) { }
    }

    /// <summary>Add the filter to this microphone's chain.</summary>
    private static void Hook(PlayerVoiceChat chat, LocalVoice voice)
    {
        try
        {
            // The same voice is not unhooked first. PutFirst still removes any Tap already in its
            // chain.
            if (_voice != voice) Unhook();
            _mine.Forget();
            PushSettings();
            // A voice reporting no rate or channels is taken as 48000 Hz mono rather than left
            // unhooked.
            int rate = voice.Info.SamplingRate > 0 ? voice.Info.SamplingRate : FallbackRate;
            int lanes = voice.Info.Channels > 0 ? voice.Info.Channels : 1;
            Tap step = new(rate, lanes);
            if (voice is LocalVoiceAudioShort shorts) PutFirst(shorts, step);
            else if (voice is LocalVoiceAudioFloat floats) PutFirst(floats, step);
            else
            {
                // Dummy voices are skipped without a warning.
                if (voice.GetType().Name.Contains("Dummy")) return;   // a silent microphone: nothing to filter
                HostPlugin.Journal.LogWarning($"[voice] microphone kind {voice.GetType().Name} is not known; not filtered.");
                return;
            }
            // Recorded only after the step is in a chain, so an unknown microphone kind leaves
            // nothing hooked.
            _tap = step; _chat = chat; _voice = voice;
            FitGameFilter();
            string state = Active ? "" : " - switched off, the voice goes out as it is";
            HostPlugin.Journal.LogInfo($"[voice] filter on the microphone ({rate} Hz, {lanes} channel(s)){state}.");
        }
        catch (Exception ex) { HostPlugin.Journal.LogWarning("[voice] hooking the microphone: " + ex.Message); }
    }

    /// <summary>Insert the filter right after the chain's pre-processors, dropping any filter of
    /// ours left from a replaced microphone and keeping the pre-processor count right.</summary>
    private static void PutFirst<T>(LocalVoiceFramed<T> framed, IProcessor<T> step)
    {
        // Unhook takes the same lock, so inserting and removing the step never interleave. The
        // voice itself is locked when it has no dispose lock.
        lock (framed.disposeLock ?? framed)
        {
            List<IProcessor<T>> list = framed.processors;
            if (list != null)
            {
                int pre = framed.preProcessorsCnt;
                for (int i = list.Count - 1; i >= 0; i--)
                {
                    if (list[i] is Tap old)                     // a replaced microphone's filter
                    {
                        IProcessor<T> was = list[i];
                        list.RemoveAt(i);
                        // Removing a pre-processor shifts the boundary between pre- and
                        // post-processors down by one, so the count must follow, or the insert
                        // below and the stored count would land one slot too far.
                        if (i < pre) pre--;
                        // The step being inserted is never disposed here, so re-hooking with the
                        // same Tap does not close it.
                        if (!ReferenceEquals(was, step)) was.Dispose();
                    }
                }
                // Index pre is the first slot after the pre-processors. The clamp keeps it in
                // range even if the count and the list disagree.
                list.Insert(Math.Max(0, Math.Min(pre, list.Count)), step);
                framed.preProcessorsCnt = pre;
                return;
            }
        }
        framed.AddPostProcessor(step);   // no step list at all
    }

    private static bool StillInChain()
    {
        try
        {
            IList list = ChainOf(_voice);
            // A voice with no readable chain, as after AddPostProcessor, counts as hooked;
            // otherwise Frame would hook it again every half second.
            if (list == null) return true;
            foreach (object item in list) if (item == _tap) return true;
            return false;
        }
        catch (Exception) { return true; }   // unknown: do not hook twice
    }

    private static void Unhook()
    {
        if (_voice != null && _tap != null)
        {
            try { lock (_voice.disposeLock ?? _voice) { ChainOf(_voice)?.Remove(_tap); } } catch (Exception) { }
        }
        try { _tap?.Dispose(); } catch (Exception) { }
        _tap = null; _voice = null; _chat = null;
    }

    // ---- the game's own filter -------------------------------------------------------------------

    /// <summary>Keep the game's own noise filter off while ours filters your voice, and put back
    /// what it was otherwise.</summary>
    private static void FitGameFilter()
    {
        try
        {
            // Before anything is hooked the current chat is used, so setting changes still reach
            // the game's filter.
            PlayerVoiceChat chat = _chat ?? PlayerVoiceChat.instance;
            if (chat == null || !OwnChat(chat)) return;
            WebRtcAudioDsp dsp = chat.webRtcAudioDsp;
            if (dsp == null) dsp = chat.GetComponent<WebRtcAudioDsp>();
            if (dsp == null) return;
            // The game filter's own setting is captured only once per DSP instance, so our later
            // switching-off is never mistaken for the player's choice.
            if (dsp != _dsp || !_dspKnown)
            {
                _dsp = dsp; _dspHadNoiseFilter = dsp.NoiseSuppression; _dspKnown = true;
            }
            // Strength 0 counts as off, so the game's filter is then put back.
            bool meOn = Active && Opt.Me.HushStrength.Value > 0 && _mine != null && _tap != null;
            if (meOn)
            {
                if (dsp.NoiseSuppression) dsp.NoiseSuppression = false;
            }
            else if (dsp.NoiseSuppression != _dspHadNoiseFilter)
                dsp.NoiseSuppression = _dspHadNoiseFilter;
        }
        catch (Exception) { }
    }

    // ---- the game's microphone test (in its settings screen) ------------------------------------

    private static void AfterTestRead(MenuSliderMicrophone __instance)
    {
        try
        {
            if (__instance == null || PlayerVoiceChat.instance != null) return;   // a lobby's own voice chat is filtered elsewhere
            if (!EnsureMade()) return;

            AudioClip clip = __instance.microphoneClip;
            string device = __instance.currentDeviceName;
            if (clip == null || string.IsNullOrEmpty(device) || !Microphone.IsRecording(device)) return;
            _testSeenAt = Time.unscaledTime;

            int total = clip.samples;
            int lanes = Math.Max(1, clip.channels);
            // A clip reporting a rate below 8000 is treated as 8000.
            int hz = Math.Max(8000, clip.frequency);
            int head = Microphone.GetPosition(device);
            if (head < 0 || total <= 0) return;            // no samples recorded yet

            // A new clip starts reading at the current head, so older recording is skipped, and
            // the filter starts over for it.
            if (_testClip != clip) { _testClip = clip; _testRead = head; _test.Forget(); return; }   // fresh clip: nothing to catch up on

            int frames = head - _testRead;
            // Example: a 48000-frame clip read up to 47000 with the head now at 1000 gives -46000
            // + 48000 = 2000 new frames.
            if (frames < 0) frames += total;                               // the microphone wrapped round
            if (frames <= 0 || frames > total) return;                     // nothing new
            int values = frames * lanes;
            // Grows to twice what is needed, at least 4096, so steady reads stop reallocating.
            // Example: 6000 values gives a 12000-value buffer.
            if (_testBuffer.Length < values) _testBuffer = new float[Math.Max(values * 2, 4096)];
            // On a failed read _testRead is left as it was, so the next call asks for the same
            // frames again.
            if (!clip.GetData(_testBuffer, _testRead)) return;
            _testRead = head;

            _test.Filter(_testBuffer, values, hz, lanes);
            if (_echo.Playing) _echo.Feed(_testBuffer, values, lanes, hz);
            if (_test.Running)
            {
                // the game's level meter shows what the filter kept
                __instance.micLevel = Mathf.Clamp01(_test.Snapshot().After * __instance.micGain);
            }
        }
        catch (Exception) { }
    }

    private static void AfterTestStopped()
    {
        // The next read sees a new clip and starts from its head.
        _testClip = null; _testRead = 0;
    }

    // ---- the per-frame check --------------------------------------------------------------------

    private static bool TestRecent => _testClip != null && Time.unscaledTime - _testSeenAt < 0.5f;   // the game's microphone test ran just now

    private static void Frame()
    {
        try
        {
            if (Opt.Me.Hush == null || !EnsureMade()) return;

            PlayTest();

            float now = Time.unscaledTime;
            // Playback is serviced every frame. The chain check only runs every half second.
            if (now < _nextLook) return;
            _nextLook = now + 0.5f;

            PlayerVoiceChat chat = PlayerVoiceChat.instance;
            if (chat == null)
            {
                // Leaving the lobby drops the hook, so a later voice is hooked fresh.
                if (_voice != null || _chat != null) Unhook();
                return;
            }
            if (!OwnChat(chat)) return;
            LocalVoice voice = VoiceOf(chat);
            if (voice == null) return;
            // Hooks again when the chat or voice changed or our step fell out of the chain.
            // Otherwise it only re-checks the game filter.
            if (_chat != chat || _voice != voice || _tap == null || !StillInChain()) Hook(chat, voice);
            else FitGameFilter();
        }
        catch (Exception) { }
    }

    // ---- playing the filtered microphone back -----------------------------------------------------

    private static void PlayTest()
    {
        if (!_echo.Playing)
        {
            // Volume goes to 0 as well, so a later Play starts silent until the volume is set
            // again below.
            if (_speaker != null && _speaker.isPlaying) { _speaker.Stop(); _speaker.volume = 0f; }
            return;
        }

        int rate = _echo.Rate > 0 ? _echo.Rate : FallbackRate;

        if (_speaker == null)
        {
            if (_holder == null) { _holder = new GameObject("All In One Host mic test"); Object.DontDestroyOnLoad(_holder); }
            _speaker = _holder.AddComponent<AudioSource>();
            _speaker.playOnAwake = false;
            _speaker.loop = true;
            _speaker.spatialBlend = 0f;                      // flat sound, not placed in the room
            _speaker.bypassEffects = true; _speaker.bypassListenerEffects = true; _speaker.bypassReverbZones = true;
            _speaker.priority = 0;
        }

        // The clip is rebuilt when the playback rate changes. The old clip is destroyed so it does
        // not pile up.
        if (_speakerClip == null || _speakerRate != rate)
        {
            if (_speaker.isPlaying) _speaker.Stop();
            if (_speakerClip != null) Object.Destroy(_speakerClip);
            _speakerRate = rate;
            // a streamed clip: Unity asks the loop for samples as it plays
            _speakerClip = AudioClip.Create("All In One Host mic test", rate, 1, rate, true, _echo.Drain);
            _speaker.clip = _speakerClip;
        }

        _speaker.volume = 0.85f;
        if (!_speaker.isPlaying) _speaker.Play();
    }

    // ---- status and levels ----------------------------------------------------------------------

    /// <summary>A short translated line on what the filter is doing.</summary>
    internal static string StatusLine()
    {
        if (OtherFilterLoaded) return Ui.Tr.T("Another noise suppression mod is loaded: that mod filters your voice now. Remove it from the profile to use this one.");
        if (_broken) return Ui.Tr.T("The noise filter could not start (see the log, [voice]).");
        if (!Opt.Me.Hush.Value) return Ui.Tr.T("Off: your voice goes out unfiltered.");
        if (_tap != null) return Ui.Tr.T("Filtering your microphone now.");
        if (TestRecent) return Ui.Tr.T("Filtering the microphone test in the game's settings.");
        return Ui.Tr.T("On: starts as soon as your microphone is used in a lobby.");
    }

    /// <summary>The levels of the filter in use: your voice's while it is hooked, otherwise the
    /// microphone test's while that runs. False until anything was filtered.</summary>
    internal static bool Meter(out float before, out float after, out float talking, out float removedDb)
    {
        before = after = talking = removedDb = 0f;
        if (!_made) return false;
        // Your voice's levels while it is hooked, the test's while the test ran in the last half
        // second, else your voice's.
        Denoiser.Levels snap = (_tap != null ? _mine : TestRecent ? _test : _mine).Snapshot();
        before = snap.Before;
        after = snap.After;
        talking = snap.Talking;
        removedDb = snap.RemovedDb;
        // No samples filtered yet means no levels to show.
        return snap.Samples > 0L;
    }

    // ---- the filter step in the voice chain -------------------------------------------------------

    private sealed class Tap : IProcessor<short>, IProcessor<float>, IDisposable
    {
        private readonly int _hz;
        private readonly int _lanes;
        private bool _closed;
        private bool _complained;

        internal Tap(int hz, int lanes)
        {
            _hz = hz > 0 ? hz : FallbackRate;
            _lanes = lanes > 0 ? lanes : 1;
        }

        public short[] Process(short[] pcm)
        {
            // Empty, missing or closed buffers pass through untouched.
            if (_closed || pcm == null || pcm.Length == 0) return pcm;
            try
            {
                _mine.Filter(pcm, _hz, _lanes);
                if (_echo.Playing) _echo.Feed(pcm, _lanes, _hz);
            }
            catch (Exception ex) { Complain(ex); }
            // The buffer is filtered in place and always returned. On a failure the voice goes out
            // as it came in.
            return pcm;
        }

        public float[] Process(float[] pcm)
        {
            if (_closed || pcm == null || pcm.Length == 0) return pcm;
            try
            {
                _mine.Filter(pcm, pcm.Length, _hz, _lanes);
                if (_echo.Playing) _echo.Feed(pcm, pcm.Length, _lanes, _hz);
            }
            catch (Exception ex) { Complain(ex); }
            return pcm;
        }

        private void Complain(Exception ex)
        {
            // One warning per step, so a failure on every block does not flood the log.
            if (_complained) return;
            _complained = true;
            HostPlugin.Journal.LogWarning("[voice] the filter failed; the voice goes out unfiltered: " + ex.Message);
        }

        /// <summary>
        /// Only marks the step closed. A chain still holding it passes audio through unchanged.
        /// </summary>
        public void Dispose() => _closed = true;
    }
}
