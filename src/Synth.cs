/*
 * Generates mono sound effects as float sample arrays at 44.1 kHz, turns them into AudioClips, and
 * reads 16-bit PCM WAV files into clips. Low-level primitives work on plain float arrays, most of
 * them in place: one-pole and biquad filters, noise, envelopes, mixing, resampling, echo,
 * saturation and normalization. The recipes further down chain these primitives into gunshots,
 * explosions, impacts and engine loops. All random draws share one static generator, which the
 * recipes reseed from their seed argument so that a given seed gives the same sound, while nested
 * recipes reseed it partway through. Loop recipes end with MakeLoop, which shortens the buffer by
 * the length of its crossfade.
 */
using System;
using System.IO;
using System.Text;
using UnityEngine;

namespace ModernWarfare
{
    /// <summary>Procedural audio synthesis: primitives, layered weapon sounds, WAV IO, looping transforms.</summary>
    public static class Synth
    {
        public const int SR = 44100;
        /// <summary>
        /// Shared by Noise and Rnd; most recipes replace it with a generator seeded from their
        /// argument so a seed reproduces the same sound.
        /// </summary>
        static System.Random rng = new System.Random(90210);

        /// <summary>
        /// Uniform value in [-1, 1).
        /// </summary>
        static float Rnd() { return (float)(rng.NextDouble() * 2.0 - 1.0); }
        /// <summary>
        /// Converts a duration to a whole sample count, rounding down and never returning less than
        /// 1, so zero or negative durations still give a one-sample buffer; 0.01 s gives 441.
        /// </summary>
        public static int N(float seconds) { return Mathf.Max(1, (int)(seconds * SR)); }

        // ---------- filters (in-place) ----------
        public static void LP(float[] x, float hz)
        {
            float a = Mathf.Exp(-2f * Mathf.PI * hz / SR), s = 0f;
            for (int i = 0; i < x.Length; i++) { s = (1 - a) * x[i] + a * s; x[i] = s; }
        }
        /// <summary>
        /// One-pole high-pass with the same coefficient as LP: it accumulates changes between
        /// successive inputs and lets the sum decay by a, so a constant input dies away.
        /// </summary>
        public static void HP(float[] x, float hz)
        {
            float a = Mathf.Exp(-2f * Mathf.PI * hz / SR), s = 0f, p = 0f;
            for (int i = 0; i < x.Length; i++) { s = a * (s + x[i] - p); p = x[i]; x[i] = s; }
        }
        /// <summary>
        /// Direct-form second-order filter; every coefficient is divided by a0 first so the loop
        /// can treat a0 as 1. History starts at zero on every call, so each call treats the array
        /// as a new signal.
        /// </summary>
        static void Biquad(float[] x, float b0, float b1, float b2, float a0, float a1, float a2)
        {
            float x1 = 0, x2 = 0, y1 = 0, y2 = 0;
            b0 /= a0; b1 /= a0; b2 /= a0; a1 /= a0; a2 /= a0;
            for (int i = 0; i < x.Length; i++)
            {
                float y = b0 * x[i] + b1 * x1 + b2 * x2 - a1 * y1 - a2 * y2;
                x2 = x1; x1 = x[i]; y2 = y1; y1 = y; x[i] = y;
            }
        }
        /// <summary>
        /// Band-pass with a peak gain of 1 at hz; a larger q narrows the band, so q = 0.9 passes a
        /// wide band and q = 3 a narrow one.
        /// </summary>
        public static void BP(float[] x, float hz, float q)
        {
            float w = 2f * Mathf.PI * hz / SR, a = Mathf.Sin(w) / (2f * q), c = Mathf.Cos(w);
            Biquad(x, a, 0f, -a, 1f + a, -2f * c, 1f - a);
        }
        /// <summary>
        /// Shelf filter with slope 1 that raises or cuts frequencies below hz by gainDb and passes
        /// high frequencies at unit gain. Dividing by 40 instead of 20 makes A the square root of
        /// the linear gain; +6 dB gives A ≈ 1.41.
        /// </summary>
        public static void LowShelf(float[] x, float hz, float gainDb)
        {
            float A = Mathf.Pow(10f, gainDb / 40f), w = 2f * Mathf.PI * hz / SR, c = Mathf.Cos(w), s = Mathf.Sin(w);
            float al = s / 2f * Mathf.Sqrt(2f), be = 2f * Mathf.Sqrt(A) * al;
            Biquad(x, A * ((A + 1) - (A - 1) * c + be), 2 * A * ((A - 1) - (A + 1) * c), A * ((A + 1) - (A - 1) * c - be),
                   (A + 1) + (A - 1) * c + be, -2 * ((A - 1) + (A + 1) * c), (A + 1) + (A - 1) * c - be);
        }
        /// <summary>
        /// Mirror of LowShelf with the same A and slope and flipped signs, so gainDb applies above
        /// hz and low frequencies stay at unit gain.
        /// </summary>
        public static void HighShelf(float[] x, float hz, float gainDb)
        {
            float A = Mathf.Pow(10f, gainDb / 40f), w = 2f * Mathf.PI * hz / SR, c = Mathf.Cos(w), s = Mathf.Sin(w);
            float al = s / 2f * Mathf.Sqrt(2f), be = 2f * Mathf.Sqrt(A) * al;
            Biquad(x, A * ((A + 1) + (A - 1) * c + be), -2 * A * ((A - 1) + (A + 1) * c), A * ((A + 1) + (A - 1) * c - be),
                   (A + 1) - (A - 1) * c + be, 2 * ((A - 1) - (A + 1) * c), (A + 1) - (A - 1) * c - be);
        }

