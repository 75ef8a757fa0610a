// AllInOneHost — each played voice has its own volume knob, a mute and a noise filter.
//   Every other player's voice is played on THIS machine at 0 – 200 percent (100 = the game's own level).
//   Separately that player can be silenced, or have a noise filter run over their played voice; the filter
//   is a component on the player's voice object.
// The host's list is saved and put into the room (channel "aio:volumes") for every other AIOH; a guest reads
//   it and lays its own corrections on top. Corrections are reapplied every quarter second. A player that is
//   no longer corrected goes back to the game's own microphone setting for them, and the filter is switched off.
// A loudness reading per player is kept for the panel while it is wanted.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using AllInOneHost.Game;
using AllInOneHost.Net;
using Photon.Voice.Unity;
using UnityEngine;
namespace AllInOneHost.Features
{
    internal static class Voices
    {
        internal const int Bars = 28;

        internal sealed class Loudness
        {
            internal float Level, Peak, LoudFor;
            internal bool Talking;
            internal string Name = string.Empty;
        }

        private static string _shown;
        private static float _lookAt, _playAt, _showAt;
        private static bool _micToldOnce;
        private static float _micLookAt;

        internal static void Attach()
        {
            // The saved lists are loaded before the first frame, so corrections hold from the
            // first pass in a room.
            ReadInto(Opt.Team.VolumeHost.Value, HostList);
            ReadInto(Opt.Team.VolumeGuest.Value, OwnList);
            Hub.Join("Voice moderation", Frame);
        }

        // The corrections the machine owns: the host's own list when it runs this room, otherwise what it
        // configured and kept on its own.
        private static Dictionary<string, Choice> MyList =>
            World.Host ? HostList : OwnList;

        // This player's correction in the list this machine owns; null when there is none.
        internal static Choice Of(string steamId)
        {
            return string.IsNullOrEmpty(steamId) ? null
                : MyList.TryGetValue(steamId, out var own) ? own : null;
        }

        // What the room owner told us about this player. Null on the host's own PC, and whenever nobody told us.
        internal static Choice HostSet(string steamId)
        {
            // On the host's PC HostSet is null, since there the host's list is the PC's own list.
            return World.Host || string.IsNullOrEmpty(steamId) ? null
                : FromHost.TryGetValue(steamId, out var told) ? told : null;
        }

        private static readonly Dictionary<string, Choice> HostList = new Dictionary<string, Choice>();
        private static readonly Dictionary<string, Choice> FromHost = new Dictionary<string, Choice>();
        private static readonly Dictionary<string, Choice> OwnList = new Dictionary<string, Choice>();

        // What this machine has to play for one player — the host's list on the host's own PC, otherwise what
        // the host told every PC combined with this PC's own correction: the percentage is this PC's own, and
        // the player is muted or filtered if either list says so. Null when no correction is in force.
        private static Choice Heard(string steamId)
        {
            if (World.Host) return HostList.TryGetValue(steamId, out var own) ? own : null;
            FromHost.TryGetValue(steamId, out var told);
            OwnList.TryGetValue(steamId, out var mine);
            // With only one list in force that list is used whole. With both, this PC's percentage
            // wins, and a mute or filter from either list holds. For example, the host says 150 %
            // muted and this PC says 80 % filtered, so the result is 80 %, muted and filtered.
            if (told == null || mine == null) return mine ?? told;
            return new Choice { Percent = mine.Percent, Silenced = mine.Silenced || told.Silenced, Cleaned = mine.Cleaned || told.Cleaned };
        }

        /// <summary>Sets how loud this player is played, whether they are muted, and whether their voice comes
        /// through noise-filtered. On the host the list is saved and sent to every other AIOH; on a guest it is
        /// saved for this PC only. The change is applied at the next frame.</summary>
        internal static void Set(string steamId, int percent, bool silenced, bool cleaned, string who, bool dragging = false)
        {
            if (string.IsNullOrEmpty(steamId)) return;
            // Decided once for the whole command: the status line must not change meaning halfway through it.
            bool forEveryone = World.Host;
            Dictionary<string, Choice> mine = MyList;
            var fresh = new Choice
            {
                Percent = Mathf.Clamp(percent, 0, 200),
                Silenced = silenced,
                Cleaned = cleaned
            };
            // A correction equal to the defaults is dropped from the list. This keeps the saved
            // text short and lets the next pass give the game's own volume back.
            if (fresh.Plain) mine.Remove(steamId);
            else mine[steamId] = fresh;
            // A zero time forces the next frame to apply the change.
            _playAt = 0f;
            if (dragging) return;                                             // the bar keeps moving — no journal line per pixel
            string line = who + ": " + (silenced ? "muted" : fresh.Percent + " %")
                + (cleaned ? ", noise filter (natural voice)" : string.Empty);
            if (forEveryone)
            {
                Opt.Team.VolumeHost.Value = AsText(HostList);
                _showAt = 0f;                                                 // send the list now, not on the 5 s timer
                HostPlugin.Journal.LogInfo("[voices] " + line + " — for everybody running All In One Host");
            }
            else
            {
                Opt.Team.VolumeGuest.Value = AsText(OwnList);
                HostPlugin.Journal.LogInfo("[voices] " + line + " — on this PC only (guest)");
            }
        }

