/*
 * Runs a timed speed boost per car. Configure copies the static tunables in and schedules a
 * randomized cooldown, and Step marks the boost available once race time reaches it. Activate
 * starts a ramp from 1 up to the peak multiplier and back down, and ERSDrive turns that multiplier
 * into extra speed. The next cooldown is scheduled at activation, so it runs while the boost is
 * still ramping. Available and Multiplier only change when Step is called with the race clock.
 */
using UnityEngine;

namespace FentaTra
{
    public static class ERSConfig
    {
        public static float OpportunityMin = 45f;
        public static float OpportunityMax = 60f;
        public static float RampUp = 3f;
        public static float RampDown = 3f;
        public static float Multiplier = 1.2f;
        /// <summary>
        /// Holds one flag per catalog entry, looked up through TrackCatalog.IndexOf; a zero turns
        /// the boost off on that track.
        /// </summary>
        public static readonly int[] Tracks = { 1, 1, 0, 1, 1, 1 };

        /// <summary>
        /// Percent added to the cooldown for each tenth that baseIndex sits below 1; see Delay.
        /// </summary>
        public static float DelayPercentPerTenth;

        public static bool Enabled(string id)
        {
            return Tracks[TrackCatalog.IndexOf(id)] != 0;
        }
    }

    public sealed class ERSController
    {
        private int seed;
        private int cycle;
        /// <summary>
        /// Race time at which the boost becomes available; it is float.MaxValue while disabled, so
        /// Step never reaches it.
        /// </summary>
        private float next;
        private float cooldownStarted;
        private float clock;
        private float opportunityMin;
        private float opportunityMax;
        private float rampUp;
        private float rampDown;
        private float delayPercent;
        private float started = -1f;
        private float peak = 1f;

        public bool Enabled { get; private set; }
        public bool Available { get; private set; }
        public float Multiplier { get; private set; } = 1f;
        public bool Active => Enabled && started >= 0f;
        public float PeakMultiplier => peak;
        public int Activations => cycle;

        public float RemainingCooldown(float time)
        {
            return Enabled && !Available && !Active ? Mathf.Max(0f, next - time) : 0f;
        }

        public float Charge01(float time)
        {
            // Fills from 0 at cooldownStarted to 1 at next; Configure sets cooldownStarted to 0,
            // so the first charge counts from race start.
            return Enabled
                ? Available || Active ? 1f : Mathf.InverseLerp(cooldownStarted, next, time)
                : 0f;
        }

        public float Cycle01(float time)
        {
            return Active
                ? Mathf.Clamp01((time - started) / (rampUp + rampDown))
                : 0f;
        }

        public float RemainingActive(float time)
        {
            return Active ? Mathf.Max(0f, started + rampUp + rampDown - time) : 0f;
        }

        public bool RampingUp(float time)
        {
            return Active && time - started < rampUp;
        }

        /// <summary>
        /// Seeds a fresh generator from seed and cycle, so a given seed yields the same draw for
        /// each activation count. With delayPercent 5 and baseIndex 0.8 the factor is 1.05^2 =
        /// 1.1025, so a 50 s draw becomes about 55 s. A baseIndex above 1 shortens the delay, and
        /// values at or below 0 count as 0.
        /// </summary>
        private float Delay(float baseIndex)
        {
            var random = new System.Random(seed + cycle * 104729);
            var drawn = Mathf.Lerp(
                opportunityMin,
                opportunityMax,
                (float)random.NextDouble());
            var adjustment = Mathf.Pow(
                1f + delayPercent / 100f,
                (1f - Mathf.Max(0f, baseIndex)) * 10f);
            return drawn * adjustment;
        }

        public void Configure(string trackId, int randomSeed, float baseIndex = 1f)
        {
            delayPercent = ERSConfig.DelayPercentPerTenth;
            seed = randomSeed;
            cycle = 0;
            Enabled = ERSConfig.Enabled(trackId);
            // The floors keep both ramp lengths above zero, so the divisions in Step and Cycle01
            // stay finite, and keep the max at or above the min.
            opportunityMin = Mathf.Max(0.1f, ERSConfig.OpportunityMin);
            opportunityMax = Mathf.Max(opportunityMin, ERSConfig.OpportunityMax);
            rampUp = Mathf.Max(0.1f, ERSConfig.RampUp);
            rampDown = Mathf.Max(0.1f, ERSConfig.RampDown);
            peak = Mathf.Clamp(ERSConfig.Multiplier, 1f, 2f);
            Available = false;
            started = -1f;
            Multiplier = 1f;
            next = Enabled ? Delay(baseIndex) : float.MaxValue;
            clock = cooldownStarted = 0f;
        }