        // ---------- building blocks ----------
        public static float[] Noise(int n)
        {
            float[] x = new float[n];
            for (int i = 0; i < n; i++) x[i] = Rnd();
            return x;
        }
        /// <summary>Linear attack, exponential decay applied in place.</summary>
        public static void Env(float[] x, float attack, float decay)
        {
            int a = N(attack);
            for (int i = 0; i < x.Length; i++)
            {
                float t = (float)i / SR;
                float e = i < a ? (float)i / a : Mathf.Exp(-(t - attack) / Mathf.Max(decay, 0.0001f));
                x[i] *= e;
            }
        }
        /// <summary>
        /// Mixes src into dst at a sample offset with a gain; samples that would land before index
        /// 0 or past the end of dst are dropped, so callers can place sounds at the edges without
        /// checks.
        /// </summary>
        public static void Add(float[] dst, float[] src, int offset, float gain)
        {
            for (int i = 0; i < src.Length; i++)
            {
                int j = i + offset;
                if (j >= 0 && j < dst.Length) dst[j] += src[i] * gain;
            }
        }
        /// <summary>Linear interpolation resampling (pitch: 2 = octave up).</summary>
        public static float[] Resample(float[] x, float pitch)
        {
            int n = Mathf.Max(1, (int)(x.Length / pitch));
            float[] y = new float[n];
            for (int i = 0; i < n; i++)
            {
                float pos = i * pitch;
                int i0 = (int)pos;
                float f = pos - i0;
                float a = i0 < x.Length ? x[i0] : 0f;
                float b = i0 + 1 < x.Length ? x[i0 + 1] : 0f;
                y[i] = a + (b - a) * f;
            }
            return y;
        }
        /// <summary>
        /// Returns a new array with silence added at the end, and the input is left unchanged.
        /// </summary>
        public static float[] Pad(float[] x, float extraSeconds)
        {
            float[] y = new float[x.Length + N(extraSeconds)];
            Array.Copy(x, y, x.Length);
            return y;
        }
        /// <summary>Echoes with given gains and progressive low-pass (reverb-lite tail).</summary>
        public static float[] Echo(float[] x, float[] delays, float[] gains, float lpHz)
        {
            float maxD = 0f;
            foreach (float d in delays) maxD = Mathf.Max(maxD, d);
            float[] y = Pad(x, maxD + 0.05f);
            for (int k = 0; k < delays.Length; k++)
            {
                float[] e = (float[])x.Clone();
                LP(e, lpHz / (1f + k * 0.6f));
                Add(y, e, N(delays[k]), gains[k]);
            }
            return y;
        }
        /// <summary>
        /// Scales the array so the largest absolute sample equals peak; the 1e-6 floor keeps an
        /// all-zero array from dividing by zero, and such an array stays silent.
        /// </summary>
        public static void Normalize(float[] x, float peak)
        {
            float m = 1e-6f;
            foreach (float v in x) m = Mathf.Max(m, Mathf.Abs(v));
            float s = peak / m;
            for (int i = 0; i < x.Length; i++) x[i] *= s;
        }
        /// <summary>
        /// Tanh saturation divided by tanh(drive), so ±1 still maps to ±1 while quieter samples are
        /// lifted; at drive 1.6 an input of 0.5 becomes about 0.72. Inputs above 1 are squashed
        /// toward 1/tanh(drive) instead of being cut off hard.
        /// </summary>
        public static void SoftClip(float[] x, float drive)
        {
            for (int i = 0; i < x.Length; i++) x[i] = (float)Math.Tanh(x[i] * drive) / (float)Math.Tanh(drive);
        }
        /// <summary>
        /// Linear fade-in and fade-out over the given time, capped at half the length so the two
        /// ramps never overlap; this removes clicks at the clip edges.
        /// </summary>
        public static void FadeEnds(float[] x, float seconds)
        {
            int n = Mathf.Min(N(seconds), x.Length / 2);
            for (int i = 0; i < n; i++) { float g = (float)i / n; x[i] *= g; x[x.Length - 1 - i] *= g; }
        }
        /// <summary>Crossfades end into start so the loop is seamless.</summary>
        public static float[] MakeLoop(float[] x, float xfade)
        {
            int n = Mathf.Min(N(xfade), x.Length / 3);
            int m = x.Length - n;
            float[] y = new float[m];
            Array.Copy(x, y, m);
            for (int i = 0; i < n; i++)
            {
                float g = (float)i / n;
                y[i] = x[i] * g + x[m + i] * (1f - g);
            }
            return y;
        }
        /// <summary>
        /// Wraps the data in a mono, non-streamed clip at 44.1 kHz.
        /// </summary>
        public static AudioClip Clip(string name, float[] data)
        {
            AudioClip c = AudioClip.Create(name, data.Length, 1, SR, false);
            c.SetData(data, 0);
            return c;
        }
        /// <summary>Reads mono float data from an imported clip. Returns null if unreadable or silent.</summary>
        public static float[] Read(AudioClip clip, out int freq)
        {
            freq = SR;
            if (clip == null) return null;
            try
            {
                if (clip.loadState != AudioDataLoadState.Loaded) clip.LoadAudioData();
                int ch = Mathf.Max(1, clip.channels);
                float[] raw = new float[clip.samples * ch];
                if (!clip.GetData(raw, 0)) return null;
                float[] mono = new float[clip.samples];
                for (int i = 0; i < clip.samples; i++)
                {
                    float s = 0f;
                    for (int c = 0; c < ch; c++) s += raw[i * ch + c];
                    mono[i] = s / ch;
                }
                freq = clip.frequency;
                bool loud = false;
                for (int i = 0; i < mono.Length && !loud; i += 64) if (Mathf.Abs(mono[i]) > 1e-5f) loud = true;
                return loud ? mono : null;
            }
            catch { return null; }
        }

