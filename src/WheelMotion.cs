/*
 * Advances a wheel's rotation from its speed before and after each step, tracking the previous and
 * current revolution counts so render frames can interpolate the angle. Hard braking at speed sets
 * a spark strength that also slows the wheel by up to 28%.
 */
using System;
using UnityEngine;

namespace FentaTra
{
    /// Continuous wheel revolutions from the real longitudinal wheel speed.
    public sealed class WheelMotion
    {
        public const float Radius = 0.365f;
        public double Turns { get; private set; }
        public double PreviousTurns { get; private set; }
        public float Rps { get; private set; }
        /// 0 while not braking; 1 under full braking at high speed.
        public float Sparks { get; private set; }

        /// Spark strength from hard braking at speed.
        public static float SparkStrength(float speed, float brake, bool applied)
        {
            if (!applied || !(speed > 0)) return 0;
            // Brake 0.86 and 50 m/s (180 km/h) each map to 0.5, giving 0.25; the speed range runs
            // from 100 to 260 km/h in m/s.
            return Mathf.InverseLerp(0.72f, 1f, brake) * Mathf.InverseLerp(100 / 3.6f, 260 / 3.6f, speed);
        }

        public void Step(float before, float after, float brake, bool applied, float dt)
        {
            PreviousTurns = Turns;
            Sparks = SparkStrength((before + after) * .5f, brake, applied);
            float v = .5f * (before + after) * (1f - .28f * Sparks);
            Rps = after / 2.2933629f * (1f - .28f * Sparks);
            // Divides the average speed by the circumference, 2π × Radius ≈ 2.2934, to get
            // revolutions; a negative dt adds nothing.
            Turns += v / 2.2933626970416734 * Math.Max(0, dt);
        }

        /// <summary>
        /// Previous 3.9, current 4.3 and fraction 0.5 give 4.1 turns, so 0.1 turns × 360 = 36°.
        /// </summary>
        public float Angle(float fraction) => (float)((PreviousTurns + (Turns - PreviousTurns) * Mathf.Clamp01(fraction)) % 1 * 360);

        public void Stop() { PreviousTurns = Turns; Rps = Sparks = 0; }
        public void Reset() { Turns = PreviousTurns = 0; Rps = Sparks = 0; }
    }
}
