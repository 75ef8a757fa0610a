/*
 * Holds a mono downmix of incoming audio for later reading. Both Feed overloads average each
 * frame's channels and Put the result into a ring sized to one second at the current rate. Drain,
 * under the same lock, reads samples out in order and pads with silence when the ring is empty.
 * Put caps the backlog at a quarter second by dropping the oldest samples, and a rate change
 * discards everything.
 */
using System;

namespace AllInOneHost.Features
{
    internal sealed class EchoLoop
    {
        internal volatile bool Playing;

        private readonly object _sync = new object();
        private float[] _ring = new float[48000];
        private int _rate = 48000;
        private int _writeAt, _readAt, _held;

        internal int Rate { get { return _rate; } }

        internal void Feed(short[] pcm, int channels, int hz)
        {
            if (pcm == null) return;
            channels = Math.Max(1, channels);
            lock (_sync)
            {
                Retune(hz);
                // A trailing partial frame is skipped.
                for (int i = 0; i + channels <= pcm.Length; i += channels)
                {
                    float mono = 0f;
                    for (int c = 0; c < channels; c++) mono += pcm[i + c];
                    Put((mono / channels) / 32768f);
                }
            }
        }

        internal void Feed(float[] samples, int count, int channels, int hz)
        {
            if (samples == null) return;
            channels = Math.Max(1, channels);
            if (count > samples.Length) count = samples.Length;
            lock (_sync)
            {
                Retune(hz);
                for (int i = 0; i + channels <= count; i += channels)
                {
                    float mono = 0f;
                    for (int c = 0; c < channels; c++) mono += samples[i + c];
                    Put(mono / channels);
                }
            }
        }

        internal void Drain(float[] output)
        {
            if (output == null) return;
            lock (_sync)
            {
                for (int i = 0; i < output.Length; i++)
                {
                    // An empty ring yields silence instead of waiting.
                    if (_held <= 0) { output[i] = 0f; continue; }
                    output[i] = _ring[_readAt];
                    _readAt = (_readAt + 1) % _ring.Length;
                    _held--;
                }
            }
        }

        /// <summary>
        /// Rates below 8000 Hz count as 48000; a new rate allocates a one-second ring and drops
        /// held audio.
        /// </summary>
        private void Retune(int hz)
        {
            if (hz < 8000) hz = 48000;
            if (hz == _rate) return;
            _rate = hz;
            _ring = new float[hz];
            _writeAt = 0;
            _readAt = 0;
            _held = 0;
        }

        private void Put(float sample)
        {
            _ring[_writeAt] = sample;
            _writeAt = (_writeAt + 1) % _ring.Length;
            if (_held < _ring.Length) _held++;
            else _readAt = (_readAt + 1) % _ring.Length;

            // Drops the oldest samples beyond a quarter second, 12000 at 48000 Hz, which bounds
            // how far reads trail writes.
            int cap = _rate / 4;
            while (_held > cap)
            {
                _readAt = (_readAt + 1) % _ring.Length;
                _held--;
            }
        }
    }
}