        public bool Activate(float time, float baseIndex = 1f)
        {
            // Steps first so that Available reflects the given time before it is tested.
            Step(time);
            if (!Enabled || !Available || Active)
            {
                return false;
            }
            Available = false;
            started = time;
            cooldownStarted = time;
            cycle++;
            next = time + Delay(baseIndex);
            Multiplier = 1f;
            return true;
        }

        public void Disable()
        {
            Enabled = Available = false;
            started = -1f;
            Multiplier = 1f;
        }

        public void Step(float time)
        {
            if (float.IsNaN(time) || float.IsInfinity(time)) return;
            clock = Mathf.Max(0f, time);
            if (!Enabled)
            {
                Available = false;
                Multiplier = 1f;
                return;
            }
            if (Active)
            {
                // With rampUp 3, rampDown 3 and peak 1.2, age 1.5 gives 1.1 and age 4.5 gives 1.1
                // on the way down; from age 6 the boost ends.
                var age = Mathf.Max(0f, time - started);
                if (age < rampUp)
                {
                    Multiplier = Mathf.Lerp(1f, peak, age / rampUp);
                }
                else if (age < rampUp + rampDown)
                {
                    Multiplier = Mathf.Lerp(peak, 1f, (age - rampUp) / rampDown);
                }
                else
                {
                    Multiplier = 1f;
                    started = -1f;
                }
            }
            // Runs after the ramp check, so a boost that ends in this call can make the car
            // available in the same call once next has passed.
            if (!Active && time >= next)
            {
                Available = true;
            }
        }

        public void CaptureOnline(OnlineCarState state)
        {
            state.ersEnabled = Enabled;
            state.ersStarted = started;
            // A disabled controller's float.MaxValue is sent as 0; ApplyOnline keeps such a
            // controller disabled, so Step never tests that value.
            state.ersNext = next == float.MaxValue ? 0f : next;
            state.ersClock = clock;
            state.ersCooldownStarted = cooldownStarted;
            state.ersCycle = cycle;
            state.ersMultiplier = Multiplier;
        }

        public void ApplyOnline(OnlineCarState state)
        {
            // Only timing fields arrive; ramp lengths, peak, seed and delay settings stay as this
            // instance's Configure left them.
            Enabled = state.ersEnabled;
            started = state.ersStarted;
            next = state.ersNext;
            cooldownStarted = state.ersCooldownStarted;
            cycle = state.ersCycle;
            // Cleared and then rebuilt by Step from the sent clock, so availability and the
            // multiplier come from the timing fields rather than being copied.
            Available = false;
            Multiplier = 1f;
            if (!Enabled)
            {
                started = -1f;
                Multiplier = 1f;
                return;
            }
            Step(state.ersClock);
        }
    }

    public static class ERSDrive
    {
        public static float Apply(float speed, float throttle, float brake, float dt,
            bool grass, float baseIndex, float multiplier)
        {
            // Adds speed only while accelerating forward with no brake and a boost above 1; every
            // other case returns the speed unchanged.
            if (dt <= 0f || speed < 0f || throttle <= 0f || brake > 0f || baseIndex <= 0f ||
                multiplier <= 1f)
            {
                return speed;
            }
            var surfaceFactor = grass ? VehiclePhysics.OffRoadMultiplier : 1f;
            // With baseIndex 1 and multiplier 1.2 on tarmac, the cap is 330/3.6 × 1.2 = 110 m/s
            // and the gain is 33 × 0.2 = 6.6 m/s per second at full throttle, which is 0.132 in a
            // 0.02 s frame.
            var displayedMaximum = 330f / 3.6f * baseIndex * multiplier * surfaceFactor;
            if (speed >= displayedMaximum) return speed;

            var displayedGain = 33f * baseIndex * (multiplier - 1f) * surfaceFactor;
            var response = Mathf.Clamp01(throttle);
            return Mathf.Min(displayedMaximum, speed + displayedGain * response * dt);
        }
    }
}
