/*
 * Removes steady background noise and short clicks from interleaved audio by working on a mono
 * downmix. Filter converts or trims the buffer and, under one lock, passes it to Work. Work
 * averages each frame's channels into a sliding history and runs Block every half-window of
 * frames. Block does a windowed FFT, tracks a noise floor per band, detects speech and clicks,
 * applies a smoothed Wiener-style gain, then runs an inverse FFT with overlap-add. Output lags
 * input because each frame is read from a buffer filled by the previous block. Learned state
 * carries across calls until Wipe runs, which happens on Forget, on a rate change and on resuming
 * after bypass.
 */
using System;
using System.Threading;

namespace AllInOneHost.Features
{
    internal sealed class Denoiser
    {
        /// <summary>
        /// Counts click events, not blocks: it rises once when a click starts, not again while the
        /// three-block click hold runs, and Wipe leaves it as is.
        /// </summary>
        internal int ClicksCaught;
        /// <summary>
        /// Held by both Filter overloads and Forget around every use of the buffers and learned
        /// state.
        /// </summary>
        private readonly object _sync = new object();
        /// <summary>
        /// When false, Work leaves samples untouched and reports the input level as the output
        /// level; switching back on wipes learned state first.
        /// </summary>
        internal volatile bool Running = true;

        // 0..100.
        internal volatile int Amount = 85;

        // Gentler settings that keep the mask from behaving like a noise gate on syllables.
        internal volatile bool Natural = true;

        // FFT state.
        private int _rate, _size, _step, _bands, _fill, _levels;
        /// <summary>
        /// Square-root Hann window applied before the forward and after the inverse transform, so
        /// the combined weighting is a Hann window whose half-overlapped copies sum to one.
        /// </summary>
        private float[] _window = new float[0];
        /// <summary>
        /// Last _size mono samples; Work writes new frames into the upper half and Block shifts
        /// that half down after each block.
        /// </summary>
        private float[] _history = new float[0];
        /// <summary>
        /// Overlap-add accumulator; after each block its first _step samples are complete and move
        /// to _ready.
        /// </summary>
        private float[] _overlap = new float[0];
        /// <summary>
        /// Finished output for the current hop, read one sample per input frame by Work.
        /// </summary>
        private float[] _ready = new float[0];
        /// <summary>
        /// Working spectrum, transformed in place by Transform.
        /// </summary>
        private float[] _real = new float[0];
        private float[] _imag = new float[0];
        /// <summary>
        /// Twiddle factors for angles 2πi/_size with i below _size/2; Transform reads them at
        /// strided indexes in every stage.
        /// </summary>
        private float[] _cosTable = new float[0];
        private float[] _sinTable = new float[0];
        /// <summary>
        /// Bit-reversed index of each position, used to reorder input before the butterflies.
        /// </summary>
        private int[] _swap = new int[0];

        // Learned state that persists across blocks.
        private float[] _smoothed = new float[0];
        /// <summary>
        /// Per-band noise power: it drops at once to the smoothed power and otherwise climbs
        /// slowly.
        /// </summary>
        private float[] _floor = new float[0];
        /// <summary>
        /// Previous block's clean-power estimate per band (gain squared times power), which feeds
        /// the decision-directed prior.
        /// </summary>
        private float[] _estimate = new float[0];
        /// <summary>
        /// Gain per band before smoothing; _gain holds the smoothed gain that is actually applied.
        /// </summary>
        private float[] _rawGain = new float[0];
        private float[] _gain = new float[0];
        /// <summary>
        /// Power of the current block per band, with a tiny offset so logs and ratios never see
        /// zero.
        /// </summary>
        private float[] _energy = new float[0];
        /// <summary>
        /// False until the first block after a wipe copies its power into _smoothed and _floor.
        /// </summary>
        private bool _seeded;
        /// <summary>
        /// Records whether the previous call processed audio, so resuming after bypass triggers a
        /// wipe.
        /// </summary>
        private bool _wasRunning;

