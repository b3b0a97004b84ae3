/*
 * Models a closed racing circuit loaded from a comma-separated point list, tracks each car's
 * checkpoint and lap progress along it, and integrates a car's forward speed. Circuit turns a
 * Resources text asset into sampled points with smoothed tangents, right vectors and curvature,
 * then answers distance-to-position, nearest-point projection and cornering-speed queries.
 * LapProgress takes the distance and lateral offset a projection yields each update and advances
 * through evenly spaced gates, timing a lap whenever gate 0 is crossed. Circuit's static Length
 * and HalfWidth read TrackCatalog.Active, so constructing a Circuit switches every static track
 * query here to its track. The serializable classes at the end only hold city, coast and water
 * geometry.
 */
using System;
using System.Globalization;
using UnityEngine;

namespace FentaTra
{
    public sealed class Circuit
    {
        public static float Length => TrackCatalog.Active.Length;
        public static float HalfWidth => TrackCatalog.Active.HalfWidth;
        public readonly TrackDefinition Definition;
        /// <summary>
        /// These arrays share one index, and consecutive samples are Step metres apart along the
        /// lap.
        /// </summary>
        public Vector3[] points, tangent, right;
        public float[] curvature;
        public readonly BreakableBarriers barriers;
        public bool IsBridge(int i) { return Definition.Id == "soltero" && i > 1539 && i < 1586; }
        /// <summary>
        /// Samples 1540 to 1585 of the soltero track use a barrier of 7.1; every other sample uses
        /// the track definition's value.
        /// </summary>
        public float BarrierAt(int i) { return IsBridge(i) ? 7.1f : Definition.Barrier; }
        public Circuit(string trackId = "soltero")
        {
            // Activation has to come first because the static Length that Point, Direction and
            // Delta use comes from the active catalog entry.
            TrackCatalog.Activate(trackId);
            Definition = TrackCatalog.Active;
            // Trim drops the trailing newline so Split yields no empty final row; each row is
            // x,y,z.
            string[] lines = Resources.Load<TextAsset>(Definition.Id).text.Trim().Split('\n');
            points = new Vector3[lines.Length]; tangent = new Vector3[lines.Length]; right = new Vector3[lines.Length]; curvature = new float[lines.Length];
            for (int i = 0; i < lines.Length; i++) { string[] c = lines[i].Split(','); points[i] = new Vector3(Parse(c[0]), Parse(c[1]), Parse(c[2])); }
            // Central difference two samples either side, wrapped across the seam so the loop
            // stays closed; right is up crossed with the tangent, so it stays horizontal.
            for (int i = 0; i < points.Length; i++) { tangent[i] = (points[Wrap(i + 2)] - points[Wrap(i - 2)]).normalized; right[i] = Vector3.Cross(Vector3.up, tangent[i]).normalized; }
            // Turning angle across six steps divided by their arc length gives radians per metre:
            // 30 degrees over six 5 m steps is 0.5236 / 30 ≈ 0.0175.
            for (int i = 0; i < points.Length; i++) curvature[i] = Vector3.Angle(tangent[Wrap(i - 3)], tangent[Wrap(i + 3)]) * Mathf.Deg2Rad / (6 * Step);
            barriers = new BreakableBarriers(this);
        }
        static float Parse(string s) { return float.Parse(s, CultureInfo.InvariantCulture); }
        /// <summary>
        /// The double modulo keeps negatives in range: with 100 points, Wrap(-3) = ((-3 % 100) +
        /// 100) % 100 = 97.
        /// </summary>
        public int Wrap(int i) { return ((i % points.Length) + points.Length) % points.Length; }
        public float Step => Definition.Length / points.Length;
        public Vector3 Point(float distance, float lateral = 0)
        {
            // Distance is wrapped into one lap and turned into a fractional sample index; the
            // integer part picks the segment and t - i blends within it.
            float t = Mathf.Repeat(distance, Length) / Step; int i = (int)t; int j = Wrap(i);
            return Vector3.Lerp(points[j], points[Wrap(j + 1)], t - i) + Vector3.Lerp(right[j], right[Wrap(j + 1)], t - i) * lateral;
        }
        public Vector3 Direction(float distance)
        {
            float t = Mathf.Repeat(distance, Length) / Step; int i = (int)t; int j = Wrap(i);
            return Vector3.Lerp(tangent[j], tangent[Wrap(j + 1)], t - i).normalized;
        }
        public Quaternion Rotation(float distance) { return Quaternion.LookRotation(Direction(distance), Vector3.up); }
        /// <summary>
        /// With no hint every segment is scanned; with a hint only radius segments either side of
        /// it are scanned (121 by default), wrapping around the seam.
        /// </summary>
        public TrackProjection Project(Vector3 pos, int hint = -1, int radius = 60)
        {
            float best = float.MaxValue; int bestI = 0; float bestT = 0;
            int start = hint < 0 ? 0 : hint - radius; int count = hint < 0 ? points.Length : radius * 2 + 1;
            for (int k = 0; k < count; k++)
            {
                int i = Wrap(start + k); var a = points[i]; var ab = points[Wrap(i + 1)] - a;
                // Projection onto the segment is clamped so the nearest point never leaves the
                // segment's ends.
                float t = Mathf.Clamp01(Vector3.Dot(pos - a, ab) / ab.sqrMagnitude);
                var d = (pos - (a + ab * t)).sqrMagnitude;
                if (d < best) { best = d; bestI = i; bestT = t; }
            }
            var c = Vector3.Lerp(points[bestI], points[Wrap(bestI + 1)], bestT);
            // Lateral is signed along the segment's right vector, so positive means right of the
            // centre line.
            return new TrackProjection { index = bestI, distance = (bestI + bestT) * Step, center = c, lateral = Vector3.Dot(pos - c, right[bestI]), squaredDistance = best };
        }
        public float TargetSpeed(float distance)
        {
            float limit = VehiclePhysics.MaxSpeed;
            // Samples 0 to 225 m ahead in 9 m steps and keeps the lowest speed any of them allows.
            for (float ahead = 0; ahead < 230; ahead += 9)
            {
                int i = Wrap(((int)((distance + ahead) / Step)));
                float c = Mathf.Max(curvature[i], .0001f);
                // A corner speed of sqrt(17 / c) means about 17 m/s² sideways, held between 15 and
                // MaxSpeed; the floor on c avoids dividing by zero on straights.
                float corner = Mathf.Clamp(Mathf.Sqrt(17 / c), 15, VehiclePhysics.MaxSpeed);
                // sqrt(v² + 40.6·d) is the speed that braking at 20.3 m/s² brings down to v within
                // d metres: a 20 m/s corner 90 m ahead allows sqrt(400 + 3654) ≈ 63.7.
                limit = Mathf.Min(limit, Mathf.Sqrt(corner * corner + 40.6f * ahead));
            }
            return limit;
        }
        /// <summary>
        /// Shortest signed gap around the loop, in [-L/2, L/2): with L = 5000, from 4990 to 10
        /// gives Repeat(-2480, 5000) - 2500 = 20.
        /// </summary>
        public static float Delta(float from, float to) { return Mathf.Repeat(to - from + Length * .5f, Length) - Length * .5f; }
        public readonly WorldSolids solids = new WorldSolids();
    }

