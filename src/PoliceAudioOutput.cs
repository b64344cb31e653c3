/*
 * Turns generated float PCM into FMOD sounds and plays them through one channel group attached
 * under the master group. It also decides when wanted-state audio cues fire. PoliceAudioPcm builds
 * radio mumble, a chase loop and a clear chime as plain arrays. PoliceAudioOutput.Create copies an
 * array into an in-memory FMOD sample, and Play starts it paused, applies volume and 3D
 * attributes, then unpauses. PoliceAudioPlayer holds one channel and on Tick pushes volume changes
 * and throttled position updates. PoliceWantedAudioPolicy turns per-update wanted state into
 * start, stop and cleared flags, and PoliceAudioGain keeps gains within 0..1, mapping non-finite
 * input to 0.
 */
using System;
using System.Runtime.InteropServices;
using FMOD;
using FMODUnity;
using UnityEngine;

namespace ItsThePolice
{
    internal static class PoliceAudioOutput
    {
        /// <summary>
        /// Shared by every Create and Play; Dispose clears both, so the next Prepare builds a fresh
        /// group.
        /// </summary>
        private static ChannelGroup group; private static bool prepared;

        /// <summary>
        /// Turns any non-OK FMOD result into an exception; the callers' catch blocks use it to
        /// release partly built handles before rethrowing.
        /// </summary>
        internal static void Check(RESULT result)
        { if (result != RESULT.OK) throw new InvalidOperationException("Police FMOD audio: " + result); }

        private static void Prepare()
        {
            // A group whose handle was lost is rebuilt even when prepared is set.
            if (prepared && group.hasHandle()) return;
            FMOD.System core = RuntimeManager.CoreSystem;
            Check(core.createChannelGroup("Oasis police local presentation", out group));
            // If fetching the master group or attaching fails, the new group is released and
            // cleared, so no half-attached group remains, and the error is rethrown.
            try { ChannelGroup master; Check(core.getMasterChannelGroup(out master)); Check(master.addGroup(group, true)); prepared = true; }
            catch { if (group.hasHandle()) group.release(); group.clearHandle(); throw; }
        }

        internal static PoliceAudioSound Create(string name, float[] samples, int channels, int rate, bool spatial, bool loop, float minimum, float maximum)
        {
            // Accepts 1 to 2097152 samples, mono or stereo, whole frames only, and rates from 8000
            // to 48000; mono at 22050 Hz therefore tops out near 95 seconds.
            if (samples == null || samples.Length == 0 || samples.Length > 2097152 || channels < 1 || channels > 2
                || samples.Length % channels != 0 || rate < 8000 || rate > 48000)
                throw new ArgumentException("Police PCM outside its bounds.");
            Prepare();
            // Four bytes per float; the raw float bytes match PCMFLOAT, and OPENRAW takes the
            // format and channel count from info instead of a header.
            var bytes = new byte[samples.Length * 4];
            System.Buffer.BlockCopy(samples, 0, bytes, 0, bytes.Length);
            CREATESOUNDEXINFO info = new CREATESOUNDEXINFO();
            info.cbsize = Marshal.SizeOf(typeof(CREATESOUNDEXINFO));
            info.length = (uint)bytes.Length; info.numchannels = channels;
            info.defaultfrequency = rate; info.format = SOUND_FORMAT.PCMFLOAT;
            // Spatial sounds use world-relative positions with linear rolloff between the minimum
            // and maximum distances set below; non-spatial sounds play as 2D.
            MODE mode = MODE.OPENMEMORY | MODE.CREATESAMPLE | MODE.OPENRAW | (spatial ? (MODE._3D | MODE._3D_WORLDRELATIVE | MODE._3D_LINEARROLLOFF) : MODE._2D) | (loop ? MODE.LOOP_NORMAL : MODE.LOOP_OFF);
            Sound sound; Check(RuntimeManager.CoreSystem.createSound(bytes, mode, ref info, out sound));
            // On failure the sound is released before rethrowing, so no handle leaks.
            try { if (spatial) Check(sound.set3DMinMaxDistance(minimum, maximum)); }
            catch { sound.release(); throw; }
            return new PoliceAudioSound { Handle = sound, Name = name, SampleCount = samples.Length, Channels = channels, Rate = rate, Spatial = spatial };
        }

