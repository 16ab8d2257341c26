/*
 * Float helpers: a division that returns a fallback instead of a near-zero-denominator or
 * non-finite result, finiteness checks, stepping a value toward zero, and wrapping heading
 * differences into -180..180.
 */
using System;
using UnityEngine;

namespace MimeLin.Core
{
    public static class MathUtility
    {
        public const float DivisionEpsilon = 0.000001f;

        public static float SafeDivide(float numerator, float denominator, float fallback = 0f)
        {
            // Denominators within ±1e-6, zero included, give the fallback; SafeDivide(1,
            // 0.0000005f) returns 0 by default.
            if (Mathf.Abs(denominator) < DivisionEpsilon)
            {
                return fallback;
            }

            var value = numerator / denominator;
            return IsFinite(value) ? value : fallback;
        }

        public static bool IsFinite(float value)
        {
            return !(float.IsNaN(value) || float.IsInfinity(value));
        }

        public static bool IsFinite(Vector3 value)
        {
            return IsFinite(value.x) && IsFinite(value.y) && IsFinite(value.z);
        }

        public static float MoveTowardsZero(float value, float amount)
        {
            if (amount <= 0f)
            {
                return value;
            }

            // Overshoot stops at zero: MoveTowardsZero(-5, 2) gives -3, MoveTowardsZero(1.5f, 2)
            // gives 0.
            if (Mathf.Abs(value) <= amount)
            {
                return 0f;
            }

            return value - Math.Sign(value) * amount;
        }

        /// <summary>Signed shortest-path angle between two headings, -180..180.</summary>
        public static float DeltaAngleDegrees(float from, float to)
        {
            // Repeat maps into 0..360 first: from 350 to 10 gives 20; from 10 to 350 gives 340,
            // which becomes -20.
            var delta = Mathf.Repeat(to - from, 360f);
            if (delta > 180f)
            {
                delta -= 360f;
            }

            return delta;
        }
    }
}