        /// <summary>
        /// _talk is the speech likelihood with fast attack and slow release; _clickBase is the
        /// running typical transient flux that a click must exceed.
        /// </summary>
        private float _talk, _clickBase;
        /// <summary>
        /// Per-block multipliers for noise-floor growth while quiet and while speech is held.
        /// </summary>
        private float _climbQuiet, _climbTalk;
        private float _cutMean;
        /// <summary>
        /// Blocks left in the speech hold and in the click hold.
        /// </summary>
        private int _talkHold, _clickHold;
        /// <summary>
        /// Blocks since the last wipe, and blocks within the current speech hold.
        /// </summary>
        private int _blocks, _talkBlocks;

        // Scratch and metering.
        private float[] _scratch = new float[0];
        /// <summary>
        /// Meter values written at the end of each Work call.
        /// </summary>
        private volatile float _lastIn, _lastOut, _lastTalk, _lastCut;
        /// <summary>
        /// Total frames seen, bypassed ones included; updated with Interlocked.
        /// </summary>
        private long _samples;

        /// <summary>
        /// Meter readings: input and output RMS, smoothed speech likelihood, mean dB removed and
        /// frames processed.
        /// </summary>
        internal struct Levels
        {
            internal float Before;
            internal float After;
            internal float Talking;
            internal float RemovedDb;
            internal long Samples;
        }

        /// <summary>
        /// Reads without _sync, so values may come from different calls; Interlocked.Read keeps the
        /// 64-bit count whole.
        /// </summary>
        internal Levels Snapshot()
        {
            return new Levels
            {
                Before = _lastIn,
                After = _lastOut,
                Talking = _lastTalk,
                RemovedDb = _lastCut,
                Samples = Interlocked.Read(ref _samples),
            };
        }

        // Start fresh so nothing is carried over, held, or stitched across a gap.
        internal void Forget()
        {
            // Skipped before the first Prepare, while _size is zero and the arrays are empty.
            lock (_sync) { if (_size > 0) Wipe(); }
        }

        /// <summary>
        /// Scales 16-bit samples to -1..1 in a reused scratch buffer, processes them, then scales
        /// back, clamping to the short range and truncating toward zero.
        /// </summary>
        internal void Filter(short[] pcm, int hz, int channels)
        {
            if (pcm == null || pcm.Length == 0) return;
            int count = pcm.Length;
            lock (_sync)
            {
                if (_scratch.Length < count) _scratch = new float[count];
                for (int i = 0; i < count; i++) _scratch[i] = pcm[i] / 32768f;
                Work(_scratch, count, hz, channels);
                for (int i = 0; i < count; i++)
                {
                    float v = _scratch[i] * 32768f;
                    int s = v > 32767f ? 32767 : v < -32768f ? -32768 : (int)v;
                    pcm[i] = (short)s;
                }
            }
        }

        /// <summary>
        /// Processes in place; count is cut to the array length.
        /// </summary>
        internal void Filter(float[] samples, int count, int hz, int channels)
        {
            if (samples == null || count <= 0) return;
            if (count > samples.Length) count = samples.Length;
            lock (_sync) Work(samples, count, hz, channels);
        }

        /// <summary>
        /// Root mean square over the first count values; callers pass a positive count.
        /// </summary>
        private static float Rms(float[] data, int count)
        {
            double sum = 0;
            for (int i = 0; i < count; i++) sum += data[i] * data[i];
            return (float)Math.Sqrt(sum / count);
        }