        /// <summary>
        /// The channel starts paused so volume, ramping and 3D attributes are in place before any
        /// audio is heard; if any step fails, the channel is stopped and the error rethrown.
        /// </summary>
        internal static Channel Play(PoliceAudioSound sound, float volume, Vector3 point, float spatialLevel)
        {
            if (sound == null || sound.Released) throw new InvalidOperationException("Police sound was disposed.");
            Prepare();
            Channel channel;
            Check(RuntimeManager.CoreSystem.playSound(sound.Handle, group, true, out channel));
            try
            {
                Check(channel.setVolume(PoliceAudioGain.Clamp(volume))); Check(channel.setVolumeRamp(true));
                if (sound.Spatial)
                {
                    VECTOR position = RuntimeUtils.ToFMODVector(point), velocity = new VECTOR();
                    Check(channel.set3DAttributes(ref position, ref velocity));
                    Check(channel.set3DLevel(PoliceAudioGain.Clamp(spatialLevel)));
                }
                Check(channel.setPaused(false)); return channel;
            }
            catch { channel.stop(); channel.clearHandle(); throw; }
        }

        /// <summary>
        /// Stop and release errors are swallowed so teardown always finishes; clearing prepared
        /// makes the next Create or Play rebuild the group.
        /// </summary>
        internal static void Dispose()
        {
            if (group.hasHandle())
            {
                try { group.stop(); } catch {}
                try { group.release(); } catch {}
                group.clearHandle();
            }
            prepared = false;
        }
    }

    /// <summary>
    /// SampleCount counts interleaved values, so Seconds divides by Channels times Rate; 44100
    /// stereo samples at 22050 Hz last 1 second. Released makes Dispose run once and makes Play
    /// refuse the sound.
    /// </summary>
    internal sealed class PoliceAudioSound : IDisposable
    {
        internal Sound Handle; internal string Name; internal int SampleCount, Channels, Rate;
        internal bool Spatial, Released; internal float Seconds { get { return SampleCount / (float)(Channels * Rate); } }
        public void Dispose()
        { if (Released) return; Released = true; if (Handle.hasHandle()) { try { Handle.release(); } catch {} Handle.clearHandle(); } }
    }

    internal sealed class PoliceAudioPlayer
    {
        /// <summary>
        /// nextPosition is the unscaled time at which the next 3D update is allowed; lastVolume of
        /// -1 means no volume has been sent yet.
        /// </summary>
        private Channel channel; private float nextPosition;
        private float lastVolume = -1f;
        internal PoliceAudioSound Sound;
        internal float Volume;
        internal float SpatialLevel = 1f;
        internal Vector3 Position;
        /// <summary>
        /// A failed or throwing query clears the handle, so later calls treat the player as
        /// stopped.
        /// </summary>
        internal bool Playing
        {
            get
            {
                if (!channel.hasHandle()) return false;
                try { bool active; if (channel.isPlaying(out active) == RESULT.OK) return active; }
                catch {}
                channel.clearHandle(); return false;
            }
        }
        /// <summary>
        /// Stops any previous channel first, so calling Play again restarts the sound; resetting
        /// nextPosition lets the first Tick send the position at once.
        /// </summary>
        internal void Play()
        { Stop(); channel = PoliceAudioOutput.Play(Sound, Volume, Position, SpatialLevel); lastVolume = PoliceAudioGain.Clamp(Volume); nextPosition = 0f; }
        internal void Tick()
        {
            if (!channel.hasHandle()) return;
            try
            {
                float desired = PoliceAudioGain.Clamp(Volume);
                // Volume is sent only when the clamped value changes; a failed set stops the
                // channel.
                if (desired != lastVolume)
                {
                    if (channel.setVolume(desired) != RESULT.OK) { Stop(); return; }
                    lastVolume = desired;
                }
                // Positions are sent at most every 0.1 s of unscaled time, so updates go on while
                // game time is paused or slowed.
                if (Sound != null && Sound.Spatial && Time.unscaledTime >= nextPosition)
                {
                    nextPosition = Time.unscaledTime + .1f;
                    VECTOR position = RuntimeUtils.ToFMODVector(Position), velocity = new VECTOR();
                    if (channel.set3DAttributes(ref position, ref velocity) != RESULT.OK) Stop();
                }
            }
            catch { Stop(); }
        }
        internal void Stop()
        {
            if (channel.hasHandle()) { try { channel.stop(); } catch {} channel.clearHandle(); }
            lastVolume = -1f;
        }
    }

    internal sealed class PoliceWantedAudioPolicy
    {
        private string scope = "";
        private ulong player;
        private bool wanted, pendingClear;
        private double clearDeadline;

