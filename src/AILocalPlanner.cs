/*
 * Plans a lane and a speed cap for an AI car from delayed snapshots. Drive advances a local clock,
 * takes an Observe snapshot every 0.05 s, queues it with a due time one reaction delay ahead, and
 * applies each snapshot only when that time arrives, so the outputs lag what the car saw. Observe
 * scores a fixed set of candidate lanes by simulating each one with Path, then lowers the speed
 * cap for obstacles and cars ahead. Reset sets the reaction delay, which is zero until it runs.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FentaTra
{
    // Reduced-rate local path planning: collision geometry and cost still evaluate per candidate, while
    // lateral intent is updated only on the decision clock and retains its last value between updates.
    public sealed class AILocalPlanner
    {
        /// <summary>
        /// One delayed decision: due is the planner-clock time it takes effect; lane and limit are
        /// the lateral target and the speed cap it applies.
        /// </summary>
        struct Plan { public float due, lane, limit; public bool shortcut, traffic; }
        public float ReactionSeconds { get; private set; }
        public bool Shortcut { get; private set; } float speedLimit = float.PositiveInfinity;
        public float RequestedLane { get { return wantedLane; } } public int Decisions { get; private set; }
        /// <summary>
        /// observations is a ring buffer of pending plans: first indexes the oldest and count says
        /// how many are queued. wantedLane, speedLimit, Shortcut and trafficDelay hold the last
        /// plan applied.
        /// </summary>
        readonly Plan[] observations = new Plan[8]; int first, count; float clock, nextScan, wantedLane; bool trafficDelay;

        public void Reset(int id) { first = count = 0; clock = nextScan = 0f; wantedLane = 0f; speedLimit = float.PositiveInfinity;
            // The reaction delay varies by id in 5 ms steps, spanning 0.12 to 0.16 s for
            // non-negative ids; id 2 gives 74 % 9 = 2, so 0.13 s.
            Shortcut = trafficDelay = false; Decisions = 0; ReactionSeconds = .12f + (id * 37 % 9) * .005f; }

        public void Drive(RaceCar car, List<RaceCar> cars, float dt, ref float target, ref float lane)
        {
            clock += dt;
            // Applies every plan that has come due, oldest first, so the last one wins. Until the
            // first plan lands, the cap stays infinite and the lane stays 0.
            while (count > 0 && observations[first].due <= clock)
            {
                Plan p = observations[first]; first = (first + 1) % observations.Length; count--;
                wantedLane = p.lane; speedLimit = p.limit; Shortcut = p.shortcut; trafficDelay = p.traffic;
            }
            if (clock >= nextScan)
            {
                // Keeps a 0.05 s cadence, but if a long frame has left nextScan behind, it
                // restarts from now instead of scanning on each later frame to catch up.
                nextScan = Mathf.Max(nextScan + .05f, clock);
                Plan p = Observe(car, cars, target); p.due = clock + ReactionSeconds;
                observations[(first + count) % observations.Length] = p;
                // With the buffer full, the oldest pending plan is dropped. At about 0.15 s delay
                // and 0.05 s scans, only about three plans are pending at once.
                if (count < observations.Length) count++; else first = (first + 1) % observations.Length;
                Decisions++;
            }
            // Tells the driver it is held up by traffic only when the applied cap cuts the target
            // by more than 0.5.
            if (trafficDelay && speedLimit < target - .5f && car.aiDriver != null) car.aiDriver.TrafficDelay();
            lane = wantedLane; target = Mathf.Min(target, speedLimit);
        }

        Plan Observe(RaceCar car, List<RaceCar> cars, float target)
        {
            // The look-ahead grows with speed and is clamped: 8 m/s gives 49.4, raised to 65 m; 50
            // m/s gives 125 m; 90 m/s gives 197, cut to 190 m.
            float speed = Mathf.Max(8f, car.speed), horizon = Mathf.Clamp(speed * 1.8f + 35f, 65f, 190f);
            float bestCost = float.PositiveInfinity, wanted = 0f, limit = target, bestTravel = -1f, bestLane = 0f;
            float straightCost, straightLimit;
            // Simulates the lane the car now holds. Its reach decides whether traffic is blocking,
            // and it caps the limit further down.
            float straight = Path(car, cars, car.aiLane, horizon, target, out straightCost, out straightLimit);
            // The mean heading change per metre between 5 m and 65 m ahead; its sign gives the
            // turn direction.
            float headingRate = Vector3.SignedAngle(car.track.Direction(car.distance + 5f), car.track.Direction(car.distance + 65f), Vector3.up) *
                Mathf.Deg2Rad / 60f;
            // Recovery applies when the driver is behind, with a tighter threshold once it is
            // already shortcutting, and the road ahead bends enough to have an inside.
            bool recovering = car.aiDriver != null && (car.aiDriver.TargetLimited || car.aiDriver.ScheduleDeficit > (Shortcut ? .25f : 1.5f)) &&
                Mathf.Abs(headingRate) > .0025f;
            bool clearingTraffic = straight < horizon - .1f;
            float[] lanes =
            {
                0f, wantedLane, car.lateral, -3.4f, 3.4f,
                -car.track.Definition.HalfWidth + .65f, car.track.Definition.HalfWidth - .65f,
                -car.track.Definition.HalfWidth - .65f, car.track.Definition.HalfWidth + .65f,
                -car.track.Definition.HalfWidth - 2.5f, car.track.Definition.HalfWidth + 2.5f
            };
            for (int i = 0; i < lanes.Length; i++)
            {
                float lane = lanes[i], half = car.track.Definition.HalfWidth;
                if (car.track.Definition.Street && Mathf.Abs(lane) > car.track.Definition.HalfWidth - 1.6f) continue;
                // Off-track lanes are tried only when the held lane is blocked, or when recovering
                // and the lane lies on the side the road turns toward (lane and headingRate share
                // a sign); && binds before ||.
                if (Mathf.Abs(lane) <= half || clearingTraffic || recovering && lane * headingRate > 0f)
                {
                float c, candidateLimit, travel = Path(car, cars, lane, horizon, target, out c, out candidateLimit);
                // Blocked candidates still record their reach, for the fallback below.
                if (travel > bestTravel) { bestTravel = travel; bestLane = lane; }
                // Only paths that reach the full horizon can win on cost. Penalties favour small
                // changes from the held lanes and staying near centre. The off-centre weight drops
                // from .16 to .004 when recovering, and leaving the road adds 0.1.
                if (travel >= horizon - .1f)
                {
                    c += Mathf.Abs(lane - car.aiLane) * .008f + Mathf.Abs(lane - wantedLane) * .008f;
                    c += Mathf.Abs(lane) * (recovering ? .004f : .16f);
                    if (Mathf.Abs(lane) > half) c += .1f;
                    if (c < bestCost) { bestCost = c; wanted = lane; limit = candidateLimit; }
                }
                }
            }
            // If no candidate was clear, the planner takes the one that got furthest and caps
            // speed so the car can stop before that point: v = sqrt(2·a·0.65·d), with the reaction
            // distance and 6 m removed. Braking 10, reach 50, speed 20 and reaction .14 give d =
            // 41.2 and v ≈ 23.1.
            if (float.IsInfinity(bestCost))
            {
                wanted = bestLane;
                limit = Mathf.Sqrt(2f * car.BrakingForce * .65f * Mathf.Max(0f, bestTravel - speed * ReactionSeconds - 6f));
            }
            // Even if another lane won, a blocked held lane caps speed so the car can stop 5 m
            // short of the obstacle after the reaction distance.
            if (straight < horizon)
            {
                float distance = Mathf.Max(0f, straight - speed * ReactionSeconds - 5f);
                limit = Mathf.Min(limit, Mathf.Sqrt(2f * car.BrakingForce * .7f * distance));
            }
            float adjacentLane = wanted;
            EliteDriving.Traffic(car, cars, ref limit, ref adjacentLane);
            // Each car ahead within 3.2 m laterally caps speed so that braking at 65% reaches that
            // car's speed 7 m behind it, allowing for the gap closed during the reaction delay.
            foreach (RaceCar other in cars)
            {
                if (other == car || other.inPitLane || Mathf.Abs(other.position.y - car.position.y) > 2.5f) continue;
                float delta = Circuit.Delta(car.distance, other.distance);
                if (delta <= 0f || Mathf.Abs(other.lateral - car.lateral) >= 3.2f) continue;
                float closing = Mathf.Max(0f, car.speed - other.speed);
                float distance = Mathf.Max(0f, delta - 7f - closing * ReactionSeconds);
                limit = Mathf.Min(limit, Mathf.Sqrt(Mathf.Max(0f, other.speed) * Mathf.Max(0f, other.speed) + 2f * car.BrakingForce * .65f * distance));
            }
            // When the car is nearly stopped at a block but a clear lane exists and another car
            // sits alongside within 5.8 m, at least 4 m/s is kept so the car can drive out.
            if (straight < 5f && !float.IsInfinity(bestCost) && car.speed < 4f)
                foreach (RaceCar other in cars)
                    if (other != car && Mathf.Abs(Circuit.Delta(car.distance, other.distance)) < 5.8f &&
                        Mathf.Abs(other.lateral - car.lateral) > 2.25f) limit = Mathf.Max(limit, 4f);
            return new Plan { lane = wanted, limit = limit, shortcut = Mathf.Abs(wanted) > car.track.Definition.HalfWidth, traffic = clearingTraffic };
        }

        float Path(RaceCar car, List<RaceCar> cars, float lane, float horizon, float target, out float cost, out float limit)
        {
            // Returns the distance travelled before the first block, or horizon if the path is
            // clear. cost is the estimated time along the path, and limit is the lowest safe speed
            // met.
            cost = 0f; limit = target; Circuit track = car.track; Vector3 p = car.position, heading = car.Forward;
            float adaptation = Mathf.Clamp(Mathf.Max(27f, car.speed * .95f), 27f, 90f), travel = 0f;
            // The path is sampled in steps of at most 6 m: a horizon of 125 gives 21 steps of
            // about 5.95 m.
            for (int step = Mathf.CeilToInt(horizon / 6f), k = 1; k <= step; k++)
            {
                // The offset eases from the present lateral to the candidate lane by smoothstep
                // over 27 to 90 m, depending on speed.
                float forward = horizon * k / step, s = car.distance + forward, blend = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(forward / adaptation));
                float l = Mathf.Lerp(car.lateral, lane, blend), direction = l < 0f ? -1f : 1f;
                float margin = Mathf.Abs(l) > track.Definition.HalfWidth ? 2.7f : 1.75f;
                // A barrier breach returns the distance up to the previous sample; margins are
                // wider off the road.
                if (Mathf.Abs(l) > track.barriers.Edge(s, (int)direction, false) - margin) return forward - horizon / step;
                Vector3 next = track.Point(s, l) + Vector3.up * .1f; Vector3 delta = next - p; float stepLength = delta.magnitude;
                float frontSweep;
                // A static obstacle returns the fraction of this step reached.
                if (track.solids.SweepPath(p, next, 1.55f, 3.1f, out frontSweep)) return travel + stepLength * frontSweep;
                float deltaTime = (travel + stepLength * .5f) / Mathf.Max(10f, car.speed);
                SolidBox mine = SolidBox.Make(p + Vector3.up * .73f, new Vector3(3.1f, 1.46f, 6.2f), Quaternion.LookRotation(delta));
                foreach (RaceCar other in cars)
                {
                    if (other == car || other.inPitLane || Mathf.Abs(other.position.y - p.y) > 2.5f) continue;
                    SolidBox box = SolidBox.Car(other, other.position + other.Forward * Mathf.Max(0f, other.speed) * Mathf.Min(2.5f, deltaTime));
                    Vector3 normal; float contact;
                    // An overlap that the step does not push into is ignored, so a car already
                    // touching another can still steer away.
                    if (SolidBox.Overlap(mine, box, out normal, out contact)) { if (Vector3.Dot(delta, normal) <= .02f) continue; return travel; }
                    float time;
                    if (SolidBox.Sweep(mine, box, delta, out time, out normal)) return travel;
                }
                bool offRoad = Mathf.Abs(l) > track.Definition.HalfWidth;
                Vector3 tangent = delta; tangent.y = 0f; tangent.Normalize();
                float curvature = Vector3.Angle(heading, tangent) * Mathf.Deg2Rad / Mathf.Max(3f, stepLength); heading = tangent;
                float factor = offRoad ? VehiclePhysics.OffRoadGripMultiplier : 1f;
                // Corner speed comes from grip over curvature, with the aero term subtracted from
                // curvature. The divisor is floored at 0.0005, so a straight gives a large finite
                // speed.
                float peak = Mathf.Sqrt(AIConfig.BotMechanicalGrip * car.MotionScale * car.MotionScale * car.tyres.Grip * factor * .88f /
                    Mathf.Max(.0005f, curvature - AIConfig.BotAerodynamicGrip * car.tyres.Grip * factor * .88f));
                // The limit is the speed from which braking at 65% over the distance to this
                // sample, less the reaction distance and 4 m, still reaches the corner speed.
                limit = Mathf.Min(limit, Mathf.Sqrt(peak * peak + 2f * car.BrakingForce * .65f * Mathf.Max(0f, forward - car.speed * ReactionSeconds - 4f)));
                float roadTarget = Mathf.Min(target, EliteDriving.BotTarget(track, s) * car.aiPace * car.MotionScale);
                if (offRoad)
                {
                    // Prediction uses the lane the car will actually occupy: leaving track means grass ceiling plus
                    // that lane's turn demand, and corner entry has to begin braking immediately.
                    float off = Vector3.SignedAngle(track.Direction(s - 3f), track.Direction(s + 3f), Vector3.up) * Mathf.Deg2Rad / 6f;
                    // At offset l from a centreline of curvature off, the path curvature is off/(1
                    // − l·off); the divisor is floored at 0.18.
                    float offCurve = Mathf.Abs(off / Mathf.Max(.18f, 1f - l * off));
                    float local = Mathf.Sqrt(AIConfig.BotMechanicalGrip * car.MotionScale * car.MotionScale * car.tyres.Grip * VehiclePhysics.OffRoadGripMultiplier /
                        Mathf.Max(.0005f, offCurve - AIConfig.BotAerodynamicGrip * car.tyres.Grip * VehiclePhysics.OffRoadGripMultiplier));
                    roadTarget = Mathf.Min(roadTarget, Mathf.Min(local, car.EffectiveMaxSpeed * VehiclePhysics.OffRoadMultiplier));
                    float entry = Mathf.Sqrt(roadTarget * roadTarget + 2f * car.BrakingForce * .7f * Mathf.Max(0f, forward - car.speed * ReactionSeconds));
                    limit = Mathf.Min(limit, entry);
                }
                cost = cost + stepLength / Mathf.Max(8f, roadTarget);
                travel += stepLength;
                p = next;
            }
            return horizon;
        }
    }
}