        // ---------- shared components ----------
        public static float[] Thump(float f0, float f1, float dur, float decay)
        {
            float[] x = new float[N(dur)];
            float ph = 0f;
            for (int i = 0; i < x.Length; i++)
            {
                float t = (float)i / SR;
                float f = f1 + (f0 - f1) * Mathf.Exp(-t / (dur * 0.25f));
                ph += 2f * Mathf.PI * f / SR;
                x[i] = Mathf.Sin(ph) * Mathf.Exp(-t / decay);
            }
            return x;
        }

        /// <summary>
        /// Reseeds the shared generator from seed, builds four layers, mixes them from time zero
        /// with the tail starting 10 ms later, then saturates and normalizes to 0.9. The length is
        /// 0.12 s plus tail; with a tail of 0 the tail layer is a single sample and only the
        /// transient is left, which is what Buzz uses.
        /// </summary>
        public static float[] Gunshot(float crackHz, float bodyHz, float thumpHz, float bodyDecay, float tail, int seed)
        {
            rng = new System.Random(seed);
            float endT = 0.12f + tail;
            float[] y = new float[N(endT)];

            // 1) supersonic crack: very short HP-filtered transient
            float[] crack = Noise(N(0.006f));
            HP(crack, crackHz);
            Env(crack, 0.0003f, 0.0015f);
            // 2) muzzle report: band-passed noise body + sub-bass thump
            float[] body = Noise(N(0.09f));
            // The low-pass at four times bodyHz trims the highs before the band-pass centres the
            // body on bodyHz.
            LP(body, bodyHz * 4f);
            BP(body, bodyHz, 0.9f);
            Env(body, 0.0005f, bodyDecay);
            // 3) low-mid boom (gives authority below the bandpass)
            float[] boom = Noise(N(0.05f));
            LP(boom, 6000f);
            Env(boom, 0.0002f, bodyDecay * 0.45f);
            // Glides from 2.4 times thumpHz down to thumpHz over 0.16 s.
            float[] sub = Thump(thumpHz * 2.4f, thumpHz, 0.16f, 0.045f);
            // 4) environmental tail
            float[] tailNoise = Noise(N(tail));
            LP(tailNoise, 1400f);
            Env(tailNoise, 0.02f, tail * 0.3f);

            Add(y, crack, 0, 0.9f);
            Add(y, body, 0, 1.4f);
            Add(y, boom, 0, 0.7f);
            Add(y, sub, 0, 0.9f);
            Add(y, tailNoise, N(0.01f), 0.25f);
            SoftClip(y, 1.6f);
            Normalize(y, 0.9f);
            return y;
        }

