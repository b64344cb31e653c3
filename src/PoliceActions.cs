/*
 * Defines the Mirror network messages the add-on exchanges: officer presentation cues with a point
 * and direction, a state message carrying a string payload, a cosmetic purchase, and a surrender
 * or bribe receipt. Every message carries a session string and a sequence number.
 */
using Mirror;
using UnityEngine;

namespace ItsThePolice;

/// <summary>
/// Backed by a byte and numbered from 1, so a zero-initialised Kind matches no named value.
/// </summary>
internal enum PolicePresentationKind : byte
{
    Taunt = 1,
    Hurt = 2,
    Radio = 3,
    Arrival = 4
}

internal struct PolicePresentation : NetworkMessage
{
    public string Session;
    public long Sequence;
    public uint Officer;
    public PolicePresentationKind Kind;
    public int Phrase;
    public Vector3 Point;
    public Vector3 Direction;
}

internal struct PoliceStateMessage : NetworkMessage
{
    public string Session;
    public string Payload;
    public long Sequence;
}

internal struct PolicePurchase : NetworkMessage
{
    public string Session;
    public int Cosmetic;
    public long Sequence;
}

internal struct PoliceResolutionReceipt : NetworkMessage
{
    public string Session;
    public string Amount;
    public long Sequence;
    /// <summary>
    /// Kept apart from Sequence, so one receipt holds both its own number and the number of a
    /// request.
    /// </summary>
    public long RequestSequence;
    public ulong Player;
    public Core.PoliceActionKind Kind;
    public bool Success;
}