        private void Work(float[] data, int count, int hz, int channels)
        {
            // A channel count below one is treated as mono.
            channels = Math.Max(1, channels);
            // Rates below 8000 Hz, zero and negative included, count as 48000 Hz.
            if (hz < 8000) hz = 48000;
            // A rate change rebuilds the FFT and wipes learned state.
            if (_size == 0 || hz != _rate) Prepare(hz);

            float rms = Rms(data, count);
            // Bypass: samples pass through untouched and both meters show the input level.
            if (!Running || Amount <= 0)
            {
                _wasRunning = false;
                _lastIn = rms;
                _lastOut = rms;
                _lastTalk = 0f;
                _lastCut = 0f;
                Interlocked.Add(ref _samples, count / channels);
                return;
            }
            if (!_wasRunning)
            {
                // Reset on resume so a gap is not stitched onto what was being learned.
                Wipe();
                _wasRunning = true;
            }

            // Trailing samples that do not fill a whole frame are left untouched.
            int frames = count / channels;
            for (int f = 0; f < frames; f++)
            {
                int idx = f * channels;
                float mono = 0f;
                for (int c = 0; c < channels; c++) mono += data[idx + c];
                mono /= channels;

                // The new sample enters the upper half of the history while the output comes from
                // the previous block, so after a wipe the first _step outputs are silence.
                _history[_step + _fill] = mono;
                float output = _ready[_fill];
                _fill++;
                // A full hop runs Block, which consumes the history and refills _ready for the
                // next hop.
                if (_fill == _step) { Block(); _fill = 0; }

                if (output > 1f) output = 1f; else if (output < -1f) output = -1f;
                // Every channel receives the same processed mono value.
                for (int c = 0; c < channels; c++) data[idx + c] = output;
            }

            _lastIn = rms;
            _lastOut = Rms(data, count);
            _lastTalk = _talk;
            _lastCut = _cutMean;
            Interlocked.Add(ref _samples, frames);
        }

        private void Prepare(int hz)
        {
            _rate = hz;
            // Window size is 1024 from 32 kHz, 512 from 16 kHz, else 256; the hop is half of it,
            // giving _step + 1 bands from DC to Nyquist.
            _size = hz >= 32000 ? 1024 : hz >= 16000 ? 512 : 256;
            _step = _size / 2;
            _bands = _step + 1;
            _levels = 0;
            while ((1 << _levels) < _size) _levels++;

            _window = new float[_size];
            // sqrt(0.5 - 0.5cos) is the square root of a periodic Hann window.
            for (int i = 0; i < _size; i++)
                _window[i] = (float)Math.Sqrt(0.5 - 0.5 * Math.Cos(2.0 * Math.PI * i / _size));

            _cosTable = new float[_step];
            _sinTable = new float[_step];
            for (int i = 0; i < _step; i++)
            {
                double phase = 2.0 * Math.PI * i / _size;
                _cosTable[i] = (float)Math.Cos(phase);
                _sinTable[i] = (float)Math.Sin(phase);
            }

            _swap = new int[_size];
            for (int i = 0; i < _size; i++)
            {
                int reversed = 0, j = i;
                // Reverses the low _levels bits; with 1024 points, index 1 maps to 512.
                for (int b = 0; b < _levels; b++) { reversed = (reversed << 1) | (j & 1); j >>= 1; }
                _swap[i] = reversed;
            }

            _history = new float[_size];
            _overlap = new float[_size];
            _ready = new float[_step];
            _real = new float[_size];
            _imag = new float[_size];
            _smoothed = new float[_bands];
            _floor = new float[_bands];
            _estimate = new float[_bands];
            _rawGain = new float[_bands];
            _gain = new float[_bands];
            _energy = new float[_bands];

            // Blocks per second; 48000 Hz with a 512 hop gives 93.75.
            float perSecond = (float)hz / _step;
            // Floor power may climb 10^0.3 per second (about 3 dB/s) when quiet and about 0.7 dB/s
            // while speech is held; at 93.75 blocks/s the quiet factor is about 1.0074 per block.
            _climbQuiet = (float)Math.Pow(10, 0.3 / perSecond);
            _climbTalk = (float)Math.Pow(10, 0.06999999999999999 / perSecond);
            Wipe();
        }

        /// <summary>
        /// Resets streaming buffers and all learned state but keeps sizes and tables; gains restart
        /// at one, so the first block's time smoothing starts from no attenuation.
        /// </summary>
        private void Wipe()
        {
            Array.Clear(_history, 0, _size);
            Array.Clear(_overlap, 0, _size);
            Array.Clear(_ready, 0, _step);
            Array.Clear(_smoothed, 0, _bands);
            Array.Clear(_floor, 0, _bands);
            Array.Clear(_estimate, 0, _bands);
            for (int i = 0; i < _bands; i++) { _rawGain[i] = 1f; _gain[i] = 1f; }
            _fill = 0;
            _seeded = false;
            _talk = 0f;
            _clickBase = 0f;
            _talkHold = 0;
            _clickHold = 0;
            _blocks = 0;
            _talkBlocks = 0;
            _cutMean = 0f;
        }

