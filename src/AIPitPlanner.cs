/*
 * Decides whether an AI car should pit and which service to take, by searching lap by lap.
 * Condition tracks tyre index, damage factor and damage loss, and Travel turns a condition into
 * time over some laps. Optimize recursively compares staying out for one lap with stopping for
 * each tyre and repair option, down to LookaheadDecisions levels within HorizonLaps. Evaluate
 * works out the approach distance and filters out cars with no reason to stop, while PitDriving
 * steers a pitting car along the lane to its box.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FentaTra
{
    // AI-only lap-resolution MPC; other cars are not modelled.
    public struct AIPitDecision
    {
        public bool Stop, Tyres, Repair;
        public TyreKind Compound;
        public float StaySeconds, StopSeconds;
        /// <summary>
        /// Positive when stopping is predicted to be faster over the horizon.
        /// </summary>
        public float Saving { get { return StaySeconds - StopSeconds; } }
    }

    public static class AIPitPlanner
    {
        struct Condition
        {
            public float tyre, wear, factor, loss, damageWear;
            public bool damaged;
            /// <summary>
            /// The effective pace index; Travel makes lap time scale with its inverse.
            /// </summary>
            public float Index { get { return tyre * factor - loss; } }
            public Condition Advance(float laps)
            {
                // The tyre index falls by wear per lap and damage loss grows by damageWear per
                // lap, both linearly.
                Condition c = this; c.tyre -= wear * laps; c.loss += damageWear * laps; return c;
            }
            public Condition Service(int compound, bool repair)
            {
                Condition c = this;
                // Compound −1 leaves the tyres as they are; repair clears every damage term.
                if (compound >= 0) { c.tyre = TyreConfig.NewIndex[compound]; c.wear = Wear(compound); }
                if (repair) { c.factor = 1f; c.loss = c.damageWear = 0f; c.damaged = false; }
                return c;
            }
        }

        static float Wear(int compound) { return TyreConfig.WearPerLap[compound] + TyreConfig.BrakeLossPerSecond[compound] * AIPitConfig.ExpectedBrakeSeconds; }
        static Condition State(RaceCar c) { return new Condition { tyre = c.tyres.Index, wear = Wear((int)c.tyres.Kind), factor = c.damage.Factor, loss = (float)c.damage.ProgressiveLoss, damageWear = CrashRules.WearPerLap(c.damage.Grade), damaged = c.damage.Repairable }; }

        static float Travel(Condition c, float laps, float baseline)
        {
            if (laps <= 0f) return 0f;
            // degradation is how fast Index falls per lap: tyre wear scaled by the damage factor,
            // plus damage loss.
            float degradation = c.wear * c.factor + c.damageWear, remainingIndex = c.Index - degradation * laps;
            // A state whose index runs out within these laps returns the sentinel, so any plan
            // that relies on it loses.
            if (c.Index <= 0f || remainingIndex <= 0f) return AIPitConfig.UnfinishableSeconds;
            // Lap time is baseline·1.03/Index, so integrating over a linearly falling index gives
            // ln(I/(I − dL))/d. For I = 1, d = 0.1 and L = 1 that is about 1.054 laps' worth; with
            // no degradation it reduces to L/I.
            return baseline * 1.03f * (degradation < 0.000001f ? laps / c.Index : Mathf.Log(c.Index / remainingIndex) / degradation);
        }

        static float CostAfterLap(Condition c, float remaining, float baseline, float approach, float box, int depth)
        {
            // The cost of staying out is one lap (or whatever remains, if less) on the current
            // state, plus the best plan from there with one decision fewer.
            float immediate = Mathf.Min(1f, remaining), time = Travel(c, immediate, baseline);
            if (remaining > immediate) time += Optimize(c.Advance(immediate), remaining - immediate, baseline, approach, box, depth - 1, 0f).Item1;
            return time;
        }

        static float PitLoss(Condition c, float remaining, float baseline, float approach, float box)
        {
            // Pit loss is 4.7 s minus the time the bypassed road stretch (pit entry to 25 m past
            // the exit) would take, floored at MinimumTransitLoss.
            float stretch = PitLane.Exit + 25f - PitLane.Entry;
            float roadSeconds = Travel(c, stretch / Circuit.Length, baseline);
            return Mathf.Max(AIPitConfig.MinimumTransitLoss, 4.7f - roadSeconds);
        }

        static Tuple<float, AIPitDecision> Optimize(Condition state, float remaining, float baseline, float approach, float box, int depth, float queue)
        {
            // With no decisions or laps left, the car just drives the rest without stopping.
            if (depth <= 0 || remaining <= 0f) return Tuple.Create(Travel(state, remaining, baseline), new AIPitDecision());
            float stay = CostAfterLap(state, remaining, baseline, approach, box, depth);
            AIPitDecision best = new AIPitDecision { StaySeconds = stay, StopSeconds = stay };
            float current = stay, immediate = Mathf.Min(1f, remaining), approachLaps = Mathf.Min(approach, immediate);
            // There is no stop when the box is reached only after the race ends, or when the car
            // cannot reach it in this state.
            if (approachLaps >= remaining || Travel(state, approachLaps, baseline) >= AIPitConfig.UnfinishableSeconds)
                return Tuple.Create(current, best);
            float loss = PitLoss(state, remaining, baseline, approach, box) + queue;
            // Repair is an option only for repairable damage. Tyre −1 means no tyre change and 0
            // to 2 a compound; the case with neither is skipped.
            for (int repair = 0; repair <= (state.damaged ? 1 : 0); repair++)
            for (int tyre = -1; tyre < 3; tyre++)
            {
                if (repair == 0 && tyre < 0) continue;
                Condition serviced = state.Advance(approachLaps).Service(tyre, repair == 1);
                float service = (tyre >= 0 ? 1f : 0f) +
                    (repair == 1 ? (state.damageWear >= CrashRules.MediumWearPerLap ? CrashRules.MediumRepairSeconds : CrashRules.LightRepairSeconds) : 0f);
                // A stop costs the drive to the box, the pit loss, the service time, the rest of
                // the lap on the serviced state, and the best continuation with one decision
                // fewer.
                float time = Travel(state, approachLaps, baseline) + loss + service + Travel(serviced, immediate - approachLaps, baseline);
                if (remaining > immediate) time += Optimize(serviced.Advance(immediate - approachLaps), remaining - immediate, baseline, approach, box, depth - 1, 0f).Item1;
                // A stop must beat both the best so far and staying out by MinimumSavingSeconds.
                if (time < current && time + AIPitConfig.MinimumSavingSeconds < stay)
                {
                    current = time;
                    best = new AIPitDecision { Stop = true, Tyres = tyre >= 0, Repair = repair == 1, Compound = (TyreKind)Mathf.Max(0, tyre),
                        StaySeconds = stay, StopSeconds = time };
                }
            }
            return Tuple.Create(current, best);
        }

        public static AIPitDecision Evaluate(RaceCar car, float remainingLaps, List<RaceCar> traffic = null)
        {
            if (car.Done || remainingLaps <= 0f) return default(AIPitDecision);
            float baseline = car.aiDriver != null ? car.aiDriver.StintSeconds : 120f;
            // approach is the lap fraction left to drive to the box. At or past the box, or more
            // than 0.3 lap away, it becomes (box + 800)/length.
            float box = PitLane.BoxDistance(car.teamId), approach = Mathf.Max(0f, box - PitLane.Signed(car.distance)) / Circuit.Length;
            if (approach == 0f || approach > 0.3f) approach = (box + 800f) / Circuit.Length;
            // Tyres count as due when their equivalent laps plus the approach reach 1.85.
            bool tyreRejoin = car.tyres.EquivalentLaps + approach >= 1.85f;
            // No stop is planned near the end of the race, or when there is neither repairable
            // damage nor tyres due.
            if (remainingLaps < AIPitConfig.MinimumRemainingLaps || (!car.damage.Repairable && !tyreRejoin)) return default(AIPitDecision);
            return Optimize(State(car), Mathf.Min(remainingLaps, AIPitConfig.HorizonLaps), baseline, approach, box,
                AIPitConfig.LookaheadDecisions, 0f).Item2;
        }
    }

    public static class AIPitConfig
    {
        public const float MaximumVisitSeconds = 20f, PlanStart = -800f, PlanEnd = -500f, PitSpeed = 20f;
        public const float HorizonLaps = 6f, MinimumSavingSeconds = 0.8f, ExpectedBrakeSeconds = 0.8f;
        public const int LookaheadDecisions = 3;
        public const float MinimumTransitLoss = 0.5f, UnfinishableSeconds = 1e7f;
        public const int MinimumStintLaps = 2, MaximumStintLaps = 3;
        public const float MinimumRemainingLaps = 0.3f, BaseVisitSeconds = 5.1f, VisitVariationSeconds = 1.2f;
        public static int MinLapInterval = 2, MaxLapInterval = 4;
        public static float MinTotalSeconds = 10f, MaxTotalSeconds = 20f;
    }

    public static class PitDriving
    {
        // Continuous cubic Bezier into the pit approach, tangent to the track at both ends.
        public static Vector3 Point(Circuit track, float s, float lane)
        {
            if (track.Definition.Id != "silverstone" || s <= -270f || s >= -200f) return track.Point(s, lane);
            // t runs from 0 to 1 across the 70 m stretch; s = −235 gives t = 0.5. Outside that
            // stretch, or on any other track id, the plain track point is used.
            float t = (s + 270f) / 70f, u = 1f - t;
            Vector3 start = track.Point(-270f, lane), end = track.Point(-200f, lane);
            float chord = Vector3.Distance(start, end);
            // The control points sit a third of the chord along the track direction at each end,
            // which keeps the curve tangent to the track there.
            Vector3 c1 = start + track.Direction(-270f) * (chord / 3f), c2 = end - track.Direction(-200f) * (chord / 3f);
            return u * u * u * start + 3f * u * u * t * c1 + 3f * u * t * t * c2 + t * t * t * end;
        }

        public static float Lane(float s, int team, bool leaving)
        {
            float box = PitLane.BoxDistance(team), turnout = TrackCatalog.Active.Street ? 13.4f : PitLane.LaneCenter;
            float merge = TrackCatalog.Active.Street ? 13.4f : PitLane.InnerLimit + 2.4f;
            // Before pit entry, the lane eases linearly from 0 to 5.5 over −440 to the entry;
            // through the entry, it smoothsteps to the turnout lane.
            if (s < PitLane.Entry) return Mathf.Lerp(0f, 5.5f, Mathf.InverseLerp(-440f, PitLane.Entry, s));
            if (s < PitLane.EntryEnd) return Mathf.Lerp(5.5f, turnout, Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(PitLane.Entry, PitLane.EntryEnd, s)));
            if (s > PitLane.ExitStart)
            {
                // A car past the exit start that is not leaving follows the lane's centre profile.
                if (!leaving) return PitLane.Center(s);
                return Mathf.Lerp(merge, 5.5f,
                    Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(PitLane.ExitStart, PitLane.Exit, s)));
            }
            if (!leaving)
            {
                // Swing into the garage bay over the last 12 m before the box.
                return Mathf.Lerp(turnout, PitLane.BoxLateral, Mathf.InverseLerp(box - 18f, box - 6f, s));
            }
            // When leaving, the car moves from the box back to the merge lane over the 24 m past
            // the box.
            return Mathf.Lerp(PitLane.BoxLateral, merge, Mathf.InverseLerp(box, box + 24f, s));
        }

        public static void Drive(RaceCar car, bool leaving, List<RaceCar> traffic = null)
        {
            if (car.Done || car.pit.Locked) { car.throttle = car.brake = car.steer = 0f; car.reverseHeld = false; return; }
            float position = PitLane.Signed(car.distance), box = PitLane.BoxDistance(car.teamId), remaining = box - position;
            // On entry, speed is capped so the car can stop 2 m before the box at a deceleration
            // of 6: 20 m left gives sqrt(216) ≈ 14.7.
            float target = leaving ? AIPitConfig.PitSpeed : Mathf.Min(AIPitConfig.PitSpeed, Mathf.Sqrt(Mathf.Max(0f, remaining - 2f) * 12f));
            bool parkingLateral = Mathf.Abs(car.lateral - PitLane.BoxLateral) < 1.75f;
            // Right at the box, stop only once laterally inside the bay; otherwise keep creeping.
            if (!leaving && remaining < 2.6f) target = parkingLateral ? 0f : 3f;
            if (traffic != null) foreach (RaceCar other in traffic) if (other != car && !other.Done)
            {
                float delta = Circuit.Delta(car.distance, other.distance);
                // A car ahead within 20 m and 2.8 m laterally caps speed at its own speed plus 0.7
                // per metre of gap beyond 7 m.
                if (delta > 0f && delta < 20f && Mathf.Abs(car.lateral - other.lateral) < 2.8f)
                    target = Mathf.Min(target, Mathf.Max(0f, other.speed) + Mathf.Max(0f, delta - 7f) * 0.7f);
            }
            float lookahead = Mathf.Clamp(6f + car.speed * .38f, 6f, 18f);
            // On entry, the goal stops at the box, or 4.5 m past it while the car is still outside
            // the bay, so it keeps turning in.
            float goal = leaving ? (position + lookahead) : Mathf.Min(position + lookahead, box + (parkingLateral ? 0f : 4.5f));
            Vector3 to = car.track.Point(goal, Lane(goal, car.teamId, leaving)) - car.position;
            Vector3 local = Quaternion.Inverse(Quaternion.Euler(0f, car.yaw, 0f)) * to;
            // The steering angle grows with the goal's sideways offset in car space and falls with
            // its squared distance, which is floored at 6.
            float bearing = Mathf.Atan2(7f * local.x, Mathf.Max(6f, local.x * local.x + local.z * local.z)) * Mathf.Rad2Deg;
            car.steer = Mathf.Clamp(bearing / car.SteeringLimit, -1f, 1f);
            car.throttle = target > 0f && car.speed < target ? 1f : 0f;
            // Throttle and brake are on or off. Braking starts 0.15 above target, or above 0.12
            // when the target is zero, and reverseHeld follows the brake.
            car.brake = car.speed > Mathf.Max(0.12f, target + 0.15f) ? 1f : 0f;
            car.reverseHeld = car.brake > 0f;
        }
    }
}