        // Size 0..1 (small to large blast).
        public static float[] Explosion(float size, int seed)
        {
            rng = new System.Random(seed);
            // size stretches the duration from 1.2 s at 0 to 2.8 s at 1 and also scales the roar
            // decay, thump strength and number of debris pops, which runs from 30 to 120.
            float dur = 1.2f + size * 1.6f;
            float[] y = new float[N(dur)];
            // blast crack
            float[] crack = Noise(N(0.012f));
            HP(crack, 900f);
            Env(crack, 0.0005f, 0.004f);
            // main roar: noise with falling lowpass
            float[] body = Noise(N(dur));
            float acc = 0f;
            // Inline one-pole low-pass whose cutoff falls from 2720 Hz toward 120 Hz, more quickly
            // for small blasts, so the roar darkens as it fades.
            for (int i = 0; i < body.Length; i++)
            {
                float t = i / (float)SR;
                float fc = 120f + 2600f * Mathf.Exp(-t / (0.08f + 0.05f * size));
                float a = Mathf.Exp(-2f * Mathf.PI * fc / SR);
                acc = (1f - a) * body[i] + a * acc;
                body[i] = acc;
            }
            Env(body, 0.004f, 0.25f + size * 0.45f);
            // low thump
            float[] thump = Thump(70f, 28f, dur * 0.7f, 0.35f + size * 0.3f);
            // debris tail: sparse high-frequency pops
            float[] debris = new float[N(dur)];
            int pops = (int)(30f + 90f * size);
            for (int k = 0; k < pops; k++)
            {
                float[] p = Noise(N(0.004f));
                HP(p, 1500f);
                Env(p, 0.0002f, 0.0012f);
                // Pops start between 0.05 s and 0.45 s at size 0, or 1.05 s at size 1, and a pop
                // is quieter the later it starts within the full duration.
                float at = 0.05f + (float)rng.NextDouble() * (0.4f + size * 0.6f);
                Add(debris, p, N(at), 0.15f * (1f - at / dur));
            }
            Add(y, crack, 0, 1f);
            Add(y, body, 0, 3f);
            Add(y, thump, 0, 1.1f + size * 0.4f);
            Add(y, debris, 0, 1f);
            // Echo returns a longer array, so y is replaced before the final shaping.
            y = Echo(y, new float[] { 0.31f, 0.63f }, new float[] { 0.25f, 0.12f }, 700f);
            SoftClip(y, 2.2f);
            Normalize(y, 0.95f);
            FadeEnds(y, 0.004f);
            return y;
        }

        // Main gun: nose blast + warhead burst sharing one clock.
        public static float[] Cannon(float caliber, int seed)
        {
            float[] nose = Gunshot(1800f, 260f * (120f / caliber), 42f, 0.05f, 1.6f, seed);
            float[] burst = Explosion(0.6f, seed + 1);
            float[] y = new float[Mathf.Max(nose.Length, burst.Length)];
            Add(y, nose, 0, 1f);
            Add(y, burst, 0, 0.8f);
            LowShelf(y, 120f, 6f);
            y = Echo(y, new float[] { 0.42f, 0.9f }, new float[] { 0.3f, 0.15f }, 600f);
            SoftClip(y, 2f);
            Normalize(y, 0.97f);
            return y;
        }