        private static string AsText(Dictionary<string, Choice> list)
        {
            // Each entry is "id,percent,muted,filtered" and entries are joined by ';'. For
            // example, "a,150,0,1;b,100,1,0". The invariant culture keeps the host and guests
            // agreeing on the digits.
            return string.Join(";", list.Select(pair => string.Format(CultureInfo.InvariantCulture,
                "{0},{1},{2},{3}", pair.Key, pair.Value.Percent,
                pair.Value.Silenced ? 1 : 0, pair.Value.Cleaned ? 1 : 0)).ToArray());
        }

        private static void ReadInto(string text, Dictionary<string, Choice> list)
        {
            // Reading replaces the whole list. Empty text leaves it empty, so a host with no
            // corrections clears every guest's copy of the host list.
            list.Clear();
            if (text == null || text.Length == 0) return;
            foreach (string entry in text.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = entry.Split(',');
                int percent = 100;
                // An entry without exactly four parts or without a readable percentage is skipped.
                // The percentage is clamped to 0–200, as in Set.
                if (parts.Length == 4 && parts[0].Length > 0
                    && int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out percent))
                    list[parts[0]] = new Choice
                    {
                        Percent = Mathf.Clamp(percent, 0, 200), Silenced = parts[2] == "1", Cleaned = parts[3] == "1"
                    };
            }
        }

        /// <summary>One player's played-level correction: how many percent their voice is played at (100 = the
        /// plain game mix, 200 = twice it), whether the noise filter runs over their voice, and whether they are
        /// played at all.</summary>
        internal sealed class Choice
        {
            internal int Percent = 100;
            internal bool Silenced, Cleaned;
            internal bool Plain => Percent == 100 && !Silenced && !Cleaned;
        }

        private static void Frame()
        {
            Measure(Time.unscaledDeltaTime);
            if (!Wire.InRoom)
            {
                // After leaving, _shown is cleared so the next room gets the list on the first
                // check.
                if (Touched.Count > 0) GiveAllBack();                     // left the room: the game's own voices back
                FromHost.Clear(); _shown = null; _hostText = string.Empty;
                return;
            }
            float now = Time.unscaledTime;
            if (World.Host) ShowList(now);
            else if (now >= _lookAt)                                      // guests pick up the host's list
            {
                // Guests check the host's list twice a second.
                _lookAt = now + 0.5f;
                string text = Wire.Text(Wire.Boss, "aio:volumes") ?? string.Empty;
                // The host's text is parsed again only when it differs from the last text read.
                if (text != _hostText) { _hostText = text; ReadInto(text, FromHost); }
            }
            if (now >= _playAt) { _playAt = now + 0.25f; PlayAll(); }
            if (!_micToldOnce && now >= _micLookAt)
            {
                _micLookAt = now + 5f;
                TellMicSetup();
            }
        }

        private static string _hostText = string.Empty;

        private static void ShowList(float clock)
        {
            if (clock < _showAt) return;
            _showAt = clock + 5f;
            string text = AsText(HostList);
            // The list is put into the room only when it changed. _shown is kept only after a
            // successful put, so a failed put is tried again 5 s later.
            if (text == _shown) return;
            if (Wire.Put("aio:volumes", text)) _shown = text;
        }

