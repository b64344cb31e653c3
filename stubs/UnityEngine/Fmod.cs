// Stand-in for the FMOD core API and FMODUnity's RuntimeManager, and for TextMeshPro. Sounds keep
// their length; a channel counts as playing until that length has passed in unscaled time.
// Nothing is heard.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FMOD
{
    public enum RESULT { OK = 0, ERR_INVALID_HANDLE = 30 }
    [Flags] public enum MODE : uint { DEFAULT = 0, LOOP_OFF = 1, LOOP_NORMAL = 2, _2D = 8, _3D = 16, CREATESAMPLE = 0x100, OPENMEMORY = 0x800, OPENRAW = 0x1000, _3D_WORLDRELATIVE = 0x80000, _3D_LINEARROLLOFF = 0x200000 }
    public enum SOUND_FORMAT { NONE, PCM8, PCM16, PCM24, PCM32, PCMFLOAT }
    public struct VECTOR { public float x, y, z; }
    public struct CREATESOUNDEXINFO { public int cbsize; public uint length; public int numchannels; public int defaultfrequency; public SOUND_FORMAT format; }

    internal sealed class Playback { internal float Seconds, Started; internal bool Loop, Stopped, Paused; }

    public struct Sound
    {
        internal static readonly Dictionary<IntPtr, Playback> Live = new Dictionary<IntPtr, Playback>();
        public IntPtr handle;
        public bool hasHandle() => handle != IntPtr.Zero;
        public RESULT set3DMinMaxDistance(float min, float max) => Live.ContainsKey(handle) ? RESULT.OK : RESULT.ERR_INVALID_HANDLE;
        /// <summary>
        /// Releasing a sound leaves its channels counted as playing, while FMOD stops every channel
        /// playing the sound.
        /// </summary>
        public RESULT release() { Live.Remove(handle); return RESULT.OK; }
        public void clearHandle() => handle = IntPtr.Zero;
    }

    public struct Channel
    {
        internal static readonly Dictionary<IntPtr, Playback> Live = new Dictionary<IntPtr, Playback>();
        public IntPtr handle;
        Playback P => Live.TryGetValue(handle, out var p) ? p : null;
        RESULT Ok => P != null ? RESULT.OK : RESULT.ERR_INVALID_HANDLE;
        public bool hasHandle() => handle != IntPtr.Zero;
        public void clearHandle() => handle = IntPtr.Zero;
        /// <summary>
        /// Volume, ramp and 3D settings only check the handle and store nothing.
        /// </summary>
        public RESULT setVolume(float volume) => Ok;
        public RESULT setVolumeRamp(bool ramp) => Ok;
        public RESULT set3DAttributes(ref VECTOR position, ref VECTOR velocity) => Ok;
        public RESULT set3DLevel(float level) => Ok;
        public RESULT setPaused(bool paused) { var p = P; if (p == null) return RESULT.ERR_INVALID_HANDLE; if (p.Paused && !paused) p.Started = Time.unscaledTime; p.Paused = paused; return RESULT.OK; }
        public RESULT stop() { var p = P; if (p == null) return RESULT.ERR_INVALID_HANDLE; p.Stopped = true; Live.Remove(handle); return RESULT.OK; }
        public RESULT isPlaying(out bool playing) { var p = P; playing = p != null && !p.Stopped && (p.Paused || p.Loop || Time.unscaledTime - p.Started < p.Seconds); return p != null ? RESULT.OK : RESULT.ERR_INVALID_HANDLE; }
    }

    public struct ChannelGroup
    {
        public IntPtr handle;
        public bool hasHandle() => handle != IntPtr.Zero;
        public void clearHandle() => handle = IntPtr.Zero;
        public RESULT addGroup(ChannelGroup group, bool propagateDspClock) => RESULT.OK;
        /// <summary>
        /// Stopping or releasing a group does nothing here, so its channels play on, while FMOD's
        /// stop halts every channel in the group.
        /// </summary>
        public RESULT stop() => RESULT.OK;
        public RESULT release() => RESULT.OK;
    }

    public struct System
    {
        static long next = 1;
        public IntPtr handle;
        public RESULT createChannelGroup(string name, out ChannelGroup group) { group = new ChannelGroup { handle = new IntPtr(next++) }; return RESULT.OK; }
        public RESULT getMasterChannelGroup(out ChannelGroup group) { group = new ChannelGroup { handle = new IntPtr(-1) }; return RESULT.OK; }
        public RESULT createSound(byte[] data, MODE mode, ref CREATESOUNDEXINFO info, out Sound sound)
        {
            sound = new Sound { handle = new IntPtr(next++) };
            int bytesPerSample = info.format == SOUND_FORMAT.PCMFLOAT ? 4 : 2;
            Sound.Live[sound.handle] = new Playback { Seconds = info.length / (float)(bytesPerSample * Math.Max(1, info.numchannels) * Math.Max(1, info.defaultfrequency)), Loop = (mode & MODE.LOOP_NORMAL) != 0 };
            return RESULT.OK;
        }
        /// <summary>
        /// The group argument is ignored, and the channel joins no group.
        /// </summary>
        public RESULT playSound(Sound sound, ChannelGroup group, bool paused, out Channel channel)
        {
            channel = default; if (!Sound.Live.TryGetValue(sound.handle, out var s)) return RESULT.ERR_INVALID_HANDLE;
            channel = new Channel { handle = new IntPtr(next++) };
            Channel.Live[channel.handle] = new Playback { Seconds = s.Seconds, Loop = s.Loop, Paused = paused, Started = Time.unscaledTime };
            return RESULT.OK;
        }
    }
}

namespace FMODUnity
{
    public struct EventReference { public string Path; public bool IsNull => string.IsNullOrEmpty(Path); }
    public static class RuntimeManager
    {
        public static FMOD.System CoreSystem { get; } = new FMOD.System { handle = new IntPtr(1) };
        /// <summary>One-shots played, for the host to read.</summary>
        public static readonly List<string> Played = new List<string>();
        public static void PlayOneShot(EventReference reference, Vector3 position) => Played.Add(reference.Path);
        public static void PlayOneShot(string path, Vector3 position) => Played.Add(path);
    }
    public static class RuntimeUtils
    {
        public static FMOD.VECTOR ToFMODVector(Vector3 v) => new FMOD.VECTOR { x = v.x, y = v.y, z = v.z };
    }
}

namespace TMPro
{
    public enum TextAlignmentOptions { Center = 514 }
    public sealed class TMP_FontAsset : UnityEngine.Object { }
    public static class TMP_Settings { public static TMP_FontAsset defaultFontAsset { get; set; } }
    public sealed class TextMeshPro : Component
    {
        public TMP_FontAsset font { get; set; } public string text { get; set; } = ""; public bool richText { get; set; } = true;
        public float fontSize { get; set; } = 36; public Color color { get; set; } = Color.white; public TextAlignmentOptions alignment { get; set; }
        public RectTransform rectTransform => transform as RectTransform ?? FallbackRect;
        /// <summary>
        /// Without a RectTransform on its GameObject, rectTransform gives a detached one created
        /// here, while a TextMeshPro in Unity always has a RectTransform on its object.
        /// </summary>
        RectTransform fallback; RectTransform FallbackRect => fallback ??= new RectTransform();
    }
}