        private int BandOf(float hz)
        {
            // Rounds to the nearest band; 1000 Hz at 48000 Hz with size 1024 gives 21.83, so band
            // 21.
            int b = (int)(hz * _size / _rate + 0.5f);
            return Math.Max(0, Math.Min(_bands - 1, b));
        }

        private void Block()
        {
            int n = _size;
            // Windows the whole history, both the older and the newest half.
            for (int i = 0; i < n; i++) { _real[i] = _history[i] * _window[i]; _imag[i] = 0f; }
            Transform(false);

            float intensity = Math.Max(0f, Math.Min(1f, Amount / 100f));
            bool natural = Natural;
            // Deepest cut is 6 dB plus 30 dB times intensity. At Amount 85 that is 31.5 dB, a gain
            // of about 0.027, and the noise overestimate reinforce is 2.775.
            float fullCut = (float)Math.Pow(10, -(6.0 + 30.0 * intensity) / 20.0);
            float reinforce = 1.5f * (1f + intensity);

            for (int i = 0; i < _bands; i++)
                _energy[i] = _real[i] * _real[i] + _imag[i] * _imag[i] + 1e-14f;

            // The first block after a wipe seeds the floor with its own power rather than zero.
            if (!_seeded)
            {
                for (int i = 0; i < _bands; i++)
                {
                    _smoothed[i] = _energy[i];
                    _floor[i] = _energy[i];
                    _estimate[i] = 0f;
                }
                _seeded = true;
            }

            // A floor that climbed fast while voice is present would count the word as noise.
            float climb = _talkHold > 0 ? _climbTalk : _climbQuiet;
            for (int i = 0; i < _bands; i++)
            {
                // Power is smoothed with 0.75 memory; the floor follows it down at once and
                // otherwise rises by the climb factor.
                _smoothed[i] = 0.75f * _smoothed[i] + 0.25f * _energy[i];
                if (_smoothed[i] < _floor[i]) _floor[i] = _smoothed[i];
                else _floor[i] *= climb;
                // During the first 48 blocks a floor below half the smoothed power is pulled a
                // tenth of the way toward it, so a quiet first block does not pin it low.
                if (_blocks < 48 && _floor[i] < _smoothed[i] * 0.5f)
                    _floor[i] = 0.9f * _floor[i] + 0.1f * _smoothed[i] * 0.5f;
            }
            _blocks++;

            int lowB = BandOf(250f), highB = BandOf(3800f);
            double voiced = 0, silence = 0;
            // Speech band is 250 to 3800 Hz, with the floor scaled by 1.5 before comparing.
            for (int i = lowB; i <= highB; i++) { voiced += _energy[i]; silence += _floor[i] * 1.5f; }
            float snr = (float)(10 * Math.Log10((voiced + 1e-12) / (silence + 1e-12)));
            // Logistic curve centred on 6 dB SNR: 6 dB gives 0.5, 10 dB about 0.9, 2 dB about 0.1.
            float talkRaw = 1f / (1f + (float)Math.Exp(-(snr - 6f) / 1.8f));

            int peakLow = BandOf(1000f), peakHigh = BandOf(Math.Min(10000f, _rate * 0.45f));
            double peakEnergy = 0, spectral = 0; int peakCount = 0;
            for (int i = peakLow; i <= peakHigh; i++)
            {
                peakEnergy += _energy[i];
                spectral += Math.Log(_energy[i]);
                peakCount++;
            }
            // Geometric over arithmetic mean power from 1 kHz to 10 kHz, or to 45% of the rate if
            // lower. It is near 1 for a flat broadband spectrum and near 0 for tonal content.
            float contrast = peakCount > 0 && peakEnergy > 0
                ? (float)(Math.Exp(spectral / peakCount) / (peakEnergy / peakCount))
                : 0f;

            // Largest summed squared sample-to-sample difference over the four quarters of the
            // newest hop; indexes start at _step, so s - 1 stays in range.
            int qrt = _step / 4;
            float peakFlux = 0f;
            for (int q = 0; q < 4; q++)
            {
                double qf = 0; int qs = _step + q * qrt;
                for (int s = qs; s < qs + qrt; s++)
                {
                    float d = _history[s] - _history[s - 1];
                    qf += d * d;
                }
                if (qf > peakFlux) peakFlux = (float)qf;
            }
            float ratio = peakFlux / (_clickBase + 1e-12f);
            // A click needs at least five blocks since the wipe and Amount of 30 or more. It also
            // needs no established speech hold, flux above the baseline by 10x (natural) or 6x,
            // and a flat enough spectrum.
            bool clickFrame = _blocks > 4 && intensity >= 0.3f &&
                              (_talkHold <= 0 || _talkBlocks <= 1) &&
                              ratio > (natural ? 10f : 6f) && contrast > (natural ? 0.35f : 0.28f);
            // The baseline starts from the first block, then tracks only blocks that are neither
            // clicks nor in a click hold, so clicks do not raise it.
            if (_blocks <= 1) _clickBase = peakFlux;
            else if (!clickFrame && _clickHold == 0) _clickBase = 0.9f * _clickBase + 0.1f * peakFlux;
            if (clickFrame)
            {
                // Counted once per event; the hold keeps the next blocks gated, and speech
                // detection is suppressed for this block.
                if (_clickHold == 0) ClicksCaught++;
                _clickHold = 3;
                talkRaw = 0f;
            }

            // Fast attack, slow release on the speech likelihood.
            _talk = talkRaw > _talk ? 0.5f * _talk + 0.5f * talkRaw : 0.85f * _talk + 0.15f * talkRaw;
            if (talkRaw > 0.6f)
            {
                // A new hold restarts the block count. The hold lasts 0.35 s (natural) or 0.12 s,
                // for example 32 blocks at 48000 Hz with a 512 hop in natural mode.
                if (_talkHold <= 0) _talkBlocks = 0;
                _talkBlocks++;
                _talkHold = (int)((natural ? 0.35f : 0.12f) * _rate / _step);
            }
            else if (_talkHold > 0) { _talkHold--; _talkBlocks++; }

            int voiceLow = BandOf(80f), voiceHigh = BandOf(5000f), crackleFrom = BandOf(300f);
            // In natural mode, speech bands during a hold stop at min(0.35, four times the full
            // cut); at Amount 85 that is 0.106, about -19.5 dB.
            float floorGain = natural ? Math.Min(0.35f, fullCut * 4f) : fullCut;
            float smoothing = natural ? 0.78f : 0.55f;

            for (int i = 0; i < _bands; i++)
            {
                float noise = _floor[i] * reinforce + 1e-14f;
                float context = _energy[i] / noise;
                // Decision-directed prior SNR: mostly the previous clean estimate over noise plus
                // a little current excess. The floor of 0.003 keeps gain above zero, and
                // prior/(1+prior) is a Wiener gain, so a prior of 1 gives 0.5.
                float prior = 0.92f * (_estimate[i] / noise) + 0.08f * Math.Max(context - 1f, 0f);
                if (prior < 0.003f) prior = 0.003f;
                float gain = prior / (1f + prior);
                bool voiceness = _talkHold > 0 && i >= voiceLow && i <= voiceHigh;
                // Square root softens cuts on speech bands during a hold, so 0.25 becomes 0.5.
                if (voiceness && natural) gain = (float)Math.Sqrt(gain);

                float depth = voiceness ? floorGain : fullCut;
                if (gain < depth) gain = depth;
                // During a click hold, bands from 300 Hz up are pushed down to the full cut.
                if (_clickHold > 0 && i >= crackleFrom && gain > fullCut) gain = fullCut;

                _estimate[i] = gain * gain * _energy[i];
                _rawGain[i] = gain;
            }
            // Counted down per block, so a click affects itself and the two blocks after it.
            if (_clickHold > 0) _clickHold--;

            double energySum = 0, spectralEnergy = 0;
            for (int i = 0; i < _bands; i++)
            {
                // Three-tap 0.25/0.5/0.25 smoothing across neighbouring bands, repeating the edge
                // band.
                float low = _rawGain[i > 0 ? i - 1 : 0];
                float high = _rawGain[i < _bands - 1 ? i + 1 : i];
                float gain = 0.25f * low + 0.5f * _rawGain[i] + 0.25f * high;
                float prev = _gain[i];
                // Gains rise quickly, moving 70% toward the new value, and fall at the mode's
                // smoothing rate.
                gain = gain > prev ? 0.3f * prev + 0.7f * gain : smoothing * prev + (1f - smoothing) * gain;
                _gain[i] = gain;
                energySum += _energy[i];
                spectralEnergy += gain * gain * _energy[i];
            }
            // Compares total power with power after gains; gains that keep a tenth of the power
            // give 10 dB.
            float removed = (float)(10 * Math.Log10((energySum + 1e-12) / (spectralEnergy + 1e-12)));
            _cutMean = 0.9f * _cutMean + 0.1f * removed;

            // Mirrored and overlapped.
            int half = n / 2;
            // DC and Nyquist bins are scaled once; every other band scales its bin and its mirror
            // n - i, keeping the spectrum conjugate-symmetric so the inverse is real.
            _real[0] *= _gain[0]; _imag[0] *= _gain[0];
            _real[half] *= _gain[half]; _imag[half] *= _gain[half];
            for (int i = 1; i < half; i++)
            {
                float g = _gain[i];
                _real[i] *= g; _imag[i] *= g;
                _real[n - i] *= g; _imag[n - i] *= g;
            }

            Transform(true);
            // Synthesis window then overlap-add; the first hop is now complete and goes to _ready,
            // the rest shifts down and the tail is cleared for the next block.
            for (int i = 0; i < n; i++) _overlap[i] += _real[i] * _window[i];
            Array.Copy(_overlap, 0, _ready, 0, _step);
            Array.Copy(_overlap, _step, _overlap, 0, n - _step);
            Array.Clear(_overlap, n - _step, _step);
            // The newest hop becomes the older half, making room for the next hop.
            Array.Copy(_history, _step, _history, 0, n - _step);
        }