        /// <summary>
        /// Invalid input resets and reports Stop if a cue was active. A new player or scope resets
        /// first, then evaluates under the new identity. Start fires only on the change into
        /// wanted. Leaving wanted reports Stop and opens a 4-second window in which one confirmed
        /// clear reports Cleared.
        /// </summary>
        internal PoliceAudioChange Update(bool allowed, string nextScope, ulong local, bool nowWanted, bool confirmedClear, double now)
        {
            if (!allowed || local == 0 || string.IsNullOrEmpty(nextScope) || double.IsNaN(now) || double.IsInfinity(now))
                return Reset();
            PoliceAudioChange change = PoliceAudioChange.None;
            if (local != player || !string.Equals(nextScope, scope, StringComparison.Ordinal))
            { change = Reset(); scope = nextScope; player = local; }
            if (nowWanted)
            {
                if (!wanted) change |= PoliceAudioChange.Start;
                wanted = true; pendingClear = false;
                return change;
            }
            if (wanted)
            {
                change |= PoliceAudioChange.Stop;
                // Wanted dropping at now 100 sets the deadline to 104; a confirmed clear at 103
                // yields Cleared, while one at 104.5 yields nothing.
                wanted = false; pendingClear = true; clearDeadline = now + 4d;
            }
            if (pendingClear && now > clearDeadline) pendingClear = false;
            // This also runs in the same call that reports Stop, so Stop and Cleared can come back
            // together.
            if (pendingClear && confirmedClear)
            { change |= PoliceAudioChange.Cleared; pendingClear = false; }
            return change;
        }

        /// <summary>
        /// Reports Stop only if a wanted cue was active; a pending clear is dropped without a flag.
        /// </summary>
        internal PoliceAudioChange Reset()
        {
            var change = wanted ? PoliceAudioChange.Stop : PoliceAudioChange.None;
            wanted = pendingClear = false; scope = ""; player = 0; clearDeadline = 0;
            return change;
        }

        /// <summary>
        /// Reasons must match exactly, case included.
        /// </summary>
        internal static bool IsConfirmedClear(string reason)
        { return reason == "ESCAPED" || reason == "ARRESTED" || reason == "SURRENDERED" || reason == "BRIBE ACCEPTED" || reason == "POLICE DEFEATED"; }
    }

    internal static class PoliceAudioGain
    {
        /// <summary>
        /// Linear map into 0..1, so 5 within 0..10 gives 0.5; an empty or reversed range gives 0.
        /// </summary>
        internal static float Normalize(float value, float minimum, float maximum)
        {
            if (!Finite(value) || !Finite(minimum) || !Finite(maximum) || maximum <= minimum) return 0f;
            return Clamp((value - minimum) / (maximum - minimum));
        }

        /// <summary>
        /// Treats value as decibels with maximum as full gain; with a maximum of 0, a value of -6
        /// gives 10^(-0.3), about 0.5. Values at or below minimum are silent, and values above
        /// maximum are clipped to 1.
        /// </summary>
        internal static float Decibels(float value, float minimum, float maximum)
        {
            if (!Finite(value) || !Finite(minimum) || !Finite(maximum) || maximum <= minimum || value <= minimum) return 0f;
            float clipped = Math.Min(maximum, value), coefficient = (float)Math.Pow(10.0, (clipped - maximum) / 20f);
            return Clamp(coefficient);
        }

        internal static float Combined(float master, float category, float relative)
        { return Clamp(master) * Clamp(category) * Clamp(relative); }

        internal static float Clamp(float value)
        {
            // NaN and infinities give 0 rather than being clamped to an end.
            if (!Finite(value)) return 0f;
            return Math.Max(0f, Math.Min(1f, value));
        }

        private static bool Finite(float value)
        { return !float.IsNaN(value) && !float.IsInfinity(value); }
    }

    /// <summary>Deterministic local radio PCM. Nothing in this class
    /// touches an FMOD API; the Unity/FMOD adapter owns playback.</summary>
    internal static class PoliceAudioPcm
    {
        /// <summary>
        /// Sample rate of every generated clip, also used for the Resonator coefficients.
        /// </summary>
        internal const int Rate = 22050;

