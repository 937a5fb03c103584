/*
 * Accumulates charge as damage dealt divided by base damage times multiplier, ignoring non-finite
 * or non-positive inputs and capping at 1.
 */
namespace ComputationalFacility
{
  internal static class ChargeRules
  {
    internal static float Add(float charge, float dealt, float baseDamage, float multiplier)
    {
      if (float.IsNaN(dealt) || float.IsInfinity(dealt) || dealt <= 0 ||
          baseDamage <= 0 || multiplier <= 0) return charge;
      float next = charge + dealt / (baseDamage * multiplier);
      return next >= 0.99999f ? 1f : next;
    }
  }
}