        /// <summary>
        /// In-place iterative radix-2 FFT: bit-reversal reorder, then butterflies of doubling width
        /// using twiddle index i times n/width. Forward uses e^-iθ; inverse uses e^+iθ and divides
        /// by n.
        /// </summary>
        private void Transform(bool back)
        {
            int n = _size;
            for (int i = 0; i < n; i++)
            {
                int j = _swap[i];
                // Swapping only when j > i exchanges each pair once.
                if (j > i) { float tr = _real[i]; _real[i] = _real[j]; _real[j] = tr; float ti = _imag[i]; _imag[i] = _imag[j]; _imag[j] = ti; }
            }

            for (int width = 2; width <= n; width <<= 1)
            {
                int half = width >> 1, stride = n / width;
                for (int b = 0; b < n; b += width)
                {
                    for (int i = 0; i < half; i++)
                    {
                        float c = _cosTable[i * stride];
                        float s = back ? _sinTable[i * stride] : -_sinTable[i * stride];
                        int p = b + i, partner = p + half;
                        float tr = _real[partner] * c - _imag[partner] * s;
                        float ti = _real[partner] * s + _imag[partner] * c;
                        _real[partner] = _real[p] - tr;
                        _imag[partner] = _imag[p] - ti;
                        _real[p] += tr;
                        _imag[p] += ti;
                    }
                }
            }

            if (!back) return;
            float inverse = 1f / n;
            for (int i = 0; i < n; i++) { _real[i] *= inverse; _imag[i] *= inverse; }
        }
    }
}