        private static void PlayAll()
        {
            HashSet<string> present = new HashSet<string>();
            foreach (PlayerAvatar avatar in World.Everyone())
            {
                // This PC's own voice is never corrected here.
                if (World.Mine(avatar)) continue;
                string steamId = World.Id(avatar);
                PlayerVoiceChat voice = avatar.voiceChat;
                if (string.IsNullOrEmpty(steamId) || voice == null) continue;
                present.Add(steamId);
                var choice = Heard(steamId);
                var cleaner = voice.GetComponent<VoiceCleaner>();
                if (choice == null)
                {
                    // Only players this block itself corrected get their volume put back.
                    if (cleaner != null && cleaner.enabled) cleaner.enabled = false;
                    // Remove both tests and clears the mark, so a player's volume is given back
                    // once only.
                    if (Touched.Remove(steamId))
                    {
                        GiveBack(voice, steamId);
                        LastSaid.Remove(steamId);   // the next correction starts a fresh status line
                        HostPlugin.Journal.LogInfo("[voices] here: " + World.Name(avatar) + " is back at this PC's own volume ("
                            + voice.voiceGain.ToString("0.00", CultureInfo.InvariantCulture) + ")");
                    }
                    continue;
                }
                // 100 % is the game's default gain of 0.5, 200 % the full 1.0.
                float want = choice.Silenced ? 0f : choice.Percent / 200f;
                // The gain is written only when it differs, so the quarter-second pass does not
                // rewrite an unchanged value.
                if (Mathf.Abs(voice.voiceGain - want) > 0.001f) voice.voiceGain = want;
                Touched.Add(steamId);
                // The noise filter runs only for a player that is cleaned and not muted.
                bool clean = choice.Cleaned && !choice.Silenced;
                if (clean)
                {
                    if (cleaner == null) cleaner = voice.gameObject.AddComponent<VoiceCleaner>();
                    if (!cleaner.enabled) cleaner.enabled = true;
                    // Tuning on every pass picks up a changed filter strength within a quarter
                    // second.
                    cleaner.Tune();
                }
                else if (cleaner != null && cleaner.enabled) cleaner.enabled = false;
                string said = (choice.Silenced ? "muted" : choice.Percent + " %") + (clean ? ", filtered" : string.Empty);
                if (!LastSaid.TryGetValue(steamId, out string last) || last != said)
                {
                    LastSaid[steamId] = said;
                    HostPlugin.Journal.LogInfo("[voices] here: " + World.Name(avatar) + " plays at " + said
                        + " (game volume " + voice.voiceGain.ToString("0.00", CultureInfo.InvariantCulture)
                        + (clean ? ", noise filter on this voice" : string.Empty) + ")");
                }
            }
            // Players who left are unmarked. Their avatar is gone, so their volume is not given
            // back.
            Touched.RemoveWhere(steamId => !present.Contains(steamId));
        }

        private static void GiveBack(PlayerVoiceChat voice, string steamId)
        {
            // 0.5 is the game's default gain, which is 100 %. It is used when the game's setting
            // cannot be read.
            float own = 0.5f;
            try { if (GameManager.instance != null) own = GameManager.instance.PlayerMicrophoneSettingGet(steamId); }
            catch (Exception) { own = 0.5f; }
            voice.voiceGain = own;
        }

        private static readonly HashSet<string> Touched = new HashSet<string>();

        // Each corrected voice's last written status line, so a line is only logged when it changes.
        private static readonly Dictionary<string, string> LastSaid = new Dictionary<string, string>();

        private static void GiveAllBack()
        {
            foreach (PlayerAvatar avatar in World.Everyone())
            {
                string steamId = World.Id(avatar);
                PlayerVoiceChat voice = avatar.voiceChat;
                if (voice == null || string.IsNullOrEmpty(steamId) || !Touched.Contains(steamId)) continue;
                GiveBack(voice, steamId);
                var cleaner = voice.GetComponent<VoiceCleaner>();
                if (cleaner != null) cleaner.enabled = false;   // the component stays on the avatar
            }
            Touched.Clear();
        }

        /* Everything from here on is the loudness reading: how loud a voice comes in, how loud it peaked,
         * and for how long it has been above the loud threshold. */

        /// <summary>Each player's loudness reading — updated while the watch option is on, or for one second
        /// after the panel was last open.</summary>
        internal static readonly Dictionary<string, Loudness> Loud = new Dictionary<string, Loudness>();

        /// <summary>When the panel was last open, so that the reading goes on for a moment after it closed.</summary>
        internal static float PanelOpenAt = -10f;

        private static void Measure(float step)
        {
            // The reading runs only while the watch option is on or within a second of the panel
            // being open. The start value of -10 keeps it off at launch.
            if (!(Opt.Team.LoudnessWatch.Value || Time.unscaledTime - PanelOpenAt <= 1f)) return;
            try
            {
                float couldHear = Opt.Team.VoiceLoud.Value, fallback = Opt.Team.VoiceFall.Value;
                foreach (PlayerAvatar avatar in World.Everyone())
                {
                    string steamId = World.Id(avatar);
                    PlayerVoiceChat voice = avatar.voiceChat;
                    if (string.IsNullOrEmpty(steamId) || voice == null) continue;
                    // The level the game itself reports for that person; the plain clip loudness when the
                    // reading without text-to-speech is not available.
                    float raw = voice.clipLoudnessNoTTS;
                    // A negative reading means the no-TTS level is not available.
                    if (raw < 0f) raw = voice.clipLoudness;
                    if (!Loud.TryGetValue(steamId, out Loudness read)) Loud[steamId] = read = new Loudness();
                    read.Name = World.Name(avatar);
                    // The level jumps up at once but falls smoothly. Each frame it closes step ×
                    // 12 of the gap, so at 60 fps (step ≈ 0.0167) it closes a fifth. Any frame of
                    // 1/12 s or longer drops it straight to the new value.
                    read.Level = raw >= read.Level ? raw : Mathf.Lerp(read.Level, raw, Mathf.Clamp01(step * 12f));
                    read.Talking = raw > 0.005f;
                    // The peak sinks by the fallback option per second and never goes below the
                    // current level.
                    read.Peak = Mathf.Max(read.Level, read.Peak - fallback * step);
                    // This counts the seconds the level has stayed above the loud option without a
                    // break, and it returns to 0 on the first frame below it.
                    read.LoudFor = read.Level > couldHear ? read.LoudFor + step : 0f;
                }
            }
            catch (Exception) { }
        }