        // Buzzsaw: rapid reports at the given rate with spin-up and per-shot wobble.
        public static float[] Buzz(float seconds, float rate, float thumpHz, float grit, int seed)
        {
            rng = new System.Random(seed);
            float[] y = new float[N(seconds + 1.2f)];
            float period = 1f / rate;
            int count = (int)(seconds * rate);
            // Each shot is a tiny gunshot voice so the layers blend into a stream.
            float[] shot = Gunshot(2500f, 380f, thumpHz, 0.018f, 0f, seed + 3);
            for (int i = 0; i < count; i++)
            {
                float at = i * period + Rnd() * period * 0.06f;
                float ramp = Mathf.Clamp01(i / (rate * 0.12f)); // brief spin-up
                // Timing jitter can push the first shot before zero, so its start is clamped.
                Add(y, shot, N(Mathf.Max(0f, at)), (0.55f + 0.45f * ramp) * (0.85f + 0.15f * Rnd()));
            }
            // motor whine underneath
            float[] whine = new float[y.Length];
            float ph = 0f;
            // The whine runs only for the firing time and leaves the 1.2 s of padding silent. Six
            // harmonics at 1/k amplitude with fixed phase offsets give a buzzy tone, and grit adds
            // noise to its amplitude.
            for (int i = 0; i < N(seconds); i++)
            {
                ph += 2f * Mathf.PI * rate / SR;
                float h = 0f;
                for (int k = 1; k <= 6; k++) h += Mathf.Sin(ph * k + k * 1.7f) / k;
                whine[i] = h * (1f + grit * Rnd() * 0.5f);
            }
            LP(whine, 900f);
            Add(y, whine, 0, 0.35f);
            // one impact thud at the end
            float[] thud = Noise(N(1.2f));
            LP(thud, 500f);
            Env(thud, 0.05f, 0.35f);
            // The 1.2 s thud starts at 90% of the firing time, and the extra 1.2 s in the buffer
            // leaves room for its full length.
            Add(y, thud, N(seconds * 0.9f), 0.5f);

            LowShelf(y, 140f, 5f);
            SoftClip(y, 2.5f);
            Normalize(y, 0.95f);
            FadeEnds(y, 0.003f);
            return y;
        }

        // Burst of repeated shots at a fixed interval.
        public static float[] Bursts(int shots, float interval, float bodyHz, float thumpHz, int seed)
        {
            // Gunshot reseeds from seed, and the per-shot gain jitter continues that stream. The
            // buffer of shots × interval plus 0.8 s holds the last shot, which is 0.47 s long.
            float[] shot = Gunshot(1500f, bodyHz, thumpHz, 0.06f, 0.35f, seed);
            LowShelf(shot, 110f, 6f);
            float[] y = new float[N(shots * interval + 0.8f)];
            for (int i = 0; i < shots; i++) Add(y, shot, N(i * interval), 0.9f + 0.1f * Rnd());
            SoftClip(y, 1.8f);
            Normalize(y, 0.93f);
            return y;
        }

        public static float[] RocketLaunch(float punch, float whooshSeconds, int seed)
        {
            rng = new System.Random(seed);
            float[] y = new float[N(whooshSeconds + 0.5f)];
            // initial report
            float[] rep = Gunshot(1200f, 220f, 55f, 0.05f, 0.4f, seed);
            Add(y, rep, 0, punch);
            // motor burn: shaped noise through a bandpass and a lowpass
            float[] burn = Noise(N(whooshSeconds));
            // The burn envelope rises along a quarter sine to full over the first sixth of the
            // burn, and the exp(-2.2t) factor in burn-relative time brings the end down to about
            // 0.11.
            for (int i = 0; i < burn.Length; i++)
            {
                float t = (float)i / burn.Length;
                burn[i] *= Mathf.Sin(0.5f * Mathf.PI * Mathf.Min(1f, t * 6f)) * Mathf.Exp(-t * 2.2f);
            }
            // Copied before filtering because BP and LP work in place; the two copies give a mid
            // band and a low band of the same noise.
            float[] burn2 = (float[])burn.Clone();
            BP(burn, 900f, 0.7f);
            LP(burn2, 400f);
            Add(y, burn, N(0.02f), 1.4f);
            Add(y, burn2, N(0.02f), 1.2f);
            SoftClip(y, 1.5f);
            Normalize(y, 0.9f);
            FadeEnds(y, 0.003f);
            return y;
        }

        // =======================
        // Emitters (hull + props)
        // =======================

