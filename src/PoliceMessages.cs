/*
 * Network message types exchanged through Mirror, plus the enums they carry, covering shots,
 * version greetings, exit and ATM requests, and audio-change flags.
 */
namespace ItsThePolice {
    internal struct PoliceBullet : Mirror.NetworkMessage { public string Session; public long Sequence;
        public UnityEngine.Vector3 Start; public UnityEngine.Vector3 End; public uint Officer; }
    internal struct PoliceHello : Mirror.NetworkMessage { public string Version, BaseVersion; }
    internal struct PoliceExitRequest : Mirror.NetworkMessage { public string Session, Quote; public long Sequence; public ItsThePolice.Core.PoliceActionKind Kind; }
    /// <summary>
    /// Flags can be combined, for example Start | Stop is 3; None is 0.
    /// </summary>
    [System.Flags] internal enum PoliceAudioChange { None = 0, Start = 1, Stop = 2, Cleared = 4 }
    /// <summary>
    /// Stored as a byte starting at 1, so the value 0 names no action.
    /// </summary>
    enum PoliceAtmAction : byte { Start = 1, Wire = 2, Cashout = 3, Cancel = 4, Bank = 5 }
    struct PoliceAtmRequest : Mirror.NetworkMessage { public string Session, AtmKey; public long Sequence, Incident, Revision; public PoliceAtmAction Kind; public int Wire, Socket; }
}
