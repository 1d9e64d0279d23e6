using System;

namespace Camerium.Media
{
    
    // CPU-side character chain applied to the game audio before it's encoded. The
    // speakers are untouched — this only changes what gets recorded.
    public sealed class AudioFx
    {
        public static readonly AudioFx Clean;
        public float Gain = 1f;
        public float HighpassHz;   // 0 = off
        public float LowpassHz;    // 0 = off
        public float DownsampleHz; // sample-and-hold rate; 0 = off
        /// <summary>
        /// Example: Bits=8 gives 128 levels per unit, a step of 1/128.
        /// </summary>
        public int Bits;           // bit-crush; 0 = off
        public float Hiss;         // white noise amplitude (post, never touched by distort etc.)
        public bool Mono;          // couples L+R (the camcorder mic is mono)
        public float Drive;        // continuous soft-clip amount; 0 = off
        public float Compress;     // hot-signal decay/squash; 0 = off
        public float Warble;       // pitch drift amount for cheap media/tape; 0 = off
    }

    
    // DSP chain for a recording track. Everything is simple one-pole filtering and
    // allocation-free; real-time only works if the whole chain stays this cheap.
    public sealed class AudioFxProcessor
    {
        private readonly int _rate;
        private float _hpL, _hpR, _hpPrevL, _hpPrevR;
        private float _lp1L, _lp1R, _lp2L, _lp2R;
        private float _env;
        private double _holdPos;
        private float _holdL, _holdR;
        private readonly float[] _dl, _dr; // pitch-drift delay line
        private int _dw;
        private double _wPhase, _fPhase;
        /// <summary>
        /// Xorshift needs a nonzero state. The fixed seed makes every processor produce the same
        /// noise sequence.
        /// </summary>
        private uint _rng = 22222u;

        public AudioFxProcessor(int rate)
        {
            _rate = rate;
            // The delay line is 50 ms long, 2400 samples at 48 kHz. The drift delay is (0.012 +
            // Warble·0.0047)·rate and has to stay below that, so Warble must stay under about 8.
            _dl = new float[rate / 20];
            _dr = new float[rate / 20];
        }

        private float Noise()
        {
            // average of three xorshift samples
            float n = 0f;
            for (int j = 0; j < 3; j++)
            {
                _rng ^= _rng << 13;
                _rng ^= _rng >> 17;
                _rng ^= _rng << 5;
                // Each draw lies in [-1, 1). The average of three stays in that range but clusters
                // near zero.
                n += (_rng & 0xFFFF) / 32768f - 1f;
            }
            return n / 3f;
        }

