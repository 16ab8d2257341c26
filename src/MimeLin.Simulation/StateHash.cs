/*
 * Reduces car states to 64-bit FNV-1a values by feeding each field's bytes, low byte first,
 * through xor-then-multiply steps. Both field order and byte order affect the result, so any
 * reordering changes every stored or compared hash.
 */
using UnityEngine;

namespace MimeLin.Simulation
{
    /// <summary>
    /// FNV-1a-64 over a car's authoritative state.
    /// </summary>
    public static class StateHash
    {
        private const ulong FnvOffsetBasis = 14695981039346656037UL;
        private const ulong FnvPrime = 1099511628211UL;

        public static ulong Of(in CarState state)
        {
            ulong hash = FnvOffsetBasis;
            hash = Combine(hash, state.Position);
            hash = Combine(hash, state.Rotation);
            hash = Combine(hash, state.LinearVelocity);
            hash = Combine(hash, state.AngularVelocity);
            hash = Combine(hash, state.WheelAngularVelocity);
            // The cast to ulong sign-extends the gear, so reverse at -1 hashes as all 64 bits set.
            return Combine(hash, (ulong)state.CurrentGear);
        }

        /// <summary>Hash over a snapshot's occupied prefix — one value the tests compare.</summary>
        public static ulong Of(CarState[] states, int count)
        {
            // Folds each slot's finished hash in as an eight-byte value rather than its raw
            // fields, so the result differs from hashing all the fields in one run.
            ulong hash = FnvOffsetBasis;
            for (int slot = 0; slot < count; slot++)
            {
                hash = Combine(hash, Of(states[slot]));
            }
            return hash;
        }

        public static ulong Combine(ulong hash, float value)
        {
            // Normalize signed zero before hashing: -0 and +0 are the same state under value
            // equality.
            if (value == 0f)
            {
                // -0f == 0f is true, so this assignment stores +0 and both zeros give the same
                // bits.
                value = 0f;
            }
            uint bits = (uint)System.BitConverter.SingleToInt32Bits(value);
            // Four bytes per float here, and eight per ulong in the overload below; each byte is
            // xored in and then multiplied by the prime.
            for (int shift = 0; shift < 32; shift += 8)
            {
                hash ^= (byte)(bits >> shift);
                hash *= FnvPrime;
            }
            return hash;
        }

        public static ulong Combine(ulong hash, ulong value)
        {
            for (int shift = 0; shift < 64; shift += 8)
            {
                hash ^= (byte)(value >> shift);
                hash *= FnvPrime;
            }
            return hash;
        }

        private static ulong Combine(ulong hash, Vector3 value)
        {
            hash = Combine(hash, value.x);
            hash = Combine(hash, value.y);
            return Combine(hash, value.z);
        }

        private static ulong Combine(ulong hash, Quaternion value)
        {
            hash = Combine(hash, value.x);
            hash = Combine(hash, value.y);
            hash = Combine(hash, value.z);
            return Combine(hash, value.w);
        }

        private static ulong Combine(ulong hash, WheelSpin value)
        {
            hash = Combine(hash, value.FrontLeft);
            hash = Combine(hash, value.FrontRight);
            hash = Combine(hash, value.RearLeft);
            return Combine(hash, value.RearRight);
        }
    }
}
