/*
 * Generates a scripted engine start over 2.4 seconds: cranking, catching with an rpm overshoot,
 * then settling to idle. Call Begin, then Step each frame and read Rpm, Load, Crank and Burn. Once
 * time runs out, Running turns false and the values hold at idle.
 */
using UnityEngine;

namespace MimeLin.Audio
{
    /// <summary>The crank hunts before it catches, then settles. A flat ramp here
    /// is the difference between a start and a switch being thrown.</summary>
    public struct StartSequence
    {
        public const float CrankSeconds = 0.95f;
        public const float CatchSeconds = 0.35f;
        public const float SettleSeconds = 1.1f;
        public const float TotalSeconds = CrankSeconds + CatchSeconds + SettleSeconds;

        float _elapsed;
        float _idleRpm;
        float _redlineRpm;

        public bool Running { get; private set; }
        public float Rpm { get; private set; }
        public float Load { get; private set; }
        public float Crank { get; private set; }
        public float Burn { get; private set; }

        public void Begin(float idleRpm, float redlineRpm)
        {
            _elapsed = 0f;
            _idleRpm = Mathf.Max(200f, idleRpm);
            // Redline is kept at least 1.5 times idle, so idle 850 forces it to 1275 or more.
            _redlineRpm = Mathf.Max(_idleRpm * 1.5f, redlineRpm);
            Running = true;
            Rpm = 0f;
            Load = 0f;
            Crank = 0f;
            Burn = 0f;
        }

        public void Step(float deltaSeconds)
        {
            if (!Running) return;
            _elapsed += Mathf.Max(0f, deltaSeconds);

            if (_elapsed >= TotalSeconds)
            {
                Running = false;
                Rpm = _idleRpm;
                Load = 0f;
                Crank = 0f;
                Burn = 1f;
                return;
            }

            // This is 34% of the way to redline: idle 800 and redline 7000 give 2908 rpm.
            var overshoot = Mathf.Lerp(_idleRpm, _redlineRpm, /*sobressalto do corte*/0.34f);

            if (_elapsed < CrankSeconds)
            {
                var t = _elapsed / CrankSeconds;
                // hesitation: starter turns the crank in bursts, not a smooth climb.
                var hesitation = 0.5f + 0.5f * Mathf.Sin(_elapsed * /*cadência de gemidos*/58f);
                // Rpm sits around 28% of idle, wobbling between 0.7 and 1.1 times on a 58 rad/s
                // sine (about a 0.11 s period) and rising from 0.6 to 1 times across the crank.
                Rpm = _idleRpm * 0.28f * Mathf.Lerp(0.7f, 1.1f, hesitation) * Mathf.Lerp(0.6f, 1f, t);
                Load = 0.15f;
                Crank = Mathf.Clamp01(t * 6f);
                Burn = 0f;
                return;
            }

            if (_elapsed < CrankSeconds + CatchSeconds)
            {
                var t = (_elapsed - CrankSeconds) / CatchSeconds;
                var eased = t * t;
                // Eases quadratically from crank rpm to the overshoot; Crank is gone by t 0.625
                // and Burn is full by t 0.25.
                Rpm = Mathf.Lerp(_idleRpm * 0.28f, overshoot, eased);
                Load = Mathf.Lerp(0.2f, 1f, t);
                Crank = Mathf.Clamp01(1f - t * 1.6f);
                Burn = Mathf.Clamp01(t * 4f);
                return;
            }

            var settle = (_elapsed - CrankSeconds - CatchSeconds) / SettleSeconds;
            // The square root drops quickly toward idle at first, then slowly.
            Rpm = Mathf.Lerp(overshoot, _idleRpm, Mathf.Sqrt(settle));
            Load = Mathf.Lerp(0.5f, 0f, settle);
            Crank = 0f;
            Burn = 1f;
        }
    }
}