        /// <summary>
        /// buf is interleaved stereo with at least frames·2 values. A null fx leaves it unchanged.
        /// The stage order is deliberate: hiss goes after the crush and the gain goes last.
        /// </summary>
        public void Process(float[] buf, int frames, AudioFx fx)
        {
            if (fx == null)
                return;

            // Example: 300 Hz at 48 kHz gives 1/(1+0.0393), about 0.962.
            float hp = fx.HighpassHz > 0f ? 1f / (1f + 2f * (float)Math.PI * fx.HighpassHz / _rate) : 0f;
            // Two identical one-poles are cascaded below, which gives a steeper roll-off than one.
            float lpA = fx.LowpassHz > 0f ? 1f - (float)Math.Exp(-2.0 * Math.PI * fx.LowpassHz / _rate) : 1f;
            double holdStep = fx.DownsampleHz > 0f ? fx.DownsampleHz / _rate : 1.0;
            float levels = fx.Bits > 0 ? (float)Math.Pow(2.0, fx.Bits - 1) : 0f;
            // Dividing by tanh(Drive) maps a full-scale input of 1 back to 1. For example, Drive=2
            // divides by 0.964.
            float drive = fx.Drive > 0f ? (float)Math.Tanh(fx.Drive) : 1f;
            // ballistics — attack ~3 ms, release ~120 ms
            float att = 1f - (float)Math.Exp(-1.0 / (0.003 * _rate));
            float rel = 1f - (float)Math.Exp(-1.0 / (0.120 * _rate));
            int dlen = _dl.Length;

            for (int i = 0; i < frames; i++)
            {
                float l = buf[i * 2];
                float r = buf[i * 2 + 1];

                if (fx.Mono)
                    l = r = (l + r) * 0.5f;

                // pitch drift: a couple of flutters around a slowly drifting resample rate
                if (fx.Warble > 0f)
                {
                    _dl[_dw] = l;
                    _dr[_dw] = r;
                    _wPhase += 0.6 / _rate;
                    _fPhase += 7.0 / _rate;
                    // Above a Warble of about 2.5 the swing would take the delay below zero, a read
                    // ahead of the write position, so it is held at zero there.
                    double mod = Math.Max(0.0, (0.012 + fx.Warble * (0.004 * Math.Sin(2 * Math.PI * _wPhase)
                                                       + 0.0007 * Math.Sin(2 * Math.PI * _fPhase))) * _rate);
                    // The read position trails the write position by mod samples and wraps around
                    // the ring.
                    double pos = _dw - mod;
                    while (pos < 0) pos += dlen;
                    int ia = (int)pos, ib = (ia + 1) % dlen;
                    float fa = (float)(pos - ia);
                    l = _dl[ia] + (_dl[ib] - _dl[ia]) * fa;
                    r = _dr[ia] + (_dr[ib] - _dr[ia]) * fa;
                    _dw = (_dw + 1) % dlen;
                }

                // one-pole high-pass
                if (fx.HighpassHz > 0f)
                {
                    float hl = hp * (_hpL + l - _hpPrevL);
                    float hr = hp * (_hpR + r - _hpPrevR);
                    _hpPrevL = l;
                    _hpPrevR = r;
                    _hpL = hl;
                    _hpR = hr;
                    l = hl;
                    r = hr;
                }

                // pre-drive roll-off
                if (fx.LowpassHz > 0f)
                {
                    _lp1L += lpA * (l - _lp1L);
                    _lp1R += lpA * (r - _lp1R);
                    _lp2L += lpA * (_lp1L - _lp2L);
                    _lp2R += lpA * (_lp1R - _lp2R);
                    l = _lp2L;
                    r = _lp2R;
                }

                // soft compressor / hot-signal squash with makeup gain
                if (fx.Compress > 0f)
                {
                    float mag = Math.Max(Math.Abs(l), Math.Abs(r));
                    _env += (mag > _env ? att : rel) * (mag - _env);
                    // At Compress=1: threshold 0.08, ratio 12, makeup 3.2. An envelope of 0.5 then
                    // gets gr≈0.186, so the output is about 0.30.
                    float thresh = 0.25f - 0.17f * fx.Compress;
                    float ratio = 2f + 10f * fx.Compress;
                    float gr = _env > thresh ? (float)Math.Pow(thresh / _env, 1.0 - 1.0 / ratio) : 1f;
                    float makeup = 1f + 2.2f * fx.Compress;
                    l *= gr * makeup;
                    r *= gr * makeup;
                }

                // pre-gain drive into the clipper
                if (fx.Drive > 0f)
                {
                    l = (float)Math.Tanh(l * fx.Drive) / drive;
                    r = (float)Math.Tanh(r * fx.Drive) / drive;
                }

                // sample-and-hold (analog downsampling)
                if (fx.DownsampleHz > 0f)
                {
                    _holdPos += holdStep;
                    // Example: DownsampleHz=8000 at 48 kHz gives holdStep 1/6, so each value is
                    // held for 6 samples.
                    if (_holdPos >= 1.0)
                    {
                        _holdPos -= 1.0;
                        _holdL = l;
                        _holdR = r;
                    }
                    l = _holdL;
                    r = _holdR;
                }

                // bit depth
                if (levels > 0f)
                {
                    l = (float)Math.Round(l * levels) / levels;
                    r = (float)Math.Round(r * levels) / levels;
                }

                // noise floor sits on top of the bit-crush — no re-aliasing, no re-squash
                if (fx.Hiss > 0f)
                {
                    float n = Noise() * fx.Hiss;
                    l += n;
                    // In mono, both channels share one noise draw so they stay identical.
                    r += fx.Mono ? n : Noise() * fx.Hiss;
                }

                l *= fx.Gain;
                r *= fx.Gain;

                // never let NaN escape into the encoder or linger in the compressor envelope
                if (float.IsNaN(l) || float.IsNaN(r))
                {
                    l = 0f;
                    r = 0f;
                    // The envelope, filter, hold and delay states are reset too; otherwise a NaN
                    // in any of them would poison every later sample.
                    _env = 0f;
                    _hpL = _hpR = _hpPrevL = _hpPrevR = _lp1L = _lp1R = _lp2L = _lp2R = _holdL = _holdR = 0f;
                    Array.Clear(_dl, 0, dlen);
                    Array.Clear(_dr, 0, dlen);
                }

                buf[i * 2] = l;
                buf[i * 2 + 1] = r;
            }
        }
    }
}
