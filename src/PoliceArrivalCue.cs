/*
 * Plays a synthesized two-second siren at a world point near the local camera, at most once per
 * second. Show builds the clip and a shared player on first use. Tick keeps the volume tracking
 * the effects gain. Dispose releases both and resets the cooldown.
 */
using System;
using UnityEngine;

namespace ItsThePolice
{
    // Two-tone siren cue for the local player near an arrival point.
    internal static class PoliceArrivalCue
    {
        private static PoliceAudioPlayer player;
        private static PoliceAudioSound clip;
        private static float nextCue;

        internal static bool Show(Vector3 point)
        {
            Camera camera = PoliceSpeech.LocalCamera();
            // False means there is no camera, the point is not finite, or the point is more than
            // 40 units away.
            if (camera == null || !PoliceNetwork.Finite(point) || Vector3.Distance(camera.transform.position, point) > 40f) return false;
            // During the cooldown it still reports true but plays nothing.
            if (Time.unscaledTime < nextCue) return true;
            nextCue = Time.unscaledTime + 1f;
            try
            {
                if (player == null)
                {
                    const int frames = 44100;
                    const int rate = PoliceAudioPcm.Rate;
                    float[] wave = new float[frames];
                    double phase = 0;
                    for (int i = 0; i < frames; i++)
                    {
                        double seconds = (double)i / rate;
                        // Pitch sweeps between 650 and 900 Hz twice per second; at 0.125 s the
                        // sine is 1, giving 900 Hz.
                        double frequency = 650d + 250d * (0.5 + 0.5 * Math.Sin(seconds * Math.PI * 4));
                        // Accumulating phase keeps the wave continuous while the pitch changes.
                        phase += frequency * 2 * Math.PI / rate;
                        // Ramps up over the first 0.06 s and down over the last 0.16 s, so both
                        // ends of the clip sit near zero amplitude.
                        double envelope = Math.Min(1, seconds / 0.06) * Math.Min(1, (2.0 - seconds) / 0.16);
                        wave[i] = (float)(envelope * (0.32 * Math.Sin(phase) + 0.055 * Math.Sin(phase * 2)));
                    }
                    clip = PoliceAudioOutput.Create("Police arrival two-tone", wave, 1, rate, true, false, 5f, 40f);
                    player = new PoliceAudioPlayer { Sound = clip, SpatialLevel = 0.65f };
                }
                player.Position = point;
                player.Volume = 0.7f * PoliceNativeAudio.EffectsGain;
                player.Play();
            }
            catch (Exception error)
            {
                Debug.LogWarning("Police arrival sound skipped: " + error.GetBaseException().Message);
                // Clearing the player makes the next in-range Show try to build the clip again.
                Dispose();
            }
            return true;
        }
        internal static void Dispose()
        {
            Stop();
            if (clip != null) clip.Dispose();
            player = null; clip = null; nextCue = 0;
        }
        internal static void Stop() { if (player != null) player.Stop(); }
        internal static void Tick()
        {
            if (player != null)
            {
                player.Volume = 0.7f * PoliceNativeAudio.EffectsGain;
                player.Tick();
            }
        }
    }

    // ATM fixture placed on a casino floor.
    internal sealed class PoliceAtmFixture : MonoBehaviour
    {
        internal string Key;
        internal CasinoFloor Floor;
        internal BoxCollider Body;
        internal bool Ready;
    }
}
