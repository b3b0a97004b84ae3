/*
 * Reads driver controls and keeps a time history along racing distance for gap display.
 * DriverInput reads keys, merges touch controls and eases steering onto the car.
 * RaceTimeline.Record stores, once each, the interpolated time a car passed evenly spaced points.
 * At reads that history back so Gap can compare when the leader stood at a car's current distance.
 * Reset must run before the first Record, and Discontinuity before a jump so the jump is not
 * filled in.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FentaTra
{
    public struct DriverInput
    {
        public float throttle;
        public float brake;
        public float steering;
        public bool reverseHeld;

        public static DriverInput Read(int player)
        {
            return MobileDrive.Merge(player, Read(player, Input.GetKey));
        }

        public static DriverInput Read(int player, Func<KeyCode, bool> held)
        {
            // Player 0 uses the arrow keys, and any other player uses W, A, S and D.
            var upKey = player == 0 ? KeyCode.UpArrow : KeyCode.W;
            var downKey = player == 0 ? KeyCode.DownArrow : KeyCode.S;
            var leftKey = player == 0 ? KeyCode.LeftArrow : KeyCode.A;
            var rightKey = player == 0 ? KeyCode.RightArrow : KeyCode.D;
            return new DriverInput
            {
                throttle = held(upKey) ? 1f : 0f,
                brake = held(downKey) ? 1f : 0f,
                reverseHeld = held(downKey),
                steering = (held(rightKey) ? 1f : 0f) - (held(leftKey) ? 1f : 0f)
            };
        }

        public void Apply(RaceCar car, float dt)
        {
            // Locked controls zero throttle and reverse but leave brake and steering as they were.
            if (car.CrewControlsLocked)
            {
                car.throttle = 0f;
                car.reverseHeld = false;
                return;
            }
            car.throttle = throttle;
            car.brake = brake;
            car.reverseHeld = reverseHeld;
            // Steers toward input at 3.3 per second and recenters at 6 per second, so a 0.02 s
            // frame moves 0.066 or 0.12.
            car.steer = Mathf.MoveTowards(car.steer, steering,
                dt * (steering == 0f ? 6f : 3.3f));
        }
    }

    public sealed class RaceTimeline
    {
        public const int SplitsPerLap = 128;

        /// <summary>
        /// Crossing time per point index along total distance, NaN where not yet recorded; indexes
        /// keep growing past one lap.
        /// </summary>
        private readonly List<double> crossings = new List<double>();

        public static float Spacing => Circuit.Length / SplitsPerLap;

        private float previousDistance;
        private double previousTime;
        private bool discontinuity;

        public void Reset(float distance)
        {
            crossings.Clear();
            previousDistance = distance;
            previousTime = 0d;
            discontinuity = false;
        }

        public void Discontinuity()
        {
            discontinuity = true;
        }

        public void Record(float distance, double time)
        {
            var movement = distance - previousDistance;
            // Fills in only forward moves of at most 35 with non-decreasing time; any other call
            // just moves the reference point.
            if (!discontinuity && movement > 0f && movement <= 35f &&
                time >= previousTime)
            {
                // Covers points strictly after the previous distance up to and including the new
                // one; a start behind 0 begins at point 0.
                var firstPoint = previousDistance < 0f ? 0 :
                    Mathf.Max(0, Mathf.FloorToInt(previousDistance / Spacing) + 1);
                var lastPoint = Mathf.FloorToInt(distance / Spacing);
                if (previousDistance < 0f && distance >= 0f) firstPoint = 0;
                for (var i = firstPoint; i <= lastPoint; i++)
                {
                    while (crossings.Count <= i) crossings.Add(double.NaN);
                    // The first recorded time for a point is kept.
                    if (double.IsNaN(crossings[i]))
                    {
                        // With Spacing 40, moving from 75 at 10 s to 85 at 10.5 s sets point 2, at
                        // distance 80, to 10.25 s.
                        var ratio = (i * Spacing - previousDistance) / movement;
                        crossings[i] = previousTime + (time - previousTime) * ratio;
                    }
                }
            }
            previousDistance = distance;
            previousTime = time;
            discontinuity = false;
        }

        public double At(float distance)
        {
            if (distance < 0f) return double.NaN;
            var position = distance / Spacing;
            var lower = Mathf.FloorToInt(position);
            var amount = position - lower;
            if (lower >= crossings.Count || double.IsNaN(crossings[lower])) return double.NaN;
            if (amount < 0.00001d) return crossings[lower];
            if (lower + 1 < crossings.Count && !double.IsNaN(crossings[lower + 1]))
            {
                return crossings[lower] + (crossings[lower + 1] - crossings[lower]) * amount;
            }

            // Past the last recorded point, interpolates toward the latest sample when it lies at
            // or beyond the queried distance.
            var referenceDistance = lower * Spacing;
            if (previousDistance >= distance && previousDistance > referenceDistance)
            {
                var ratio = (distance - referenceDistance) /
                    (previousDistance - referenceDistance);
                return crossings[lower] + (previousTime - crossings[lower]) * ratio;
            }
            return double.NaN;
        }

        public static double Gap(RaceCar car, RaceCar leader, double time)
        {
            if (car == leader) return 0d;
            if (car.progress.finished && leader.progress.finished)
            {
                return Math.Max(0d, car.finishSeconds - leader.finishSeconds);
            }
            // The gap is how long ago the leader passed this car's classification distance, or NaN
            // when the leader's history lacks it.
            var historical = leader.timeline.At(car.ClassificationDistance);
            return double.IsNaN(historical) ? double.NaN : Math.Max(0d, time - historical);
        }

        public static string Label(RaceCar car, RaceCar leader, double time)
        {
            if (car.retired) return "DNF";
            // A network gap text overrides the local calculation.
            if (!string.IsNullOrEmpty(car.networkGap)) return car.networkGap;
            if (car == leader) return "领跑";
            var gap = Gap(car, leader, time);
            return double.IsNaN(gap) ? "计时中" : "+" + gap.ToString("F1") + "秒";
        }
    }
}
