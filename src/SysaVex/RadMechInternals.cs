using System;
using System.Reflection;
using UnityEngine;

namespace SysaVex;

/// <summary>
/// The game's RadMechAI keeps some of its decision-making state in private fields -
/// line of sight, being in the sky, which way it changed direction mid-flight,
/// where it means to land.
///
/// Resolved once, here, by name. If a game update renames one, a warning names
/// exactly which field is missing, and reads of it fall back to a default.
/// </summary>
internal static class RadMechInternals
{
    private const BindingFlags Flags =
        BindingFlags.Instance | BindingFlags.NonPublic;

    /// <summary>
    /// Each one is null when the game's RadMechAI has no private instance field of that name.
    /// </summary>
    private static readonly FieldInfo HasLosField = Find("hasLOS");
    private static readonly FieldInfo LosTimerField = Find("losTimer");
    private static readonly FieldInfo LostInChaseField = Find("lostCreatureInChase");
    private static readonly FieldInfo InSkyField = Find("inSky");
    private static readonly FieldInfo InFlyingModeField = Find("inFlyingMode");
    private static readonly FieldInfo ChangedDirectionField = Find("changedDirectionInFlight");
    private static readonly FieldInfo LandingPositionField = Find("landingPosition");

    private static FieldInfo Find(string name)
    {
        FieldInfo field = typeof(RadMechAI).GetField(name, Flags);

        if (field == null)
        {
            Debug.LogWarning(
                $"[MarchingBirds] RadMechAI.{name} not found - a game update probably renamed it. " +
                "The squad will still run, but the behaviour that reads it won't.");
        }

        return field;
    }

    /// <summary>
    /// A missing field reads as false, so without hasLOS no bird ever counts as seeing its target.
    /// </summary>
    private static bool GetBool(FieldInfo field, RadMechAI ai)
        => field != null && (bool)field.GetValue(ai);

    internal static bool HasLineOfSight(RadMechAI ai) => GetBool(HasLosField, ai);
    internal static bool InSky(RadMechAI ai) => GetBool(InSkyField, ai);
    internal static bool InFlyingMode(RadMechAI ai) => GetBool(InFlyingModeField, ai);
    internal static bool ChangedDirectionInFlight(RadMechAI ai) => GetBool(ChangedDirectionField, ai);

    /// <summary>
    /// Falls back to the bird's own position when the field is missing.
    /// </summary>
    internal static Vector3 LandingPosition(RadMechAI ai)
        => LandingPositionField != null
            ? (Vector3)LandingPositionField.GetValue(ai)
            : ai.transform.position;

    /// <summary>
    /// Resets RadMechAI's line-of-sight timer and its lost-in-chase flag so the
    /// chase is not given up.
    /// </summary>
    internal static void KeepChasing(RadMechAI ai)
    {
        // Each set is skipped when its field wasn't found.
        LosTimerField?.SetValue(ai, 0f);
        LostInChaseField?.SetValue(ai, false);
    }
}
