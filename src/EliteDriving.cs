/*
 * Sets up and runs computer-driven cars. AIConfig turns a track, pace band and optional player
 * average into a target lap time and speed multiplier. Assign shuffles the non-human cars and
 * gives each a tier, band and AIDriverPace; UpdatePace then steps those each frame and eases
 * aiPace toward the lap target. Drive steers toward a look-ahead point and sets pedals from a
 * speed target, which for AI physics cars comes from BotTarget's cornering and braking envelope.
 * Traffic lowers that target and picks a passing lane behind slower cars. EngineTelemetry derives
 * gear, rpm and load from speed for presentation.
 */
using System.Collections.Generic; using UnityEngine;

namespace FentaTra
{
    [System.Serializable] public sealed class TrackPaceTable{public float[] fast,normal;}
    public static class AIConfig
    {
        public const int FasterCars=3;
        public static float[] DefaultLapSeconds;
        public static readonly float[] SpeedIndex=new[]{1.05f,1f,1.05f,1f,1.05f,1f,1.05f,1f,1.05f,1f,1.05f,1f};
        /// <summary>
        /// Two entries per track, as laid out by Slot: even for SuperProfessional, odd for
        /// Professional.
        /// </summary>
        public static readonly float[] MinSeconds=new[]{95f,105f,90.96f,100.54f,76.15f,84.16f,109.25f,120.75f,133f,147f,99.75f,110.25f};
        public static readonly float[] MaxSeconds=new[]{110f,120f,105.32f,114.88f,88.16f,96.18f,126.5f,138f,154f,168f,115.5f,126f};
        public static readonly float[] OffsetPercent=new[]{-2f,0f,2f};
        public static float BotMechanicalGrip=28f;
        public static float BotAerodynamicGrip=0.006f;
        public const float ReferenceIndex=1.03f;
        /// <summary>
        /// Index 0 or 1 within the track's pair. The track must be found by TrackCatalog, or the
        /// index goes out of range.
        /// </summary>
        static int Slot(string trackId,AITier tier)=>TrackCatalog.IndexOf(trackId)*2+(tier==AITier.SuperProfessional?0:1);
        public static float MinFor(string trackId,AITier tier)=>MinSeconds[Slot(trackId,tier)];
        public static float MaxFor(string trackId,AITier tier)=>MaxSeconds[Slot(trackId,tier)];
        /// <summary>
        /// Returns the reference index whatever the tier.
        /// </summary>
        public static float FixedIndex(AITier tier)=>ReferenceIndex;
        public static float TargetLap(string track,int band,float personalAverage)
        {
            // A real positive average remains the player's observed data;
            // otherwise the default vector or the track's stored range is used.
            float value=personalAverage>0f?personalAverage*(1f+OffsetPercent[band]/100f)
                :DefaultLapSeconds!=null?DefaultLapSeconds[band]
                :Mathf.Lerp(Mathf.Min(MinSeconds[TrackCatalog.IndexOf(track)*2],MinSeconds[TrackCatalog.IndexOf(track)*2+1]),Mathf.Max(MaxSeconds[TrackCatalog.IndexOf(track)*2],MaxSeconds[TrackCatalog.IndexOf(track)*2+1]),band*0.5f);
            // With an average of 100 s, band 0 gives 98 s and band 2 gives 102 s. Without an
            // average or defaults, band 1 on a track with minimums 90.96/100.54 and maximums
            // 105.32/114.88 lerps 90.96..114.88 by 0.5, giving 102.92 s. Every result is floored
            // at the track's minimum.
            return Mathf.Max(TimedAIPace.Minimum(track),value);
        }
        // Convert runtime lap time to bounded AI acceleration multiplier.
        public static float PaceForSeconds(float seconds,float ignoredLegacyIndex=ReferenceIndex)
            =>TimedAIPace.Pace(TrackCatalog.Active.Id,seconds);
    }
    /// <summary>
    /// Holds one car's lap-time target. StintSeconds shifts to recover time lost on clean laps, and
    /// Correction scales the pace from observed lap times.
    /// </summary>
    public sealed class AIDriverPace
    {
        public readonly float BaselineSeconds;
        private readonly bool personalPace;
        private float cleanTimeDebt;
        private bool hadRain; private int observedLaps,lastHits,lastCollisions; private bool interrupted;
        private float excludedSeconds;
        /// <summary>
        /// Cumulative expected lap fraction per track id, built once per id and shared by all
        /// drivers.
        /// </summary>
        private static readonly Dictionary<string,float[]> schedules=new Dictionary<string,float[]>();
        public float StintSeconds{get;private set;}
        public float IncidentSeconds{get;private set;}
        public float LastCleanSeconds{get;private set;}
        public float ScheduleDeficit{get;private set;}
        public float Correction{get;private set;}=1f;
        private static float ExpectedFraction(Circuit track,float distance)
        {
            if(!schedules.TryGetValue(track.Definition.Id,out var progress))
            {
                progress=new float[track.points.Length+1];
                // Each step adds Step divided by BotTarget speed, floored at 10 m/s, so progress
                // accumulates expected time and after normalising becomes the fraction of the lap
                // elapsed at each point.
                for(int i=0;i<track.points.Length;i++)progress[i+1]=progress[i]+track.Step/Mathf.Max(10f,EliteDriving.BotTarget(track,i*track.Step));
                float total=progress[progress.Length-1];for(int i=1;i<progress.Length;i++)progress[i]/=total;schedules[track.Definition.Id]=progress;
            }
            // start is clamped so start+1 stays within the array at the end of the lap.
            float sample=Mathf.Repeat(distance,track.Definition.Length)/track.Step;int start=Mathf.Min((int)sample,progress.Length-2);
            return Mathf.Lerp(progress[start],progress[start+1],sample-start);
        }
        public void TrafficDelay()=>interrupted=true;
        public bool TargetLimited=>BaselineSeconds<TimedAIPace.Minimum(TrackCatalog.Active.Id);
        public float CurrentSeconds=>StintSeconds+(WeatherSystem.IsRaining?WeatherConfig.AIRainExtraSeconds:0);
        public AIDriverPace(float seconds,AITier tier,int seed,bool personalPace=false)
        {
            this.personalPace=personalPace;BaselineSeconds=StintSeconds=seconds;
        }
        public void Step(RaceCar car,float dt)
        {
            hadRain|=WeatherSystem.IsRaining;
            if(car.aiPit.Active||car.CrewControlsLocked)excludedSeconds+=dt;
            // Positive means behind schedule. For a 100 s target a quarter of the way round, 27 s
            // elapsed minus excluded pit time gives a deficit of 2 s.
            ScheduleDeficit=car.progress.laps>0&&car.progress.started?(float)(car.progress.previousTime-car.progress.lapStartedAt)-excludedSeconds-CurrentSeconds*ExpectedFraction(car.track,car.distance):0f;
            // A crash or off-track lap is not the driver setting a clean pace.
            interrupted|=car.aiPit.Active||car.OffRoad||car.wallHits!=lastHits||car.collisions.Count!=lastCollisions;lastCollisions=car.collisions.Count;lastHits=car.wallHits;
            // Everything below runs once per lap change, and completed indexes the lap just
            // finished.
            if(car.progress.laps==observedLaps)return;int completed=car.progress.laps-1;float duration=(float)car.progress.lapDurations[completed];
            // Only clean laps after the first that fall within 8% of target count. Each moves
            // Correction halfway toward the ratio, clamped to 0.94-1.06: 104 s against 100 s gives
            // ×1.02.
            if(completed>0&&!interrupted&&car.progress.validLaps[completed]){LastCleanSeconds=duration;if(Mathf.Abs(duration-CurrentSeconds)<CurrentSeconds*.08f)Correction=Mathf.Clamp(Correction*Mathf.Lerp(1f,duration/CurrentSeconds,.5f),.94f,1.06f);}
            int remainingLaps=car.progress.targetLaps-car.progress.laps;
            if(personalPace&&remainingLaps>0&&!interrupted&&!hadRain&&car.progress.validLaps[completed])
            {
                // The first lap's time is taken as lapStartedAt.
                float lapDuration=completed==0?(float)car.progress.lapStartedAt:duration;
                cleanTimeDebt+=lapDuration-BaselineSeconds;
                // Accumulated slowness is spread over the remaining laps and limited to ±4% of
                // baseline. With baseline 100 s, 6 s of debt and 3 laps left, the target becomes
                // 98 s.
                float target=Mathf.Clamp(cleanTimeDebt/remainingLaps,-BaselineSeconds*0.04f,BaselineSeconds*0.04f);
                StintSeconds=Mathf.Max(TimedAIPace.Minimum(car.track.Definition.Id),BaselineSeconds-target);
            }
            // A car still in the pit at the lap line starts the new lap already interrupted.
            hadRain=false;observedLaps=car.progress.laps;interrupted=car.aiPit.Active;excludedSeconds=0;ScheduleDeficit=0;
        }
    }
    public static class EliteDriving
    {
        /// <summary>
        /// Every car is reset first, so human cars (id below humans) end with no driver and neutral
        /// pace.
        /// </summary>
        public static void Assign(List<RaceCar> cars,int humans,System.Random random,float personalAverage=0)
        {
            foreach(var c in cars){c.aiTier=AITier.None;c.aiPhysics=false;c.aiDriver=null;c.aiPace=c.aiPerformance=1;c.aiLane=c.lateral;}
            var pool=cars.FindAll(c=>c.id>=humans);int n=pool.Count;
            // Fisher-Yates shuffle, so tier and band fall to random cars.
            for(int i=n-1;i>0;i--){int j=random.Next(i+1);(pool[i],pool[j])=(pool[j],pool[i]);}
            for(int i=0;i<n;i++)
            {
                var c=pool[i];c.aiTier=i<AIConfig.FasterCars?AITier.SuperProfessional:AITier.Professional;c.aiPhysics=true;
                // Bands split 2/3/rest, while tiers split 3/rest, so the third car is
                // SuperProfessional in band 1.
                int band=i<2?0:i<5?1:2;
                float pace=AIConfig.TargetLap(c.track.Definition.Id,band,personalAverage);
                c.aiDriver=new AIDriverPace(pace,c.aiTier,random.Next(),true);
                c.aiPace=AIConfig.PaceForSeconds(c.aiDriver.CurrentSeconds,c.PerformanceIndex);
                c.aiPerformance=TimedAIPace.Performance(c.track.Definition.Id,c.aiDriver.CurrentSeconds);
                c.tyres.Install(TyreKind.Soft);
                c.aiPit.Configure(random.Next());
            }
        }
        public static void UpdatePace(List<RaceCar> cars,float dt)
        {
            foreach(var c in cars)
            {
                if(c.aiDriver!=null&&!c.Done)
                {
                    c.aiDriver.Step(c,dt);
                    c.aiPerformance=TimedAIPace.Performance(c.track.Definition.Id,c.aiDriver.CurrentSeconds);
                    float target=AIConfig.PaceForSeconds(c.aiDriver.CurrentSeconds,AIConfig.ReferenceIndex)*c.aiDriver.Correction;
                    // aiPace moves at most 0.035 per second, so pace changes ramp in rather than
                    // jump.
                    c.aiPace=Mathf.MoveTowards(c.aiPace,target,dt*0.035f);
                }
            }
        }
        public static float Target(Circuit track,float distance)=>track.TargetSpeed(distance);
        // The driver model may approach the tire/aero ceiling only through this
        // path; the player, cockpit display, targets and preview keep Target().
        private static Circuit cachedTrack;
        private static float[] envelope;
        public static float BotTarget(Circuit track,float distance)
        {
            // Only the last track is cached, so alternating tracks rebuilds the envelope each
            // time.
            int segments=track.points.Length; if(cachedTrack!=track)
            {
                cachedTrack=track;envelope=new float[segments];
                // Corner speed is sqrt(26.5/(curvature-0.0056)), capped at 330 km/h. Curvature
                // 0.0321 gives sqrt(1000)≈31.6 m/s, and near-straights hit the cap.
                for(int i=0;i<segments;i++)envelope[i]=Mathf.Min(330f/3.6f,Mathf.Sqrt(26.5f/Mathf.Max(1e-4f,track.curvature[i]-0.0056f)));
                // Backward passes use v² = v_next² + 52.2·Step, so each point can brake down to
                // the next one. The modulo wraps the lap, and three passes carry limits back
                // across the start line.
                for(int r=0;r<3;r++)for(int i=segments-1;i>=0;i--)envelope[i]=Mathf.Min(envelope[i],Mathf.Sqrt(envelope[(i+1)%segments]*envelope[(i+1)%segments]+52.199997f*track.Step));
            }
            // The index is wrapped, so distances beyond a lap or below zero sample the right
            // segment.
            float sample=Mathf.Repeat(distance,Circuit.Length)/track.Step;int start=Mathf.Min((int)sample,segments-1);
            return Mathf.Lerp(envelope[start],envelope[(start+1)%segments],sample-start);
        }
        public static void Drive(RaceCar car,List<RaceCar> cars,float dt=1/60f)
        {
            // Performance is normalised to the 1.03 reference, so a car at that index drives at
            // its nominal target.
            float performance=car.aiPhysics?Mathf.Max(0,car.PerformanceIndex)/AIConfig.ReferenceIndex:1;
            float target=Mathf.Min((car.aiPhysics?BotTarget(car.track,car.distance):Target(car.track,car.distance))*car.aiPace*performance*car.MotionScale,car.EffectiveMaxSpeed);
            float desiredLane=0; car.aiNavigation.Drive(car,cars,dt,ref target,ref desiredLane);
            car.aiLane=Mathf.MoveTowards(car.aiLane,desiredLane,5f*dt);
            // Look-ahead grows with speed but stays within 9-29 m.
            float lookahead=Mathf.Clamp(6+car.speed/car.MotionScale*0.25f,9,29);
            Vector3 local=Quaternion.Inverse(Quaternion.Euler(0,car.yaw,0))*(car.track.Point(car.distance+lookahead,car.aiLane)-car.position);
            // The squared distance in the denominator makes far points produce gentler headings,
            // and the floor of 8 limits the angle when the point is very close.
            float heading=Mathf.Atan2(7f*local.x,Mathf.Max(8,local.x*local.x+local.z*local.z))*Mathf.Rad2Deg;
            car.steer=Mathf.Clamp(heading/car.SteeringLimit,-1,1);
            // The thresholds leave a band from +0.1 to +0.12 m/s where the car coasts. Reverse is
            // held whenever braking.
            car.brake=car.speed>target+0.12f?Mathf.Clamp01((car.speed-target)*0.65f):0; car.throttle=car.brake==0&&car.speed<target+0.1f?1:0;car.reverseHeld=car.brake>0;
        }
        public static void Traffic(RaceCar car,List<RaceCar> cars,ref float target,ref float lane)
        {
            // Visibility is the stopping distance at 75% braking plus half a second of travel plus
            // 10 m, but never less than 45 m.
            float visibility=Mathf.Max(45,car.speed*car.speed/(2f*car.BrakingForce*0.75f)+Mathf.Max(0,car.speed)*0.5f+10),gap=visibility; RaceCar blocker=null;
            foreach(var other in cars)
            {
                if(other==car||other.inPitLane||Mathf.Abs(other.position.y-car.position.y)>2.5f)continue;
                // With a car alongside, within 10 m and more than 2.3 m apart laterally, the
                // current lane is kept to avoid swerving into it.
                var delta=Circuit.Delta(car.distance,other.distance); if(Mathf.Abs(delta)<10&&Mathf.Abs(car.lateral-other.lateral)>2.3f)lane=car.aiLane;
                // The blocker is the nearest car ahead within visibility that overlaps laterally
                // and is not more than 3 m/s faster.
                if(delta>0&&delta<gap&&Mathf.Abs(other.lateral-car.lateral)<2.8f&&other.speed<car.speed+3){blocker=other;gap=delta;}
            }
            if(blocker==null)return; float limit=Mathf.Min(3.8f,car.track.Definition.HalfWidth-1.45f),best=float.MaxValue;
            for(int side=-1;side<=1;side+=2)
            {
                // Candidate lanes sit 3.1 m either side of the blocker. A side clamped too close
                // to the blocker is dropped.
                float candidate=Mathf.Clamp(blocker.lateral+side*3.1f,-limit,limit);if(Mathf.Abs(candidate-blocker.lateral)<2.8f)continue;bool clear=true;
                foreach(var other in cars)
                {
                    if(other==car||other==blocker||other.inPitLane||Mathf.Abs(other.position.y-car.position.y)>2.5f)continue;
                    var delta=Circuit.Delta(car.distance,other.distance);if(delta>-10&&delta<Mathf.Min(visibility,gap+10)&&Mathf.Abs(other.lateral-candidate)<2.7f){clear=false;break;}
                }
                // The score favours the smallest move from the current position and lane.
                float score=Mathf.Abs(candidate-car.lateral)+Mathf.Abs(candidate-car.aiLane)*0.5f;if(clear&&score<best){lane=candidate;best=score;}
            }
            // Already alongside a close blocker, no speed limit applies. Otherwise allowed is the
            // speed from which 75% braking over the safe gap reaches the blocker's speed.
            if(gap<5.8f&&Mathf.Abs(car.lateral-blocker.lateral)>2.25f)return;float safeGap=Mathf.Max(0,gap-6-Mathf.Max(0,car.speed-blocker.speed)*0.2f);float followSpeed=Mathf.Max(0,blocker.speed);float allowed=Mathf.Sqrt(followSpeed*followSpeed+2f*car.BrakingForce*0.75f*safeGap);
            // Being held up by more than 0.5 m/s marks the lap as interrupted for pace learning.
            if(allowed<target-0.5f)car.aiDriver?.TrafficDelay();target=Mathf.Min(target,allowed);
        }
    }
    // Small gearbox/tach model for audio and HUD continuity.
    public sealed class EngineTelemetry
    {
        /// <summary>
        /// Per-gear upshift speeds in km/h. Index 0 is reverse and is never read as a top speed.
        /// </summary>
        static readonly float[] topKph={0,74,112,156,200,242,280,309,350};
        public const float IdleRpm=4200,RedlineRpm=12500;
        public int Gear{get;private set;}=1; public float Rpm{get;private set;}=IdleRpm; public float Load{get;private set;}
        private float shiftRemaining;
        public float ShiftCut=>shiftRemaining>0?0.45f:1;
        public void Reset(){Gear=1;Rpm=IdleRpm;Load=0;shiftRemaining=0;}
        public void Step(float speed,float throttle,float brake,float dt)
        {
            float kph=Mathf.Abs(speed)*3.6f; int oldGear=Gear; shiftRemaining=Mathf.Max(0,shiftRemaining-dt);
            if(speed<-0.4f)Gear=0;
            else
            {
                if(Gear==0)Gear=1;
                if(shiftRemaining==0)
                {
                    // Hysteresis: upshift above the current gear's top and downshift 11 km/h below
                    // the previous gear's top. Third gear at 100 km/h goes to second, since 100 <
                    // 101.
                    if(Gear<8&&kph>topKph[Gear])Gear++;
                    else if(Gear>1&&kph<topKph[Gear-1]-11)Gear--;
                }
            }
            // A shift blocks further shifts for 0.11 s, during which ShiftCut drops to 0.45.
            if(Gear!=oldGear)shiftRemaining=0.11f;
            // Reverse maps 60 km/h to redline.
            float ratio=kph/(Gear==0?60f:topKph[Mathf.Max(1,Gear)]);
            float rpm=Mathf.Lerp(IdleRpm,RedlineRpm,Mathf.Clamp01(ratio));
            // Throttle adds up to 450 rpm at standstill, fading out by 30 km/h.
            rpm+=throttle*450f*(1-Mathf.Clamp01(kph/30));
            if(Gear==0)rpm=Mathf.Min(rpm,8500);
            Rpm=Mathf.Lerp(Rpm,rpm,PresentationMath.Blend(dt,0.085f));
            // In reverse, throttle adds no load and brake input counts as load.
            Load=Mathf.Lerp(Load,Mathf.Clamp01(throttle*(speed<-0.4f?0:1)+(Gear==0?brake:0)),PresentationMath.Blend(dt,0.06f));
        }
    }
}