        /// <summary>Back to now: nothing is loud, no earlier peak is shown.</summary>
        internal static void ClearPeaks()
        {
            foreach (Loudness read in Loud.Values) { read.Peak = 0f; read.LoudFor = 0f; }
        }

        /// <summary>Each player's recent levels in a ring of <see cref="Bars"/> entries, each new one
        /// overwriting the oldest.</summary>
        private static readonly Dictionary<string, float[]> Trail = new Dictionary<string, float[]>();
        private static readonly Dictionary<string, int> TrailAt = new Dictionary<string, int>();
        private static float _trailTaken;

        internal static void TakeTrail()
        {
            float now = Time.unscaledTime;
            // At most one sample is taken per 0.07 s, so the 28 entries cover about 2 s.
            if (now - _trailTaken < 0.07f) return;
            _trailTaken = now;
            foreach (var pair in Loud)
            {
                if (!Trail.TryGetValue(pair.Key, out float[] ring)) { Trail[pair.Key] = ring = new float[Bars]; TrailAt[pair.Key] = 0; }
                int at = TrailAt[pair.Key];
                ring[at] = pair.Value.Level;
                // TrailAt always points at the oldest entry, which is the next one to be
                // overwritten.
                TrailAt[pair.Key] = (at + 1) % Bars;
            }
        }

        /// <summary>One entry of the player's ring, counted from the oldest; 0 when there is no ring yet.</summary>
        internal static float TrailBar(string steamId, int bar)
        {
            return Trail.TryGetValue(steamId ?? string.Empty, out float[] ring)
                  && TrailAt.TryGetValue(steamId, out int at)
                ? ring[(at + bar) % Bars]
                : 0f;
        }

        private static void TellMicSetup()
        {
            try
            {
                PlayerAvatar me = World.Me;
                if (me == null || me.voiceChat == null) return;
                // The flag is set before the processing is read, so the setup is logged once even
                // when there is none. Until the own avatar and its voice exist, this is tried
                // again every 5 s.
                _micToldOnce = true;
                WebRtcAudioDsp dsp = me.voiceChat.webRtcAudioDsp;
                if (dsp == null)
                {
                    HostPlugin.Journal.LogInfo("[voices] own mic: the game runs no echo or noise processing on it");
                    return;
                }
                HostPlugin.Journal.LogInfo(string.Format(CultureInfo.InvariantCulture,
                    "[voices] own mic: processing {0}, supported {1}, echo cancel {2}, noise suppression {3}, auto gain {4}, high pass {5}, bypass {6}",
                    dsp.enabled ? "on" : "off", dsp.IsSupported, dsp.AEC, dsp.NoiseSuppression, dsp.AGC, dsp.HighPass, dsp.Bypass));
            }
            catch (Exception ex)
            {
                _micToldOnce = true;
                HostPlugin.Journal.LogInfo("[voices] own mic: the processing could not be read (" + ex.Message + ")");
            }
        }
    }

    /// <summary>One player's voice noise filter, run on the voice as it is played on this machine. It is
    /// switched on and off from the player's correction and does no work while it is switched off.</summary>
    internal sealed class VoiceCleaner : MonoBehaviour
    {
        private readonly Denoiser _denoiser = new Denoiser();
        /// <summary>
        /// 48000 Hz is used only if the output rate cannot be read.
        /// </summary>
        private int _hz = 48000;

        private void Awake()
        {
            try { _hz = AudioSettings.outputSampleRate; } catch (Exception) { }
        }

        internal void Tune()
        {
            _denoiser.Running = true;
            _denoiser.Natural = true;
            _denoiser.Amount = Hush.Strength;
        }

        private void OnEnable()
        {
            // Earlier state is cleared each time the filter is switched on, so old sound does not
            // carry into the resumed voice.
            try { _denoiser.Forget(); } catch (Exception) { }
        }

        private void OnAudioFilterRead(float[] buffer, int channelCount)
        {
            // Unity's audio thread calls this with interleaved samples. buffer.Length covers all
            // channels, and the filter works in place. A throw is swallowed so that the sound
            // keeps playing.
            try { _denoiser.Filter(buffer, buffer.Length, _hz, channelCount); }
            catch (Exception) { }
        }
    }
}
