/*
 * Builds every sound effect from code rather than from audio files: Clip looks up a cached
 * AudioClip, or else calls Generate, which picks a per-id synth closure, runs it sample by sample,
 * crossfades looping ids and normalizes to a 0.9 peak. Each synth is a closure over its own filter
 * and oscillator state plus a seeded System.Random, so it must be called once per sample in
 * increasing order. Durations feed both the buffer length and, for some synths, the envelope
 * shape. The static cache lives for the whole session and is shared by all callers.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace GALMETO.Audio
{
    /// <summary>
    /// Procedural one-shots and loops, synthesized once per SfxId and cached as AudioClips.
    /// Loops are authored for seamless repetition by crossfading the tail into the head.
    /// </summary>
    public static class ProceduralSfx
    {
        /// <summary>
        /// All clips are mono at this rate; T, Alpha, phase increments and the Resonator all derive
        /// from it, so changing it keeps pitches but changes the noise texture and the sample
        /// counts.
        /// </summary>
        public const int SampleRate = 22050;
        /// <summary>
        /// Seconds of extra audio rendered past the end of a loop and blended into its start, about
        /// 5.5k samples at 22050 Hz.
        /// </summary>
        const float LoopCrossfade = 0.25f;
        /// <summary>
        /// The != null check in Clip matters because Unity objects compare equal to null once
        /// destroyed, so a destroyed clip is regenerated instead of returned.
        /// </summary>
        static readonly Dictionary<SfxId, AudioClip> Cache = new Dictionary<SfxId, AudioClip>();

        public static bool IsLoop(SfxId id) =>
            id == SfxId.TankEngine || id == SfxId.DroneBuzz || id == SfxId.Rumble
            || id == SfxId.Tinnitus;

        /// <summary>
        /// Length in seconds; Whistle, MgBurst and VoiceBark also read their own entry inside the
        /// synth, so editing one changes that sound's envelope, not just its length. Ids not listed
        /// get one second.
        /// </summary>
        public static float Duration(SfxId id)
        {
            switch (id)
            {
                case SfxId.Explosion: return 1.8f;
                case SfxId.DistantBoom: return 3.0f;
                case SfxId.Whistle: return 0.9f;
                case SfxId.MgBurst: return 1.2f;
                case SfxId.Cannon: return 2.0f;
                case SfxId.TankEngine: return 2.0f;
                case SfxId.DroneBuzz: return 1.0f;
                case SfxId.Rumble: return 6.0f;
                case SfxId.VoiceBark: return 0.24f;
                case SfxId.OfficerWhistle: return 1.7f;
                case SfxId.Tinnitus: return 2.0f;
                case SfxId.SniperShot: return 2.2f;
                default: return 1.0f;
            }
        }

        public static AudioClip Clip(SfxId id)
        {
            if (Cache.TryGetValue(id, out var cached) && cached != null) return cached;
            float[] data = Generate(id);
            var clip = AudioClip.Create($"Sfx_{id}", data.Length, 1, SampleRate, stream: false);
            clip.SetData(data, 0);
            Cache[id] = clip;
            return clip;
        }

        public static float[] Generate(SfxId id)
        {
            int count = Mathf.RoundToInt(Duration(id) * SampleRate);
            bool loop = IsLoop(id);
            int tail = loop ? Mathf.RoundToInt(LoopCrossfade * SampleRate) : 0;
            // Seeding from the enum value makes each sound identical on every run, but reordering
            // SfxId changes which noise each sound gets.
            var rng = new System.Random(1000 + (int)id);
            var data = new float[count + tail];
            // A fresh closure each call, so no filter state leaks between generated clips.
            var synth = Synth(id, rng);
            // Stateful synths rely on this single ascending pass; calling them out of order or
            // twice per index would change the output.
            for (int i = 0; i < data.Length; i++) data[i] = synth(i);

            if (loop)
            {
                // Crossfade the tail into the head so playback wraps without a click.
                var output = new float[count];
                for (int i = 0; i < count; i++)
                {
                    if (i < tail)
                    {
                        float t = i / (float)tail;
                        // At i = 0 the output is entirely data[count], the sample that naturally
                        // follows data[count-1], so the wrap from the last output sample to the
                        // first is continuous; by i = tail it has faded fully to the head.
                        output[i] = data[i] * t + data[i + count] * (1f - t);
                    }
                    else output[i] = data[i];
                }
                data = output;
            }
            // Runs after the crossfade so the blended samples are included in the peak search.
            Normalize(data);
            return data;
        }

        static Func<int, float> Synth(SfxId id, System.Random rng)
        {
            switch (id)
            {
                case SfxId.Explosion: return ExplosionSynth(rng);
                case SfxId.DistantBoom: return DistantBoomSynth(rng);
                case SfxId.Whistle: return WhistleSynth(rng);
                case SfxId.MgBurst: return MgSynth(rng);
                case SfxId.Cannon: return CannonSynth(rng);
                case SfxId.TankEngine: return EngineSynth(rng);
                case SfxId.DroneBuzz: return DroneSynth(rng);
                case SfxId.Rumble: return RumbleSynth(rng);
                case SfxId.VoiceBark: return BarkSynth(rng);
                case SfxId.OfficerWhistle: return OfficerWhistleSynth(rng);
                case SfxId.Tinnitus: return TinnitusSynth(rng);
                case SfxId.SniperShot: return SniperSynth(rng);
                // Unknown ids render silence, which Normalize then leaves untouched.
                default: return _ => 0f;
            }
        }

        static float T(int i) => i / (float)SampleRate;

        /// <summary>
        /// Uniform white noise in [-1, 1); each call advances the shared rng, so the order of draws
        /// is part of the sound.
        /// </summary>
        static float Noise(System.Random rng) => (float)(rng.NextDouble() * 2.0 - 1.0);

        // 1-pole low-pass coefficient for a cutoff frequency in Hz.
        static float Alpha(float cutoff) => 1f - Mathf.Exp(-2f * Mathf.PI * cutoff / SampleRate);

        // Linear attack ramp: rises over `time` seconds then holds at 1.
        static float Attack(float t, float time) => Mathf.Clamp01(t / time);

        // ---- synths -------------------------------------------------------------

        /// <summary>
        /// Two-stage low-passed noise body with a closing cutoff, a falling sub tone and
        /// sparse early crackle, soft-clipped together.
        /// </summary>
        static Func<int, float> ExplosionSynth(System.Random rng)
        {
            // lp and lp2 form two cascaded one-pole low-passes for a steeper roll-off than one
            // stage.
            float lp = 0f, lp2 = 0f, phase = 0f;
            return i =>
            {
                float t = T(i);
                // Cutoff starts at 3450 Hz and closes toward 250 Hz; at t = 0.5 s it is about 347
                // Hz, so the blast dulls as it decays.
                float cutoff = 250f + 3200f * Mathf.Exp(-t * 7f);
                lp += Alpha(cutoff) * (Noise(rng) - lp);
                lp2 += Alpha(cutoff) * (lp - lp2);
                float body = lp2 * 2.2f * Mathf.Exp(-t * 2.8f) * Attack(t, 0.004f);

                // Glides 58 Hz down to 26 Hz over the first 0.6 s, then holds. Accumulating phase
                // rather than computing sin(2πft) keeps the glide free of jumps.
                float pitch = Mathf.Lerp(58f, 26f, Mathf.Clamp01(t / 0.6f));
                phase += 2f * Mathf.PI * pitch / SampleRate;
                float sub = Mathf.Sin(phase) * Mathf.Exp(-t * 4.5f) * 0.9f;

                float spikeEnv = t < 0.6f ? 1f - t / 0.6f : 0f;
                // About 0.004 × 22050 ≈ 88 crackles per second at the start, fading to none by 0.6
                // s. The rng draw here is conditional, which shifts every later noise value.
                float spike = t < 0.6f && rng.NextDouble() < 0.004 ? Noise(rng) * spikeEnv : 0f;
                // tanh soft-clips the summed layers so peaks round off instead of wrapping or
                // hard-clipping.
                return (float)Math.Tanh((body + sub + spike) * 1.6f);
            };
        }

        /// <summary>
        /// Heavily low-passed noise with a slow attack and a low sine, decaying over seconds.
        /// </summary>
        static Func<int, float> DistantBoomSynth(System.Random rng)
        {
            float lp1 = 0f, lp2 = 0f, phase = 0f;
            // Fixed coefficient, about 0.045 for 160 Hz, computed once since the cutoff never
            // moves.
            float a = Alpha(160f);
            return i =>
            {
                float t = T(i);
                lp1 += a * (Noise(rng) - lp1);
                lp2 += a * (lp1 - lp2);
                float env = Attack(t, 0.05f) * Mathf.Exp(-t * 1.5f);
                phase += 2f * Mathf.PI * 34f / SampleRate;
                return (lp2 * 6f + Mathf.Sin(phase) * 0.5f) * env;
            };
        }

        // Falling sine from ~1.5kHz with a slight warble and some filtered noise, swelling
        // in and cut off sharply at the end.
        static Func<int, float> WhistleSynth(System.Random rng)
        {
            float phase = 0f, lp = 0f;
            float duration = Duration(SfxId.Whistle);
            return i =>
            {
                float t = T(i);
                float p = t / duration;
                // Falls from 1500 Hz to 600 Hz (1500 × 0.4) over the clip, with a ±12 Hz warble at
                // 40 rad/s.
                float freq = 1500f * Mathf.Pow(0.4f, p) + Mathf.Sin(t * 40f) * 12f;
                phase += 2f * Mathf.PI * freq / SampleRate;
                lp += Alpha(2000f) * (Noise(rng) - lp);
                // p^1.6 swells the sound in; the second factor drops to zero over the last 4% of
                // the clip, about 36 ms, giving the sharp cut.
                float env = Mathf.Pow(p, 1.6f) * Mathf.Clamp01((1f - p) * 25f);
                return (Mathf.Sin(phase) * 0.8f + lp * 0.35f) * env;
            };
        }

        /// <summary>
        /// Rapid shots at slightly irregular gaps: a decaying noise crack plus a short sine knock.
        /// </summary>
        static Func<int, float> MgSynth(System.Random rng)
        {
            float lp = 0f, nextShot = 0f, lastShot = -1f, phase = 0f;
            float a = Alpha(2600f);
            return i =>
            {
                float t = T(i);
                if (t >= nextShot)
                {
                    lastShot = t;
                    phase = 0f;
                    // Gaps of 1/14 s scaled by 0.85..1.15, so roughly 61–82 ms between shots.
                    // Resetting phase above restarts each knock at zero.
                    nextShot = t + (1f / 14f) * (0.85f + 0.3f * (float)rng.NextDouble());
                }
                float s = t - lastShot;
                lp += a * (Noise(rng) - lp);
                phase += 2f * Mathf.PI * 110f / SampleRate;
                float shot = lp * 2.5f * Mathf.Exp(-s * 90f) + Mathf.Sin(phase) * Mathf.Exp(-s * 45f) * 0.6f;
                // Fades the last 0.1 s so a shot still ringing at the end does not click off.
                float outer = Mathf.Clamp01((Duration(SfxId.MgBurst) - t) * 10f);
                return (float)Math.Tanh(shot * 2f) * outer;
            };
        }

        /// <summary>
        /// High-passed transient, low-passed body, a later decaying tail and a short low tone.
        /// </summary>
        static Func<int, float> SniperSynth(System.Random rng)
        {
            float hp = 0f, prev = 0f, lp = 0f, lp2 = 0f, phase = 0f;
            float ba = Alpha(900f);
            return i =>
            {
                float t = T(i);
                float n = Noise(rng);
                // One-pole high-pass in difference form with 0.75 feedback: it passes the change
                // between noise samples and keeps the crack bright.
                hp = 0.75f * (hp + n - prev);
                prev = n;
                float transient = hp * Mathf.Exp(-t * 90f) * 2f;

                lp += ba * (n - lp);
                lp2 += ba * (lp - lp2);
                float body = lp2 * 4f * Attack(t, 0.01f) * Mathf.Exp(-t * 3.5f);
                // A second swell of the same low-passed noise starts at 0.35 s, like a delayed
                // echo.
                float tail = t > 0.35f ? lp2 * 1.6f * Mathf.Exp(-(t - 0.35f) * 2f) : 0f;

                phase += 2f * Mathf.PI * 70f / SampleRate;
                float gunpowder = Mathf.Sin(phase) * Mathf.Exp(-t * 18f) * 0.5f;
                return (float)Math.Tanh((transient + body + tail + gunpowder) * 1.4f);
            };
        }

        /// <summary>
        /// An explosion with a slower overall decay plus a sharp high-passed noise crack on top.
        /// </summary>
        static Func<int, float> CannonSynth(System.Random rng)
        {
            // The inner explosion shares this rng, so its noise draws interleave with the crack's
            // on every sample.
            var boom = ExplosionSynth(rng);
            float hp = 0f, prev = 0f;
            return i =>
            {
                float t = T(i);
                float n = Noise(rng);
                hp = 0.7f * (hp + n - prev);
                prev = n;
                float crack = hp * Mathf.Exp(-t * 60f) * 1.5f;
                return boom(i) * Mathf.Exp(-t * 0.8f) + crack;
            };
        }

        /// <summary>
        /// Low-passed brown noise, a low harmonic tone with amplitude swell, and a noise clank
        /// eight times a second.
        /// </summary>
        static Func<int, float> EngineSynth(System.Random rng)
        {
            float brown = 0f, lp = 0f, phase = 0f, clank = 0f;
            float ra = Alpha(220f);
            return i =>
            {
                float t = T(i);
                // Leaky integration of white noise gives brown noise; the 0.995 leak keeps it from
                // drifting without bound.
                brown = brown * 0.995f + Noise(rng) * 0.05f;
                lp += ra * (brown - lp);
                phase += 2f * Mathf.PI * 31f / SampleRate;
                // Amplitude swings between 0.5 and 1.5, twelve times a second.
                float swell = 1f + 0.5f * Mathf.Sin(2f * Mathf.PI * 12f * t);
                float osc = (Mathf.Sin(phase) + 0.4f * Mathf.Sin(phase * 2f) + 0.2f * Mathf.Sin(phase * 3f)) * swell;
                // True only on the sample where t crosses a 1/8 s boundary; at i = 0 both sides
                // truncate to 0, so the first clank comes at 0.125 s. The 0.997 per-sample decay
                // fades it over tens of milliseconds.
                if ((int)(t * 8f) != (int)((t - 1f / SampleRate) * 8f)) clank = 1f;   // track tread bite
                clank *= 0.997f;
                return lp * 3f + osc * 0.35f + Noise(rng) * clank * 0.15f;
            };
        }

        /// <summary>
        /// Two slightly detuned sawtooth oscillators, low-passed, with a fast amplitude flutter.
        /// </summary>
        static Func<int, float> DroneSynth(System.Random rng)
        {
            float p1 = 0f, p2 = 0f, lp = 0f;
            float a = Alpha(2400f);
            return i =>
            {
                float t = T(i);
                float f = 190f + Mathf.Sin(t * 2f * Mathf.PI * 3f) * 3f;   // slow detune drift
                // Phases wrap in 0..1, so p * 2 - 1 below is a rising sawtooth; the second
                // oscillator runs at 2.01× for slow beating.
                p1 = Mathf.Repeat(p1 + f / SampleRate, 1f);
                p2 = Mathf.Repeat(p2 + f * 2.01f / SampleRate, 1f);
                float v = (p1 * 2f - 1f) + 0.5f * (p2 * 2f - 1f);
                lp += a * (v - lp);
                // Amplitude flutters between 0.7 and 1.0 at 47 Hz.
                return lp * (0.85f + 0.15f * Mathf.Sin(2f * Mathf.PI * 47f * t));
            };
        }

        /// <summary>
        /// Low-passed brown noise bed with low noise thumps at random intervals.
        /// </summary>
        static Func<int, float> RumbleSynth(System.Random rng)
        {
            float brown = 0f, lp = 0f, lp2 = 0f;
            float a = Alpha(110f);
            // First thump lands at 0.4 s; thumpT starts at -10 so the thump envelope is
            // effectively silent before that. Later thumps come every 0.5–2.0 s.
            float nextThump = 0.4f, thumpT = -10f;
            return i =>
            {
                float t = T(i);
                brown = brown * 0.998f + Noise(rng) * 0.04f;
                lp += a * (brown - lp);
                if (t >= nextThump)
                {
                    thumpT = t;
                    nextThump = t + 0.5f + (float)rng.NextDouble() * 1.5f;
                }
                float s = t - thumpT;
                lp2 += Alpha(90f) * (Noise(rng) - lp2);
                float thump = lp2 * 4f * Attack(s, 0.06f) * Mathf.Exp(-s * 2.5f);
                return lp * 3f + thump;
            };
        }

        /// <summary>
        /// Short shouted vowel: a pitched glottal pulse through two formant resonators
        /// gliding 750→520Hz and 1250→900Hz.
        /// </summary>
        static Func<int, float> BarkSynth(System.Random rng)
        {
            float dur = Duration(SfxId.VoiceBark);
            float phase = 0f;
            var f1 = new Resonator();
            var f2 = new Resonator();
            return i =>
            {
                float t = T(i);
                float p = t / dur;
                // Pitch rises from 150 Hz to 190 Hz near p ≈ 0.31, back to 150 Hz plus the
                // downward drift by p = 0.625, and ends at 125 Hz.
                float pitch = 150f + 40f * Mathf.Sin(Mathf.PI * Mathf.Min(1f, p * 1.6f)) - 25f * p;
                phase = Mathf.Repeat(phase + pitch / SampleRate, 1f);
                // 1 - 2 × phase is a falling sawtooth standing in for the glottal pulse.
                float exc = 1f - 2f * phase + Noise(rng) * 0.25f;   // glottal pulse + asperation noise
                float v = f1.Process(exc, Mathf.Lerp(750f, 520f, p), 90f) + 0.6f * f2.Process(exc, Mathf.Lerp(1250f, 900f, p), 120f);
                // 15 ms attack and 60 ms release; env is applied both before and after tanh.
                float env = Attack(t, 0.015f) * Mathf.Clamp01((dur - t) / 0.06f);
                return (float)Math.Tanh(v * 0.6f * env) * env;
            };
        }

        /// <summary>
        /// Two-part pea whistle around 2.75kHz: a short blast, a gap, then a long blast,
        /// with a fast trill and a little air hiss.
        /// </summary>
        static Func<int, float> OfficerWhistleSynth(System.Random rng)
        {
            float phase = 0f, lp = 0f;
            return i =>
            {
                float t = T(i);
                // First blast runs 0–0.28 s (10 ms rise, 20 ms fall), silence until 0.42 s, then
                // the second blast ends at 1.65 s, inside the 1.7 s buffer.
                float env = t < 0.28f ? Mathf.Clamp01(t / 0.01f) * Mathf.Clamp01((0.28f - t) / 0.02f)
                    : t > 0.42f ? Mathf.Clamp01((t - 0.42f) / 0.01f) * Mathf.Clamp01((1.65f - t) / 0.08f) : 0f;
                float quiver = 0.65f + 0.35f * Mathf.Sin(2f * Mathf.PI * 28f * t);
                // The same 28 Hz trill moves the amplitude above and the pitch by ±90 Hz.
                phase += 2f * Mathf.PI * (2750f + 90f * Mathf.Sin(2f * Mathf.PI * 28f * t)) / SampleRate;
                lp += Alpha(4000f) * (Noise(rng) - lp);
                return (Mathf.Sin(phase) + lp * 0.25f) * quiver * env;
            };
        }

        /// <summary>
        /// Two close sines near 3.95kHz beating against each other, with a slow
        /// tremolo and faint hiss.
        /// </summary>
        static Func<int, float> TinnitusSynth(System.Random rng)
        {
            float p1 = 0f, p2 = 0f, lp = 0f;
            return i =>
            {
                float t = T(i);
                p1 += 2f * Mathf.PI * 3950f / SampleRate;
                // 3950 and 3957 Hz beat against each other 7 times a second; the loop crossfade
                // smooths the seam.
                p2 += 2f * Mathf.PI * 3957f / SampleRate;
                lp += Alpha(6000f) * (Noise(rng) - lp);
                return (Mathf.Sin(p1) * 0.7f + Mathf.Sin(p2) * 0.3f) * (0.9f + 0.1f * Mathf.Sin(t * 5f)) + lp * 0.04f;
            };
        }

        static void Normalize(float[] data, float peak = 0.9f)
        {
            float max = 0f;
            foreach (float v in data) max = Mathf.Max(max, Mathf.Abs(v));
            // Near-silent buffers are left as they are, avoiding a divide by zero or a huge boost
            // of noise.
            if (max < 1e-5f) return;
            // For example, a raw peak of 1.8 gives gain 0.5, so the loudest sample lands at ±0.9.
            float gain = peak / max;
            for (int i = 0; i < data.Length; i++) data[i] *= gain;
        }

        // 2-pole resonator used as a formant filter.
        class Resonator
        {
            /// <summary>
            /// Each instance keeps its own two past outputs, which is why BarkSynth uses a separate
            /// Resonator per formant.
            /// </summary>
            float _y1, _y2;
            public float Process(float x, float freq, float bandwidth)
            {
                // Pole radius from bandwidth: 90 Hz gives r ≈ 0.987. Wider bandwidth lowers r and
                // widens the peak.
                float r = Mathf.Exp(-Mathf.PI * bandwidth / SampleRate);
                float b = 2f * r * Mathf.Cos(2f * Mathf.PI * freq / SampleRate);
                float c = -r * r;
                // Scaling input by (1 - r) keeps the narrow resonance from overpowering the
                // output.
                float y = (1f - r) * x + b * _y1 + c * _y2;
                _y2 = _y1;
                _y1 = y;
                return y;
            }
        }
    }
}