        // Metallic ping with falling pitch.
        public static float[] Ping(float f, int seed)
        {
            rng = new System.Random(seed);
            float[] y = new float[N(0.45f)];
            float ph = 0f;
            for (int i = 0; i < y.Length; i++)
            {
                float t = i / (float)SR;
                // The pitch falls linearly to 65% of f over the first 0.3 s and then holds, under
                // a 0.09 s decay.
                float fi = f * (1f - 0.35f * Mathf.Min(1f, t / 0.3f));
                ph += 2f * Mathf.PI * fi / SR;
                y[i] = Mathf.Sin(ph) * Mathf.Exp(-t / 0.09f);
            }
            // add a short struck-metal transient
            float[] tk = Noise(N(0.003f));
            HP(tk, 3000f);
            Add(y, tk, 0, 0.6f);
            Normalize(y, 0.6f);
            return y;
        }

        // Bell/anvil: inharmonic partials with slow decay. Base freq sets pitch.
        public static float[] Clang(float baseHz, int seed)
        {
            rng = new System.Random(seed);
            float[] ratios = { 1f, 2.52f, 4.13f, 6.7f, 9.1f };
            float[] decays = { 0.6f, 0.45f, 0.3f, 0.2f, 0.12f };
            float[] y = new float[N(1.1f)];
            for (int p = 0; p < ratios.Length; p++)
            {
                // Each partial is detuned by up to 1%, starts at phase p and is scaled by 1/(p +
                // 1), and higher partials decay faster.
                float f = baseHz * ratios[p] * (1f + 0.01f * Rnd());
                for (int i = 0; i < y.Length; i++)
                {
                    float t = i / (float)SR;
                    y[i] += Mathf.Sin(2f * Mathf.PI * f * t + p) * Mathf.Exp(-t / decays[p]) / (p + 1);
                }
            }
            float[] strike = Noise(N(0.01f));
            LP(strike, 5000f);
            Env(strike, 0.0003f, 0.003f);
            Add(y, strike, 0, 1.2f);
            Normalize(y, 0.8f);
            return y;
        }

        // Contact hit: dull thunk with a short noise strike.
        public static float[] Thunk(int seed)
        {
            rng = new System.Random(seed);
            // Glides from 300 to 150 Hz over 0.12 s and decays with a 30 ms time constant.
            float[] y = Thump(300f, 150f, 0.12f, 0.03f);
            float[] hit = Noise(N(0.03f));
            LP(hit, 2500f);
            Env(hit, 0.0003f, 0.008f);
            Add(y, hit, 0, 0.8f);
            Normalize(y, 0.7f);
            return y;
        }

        // Emergency flare: small report + crackling bright fizz.
        public static float[] FlarePop(int seed)
        {
            rng = new System.Random(seed);
            float[] y = new float[N(0.9f)];
            float[] pop = Noise(N(0.02f));
            BP(pop, 1100f, 1.2f);
            Env(pop, 0.0005f, 0.006f);
            Add(y, pop, 0, 1.3f);
            float[] fizz = Noise(N(0.85f));
            HP(fizz, 2500f);
            Env(fizz, 0.03f, 0.3f);
            // The fizz starts 20 ms in, after the pop has mostly decayed.
            Add(y, fizz, N(0.02f), 0.35f);
            Normalize(y, 0.6f);
            return y;
        }

        // Plane turbine roar: filtered noise with a slow blade-tone wobble, seamless loop.
        public static float[] JetLoop(float whineHz, float roarHz, float whineAmt, int seed)
        {
            rng = new System.Random(seed);
            // Builds 3.2 s and returns 2.8 s after the 0.4 s loop crossfade. The body is mostly
            // rumble (noise low-passed at 180 Hz at weight 2.2) plus roar low-passed at roarHz,
            // with two faint tones at whineHz and at 1.51 times it whose pitch wobbles by 0.4%;
            // whineAmt scales only those tones.
            float len = 3.2f;
            float[] body = new float[N(len)];
            float[] roar = Noise(body.Length);
            LP(roar, roarHz);
            float[] rough = Noise(body.Length);
            LP(rough, 180f);
            float ph1 = 0f, ph2 = 0f;
            for (int i = 0; i < body.Length; i++)
            {
                float t = i / (float)SR;
                float wob = whineHz * (1f + 0.004f * Mathf.Sin(0.625f * 2f * Mathf.PI * t)); // 0.625 Hz wobble
                ph1 += 2f * Mathf.PI * wob / SR;
                ph2 += 2f * Mathf.PI * wob * 1.51f / SR;
                body[i] = roar[i] * 1.1f + rough[i] * 2.2f
                        + (Mathf.Sin(ph1) * 0.07f + Mathf.Sin(ph2) * 0.03f) * whineAmt;
            }
            float[] yl = MakeLoop(body, 0.4f);
            Normalize(yl, 0.75f);
            return yl;
        }

