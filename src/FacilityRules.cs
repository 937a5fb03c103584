/*
 * Stateless numeric helpers for facility movement and spawn timing, plus the drone-name filter
 * used by the roster.
 */
using System;

namespace ComputationalFacility;

internal static class FacilityRules
{
    internal const float MaterializeSeconds = 0.3f;

    internal static float PlayerVertical(float beforeGravity, float afterGravity)
    {
        // Applies 65% of gravity's change, e.g. before 10 and after 4 gives 10 + (−6 × 0.65) =
        // 6.1.
        return beforeGravity + ((afterGravity - beforeGravity) * 0.65f);
    }

    internal static float ExtraAirAcceleration(float acceleration, float airControl)
    {
        // Scales with missing air control, e.g. acceleration 40 and airControl 0.25 give 30;
        // airControl of 1 or more gives 0.
        return Math.Max(0f, acceleration) * Math.Max(0f, 1f - airControl);
    }

    internal static bool CanSchedule(float age, float next, float opening, float duration,
        int count, int cap)
    {
        // The spawn must also finish materializing before the window closes, e.g. opening 5,
        // duration 10, age 14.8 fails because 15.1 is not below 15.
        return age >= opening && age >= next && count < cap &&
            age + MaterializeSeconds < opening + duration;
    }

    internal static float Drift(float clearance, float height, float speed)
    {
        // Moves toward the target height at 0.65 of the gap, capped above by speed and below by
        // −0.75, e.g. clearance 2, height 5, speed 1 gives min(1, 1.95) = 1.
        return Math.Max(-0.75f, Math.Min(speed, (height - clearance) * 0.65f));
    }

    internal static bool AllowedDrone(string name)
    {
        return !string.IsNullOrEmpty(name) &&
            name.IndexOf("MegaDrone", StringComparison.OrdinalIgnoreCase) < 0;
    }
}
