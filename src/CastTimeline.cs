/*
 * Timing helpers: a squared-distance test against a positive radius, and a smoothstep ease of age
 * over a duration floored at 0.01.
 */
using System;

namespace ComputationalFacility
{
  internal static class CastTimeline
  {
    internal static bool Reached(float distanceSquared, float radius) => radius > 0 && distanceSquared <= radius * radius;
    internal static float Expansion(float age, float seconds)
    {
      float p=Math.Max(0,Math.Min(1,age/Math.Max(.01f,seconds)));
      return p*p*(3-2*p);
    }
  }
}
