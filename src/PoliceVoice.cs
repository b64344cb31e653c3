/*
 * Local police voices and wanted music. PoliceVoice plays a taunt or radio line at an officer's
 * head: a recorded WAV from the plug-in's voices folder when one is present (taunt0.wav to
 * taunt7.wav, radio0.wav to radio3.wav), otherwise the generated mumble; radio lines are
 * muffled. PoliceWantedAudio loops the chase music while the local player is wanted and plays the
 * clear chime once after a confirmed clear.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace ItsThePolice
{
    /// <summary>
    /// Shares three caches: decoded lines and built sounds are keyed by names like "taunt3", and
    /// there is one audio player per officer, so a new line from the same officer replaces the one
    /// playing.
    /// </summary>
    internal static class PoliceVoice
    {
        private static string directory;
        private static float volume;
        private static readonly Dictionary<string, Line> lines = new Dictionary<string, Line>();
        private static readonly Dictionary<string, PoliceAudioSound> sounds = new Dictionary<string, PoliceAudioSound>();
        private static readonly Dictionary<NPC, PoliceAudioPlayer> players = new Dictionary<NPC, PoliceAudioPlayer>();

        /// <summary>Generated lines are mono at PoliceAudioPcm.Rate; recorded ones keep their own format.</summary>
        private sealed class Line { internal float[] Samples; internal int Channels = 1, Rate = PoliceAudioPcm.Rate; }

        /// <summary>
        /// Counts which of the taunt and radio files exist, mapping index i to taunt i below
        /// PhraseCount and to radio (i - PhraseCount) above it. Clears only the line cache; built
        /// sounds remain.
        /// </summary>
        internal static void Configure(string folder, float relative, Action<string> log)
        {
            directory = folder; volume = relative; lines.Clear();
            int recorded = 0;
            for (int i = 0; i < PoliceSpeech.PhraseCount + PoliceSpeech.RadioPhraseCount; i++)
                if (File.Exists(WavePath(i < PoliceSpeech.PhraseCount ? "taunt" + i : "radio" + (i - PoliceSpeech.PhraseCount)))) recorded++;
            if (recorded > 0 && log != null) log("Police voice: " + recorded + " recorded line(s) found.");
        }
        /// <summary>
        /// Takes effect at the next Play or Tick, through Gain.
        /// </summary>
        internal static void SetVolume(float relative) { volume = relative; }
        internal static bool TryTaunt(NPC npc, int phrase) { return Play(npc, "taunt" + phrase); }
        internal static bool TryRadio(NPC npc, int phrase) { return Play(npc, "radio" + phrase); }
        internal static float TauntSeconds(int phrase) { return Seconds("taunt" + phrase); }
        internal static float RadioSeconds(int phrase) { return Seconds("radio" + phrase); }

        /// <summary>
        /// Length is the sample count over channels times rate: 88200 stereo samples at 44100 Hz
        /// give 1 second. Returns 0 if loading throws.
        /// </summary>
        private static float Seconds(string key)
        {
            try { Line line = Load(key); return line.Samples.Length / (float)(line.Channels * line.Rate); }
            catch { return 0f; }
        }

        /// <summary>
        /// Returns null before Configure, so Load falls back to the generated mumble.
        /// </summary>
        private static string WavePath(string key) { return directory == null ? null : Path.Combine(directory, "voices", key + ".wav"); }

        private static Line Load(string key)
        {
            // Each key is decoded, or generated, and filtered only once; later calls reuse the
            // cached line.
            if (lines.TryGetValue(key, out Line cached)) return cached;
            var line = new Line();
            string path = WavePath(key);
            if (path != null && File.Exists(path))
            {
                // An unreadable file is logged and replaced by a blank line, so the mumble below
                // fills it in.
                try { line.Samples = ReadWave(File.ReadAllBytes(path), out line.Channels, out line.Rate); }
                catch (Exception error) { Debug.LogWarning("Police voice file skipped: " + error.GetBaseException().Message); line = new Line(); }
            }
            bool radio = key.StartsWith("radio", StringComparison.Ordinal);
            // "taunt" and "radio" are both five letters, so Substring(5) gives the phrase number:
            // "radio3" gives 3.
            if (line.Samples == null) line.Samples = PoliceAudioPcm.Mumble(int.Parse(key.Substring(5)), radio);
            // Radio lines, recorded or generated, are low-passed at 2400 Hz before caching, so the
            // filter runs once per key.
            if (radio) PoliceAudioPcm.LowPass(line.Samples, line.Rate, 2400, line.Channels);
            return lines[key] = line;
        }

        /// <summary>Reads 16-bit PCM mono or stereo from a RIFF WAVE file.</summary>
        private static float[] ReadWave(byte[] bytes, out int channels, out int rate)
        {
            channels = 0; rate = 0; int bits = 0, tag = 0;
            // Throws unless there are at least 12 bytes and both header words match.
            if (bytes.Length < 12 || BitConverter.ToUInt32(bytes, 0) != 0x46464952 || BitConverter.ToUInt32(bytes, 8) != 0x45564157) throw new InvalidDataException("not a WAV file");
            // Walks the chunks in file order, reading an 8-byte id and size for each.
            for (int at = 12; at + 8 <= bytes.Length;)
            {
                uint id = BitConverter.ToUInt32(bytes, at); int size = BitConverter.ToInt32(bytes, at + 4); at += 8;
                // A negative size, or one past the end, is cut down to the bytes that remain.
                if (size < 0 || at + size > bytes.Length) size = bytes.Length - at;
                // The chunk matching this id that holds at least 16 bytes supplies the format tag,
                // channel count, rate and bit depth.
                if (id == 0x20746d66 && size >= 16) { tag = BitConverter.ToInt16(bytes, at); channels = BitConverter.ToInt16(bytes, at + 2); rate = BitConverter.ToInt32(bytes, at + 4); bits = BitConverter.ToInt16(bytes, at + 14); }
                else if (id == 0x61746164)
                {
                    // The data chunk is read only if a chunk already seen gave PCM tag 1 at 16
                    // bits, with at least one channel.
                    if (tag != 1 || bits != 16 || channels < 1) throw new InvalidDataException("only 16-bit PCM WAV files are read");
                    // Rounds down to whole frames: a 10-byte stereo chunk gives 10 / 2 / 2 * 2 = 4
                    // samples.
                    var samples = new float[size / 2 / channels * channels];
                    // Dividing by 32768 maps each 16-bit sample into the range -1 to just under 1.
                    for (int i = 0; i < samples.Length; i++) samples[i] = BitConverter.ToInt16(bytes, at + i * 2) / 32768f;
                    return samples;
                }
                // Chunks are padded to an even length, so an odd size skips one more byte.
                at += size + (size & 1);
            }
            throw new InvalidDataException("no audio data");
        }

        /// <summary>
        /// Builds each key's sound once and reuses it. The officer's player gets the sound, the
        /// head position and the current gain, then plays. Any failure is logged and reported as
        /// false.
        /// </summary>
        private static bool Play(NPC npc, string key)
        {
            if (npc == null) return false;
            try
            {
                if (!sounds.TryGetValue(key, out PoliceAudioSound sound))
                {
                    Line line = Load(key);
                    sound = sounds[key] = PoliceAudioOutput.Create("Police " + key, line.Samples, line.Channels, line.Rate, true, false, 2f, PoliceSpeech.MaximumDistance);
                }
                if (!players.TryGetValue(npc, out PoliceAudioPlayer player)) players[npc] = player = new PoliceAudioPlayer();
                player.Sound = sound; player.Position = Head(npc); player.Volume = Gain();
                player.Play();
                return true;
            }
            catch (Exception error)
            {
                Debug.LogWarning("Police voice skipped: " + error.GetBaseException().Message);
                return false;
            }
        }
        /// <summary>
        /// The voice comes from 1.7 m above the officer's root.
        /// </summary>
        private static Vector3 Head(NPC npc) { return npc.transform.position + Vector3.up * 1.7f; }
        private static float Gain() { return volume * PoliceNativeAudio.EffectsGain; }

        /// <summary>Players follow their officer; finished or orphaned players are dropped.</summary>
        internal static void Tick()
        {
            List<NPC> done = null;
            foreach (var entry in players)
            {
                // A destroyed officer compares equal to null under Unity's rules, so its player is
                // stopped and dropped too.
                if (entry.Key == null || !entry.Value.Playing) { entry.Value.Stop(); (done ??= new List<NPC>()).Add(entry.Key); continue; }
                entry.Value.Position = Head(entry.Key); entry.Value.Volume = Gain(); entry.Value.Tick();
            }
            // Keys are removed after the loop, because the dictionary cannot change while it is
            // being enumerated.
            if (done != null) foreach (NPC npc in done) players.Remove(npc);
        }

        internal static void Dispose()
        {
            foreach (PoliceAudioPlayer player in players.Values) player.Stop();
            foreach (PoliceAudioSound sound in sounds.Values) sound.Dispose();
            players.Clear(); sounds.Clear(); lines.Clear();
        }
    }

    /// <summary>
    /// Holds one looping chase player and one one-shot clear player. The policy object decides when
    /// each starts or stops.
    /// </summary>
    internal static class PoliceWantedAudio
    {
        private static readonly PoliceWantedAudioPolicy policy = new PoliceWantedAudioPolicy();
        private static float[] chasePcm, clearedPcm;
        private static PoliceAudioPlayer chase, cleared;

        /// <summary>Builds the music arrays ahead of the first chase.</summary>
        internal static void Prepare() { chasePcm = chasePcm ?? PoliceAudioPcm.Chase(); clearedPcm = clearedPcm ?? PoliceAudioPcm.Cleared(); }

        /// <summary>
        /// The local player counts as wanted if any wanted entry names them, and as cleared if any
        /// recent clear names them with a reason the policy treats as confirmed. The policy turns
        /// that into start, stop and cleared flags.
        /// </summary>
        internal static void Tick(PoliceView view, ulong local, bool allowed)
        {
            bool wanted = false, confirmedClear = false;
            if (view != null)
            {
                foreach (WantedView entry in view.Wanted) wanted |= entry != null && entry.Player == local;
                foreach (RecentClearView entry in view.RecentClears) confirmedClear |= entry != null && entry.Player == local && PoliceWantedAudioPolicy.IsConfirmedClear(entry.Reason);
            }
            // Music is active only while allowed and a view exists; the corpse scope and the time
            // go to the policy too.
            PoliceAudioChange change = policy.Update(allowed && view != null, view?.CorpseScope, local, wanted, confirmedClear, Time.unscaledTime);
            try
            {
                // Chase music plays at 0.6 of the game's music gain and the chime at 0.8 of its
                // effects gain, both re-read every tick.
                float music = .6f * PoliceNativeAudio.MusicGain, effects = .8f * PoliceNativeAudio.EffectsGain;
                // Stop is handled before Start, so a change with both flags restarts the chase.
                if ((change & PoliceAudioChange.Stop) != 0 && chase != null) chase.Stop();
                if ((change & (PoliceAudioChange.Start | PoliceAudioChange.Cleared)) != 0) Prepare();
                if ((change & PoliceAudioChange.Start) != 0) Start(ref chase, "Police chase", chasePcm, true, music);
                if ((change & PoliceAudioChange.Cleared) != 0) Start(ref cleared, "Police clear", clearedPcm, false, effects);
                if (chase != null) { chase.Volume = music; chase.Tick(); }
                if (cleared != null) { cleared.Volume = effects; cleared.Tick(); }
            }
            catch (Exception error) { Debug.LogWarning("Police wanted audio skipped: " + error.GetBaseException().Message); Dispose(); }
        }
        /// <summary>
        /// Each player and its mono sound are built once; later starts replay the same sound.
        /// </summary>
        private static void Start(ref PoliceAudioPlayer player, string name, float[] samples, bool loop, float gain)
        {
            if (player == null) player = new PoliceAudioPlayer { Sound = PoliceAudioOutput.Create(name, samples, 1, PoliceAudioPcm.Rate, false, loop, 0f, 0f) };
            player.Volume = gain; player.Play();
        }

        internal static void Dispose()
        {
            // Stops each existing player and disposes its sound before both fields are cleared.
            foreach (PoliceAudioPlayer player in new[] { chase, cleared })
                if (player != null) { player.Stop(); if (player.Sound != null) player.Sound.Dispose(); }
            chase = cleared = null;
            policy.Reset();
        }
    }
}
