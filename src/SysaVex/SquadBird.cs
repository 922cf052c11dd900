/*
 * Holds one bird's per-squad steering state beside its RadMechAI: formation slot, flight and drop
 * flags, fall timing and rampage heading, plus the step values captured at construction that the
 * squad restores later.
 */
using UnityEngine;

namespace SysaVex;

/// <summary>
/// The squad state kept for one Radmech.
/// </summary>
internal class SquadBird
{
    internal readonly RadMechAI Ai;

    /// <summary>where this bird flies toward/holds near the player, relative to
    /// them.</summary>
    internal Vector3 SlotOffset;

    /// <summary>the step values it was spawned with.</summary>
    internal readonly float BaseStepMovementSpeed;
    internal readonly float BaseTimeToTakeStep;

    internal bool Flying;

    /// <summary>
    /// True once the bird's flight landing has been changed to Landing; clearing it makes
    /// TickFlying redirect it again.
    /// </summary>
    internal bool Redirected;

    internal Vector3 Landing;
    internal bool DropDuringFlight;
    internal float DropDelay;
    internal bool Dropped;
    internal bool DivertedToThreat;

    internal bool Fallen;
    internal bool FallAfterLanding;
    internal float FallEndTime;
    internal float FallTilt;
    internal float InSkySince = -1f;

    internal float RampageYaw;
    internal bool HasRampageTarget;
    internal Vector3 RampageTarget;
    internal float RampageRepickTime;
    internal float NextRocketTime;

    internal SquadBird(RadMechAI ai)
    {
        Ai = ai;
        BaseStepMovementSpeed = ai.stepMovementSpeed;
        BaseTimeToTakeStep = ai.timeToTakeStep;
    }

    internal bool Alive => Ai != null && !Ai.isEnemyDead;

    internal Vector3 Position => Ai.transform.position;

    /// <summary>
    /// The squad steers a bird only through this gate: alive, out of its nest, not animating, in
    /// behaviour state 0 and not flying.
    /// </summary>
    internal bool ReadyOnGround => Alive
        && Ai.ventAnimationFinished
        && !Ai.inSpecialAnimation
        && Ai.currentBehaviourStateIndex == 0
        && !RadMechInternals.InFlyingMode(Ai);

    internal void ClearFlight()
    {
        Flying = false;
        Redirected = false;
        InSkySince = -1f;
        DropDuringFlight = false;
        Dropped = false;
    }
}
