/*
 * Declares the shared enums for robbery cancel reasons, robbery events and phases, body parts,
 * damage zones, police clear reasons, player actions and police event types.
 */
using System;

namespace ItsThePolice.Core;

public enum AtmRobberyCancelReason
{
    None = 0,
    Death = 1,
    Disconnected = 2,
    DayEnded = 3,
    DayChanged = 4,
    Unavailable = 5,
    PuzzleFailed = 6,
    Held = 7,
    PlayerLeft = Death
}

public enum AtmRobberyEventType
{
    PuzzleStarted = 0,
    PreparationStarted = 1,
    SpawnWave = 2,
    HeatIncreased = 3,
    PaymentReady = 4,
    ClearPolice = 5,
    Completed = 6,
    Cancelled = 7
}

public enum AtmRobberyPhase
{
    None = 0,
    Puzzle = 1,
    Preparation = 2,
    AwaitingFirstWave = 3,
    Defense = 4,
    HighHeat = 5,
    PaymentReady = 6,
    CashoutPending = 7,
    Completed = 8,
    Cancelled = 9
}

/// <summary>
/// Bit flags, so parts combine; All is 1|2|4|8 = 15.
/// </summary>
[Flags]
public enum BodyParts
{
    None = 0,
    LeftEye = 1,
    Mouth = 2,
    Body = 4,
    RightEye = 8,
    All = LeftEye | Mouth | Body | RightEye
}

public enum ClearReason
{
    None = 0,
    Escaped = 1,
    WaveResolved = 2,
    Disconnected = 3,
    DayEnded = 4,
    DayChanged = 5,
    Held = 6,
    Arrested = 7,
    Surrendered = 8,
    Bribed = 9
}

/// <summary>
/// Numbered 1 to 4 rather than as bits, so a zone cannot be cast straight to BodyParts: Body is 3
/// here, which as BodyParts reads LeftEye|Mouth.
/// </summary>
public enum DamageZone
{
    None = 0,
    LeftEye = 1,
    Mouth = 2,
    Body = 3,
    RightEye = 4
}

/// <summary>
/// Byte-backed with no zero member, so default(PoliceActionKind) is 0 and matches neither action.
/// </summary>
public enum PoliceActionKind : byte
{
    Surrender = 1,
    Bribe = 2
}

public enum PoliceEventType
{
    Warning = 0,
    SpawnWave = 1,
    DespawnWave = 2,
    WantedCleared = 3,
    PanicStarted = 4,
    PanicEnded = 5,
    BribeFailed = 6,
    WaveArrived = 7
}