    public sealed class LapProgress
    {
        /// <summary>
        /// The lap is split into 40 equal gates, and gate 0 sits at distance 0, the start/finish
        /// line.
        /// </summary>
        public const int Gates = 40, RequiredLaps = 3;
        public int laps, nextGate;
        public float[] lapTimes = new float[RequiredLaps];
        public double[] lapDurations = new double[RequiredLaps];
        public bool[] validLaps = new bool[RequiredLaps];
        public int targetLaps = RequiredLaps;
        public static float CheckpointHalfWidth => TrackCatalog.Active.Barrier - .5f;
        public bool CurrentInvalid { get; private set; }
        /// <summary>
        /// Only completed laps are checked.
        /// </summary>
        public bool AllValid { get { for (int i = 0; i < laps; i++) if (!validLaps[i]) return false; return true; } }
        public float completedDistance, lapStart;
        public bool started, finished;
        public double lapStartedAt;
        double precisePrevious;
        float previous;
        public float previousTime;
        internal void ImportOnline(OnlineCarState s)
        {
            laps = Mathf.Clamp(s.laps, 0, targetLaps); nextGate = Mathf.Clamp(s.nextGate, 0, Gates - 1); started = s.started; finished = s.finished; CurrentInvalid = s.invalid;
            lapStartedAt = s.lapStarted; lapStart = (float)s.lapStarted; completedDistance = s.raceDistance;
            if (s.durations == null) return;
            // Durations hold the most recent laps, so the last entry lines up with lap laps - 1;
            // indices outside the arrays are skipped, and a missing or short valid array marks the
            // lap invalid.
            int first = laps - s.durations.Length;
            for (int i = 0; i < s.durations.Length; i++)
            {
                int k = first + i;
                if (k < 0 || k >= lapDurations.Length || k >= lapTimes.Length || k >= validLaps.Length) continue;
                lapDurations[k] = s.durations[i]; lapTimes[k] = (float)s.durations[i]; validLaps[k] = s.valid != null && i < s.valid.Length && s.valid[i];
            }
        }
        /// <summary>
        /// Arrays are rebuilt for 1 to 50 laps, and previous starts at the grid spot so the first
        /// update measures movement from there.
        /// </summary>
        public void Reset(float gridDistance, int raceLaps = RequiredLaps) { targetLaps = Mathf.Clamp(raceLaps, 1, 50); lapTimes = new float[targetLaps]; lapDurations = new double[targetLaps]; validLaps = new bool[targetLaps]; CurrentInvalid = false; lapStartedAt = precisePrevious = 0; laps = 0; nextGate = 0; completedDistance = gridDistance; previous = Mathf.Repeat(gridDistance, Circuit.Length); started = false; finished = false; lapStart = 0; previousTime = 0; }
        public bool Update(float distance, float lateral, float time) { return UpdatePrecise(distance, lateral, time); }
        public bool UpdatePrecise(float distance, float lateral, double exactTime)
        {
            // Previous position and time are stored before any rejection, so after a backwards
            // move, a jump over 35 m or leaving the checkpoint width, the next call measures from
            // here.
            float time=(float)exactTime; if(finished)return false; float delta=Circuit.Delta(previous,distance); float old=previous; previous=distance; double oldPrecise=precisePrevious; precisePrevious=exactTime; previousTime=time; if(delta<=0||delta>35||Mathf.Abs(lateral)>CheckpointHalfWidth)return false;
            // Distance forward from the old position to the next gate.
            float target=Mathf.Repeat(nextGate*Circuit.Length/Gates-old,Circuit.Length);
            // The gate counts only if it lies within this step (2 mm slack); crossing time is
            // interpolated, e.g. delta 10 m, target 4 m, times 1.0 to 1.1 gives 1.04.
            if(target>delta+.002f)return false; double cross=oldPrecise+(exactTime-oldPrecise)*Mathf.Clamp01(target/delta); float crossTime=(float)cross;
            // The first gate 0 crossing starts timing; each later one stores the lap's duration
            // and validity, and true is returned only when the final lap ends.
            if (nextGate==0) { if(started){lapDurations[laps]=cross-lapStartedAt;lapTimes[laps]=(float)lapDurations[laps];validLaps[laps]=!CurrentInvalid;CurrentInvalid=false;laps++;lapStart=crossTime;lapStartedAt=cross;if(laps==targetLaps){finished=true;completedDistance=Circuit.Length*targetLaps;return true;}}else{started=true;lapStart=crossTime;lapStartedAt=cross;CurrentInvalid=false;} }
            nextGate=(nextGate+1)%Gates; completedDistance=(started?laps*Circuit.Length:0)+distance;
            return false;
        }
        public float RaceDistance(float distance)
        {
            if (finished) return targetLaps * Circuit.Length; if (!started) return distance > Circuit.Length * .5f ? distance - Circuit.Length : 0;
            // Race distance is clamped between the last passed gate and the next one, so it cannot
            // run ahead of unpassed gates.
            float gate = nextGate == 0 ? Circuit.Length : nextGate * Circuit.Length / Gates; float previousGate = gate - Circuit.Length / Gates;
            float clamped = Mathf.Clamp(distance, Mathf.Max(0, previousGate), gate);
            // A car heading for gate 0 that has already wrapped past the line is counted as a full
            // lap.
            if (nextGate == 0 && distance < Circuit.Length * .1f) clamped = Circuit.Length;
            return laps * Circuit.Length + clamped;
        }
        /// <summary>
        /// Resetting previous keeps the jump from being seen as forward movement in the next
        /// update.
        /// </summary>
        public void Teleport(float distance) { if (started) CurrentInvalid = true; previous = Mathf.Repeat(distance, Circuit.Length); }
        public bool MissedCheckpoint(float distance)
        {
            if (!started || finished || nextGate == 0) return false;
            float expected = nextGate * Circuit.Length / Gates;
            // Flags a car more than 35 m beyond its expected gate, or more than half a lap short
            // of it.
            return distance > expected + 35 || distance < expected - Circuit.Length * .5f;
        }
    }