        // Helicopter rotor wop-wop: low blade thumps at blade-pass rate over a muffled body.
        public static float[] RotorLoop(float bladeHz, float whineHz, int seed)
        {
            rng = new System.Random(seed);
            float len = 3.0f;
            float[] y = new float[N(len)];
            // blade-pass events
            float period = 1f / bladeHz;
            // Rounds up by one so a pass falls near the end, and Add drops whatever runs past the
            // buffer.
            int count = (int)(len / period) + 1;
            float[] whop = Noise(N(0.07f));
            LP(whop, 420f);
            Env(whop, 0.006f, 0.022f);
            float[] low = Thump(85f, 55f, 0.08f, 0.03f);
            for (int i = 0; i < count; i++)
            {
                Add(y, whop, N(i * period), 1.6f);
                Add(y, low, N(i * period), 0.7f);
            }
            // engine tone
            float[] engine = Noise(y.Length);
            BP(engine, 95f, 1.5f);
            float[] hiss = Noise(y.Length);
            LP(hiss, 2500f);
            float ph = 0f;
            // Engine band, hiss and a sine at whineHz are added to every sample before the 0.25 s
            // crossfade trims 3 s down to 2.75 s.
            for (int i = 0; i < y.Length; i++)
            {
                ph += 2f * Mathf.PI * whineHz / SR;
                y[i] += engine[i] * 0.9f + hiss[i] * 0.12f + Mathf.Sin(ph) * 0.025f;
            }
            float[] yl = MakeLoop(y, 0.25f);
            Normalize(yl, 0.8f);
            return yl;
        }

        // Tank turbine: high-pitched whine with random air-intake chops.
        public static float[] TurbineTankLoop(int seed)
        {
            float[] core = JetLoop(3600f, 1600f, 1.6f, seed);
            float[] y = new float[core.Length];
            // JetLoop has just reseeded with seed, so the chops get their own stream from seed +
            // 1.
            rng = new System.Random(seed + 1);
            for (int i = 0; i < 70; i++)
            {
                float[] chop = Noise(N(0.01f));
                BP(chop, 1800f + 900f * Rnd(), 3f);
                Env(chop, 0.0002f, 0.004f);
                // Each offset keeps the whole chop inside the looped buffer, so no chop crosses
                // the loop seam.
                Add(y, chop, (int)(rng.NextDouble() * (core.Length - chop.Length)), 0.35f);
            }
            for (int i = 0; i < core.Length; i++) core[i] += y[i];
            Normalize(core, 0.75f);
            return core;
        }

        // Diesel throb: low firing thump with gear rattle, seamless.
        public static float[] DieselLoop(float firingHz, int seed)
        {
            rng = new System.Random(seed);
            float len = 3f;
            float[] y = new float[N(len)];
            float period = 1f / firingHz;
            float[] thud = Noise(N(0.03f));
            LP(thud, 260f);
            Env(thud, 0.002f, 0.012f);
            // Example: firingHz 20 gives 60 thuds in 3 s, each at between 0.7 and 1 times a gain
            // of 1.4.
            int count = (int)(len / period);
            for (int i = 0; i < count; i++) Add(y, thud, N(i * period), 1.4f * (0.85f + 0.15f * Rnd()));
            float[] rat = Noise(y.Length);
            LP(rat, 120f);
            // engine clatter layer
            float[] clat = new float[y.Length];
            for (int i = 0; i < 60; i++)
            {
                float[] c = Noise(N(0.012f));
                BP(c, 1400f + 600f * Rnd(), 3f);
                Env(c, 0.0002f, 0.005f);
                Add(clat, c, (int)(rng.NextDouble() * (y.Length - c.Length)), 0.3f);
            }
            // Rumble weighted 2.5 and 60 random clatter ticks are added before a +4 dB shelf below
            // 90 Hz and the trim to a 2.75 s loop.
            for (int i = 0; i < y.Length; i++) y[i] += rat[i] * 2.5f + clat[i];
            LowShelf(y, 90f, 4f);
            float[] yl = MakeLoop(y, 0.25f);
            Normalize(yl, 0.8f);
            return yl;
        }