        /// <summary>
        /// One-pole low-pass applied in place with alpha = 1 - exp(-2π·cutoff/rate); a 3000 Hz
        /// cutoff at 22050 Hz gives about 0.575. In stereo, even indices are left and odd are
        /// right, each with its own state.
        /// </summary>
        internal static void LowPass(float[] samples, int rate, int cutoff, int channels = 1)
        {
            if (samples == null || rate <= 0 || cutoff <= 0 || channels < 1 || channels > 2)
                throw new ArgumentException("Invalid radio filter.");
            double alpha = 1.0 - Math.Exp(-2.0 * Math.PI * cutoff / rate);
            double left = 0, right = 0;
            for (int i = 0; i < samples.Length; i++)
            {
                if (channels == 1 || (i & 1) == 0) { left += alpha * (samples[i] - left); samples[i] = (float)left; }
                else { right += alpha * (samples[i] - right); samples[i] = (float)right; }
            }
        }

        /// <summary>
        /// Accepts phrases 0 to 3 for radio and 0 to 7 otherwise; the seed depends only on the
        /// arguments, so the same call returns the same samples. Phrase 2 gives 11 syllables in
        /// 2.75 s, which is 60637 samples.
        /// </summary>
        internal static float[] Mumble(int phrase, bool radio)
        {
            if (phrase < 0 || phrase >= (radio ? PoliceSpeech.RadioPhraseCount : PoliceSpeech.PhraseCount)) throw new ArgumentOutOfRangeException("phrase");
            var random = new System.Random(17071 + phrase * 7919 + (radio ? 9001 : 0));
            int syllables = 9 + phrase % 4;
            var output = new float[(int)((2.45 + phrase % 4 * .15) * Rate)];
            double glottal = random.NextDouble();
            double noise = 0;
            for (int position = 0, index = 0; index < syllables && position < output.Length; index++)
            {
                int length = (int)((.125 + random.NextDouble() * .075) * Rate);
                double pause;
                // Syllables four and eight get a fixed 160 ms pause; the others get 25 to 70 ms.
                switch (index) { case 3: case 7: pause = .160; break; default: pause = .025 + random.NextDouble() * .045; break; }
                int gap = (int)(pause * Rate);
                double pitch = (radio ? 119 : 143) + phrase * 2 + random.NextDouble() * 28;
                var f1 = new Resonator(340 + random.NextDouble() * 410, 95);
                var f2 = new Resonator(850 + random.NextDouble() * 850, 150);
                var f3 = new Resonator(2300 + random.NextDouble() * 500, 260);
                for (int i = 0; i < length && position < output.Length; i++, position++)
                {
                    double position0 = (double)i / length;
                    // Phase advances by pitch/Rate with a ±6.5% sine wobble across the syllable;
                    // dropping the integer part keeps it in [0,1), which makes a sawtooth.
                    glottal += pitch * (1.0 + .065 * Math.Sin(Math.PI * position0 * 2.0)) / Rate;
                    glottal -= Math.Floor(glottal);
                    double noiseSeed = random.NextDouble() * 2.0 - 1.0;
                    noise = .80 * noise + .20 * noiseSeed;
                    // Breath noise is louder in the first 11% of each syllable.
                    double glottalSource = .7 * (glottal * 2.0 - 1.0)
                        + (position0 < .11 ? .18 : .025) * noise;
                    double voiced = .75 * f1.Run(glottalSource) + .38 * f2.Run(glottalSource)
                        + .18 * f3.Run(glottalSource);
                    // Ramps up over the first 13% of the syllable and down over the last 20%.
                    double envelope = Math.Min(1.0, position0 / .13) * Math.Min(1.0, (1.0 - position0) / .20);
                    output[position] = (float)(voiced * envelope);
                }
                // The gap is skipped even after the last syllable, clamped to the buffer end.
                position = Math.Min(output.Length, position + gap);
            }
            Normalize(output, .18f, .76f);
            return output;
        }