    public static class VehiclePhysics
    {
        public static float OffRoadGripMultiplier = 0.65f;
        public static float MechanicalGrip = 17f, AerodynamicGrip = .0023f;
        public const float MaxSpeed = 91.66667f, ReverseSpeed = 14, Acceleration = 16.5f, Brakes = 29;
        public static float OffRoadMultiplier = 0.85f;
        public static float OffRoadDrag = 1.4f, OffRoadCapDeceleration = 6;
        /// <summary>
        /// Grip grows with speed squared, then scales with weather.
        /// </summary>
        public static float LateralGrip(float speed) { return (MechanicalGrip + speed * speed * AerodynamicGrip) * WeatherSystem.GripMultiplier; }
        public static float SurfaceMultiplier(float lateral) { return Mathf.Abs(lateral) > Circuit.HalfWidth ? OffRoadMultiplier : 1; }
        public static float IntegrateSpeed(float speed, float throttle, float brake, float dt, bool grass, float tyreIndex = 1, float performance = 1)
        {
            // Performance scales top speed linearly but acceleration and braking by its square.
            float tyre = Mathf.Max(0, tyreIndex), surface = grass ? OffRoadMultiplier : 1, useful = performance * performance;
            float top = MaxSpeed * tyre * surface * performance;
            float accel = Acceleration * tyre * surface * useful;
            if (throttle > 0) { if (speed < -.15f) speed = Mathf.MoveTowards(speed, 0, Brakes * useful * dt); else if (speed < top && top > 0)
                    speed = Mathf.Min(top, speed + throttle * accel * (.46f + .54f * (1 - Mathf.Clamp01(speed / top))) * dt); }
            // At near-zero speed the brake reverses the car at 52% of the acceleration.
            if (brake > 0) { if (speed > .15f) speed = Mathf.MoveTowards(speed, 0, Brakes * useful * brake * dt); else speed -= accel * .52f * brake * dt; }
            if (throttle == 0 && brake == 0) speed = Mathf.MoveTowards(speed, 0, (.5f * useful + .0003f * speed * speed) * dt);
            if (grass) speed = Mathf.MoveTowards(speed, 0, OffRoadDrag * dt);
            // Speed over the cap is bled off gradually rather than clipped.
            if (speed > top) speed = Mathf.MoveTowards(speed, top, (grass ? OffRoadCapDeceleration : 3) * dt);
            if (tyre == 0) speed = Mathf.MoveTowards(speed, 0, 3 * dt);
            return Mathf.Max(speed, -ReverseSpeed);
        }
        /// <summary>
        /// Steering limit falls linearly from 30 at rest to 5.8 at MaxSpeed, in either direction of
        /// travel.
        /// </summary>
        public static float MaxSteer(float speed) { return Mathf.Lerp(30, 5.8f, Mathf.Clamp01(Mathf.Abs(speed) / MaxSpeed)); }
    }
    [Serializable] public sealed class CityFootprint { public string name; public float height, @base; public float[] xz; }
    [Serializable] public sealed class CityData { public CityFootprint[] buildings; }
    [Serializable] public sealed class CoastLine { public float[] xz; }
    [Serializable] public sealed class CoastData { public CoastLine[] lines; }
    [Serializable] public sealed class WaterPolygon { public float[] xz; public int[] triangles; }
}