        /// <summary>Colors a recorded/decoded source (any rate, mono) by resampling to 44.1k, pitching, filtering, layering, and softclipping.</summary>
        public static float[] ShapeRecording(float[] src, int srcFreq, float pitch, float lowDb, float highDb,
            float thumpHz, float thumpGain, float echoGain, int seed)
        {
            float[] y = src;
            // Reading at srcFreq / SR brings any source rate to 44.1 kHz; a 22050 Hz source
            // doubles in length.
            if (srcFreq != SR) y = Resample(y, srcFreq / (float)SR);
            // Resample always returns a new array, so src is left unchanged from here on.
            y = Resample(y, pitch);      // pitch > 1: higher notes for smaller, meaner weapons
            y = Pad(y, 0.05f);
            if (lowDb != 0f) LowShelf(y, 160f, lowDb);
            if (highDb != 0f) HighShelf(y, 4000f, highDb);
            if (thumpGain > 0f)
            {
                float[] th = Thump(thumpHz * 2.2f, thumpHz, 0.18f, 0.05f);
                Add(y, th, 0, thumpGain);
            }
            if (echoGain > 0f)
                y = Echo(y, new float[] { 0.23f + 0.02f * (seed % 3), 0.51f }, new float[] { echoGain, echoGain * 0.45f }, 1800f);
            SoftClip(y, 1.3f);
            Normalize(y, 0.92f);
            FadeEnds(y, 0.002f);
            return y;
        }
    }

    /// <summary>RIFF/WAV reader for user-dropped 16-bit PCM sound files (any rate/channels).</summary>
    public static class Wav
    {
        /// <summary>
        /// Requires at least 44 bytes and a RIFF tag, then walks chunks from byte 12; each chunk is
        /// an 8-byte id and size header followed by a body padded to an even length. The walk stops
        /// at the first data chunk, so a fmt chunk placed after it is ignored and the defaults of
        /// mono, 44100 Hz and 16 bits apply.
        /// </summary>
        public static AudioClip Load(string file, string name)
        {
            try
            {
                byte[] b = File.ReadAllBytes(file);
                if (b.Length < 44 || b[0] != 'R' || b[1] != 'I' || b[2] != 'F' || b[3] != 'F') return null;
                int channels = 1, freq = 44100, bits = 16, pos = 12, dataPos = -1, dataLen = 0;
                while (pos + 8 <= b.Length)
                {
                    string id = Encoding.ASCII.GetString(b, pos, 4);
                    int sz = BitConverter.ToInt32(b, pos + 4);
                    if (id == "fmt ")
                    {
                        // Channels, sample rate and bits per sample sit at offsets 2, 4 and 14 of
                        // the fmt body, which starts 8 bytes after pos.
                        channels = BitConverter.ToInt16(b, pos + 10);
                        freq = BitConverter.ToInt32(b, pos + 12);
                        bits = BitConverter.ToInt16(b, pos + 22);
                    }
                    else if (id == "data") { dataPos = pos + 8; dataLen = Math.Min(sz, b.Length - dataPos); break; }
                    // A size past 2 GiB reads as negative and would run past the end of any file.
                    if (sz < 0) break;
                    pos += 8 + sz + (sz & 1);
                }
                // Only 16-bit data is accepted, and any other bit depth returns null.
                if (dataPos < 0 || bits != 16 || channels < 1) return null;
                int samples = dataLen / 2;
                // dataLen is already clamped to the bytes present, and frames drops a partial
                // frame at the end: 10 bytes of stereo give 5 samples and 2 frames.
                int frames = samples / channels;
                float[] interleaved = new float[frames * channels];
                for (int i = 0; i < interleaved.Length; i++)
                    interleaved[i] = BitConverter.ToInt16(b, dataPos + i * 2) / 32768f;
                // Channels and rate come from the file, while Synth.Clip always makes mono 44.1
                // kHz clips.
                AudioClip c = AudioClip.Create(name, frames, channels, freq, false);
                c.SetData(interleaved, 0);
                return c;
            }
            catch (Exception e) { Plugin.Log.LogWarning("wav " + file + ": " + e.Message); return null; }
        }
    }
}
