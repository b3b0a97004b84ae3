/*
 * Plans and drives an AI car's pit stop in two stages. Drive runs each tick before the stop
 * begins: once the car is past its scheduled lap and inside the planning window, it picks a total
 * visit time and steers toward the pit entry under a braking-curve speed cap. From the entry line,
 * Step takes over and advances a route clock. That clock maps to a scripted path into the team
 * box, a fixed 2.5 s stop and then out to the exit. Traffic, crew and merge checks may slow or
 * hold the clock. On completion Step records the visit and draws the next stop lap from the seeded
 * interval.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FentaTra
{
    /// <summary>Race-control assignment of an AI planned stop.</summary>
    public sealed class AIPitStrategy
    {
        /// <summary>
        /// Lap-interval and visit-time bounds. Configure overwrites them from AIPitConfig, keeping
        /// seconds between 10 and AIPitConfig.MaximumVisitSeconds.
        /// </summary>
        int minLaps = 2, maxLaps = 4;
        float minSeconds = 10f, maxSeconds = 20f;
        public PitCrew CrewTraffic;
        /// <summary>
        /// Per-visit records that Step appends together when a visit finishes. StintDistances
        /// counts laps since the previous stop. VisitLapIndices is not parallel to the others: it
        /// collects distinct lap indices around each stop.
        /// </summary>
        public readonly List<float> VisitDurations = new List<float>();
        public readonly List<float> StintDistances = new List<float>();
        public readonly List<int> VisitLapIndices = new List<int>();
        public readonly List<float> VisitTrafficDelays = new List<float>();
        public readonly List<int> VisitLapNumbers = new List<int>();


        System.Random random;
        /// <summary>
        /// planned means a stop has been chosen. timing means Step owns the car's motion along the
        /// scripted route. mergeReleased latches once the exit merge is found clear, so later ticks
        /// skip the check.
        /// </summary>
        bool planned, timing, mergeReleased;
        int nextLap, visits, decisions, lastLap, pitLap;
        /// <summary>
        /// routeClock is scripted-path time, kept apart from wall time since entry so it can lag
        /// when the car is blocked. entrySeconds and stopSeconds split targetSeconds into
        /// travel-in, stationary and travel-out phases.
        /// </summary>
        float targetSeconds, lastVisit, startRoute, startLane, entrySeconds, stopSeconds, stoppedSeconds, routeClock, lastCommandedSpeed;
        /// <summary>
        /// Where, and how fast, Step left the car last tick; a mismatch on the next tick means
        /// something else moved it.
        /// </summary>
        Vector3 lastCommandedPosition;
        bool hasCommand, recovering;
        List<RaceCar> traffic;
        double enteredAt;

        public bool Active { get { return planned; } }
        public bool Controlled { get { return timing; } }
        public int Visits { get { return visits; } }
        public int Decisions { get { return decisions; } }
        public bool Servicing
        {
            get
            {
                // The small epsilon keeps a clock snapped exactly to the stop's end counted as
                // finished rather than still servicing.
                return timing && routeClock >= entrySeconds - .00001f &&
                    routeClock < entrySeconds + stopSeconds - .00001f;
            }
        }

        /// <summary>The next lap boundary at which a stop may be selected.</summary>
        public int NextPitLap { get { return nextLap; } }

        /// <summary>Laps between the latest stop and the next planned one.</summary>
        public int StintLaps { get { return Mathf.Max(0, nextLap - lastLap); } }
        public float LastVisitSeconds { get { return lastVisit; } }
        public float ServiceProgress
        {
            get
            {
                // Fraction of the stop elapsed on the route clock, clamped so it reads 0 before
                // the box and 1 after. It stays 0 while stopSeconds is still 0, which holds until
                // the first entry.
                return stopSeconds > 0f ? Mathf.Clamp01((routeClock - entrySeconds) / stopSeconds) : 0f;
            }
        }

        public float LastStopSeconds { get; private set; }
        public float TargetSeconds { get { return targetSeconds; } }
        public float BlockedSeconds { get; private set; }
        public double LastEntryTime { get; private set; }
        public double LastExitTime { get; private set; }
        public AIPitDecision LastDecision { get { return default(AIPitDecision); } }

        /// <summary>
        /// Inclusive draw in [minLaps, maxLaps]; System.Random.Next excludes its upper bound, hence
        /// the +1. Bounds of 2 and 4 give 2, 3 or 4.
        /// </summary>
        int Interval() { return random.Next(minLaps, maxLaps + 1); }

        /// <summary>
        /// The seed makes lap choices and visit times repeatable. Until this runs, random is null
        /// and Drive never plans a stop.
        /// </summary>
        public void Configure(int seed)
        {
            random = new System.Random(seed);
            minLaps = Mathf.Max(1, AIPitConfig.MinLapInterval); maxLaps = Mathf.Max(minLaps, AIPitConfig.MaxLapInterval);
            minSeconds = Mathf.Clamp(AIPitConfig.MinTotalSeconds, 10f, AIPitConfig.MaximumVisitSeconds); maxSeconds = Mathf.Clamp(AIPitConfig.MaxTotalSeconds, minSeconds, AIPitConfig.MaximumVisitSeconds);
            Reset();
        }

        public void Reset()
        {
            planned = timing = hasCommand = recovering = false;
            visits = decisions = lastLap = pitLap = 0;
            enteredAt = LastEntryTime = LastExitTime = 0.0; LastStopSeconds = routeClock = BlockedSeconds = lastVisit = targetSeconds = stoppedSeconds = 0f;
            traffic = null; VisitDurations.Clear(); VisitTrafficDelays.Clear(); StintDistances.Clear(); VisitLapIndices.Clear(); VisitLapNumbers.Clear();
            // Without a generator, nextLap is int.MaxValue, so no lap ever qualifies.
            nextLap = random == null ? int.MaxValue : Interval();
        }

        /// <summary>
        /// Also releases a car mid-stop, since planned and timing clear; Drive refuses until
        /// Configure runs again.
        /// </summary>
        public void Disable() { planned = timing = hasCommand = recovering = false; random = null; nextLap = int.MaxValue; }

        public static bool Eligible(int humans, int raceLaps) { return raceLaps >= AIPitConfig.MinLapInterval + 1; }
        public static bool NeedsTyres(RaceCar car, float remainingLaps) { return false; }

        /// <summary>Drives the pit lane; false means race control still owns the car.</summary>
        public bool Drive(RaceCar car, int humans, int laps, List<RaceCar> traffic = null)
        {
            this.traffic = traffic;
            // Races of one lap or fewer never pit.
            if (random == null || car.Done || laps <= 1) return false;
            float signedDistance = PitLane.Signed(car.distance);
            // lapAtEntry is the lap being driven (completed laps plus one). The lapAtEntry < laps
            // test keeps stops off the final lap, and the distance window confines the decision to
            // a stretch before the pit entry.
            int lapAtEntry = car.progress.laps + 1;
            if (!planned && car.progress.started && lapAtEntry >= nextLap && lapAtEntry < laps && signedDistance >= AIPitConfig.PlanStart && signedDistance <= AIPitConfig.PlanEnd)
            {
                planned = true; timing = false; pitLap = lapAtEntry;
                // road counts this car plus every other unfinished car in traffic.
                int road = 1; if (traffic != null) foreach (RaceCar other in traffic) if (other != car && !other.Done) road++;
                // The visit time is a random value between minSeconds and maxSeconds, capped at
                // MaximumVisitSeconds minus road but never below 10. If that cap were 30 with 6
                // cars running, a draw of 27 would become 24.
                targetSeconds = Mathf.Min(Mathf.Max(10f, AIPitConfig.MaximumVisitSeconds - road), Mathf.Lerp(minSeconds, maxSeconds, (float)random.NextDouble()));
                ++decisions;
            }
            if (!planned) return false;
            // Once Step has the car, Drive only reports ownership; Step sets throttle and brake
            // from its own motion.
            if (timing) { car.reverseHeld = false; return true; }
            // Well before the entry, a planned car is still left to race control.
            if (signedDistance < -460f) return false;
            PitDriving.Drive(car, false, traffic);
            float entrySpeed = 25f, entryBraking = 46.4f, entryDistance = Mathf.Max(0f, PitLane.Entry - signedDistance);
            // The square-root term lets the car slow at 23.2 m/s² to exactly 25 m/s at
            // PitLane.Entry. At 100 m out it gives sqrt(625 + 4640) ≈ 72.6 m/s.
            float limit = Mathf.Min(car.EffectiveMaxSpeed,
                car.track.TargetSpeed(car.distance), Mathf.Sqrt(entrySpeed * entrySpeed + entryBraking * entryDistance));
            if (traffic != null) foreach (RaceCar other in traffic)
                {
                    // Cars more than 2.5 m apart in height are treated as not interacting.
                    if (other == car || Mathf.Abs(other.position.y - car.position.y) > 2.5f) continue;
                    float gap = Circuit.Delta(car.distance, other.distance);
                    // Follows a car up to 30 m ahead in nearly the same line: its speed plus 0.7
                    // per metre of gap beyond 6 m. A lead at 20 m/s, 16 m ahead, gives 27.
                    if (gap > 0f && gap < 30f && Mathf.Abs(car.lateral - other.lateral) < 2.8f)
                        limit = Mathf.Min(limit, Mathf.Max(0f, other.speed) + Mathf.Max(0f, gap - 6f) * .7f);
                }
            // Full throttle below the cap and full brake only above cap + 0.2, coasting in between
            // so the car doesn't chatter.
            car.throttle = car.speed < limit ? 1 : 0;
            car.brake = car.speed > limit + .2f ? 1 : 0;
            car.reverseHeld = false;
            return true;
        }

        /// <summary>
        /// Eases normalized time into normalized distance around a constant-speed middle of slope
        /// 1/0.95. With stopAtEnd, the last tenth decelerates quadratically to zero speed at x = 1;
        /// without it, the first tenth accelerates from rest. The pieces meet with equal value and
        /// slope: at x = 0.9 both branches give about 0.947.
        /// </summary>
        static float SmoothTravel(float value, bool stopAtEnd)
        {
            float x = Mathf.Clamp01(value), a = .95f;
            if (stopAtEnd) return x <= .9f ? x / a : 1f - (1f - x) * (1f - x) / (.2f * a);
            return x < .1f ? x * x / (.2f * a) : (x - .05f) / a;
        }
        /// <summary>
        /// Exact inverse of SmoothTravel, mapping distance fraction back to time fraction branch by
        /// branch, with a square root for each quadratic piece.
        /// </summary>
        static float TravelClock(float progress, bool stopAtEnd)
        {
            float p = Mathf.Clamp01(progress), a = .95f;
            if (stopAtEnd) return p <= .9f / a ? p * a : 1f - Mathf.Sqrt(.2f * a * (1f - p));
            return p < .1f / (2f * a) ? Mathf.Sqrt(.2f * a * p) : p * a + .05f;
        }

        /// <summary>
        /// Converts route clock to pit-lane distance: ease from startRoute to rest at the box, hold
        /// there during the stop, then accelerate out to PitLane.Exit over the remaining time. Both
        /// phase lengths must be positive; Step's setup gives that, since targetSeconds is at least
        /// 10 and the stop is 2.5.
        /// </summary>
        float RouteAt(float clock, float box)
        {
            if (clock < entrySeconds) return Mathf.Lerp(startRoute, box, SmoothTravel(clock / entrySeconds, true));
            if (clock < entrySeconds + stopSeconds) return box;
            return Mathf.Lerp(box, PitLane.Exit, SmoothTravel((clock - entrySeconds - stopSeconds) / (targetSeconds - entrySeconds - stopSeconds), false));
        }

        /// <summary>Never reconstructs an entry trajectory after merging into the service lane.</summary>
        void RestoreResolvedProgress(RaceCar car, float box)
        {
            float stationaryEnd = entrySeconds + stopSeconds;
            // While stopped, the car is held at the box, so there is nothing to resync.
            if (routeClock >= entrySeconds && routeClock < stationaryEnd) return;
            // Search spans ±0.5 s around the current clock, clipped to the current travel phase,
            // so the result never crosses into the stop or back into entry after service.
            float min = Mathf.Max(routeClock - .5f, routeClock < entrySeconds ? 0f : stationaryEnd);
            float max = Mathf.Min(routeClock + .5f, routeClock < entrySeconds ? entrySeconds : targetSeconds);
            float best = routeClock;
            float bestError = (PathPosition(car, best, box) - car.position).sqrMagnitude;
            // Coarse pass over 25 evenly spaced clock values, keeping the one whose path point
            // lies nearest the car's actual position.
            for (int i = 0; i <= 24; i++)
            {
                float value = Mathf.Lerp(min, max, i / 24f);
                float error = (PathPosition(car, value, box) - car.position).sqrMagnitude;
                if (error < bestError) { best = value; bestError = error; }
            }
            float window = (max - min) / 24f;
            min = Mathf.Max(min, best - window);
            max = Mathf.Min(max, best + window);
            // Ternary search within one sample step either side of the coarse best; 12 rounds
            // shrink the bracket to about 0.8% of its width.
            for (int i = 0; i < 12; i++)
            {
                float first = Mathf.Lerp(min, max, 1f / 3f), second = Mathf.Lerp(min, max, 2f / 3f);
                if ((PathPosition(car, first, box) - car.position).sqrMagnitude <
                    (PathPosition(car, second, box) - car.position).sqrMagnitude) max = second; else min = first;
            }
            float refined = (min + max) * .5f;
            // The refined point is kept only if it beats the coarse best, so an uneven error curve
            // can't make the fit worse.
            if ((PathPosition(car, refined, box) - car.position).sqrMagnitude < bestError) best = refined;
            routeClock = best;
        }

        /// <summary>
        /// Path point for a clock value, using PitDriving.Lane switched to the leaving layout after
        /// the stop. Before PitLane.EntryEnd, the lane blends linearly from the car's lane at
        /// entry, so the path starts where the car actually was. The point is lifted 0.1 m.
        /// </summary>
        Vector3 PathPosition(RaceCar car, float clock, float box)
        {
            float route = RouteAt(clock, box);
            bool leaving = clock >= entrySeconds + stopSeconds;
            float lane = PitDriving.Lane(route, car.teamId, leaving);
            if (route < PitLane.EntryEnd) lane = Mathf.Lerp(startLane, lane, Mathf.InverseLerp(startRoute, PitLane.EntryEnd, route));
            return PitDriving.Point(car.track, route, lane) + Vector3.up * .1f;
        }

        /// <summary>
        /// Yaw in degrees, 0 along +z. It tilts the track direction by the lane's sideways slope,
        /// taken as a central difference over ±0.4 m of route with the same entry blend as
        /// PathPosition.
        /// </summary>
        float PathHeading(RaceCar car, float clock, float box)
        {
            float route = RouteAt(clock, box);
            bool leaving = clock >= entrySeconds + stopSeconds;
            Func<float, float> LaneAt = value =>
            {
                float lane = PitDriving.Lane(value, car.teamId, leaving);
                if (value < PitLane.EntryEnd)
                    lane = Mathf.Lerp(startLane, lane, Mathf.InverseLerp(startRoute, PitLane.EntryEnd, value));
                return lane;
            };
            Vector3 direction = car.track.Direction(route);
            Vector3 lateral = Vector3.Cross(Vector3.up, direction).normalized;
            Vector3 plannedHeading = direction + lateral * ((LaneAt(route + .4f) - LaneAt(route - .4f)) / .8f);
            return Mathf.Atan2(plannedHeading.x, plannedHeading.z) * Mathf.Rad2Deg;
        }

        /// <summary>
        /// Trims a proposed move so it doesn't push into cars at similar height. An
        /// already-overlapping pair loses the move component along the contact normal. Otherwise, a
        /// sweep that hits before the full move removes the part of that component beyond the hit
        /// fraction, plus 1 mm. blocked reports any trim.
        /// </summary>
        Vector3 ClearMove(RaceCar car, Vector3 move, out bool blocked)
        {
            blocked = false;
            if (traffic == null || move.sqrMagnitude < 1e-7f) return move;
            SolidBox self = SolidBox.Car(car, car.position);
            foreach (RaceCar other in traffic)
            {
                if (other == car || Mathf.Abs(other.position.y - car.position.y) > 2.5f) continue;
                SolidBox target = SolidBox.Car(other, other.position);
                if (SolidBox.Overlap(self, target, out Vector3 normal, out _, .035f))
                {
                    float inward = Vector3.Dot(move, normal);
                    if (inward > 0f) { move -= normal * inward; blocked = true; }
                }
                else if (SolidBox.Sweep(self, target, move, out float fraction, out normal) && fraction < 1f)
                {
                    float inward = Mathf.Max(0f, Vector3.Dot(move, normal));
                    move -= normal * (inward * (1f - fraction) + .001f);
                    blocked = true;
                }
            }
            return move;
        }

        /// <summary>
        /// Speed cap from the crew limit (unbounded without a crew) and from any car up to 120 m
        /// ahead whose box overlaps sideways within 0.35 m. sqrt(lead² + 40.6·gap) lets the car
        /// close the gap braking at 20.3 m/s² down to the lead's forward speed; a stopped car 10 m
        /// clear gives about 20.1 m/s.
        /// </summary>
        float QueueSpeed(RaceCar car)
        {
            float limit = CrewTraffic == null ? float.PositiveInfinity : CrewTraffic.SafeAICrewSpeed(car);
            if (traffic == null) return limit;
            SolidBox self = SolidBox.Car(car, car.position);
            Vector3 heading = car.Forward, side = Vector3.Cross(Vector3.up, heading);
            foreach (RaceCar other in traffic)
            {
                if (other == car || Mathf.Abs(car.position.y - other.position.y) > 2.5f) continue;
                SolidBox obstacle = SolidBox.Car(other, other.position);
                Vector3 relative = obstacle.center - self.center;
                float ahead = Vector3.Dot(relative, heading);
                if (ahead <= 0f || ahead > 120f || Mathf.Abs(Vector3.Dot(relative, side)) >
                    self.Radius(side) + obstacle.Radius(side) + .35f) continue;
                float gap = Mathf.Max(0f, ahead - self.Radius(heading) - obstacle.Radius(heading) - .2f);
                float leadSpeed = Mathf.Max(0f, Vector3.Dot(other.Forward * other.speed, heading));
                limit = Mathf.Min(limit, Mathf.Sqrt(leadSpeed * leadSpeed + 40.6f * gap));
            }
            return limit;
        }

        /// <summary>
        /// Holds a car leaving its box while another timed AI car, still driving in, sits between
        /// max(25, 1.4·speed + 16) m behind and 11 m ahead. That car must also be more than 1.5 m
        /// lower in lateral and over 1 m above PitLane.InnerLimit. One clear check latches
        /// mergeReleased for the rest of the visit.
        /// </summary>
        bool MergeOccupied(RaceCar car, float box)
        {
            if (mergeReleased || routeClock < entrySeconds + stopSeconds) return false;
            if (traffic == null) { mergeReleased = true; return false; }
            foreach (RaceCar other in traffic)
            {
                if (other == car || other.Done || !other.aiPit.Controlled || other.aiPit.routeClock >= other.aiPit.entrySeconds) continue;
                float gap = Circuit.Delta(car.distance, other.distance);
                if (gap > -Mathf.Max(25f, other.speed * 1.4f + 16f) && gap < 11f &&
                    other.lateral < car.lateral - 1.5f && other.lateral > PitLane.InnerLimit + 1f) return true;
            }
            mergeReleased = true;
            return false;
        }

        /// <summary>
        /// Per-tick scripted motion; returns false until the car is planned and past the entry.
        /// With deferProgress the caller commits lap progress itself.
        /// </summary>
        public bool Step(RaceCar car, float dt, double exactTime, bool deferProgress = false)
        {
            if (!planned || car.Done || dt <= 0f) return false;
            float signedDistance = PitLane.Signed(car.distance);
            if (!timing)
            {
                if (signedDistance < PitLane.Entry) return false;
                // enteredAt is backdated by dt so elapsed time includes the tick that crossed the
                // entry line.
                timing = true; enteredAt = exactTime - dt; LastEntryTime = enteredAt; startRoute = signedDistance; startLane = car.lateral;
                stoppedSeconds = routeClock = BlockedSeconds = 0f;
                mergeReleased = recovering = hasCommand = false;
                stopSeconds = 2.5f;
                float routeIn = Mathf.Max(1f, PitLane.BoxDistance(car.teamId) - startRoute), routeOut = Mathf.Max(1f, PitLane.Exit - PitLane.BoxDistance(car.teamId));
                // Travel time outside the stop is split in proportion to the distances into and
                // out of the box. With target 20 s, 150 m in and 200 m out: entry 17.5·150/350 =
                // 7.5 s, exit 10 s.
                entrySeconds = (targetSeconds - stopSeconds) * routeIn / (routeIn + routeOut);
            }
            float localTime = (float)(exactTime - enteredAt), boxDistance = PitLane.BoxDistance(car.teamId);
            // A car away from where Step put it, or clearly slower, was moved by something else.
            // The clock is refitted to its real position, and any rewind is charged as blocked
            // time.
            if (hasCommand && (Vector3.Distance(car.position, lastCommandedPosition) > .025f || car.speed < lastCommandedSpeed - .25f))
            {
                float before = routeClock;
                // Only repair the active travel interval; never rebuild entry after service has merged.
                RestoreResolvedProgress(car, boxDistance);
                BlockedSeconds += Mathf.Max(0f, before - routeClock);
                recovering = true;
            }
            // A car that has all but arrived at its box snaps to the start of the stop.
            if (routeClock < entrySeconds && routeClock >= entrySeconds - .06f && car.speed < 1f &&
                Vector3.Distance(car.position, PathPosition(car, entrySeconds, boxDistance)) < .15f) routeClock = entrySeconds;
            float stationaryEnd = entrySeconds + stopSeconds;
            // Removes rounding residue so the end of the stop compares exactly.
            if (Mathf.Abs(routeClock - stationaryEnd) < .00001f) routeClock = stationaryEnd;
            // Counting as stationary needs both the stop phase on the clock and the car physically
            // in its box; otherwise the path keeps pulling it toward the box point.
            bool stationary = routeClock >= entrySeconds && routeClock < stationaryEnd - .00001f &&
                PitLane.InBox(car.teamId, car.distance, car.lateral);
            // When behind schedule, the clock runs faster by remaining route time over remaining
            // wall time, clamped to 1–2.5. Target 20, clock 10 and 14 s elapsed give 10/6 ≈ 1.67.
            float slack = stationary ? 1f : Mathf.Clamp((targetSeconds - routeClock) / Mathf.Max(.1f, targetSeconds - localTime), 1f, 2.5f);
            // While stationary, the clock runs in real time but can't pass the stop's end;
            // otherwise it is capped at targetSeconds.
            float targetClock = Mathf.Min(stationary ? entrySeconds + stopSeconds : targetSeconds, routeClock + dt * slack);
            bool blockedMerge = MergeOccupied(car, boxDistance);
            // A held merge freezes the clock and charges the whole tick as blocked.
            if (blockedMerge) { targetClock = routeClock; BlockedSeconds += dt; }
            Vector3 plannedMove = stationary ? Vector3.zero : PathPosition(car, targetClock, boxDistance) - car.position;
            Vector3 move = plannedMove;
            if (blockedMerge) plannedMove = move = Vector3.zero;
            bool slowed = false;
            // Only the forward component is limited by queue speed; sideways correction passes
            // untouched.
            float allowedMove = QueueSpeed(car) * dt;
            Vector3 motionHeading = car.Forward;
            float forwardMove = Mathf.Max(0f, Vector3.Dot(move, motionHeading));
            if (forwardMove > allowedMove)
            {
                move -= motionHeading * (forwardMove - allowedMove);
                slowed = true;
            }
            if (recovering && move.sqrMagnitude > 1e-7f)
            {
                // After a disturbance the car can't jump back to schedule. Its speed may rise only
                // by an acceleration that ramps from 16.5 to 32 m/s² as elapsed time goes from 10
                // to 16 s.
                float recoveryAcceleration = Mathf.Lerp(16.5f, 32f, Mathf.InverseLerp(10f, 16f, localTime));
                float cap = (Mathf.Max(0f, car.speed) + recoveryAcceleration * dt) * dt;
                if (move.magnitude > cap) { move = move.normalized * cap; slowed = true; }
            }
            move = ClearMove(car, move, out bool blocked);
            if (CrewTraffic != null)
            {
                // Crew clearance runs after car clearance, and any change it makes counts as
                // blocked.
                Vector3 queued = CrewTraffic.ClearAIMove(car, move);
                Vector3 extra = queued - move;
                if (extra.sqrMagnitude > 1e-9f)
                {
                    blocked = true;
                    move = queued;
                }
            }
            // The clock advances by the fraction of the planned move actually made, projected onto
            // it, so a half-blocked move advances it halfway. A zero planned move counts as full
            // progress.
            float estimatedProgress = plannedMove.sqrMagnitude > 1e-7f ?
                Mathf.Clamp01(Vector3.Dot(move, plannedMove) / plannedMove.sqrMagnitude) : 1f;
            routeClock = estimatedProgress >= .999999f ? targetClock :
                routeClock + (targetClock - routeClock) * estimatedProgress;
            if (blocked || slowed) 
            {
                recovering = true;
                // Charges the missing fraction of this tick as traffic delay.
                BlockedSeconds += dt * (1f - estimatedProgress);
            }
            else
            {
                recovering = false;
            }
            Vector3 startPosition = car.position;
            float startSpeed = car.speed;
            car.motionStart = car.previousPosition = startPosition;
            car.motionTime = (float)exactTime;
            car.position += move;
            Vector3 actualMove = car.position - startPosition;
            float startYaw = car.yaw;
            if (actualMove.sqrMagnitude > 1e-7f) car.yaw = PathHeading(car, routeClock, boxDistance);
            car.RefreshProjection(); car.inPitLane = true;
            // Speed comes from the actual displacement, so scripted motion reports a consistent
            // speed.
            car.surfaceMultiplier = 1f; car.speed = actualMove.magnitude / dt;
            float actualYawRate = Mathf.DeltaAngle(startYaw, car.yaw) * Mathf.Deg2Rad / dt;
            // Steer is back-calculated from yaw rate and speed, normalised by
            // VehiclePhysics.MaxSteer and clamped. Near standstill it is zero to avoid dividing by
            // a tiny speed.
            car.steer = car.speed > .2f ? Mathf.Clamp(
                Mathf.Atan(3.5f * actualYawRate / car.speed) * Mathf.Rad2Deg /
                VehiclePhysics.MaxSteer(car.speed), -1f, 1f) : 0f;
            car.throttle = car.speed > .1f && car.speed >= startSpeed ? 1 : 0;
            car.brake = car.speed < startSpeed - .1f ? 1 : 0;
            car.reverseHeld = false;
            Vector3 wheelForward = car.Forward;
            // The wheel heading takes the track's vertical slope so the body pitches with the
            // road.
            wheelForward.y = car.track.Direction(car.distance).y;
            Quaternion bodyRotation = Quaternion.LookRotation(wheelForward.normalized, Vector3.up);
            car.wheelMotion.Step(car.speed, car.speed, car.brake, false, dt);
            car.wheelVisuals?.Step(car.wheelMotion, car.position, bodyRotation, car.speed, dt, car.lostWheels);
            car.engineState.Step(car.speed, car.throttle, car.brake, dt);
            car.MaxObservedSpeed = Mathf.Max(car.MaxObservedSpeed, car.speed);
            lastCommandedPosition = car.position; lastCommandedSpeed = car.speed; hasCommand = true;
            // Only time nearly stopped inside the box counts as stop time.
            if (car.speed < .1f && PitLane.InBox(car.teamId, car.distance, car.lateral)) stoppedSeconds += dt;
            // Lap credit is committed by the race timeline after the
            // simultaneous notification reaction has been applied.
            if (!deferProgress) car.UpdateProgress(exactTime);
            // The visit ends only when the clock has run out and the car is within 0.25 m of the
            // exit point, so a held-back car runs past targetSeconds.
            if (routeClock + .00001f >= targetSeconds && Vector3.Distance(car.position, PathPosition(car, targetSeconds, boxDistance)) < .25f)
            {
                lastVisit = localTime; LastExitTime = exactTime;
                LastStopSeconds = stoppedSeconds;
                VisitDurations.Add(lastVisit);
                VisitTrafficDelays.Add(BlockedSeconds);
                VisitLapNumbers.Add(pitLap);
                // Marks both the pit lap and the one before, by index, skipping negatives and
                // duplicates.
                foreach (int lapIndex in new[] { pitLap - 1, pitLap })
                    if (lapIndex >= 0 && !VisitLapIndices.Contains(lapIndex)) VisitLapIndices.Add(lapIndex);
                // StintDistances gets laps since the previous stop (since lap 0 on the first
                // visit), and the next stop lap is drawn from after this one.
                StintDistances.Add(pitLap - lastLap); lastLap = pitLap; visits++; nextLap = lastLap + Interval();
                timing = planned = false; car.inPitLane = false;
            }
            return true;
        }
    }
}