        internal static float[] Chase()
        {
            // Eight bars of four beats at 135 BPM last about 14.22 s, which is 313600 samples.
            double length = 60.0 * 4 * 8 / 135.0;
            var samples = new float[(int)Math.Round(length * Rate)];
            var random = new System.Random(417991);
            double[] bass = { 82.4069, 82.4069, 98.0, 82.4069, 110.0, 82.4069, 73.4162, 98.0 };
            double noise = 0;
            for (int i = 0; i < samples.Length; i++)
            {
                double time = (double)i / Rate;
                double beats = time * 135.0 / 60.0;
                // beat is the time into the current beat; eighthBeat below is the time into the
                // current half-beat of 30/135 s.
                double beat = (beats - Math.Floor(beats)) * 60.0 / 135.0;
                int beatIndex = (int)beats;
                double eightBeats = beats * 2.0;
                double eighthBeat = (eightBeats - Math.Floor(eightBeats)) * 30.0 / 135.0;
                // The bass note changes every half-beat and cycles through the eight entries every
                // four beats.
                double frequency = bass[(int)eightBeats % bass.Length];
                double bassEnvelope = Math.Exp(-eighthBeat * 12.0);
                double bassFundamental = Math.Sin(2.0 * Math.PI * frequency * eighthBeat);
                double bassOctave = Math.Sin(2.0 * Math.PI * frequency * 2.0 * eighthBeat);
                // The kick's instantaneous frequency is 47 + 266·exp(-38·beat) Hz, a sweep that
                // starts at 313 Hz and falls to 47 Hz.
                double pulsePhase = 2.0 * Math.PI * (47.0 * beat + 7.0 * (1.0 - Math.Exp(-beat * 38.0)));
                double kick = Math.Sin(pulsePhase) * Math.Exp(-beat * 20.0);
                double whiteNoise = random.NextDouble() * 2.0 - 1.0;
                noise = .82 * noise + .18 * whiteNoise;
                // Snare sounds on the second and fourth beat of each bar; subtracting the smoothed
                // noise leaves its high-frequency part.
                double snare = (beatIndex % 4 == 1 || beatIndex % 4 == 3)
                    ? (whiteNoise - noise) * Math.Exp(-beat * 22.0) : 0.0;
                double hat = (whiteNoise - noise) * Math.Exp(-eighthBeat * 95.0);
                double detune = Math.Sin(2.0 * Math.PI * frequency * 4.0 * eighthBeat) * Math.Exp(-eighthBeat * 18.0);
                // Fades over 8 ms at both ends so the clip starts and ends at zero where the loop
                // wraps.
                double edge = Math.Min(1.0, time / .008) * Math.Min(1.0, (length - time) / .008);
                samples[i] = (float)(edge * (.24 * bassFundamental * bassEnvelope + .08 * bassOctave * bassEnvelope
                    + .30 * kick + .12 * snare + .05 * hat + .045 * detune));
            }
            Normalize(samples, .17f, .82f);
            return samples;
        }

        internal static float[] Cleared()
        {
            // Four slots of 0.19 s make 16758 samples; the three rising notes fill the first three
            // slots and the fourth is a silent tail.
            const double tone = .19; var samples = new float[(int)(4.0 * tone * Rate)];
            double[] notes = { 493.883, 587.330, 659.255 };
            for (int i = 0; i < samples.Length; i++)
            {
                double time = (double)i / Rate; int index = (int)(time / tone);
                if (index >= notes.Length) continue;
                double local = time - index * tone;
                // 12 ms linear attack, then exponential decay.
                double envelope = Math.Min(1.0, local / .012) * Math.Exp(-local * 15.0);
                samples[i] = (float)(envelope * (.25 * Math.Sin(2.0 * Math.PI * notes[index] * local)
                    + .055 * Math.Sin(2.0 * Math.PI * notes[index] * 2.0 * local)));
            }
            Normalize(samples, .11f, .55f); return samples;
        }

        /// <summary>
        /// Scales by the smaller of the peak-limit and RMS-target factors; with peak 0.5, RMS 0.05,
        /// target 0.18 and limit 0.76, the factors are 1.52 and 3.6, so the peak ends at 0.76.
        /// All-zero input is left unchanged.
        /// </summary>
        private static void Normalize(float[] samples, float rmsTarget, float peakLimit)
        {
            double energy = 0, peak = 0;
            foreach (float value in samples) { energy += value * value; peak = Math.Max(peak, Math.Abs(value)); }
            if (peak == 0) return;
            double scale = Math.Min(peakLimit / peak, rmsTarget / Math.Sqrt(energy / samples.Length));
            for (int i = 0; i < samples.Length; i++) samples[i] = (float)(samples[i] * scale);
        }

        /// <summary>
        /// Two-pole resonator: the pole radius comes from the bandwidth and the pole angle from the
        /// centre frequency, and the input is scaled by 1 - radius. Each instance keeps its own y1
        /// and y2 history across Run calls.
        /// </summary>
        private struct Resonator
        {
            private double a, b, gain, y1, y2;
            internal Resonator(double frequency, double bandwidth)
            {
                double radius = Math.Exp(-Math.PI * bandwidth / Rate);
                a = 2.0 * radius * Math.Cos(2.0 * Math.PI * frequency / Rate);
                b = -radius * radius; gain = 1.0 - radius; y1 = y2 = 0;
            }
            internal double Run(double x)
            { double y = gain * x + a * y1 + b * y2; y2 = y1; y1 = y; return y; }
        }
    }
}
