/*
 * Records the player's poses during a five-lap race, keeps the fastest valid finish for each owner
 * and track as a Base64 binary blob in PlayerPrefs, and replays it as a translucent car model that
 * cannot collide. Begin must run before Sample or LateUpdate. It resolves the owner, loads the
 * stored ghost, builds the distance-to-time table that GapLabel interpolates, and seeds the first
 * pose. LateUpdate calls Sample only while an online session is active and the race is Racing or
 * Finishing. On finish, Sample adds an exact finish pose and saves only a lap that beats the
 * stored one and passes Valid. PhysicsRevisionCapture stages races and writes screenshots and
 * marker files to a folder named on the command line. PitAccess places the per-team gaps in the
 * pit barrier and routes paths through them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;

namespace FentaTra {
    public sealed class PersonalGhost : MonoBehaviour {
        /// <summary>
        /// Sample adds nothing past 180000 entries, so the recorded array plus the one exact finish
        /// pose stays within Valid's 180002-pose limit.
        /// </summary>
        private readonly List<GhostPose> samples = new List<GhostPose>(24000);
        private readonly List<Material> ghostMaterials = new List<Material>();
        /// <summary>
        /// Begin sets replay equal to best, and a record saved during the race changes only best.
        /// The ghost shown therefore stays the one loaded at the start, and Label reports the new
        /// record instead. cursor is the replay pose index carried across frames.
        /// </summary>
        public RacingGame game; GhostLap best, replay; Transform model; Material material; string owner, key; int previousLap, cursor;
        double lapStart; GhostPose previous; bool havePrevious, recording; float lastSample;
        /// <summary>
        /// Parallel arrays over replay.poses: a non-decreasing cumulative race distance and that
        /// pose's time, read by AtDistance.
        /// </summary>
        double[] timingDistance; float[] timingTime;
        /// <summary>
        /// Holds the first entry from SingleRaceScores, lowered in Begin to the stored ghost's
        /// complete time when that time is smaller.
        /// </summary>
        public double HistoricBest { get; private set; }
        public string Label => replay == null
            ? (best == null ? "五圈幽灵 · 完成5个有效圈后生成" : "新纪录已保存 · 下场显示幽灵")
            : "五圈幽灵 " + RaceHUD.TimeText(replay.duration) + " · " + GapLabel;
        /// <summary>
        /// The owner is Base64-encoded so that any characters in the id become key-safe text before
        /// being joined with the track id.
        /// </summary>
        public static string Key(string owner, string track){ return "PersonalGhost.Race5.v2."+Convert.ToBase64String(Encoding.UTF8.GetBytes(owner))+"."+track; }
        /// <summary>
        /// A ghost is accepted only when all of these hold: version 2, matching owner and track, a
        /// finite positive duration, and 2 to 180002 poses. The first pose must sit at t=0, and the
        /// last must lie within 0.01 s of duration. Times must rise strictly, and every time,
        /// coordinate and yaw must be finite. For example, times 0, 0.05, 0.05 are rejected.
        /// </summary>
        public static bool Valid(GhostLap lap,string owner,string track){
            if(lap==null||lap.version!=2||lap.owner!=owner||lap.track!=track||lap.duration<=0||float.IsNaN(lap.duration)||float.IsInfinity(lap.duration)||lap.poses==null||lap.poses.Length<2||lap.poses.Length>180002)return false;
            if(lap.poses[0].t!=0f||Mathf.Abs(lap.poses[lap.poses.Length-1].t-lap.duration)>.01f)return false;float previous=-1;
            foreach(var p in lap.poses){if(p.t<=previous
                    ||float.IsNaN(p.t)||float.IsInfinity(p.t)||!float.IsFinite(p.position.x)||!float.IsFinite(p.position.y)||!float.IsFinite(p.position.z)||!float.IsFinite(p.yaw))return false;previous=p.t;}return true;
        }
        /// <summary>
        /// Returns null for a missing key, a wrong header constant, a pose count out of range,
        /// truncated or trailing bytes, or a failed Valid. Any exception, such as bad Base64, is
        /// logged by type name only and also gives null.
        /// </summary>
        public static GhostLap Load(string key,string owner,string track){
            try{if(!PlayerPrefs.HasKey(key))return null;var data=Convert.FromBase64String(PlayerPrefs.GetString(key));using(var stream=new System.IO.MemoryStream(data))using(var read=new System.IO.BinaryReader(stream)){
                if(read.ReadInt32()!=0x47483532)return null;var lap=new GhostLap{version=read.ReadInt32(),owner=read.ReadString(),track=read.ReadString(),team=read.ReadInt32(),duration=read.ReadSingle()};int count=read.ReadInt32();
                // Each pose is five 4-byte floats (t, yaw, x, y, z, in the order Save writes
                // them), so the remaining length is checked against count*20 as a long before the
                // array is allocated.
                if(count<2||count>180002||stream.Length-stream.Position<count*20L)return null;lap.poses=new GhostPose[count];for(int i=0;i<count;i++)lap.poses[i]=new GhostPose{t=read.ReadSingle(),yaw=read.ReadSingle(),position=new Vector3(read.ReadSingle(),read.ReadSingle(),read.ReadSingle())};
                // The record time and livery strings are an optional tail, read only when bytes
                // remain, so blobs without it still load with those fields left unset.
                if(stream.Position<stream.Length){lap.recordSeconds=read.ReadDouble();lap.liveryName=read.ReadString();lap.bodyColor=read.ReadString();lap.accentColor=read.ReadString();}
                // Any bytes left after the optional tail mean the layout does not match, and the
                // blob is rejected.
                if(stream.Position != stream.Length)return null;
                return Valid(lap,owner,track)?lap:null;}
            }catch(Exception exception){Debug.LogWarning("Ghost load skipped: "+exception.GetType().Name);return null;}
        }
        /// <summary>
        /// Writes the exact layout Load reads. Null livery strings are stored as empty, which
        /// CreateModel treats as "use team defaults". The writer is disposed, flushing it, before
        /// stream.ToArray takes the bytes.
        /// </summary>
        public static void Save(string key,GhostLap lap){
            using(var stream=new System.IO.MemoryStream()){using(var write=new System.IO.BinaryWriter(stream,Encoding.UTF8,true)){
                write.Write(0x47483532);write.Write(lap.version);write.Write(lap.owner);write.Write(lap.track);write.Write(lap.team);write.Write(lap.duration);write.Write(lap.poses.Length);
                foreach(var p in lap.poses){write.Write(p.t);write.Write(p.yaw);write.Write(p.position.x);write.Write(p.position.y);write.Write(p.position.z);}
                write.Write(lap.recordSeconds);write.Write(lap.liveryName??"");write.Write(lap.bodyColor??"");write.Write(lap.accentColor??"");}
                PlayerPrefs.SetString(key,Convert.ToBase64String(stream.ToArray()));PlayerPrefs.Save();}
        }
        public void Begin(){
            // Resets all per-race state and drops any ghost model left from an earlier race before
            // anything is loaded.
            ClearModel();samples.Clear();recording=havePrevious=false;previousLap=cursor=0;lapStart=0;lastSample=-1;
            owner=game.accounts!=null&&game.accounts.LoggedIn?game.accounts.User.id:"guest";
            var historic=SingleRaceScores.Load(owner,game.track.Definition.Id,5);HistoricBest=historic.Length>0?historic[0].seconds:0;
            key=Key(owner,game.track.Definition.Id);best=Load(key,owner,game.track.Definition.Id);replay=best;
            // recordSeconds, kept as a double, is preferred over the float duration when it was
            // stored.
            if(best!=null){double complete=best.recordSeconds>0?best.recordSeconds:best.duration;if(HistoricBest<=0||complete<HistoricBest)HistoricBest=complete;}
            BuildTiming();
            // Recording happens only in five-lap races. This first pose at t=0 meets Valid's rule
            // for the first sample and gives Sample a previous pose to compare against.
            previous=new GhostPose{t=0,position=game.Player.position,yaw=game.Player.yaw};havePrevious=true;recording=game.raceLaps==5;
            samples.Add(previous);lastSample=0;
            // The visible ghost is built only when a replay exists, the race is five laps, and the
            // -ghost-off argument is absent.
            if(replay!=null&&recording&&System.Array.IndexOf(Environment.GetCommandLineArgs(),"-ghost-off")<0)CreateModel();
            Debug.Log("GHOST_BEGIN track="+game.track.Definition.Id+" replay="+(replay!=null));
        }
        /// <summary>
        /// Projects each ghost pose onto the track, using the previous index as a search hint, and
        /// adds up the signed deltas between projections. A first projection past half a lap counts
        /// as just behind the line, e.g. 4990 on a 5000 lap starts at -10. A running maximum keeps
        /// the distances non-decreasing, capped at five laps.
        /// </summary>
        void BuildTiming(){timingDistance=null;timingTime=null;if(replay==null)return;
            var poses=replay.poses;timingDistance=new double[poses.Length];timingTime=new float[poses.Length];
            var first=game.track.Project(poses[0].position,-1);int previousIndex=first.index;float previousDistance=first.distance;
            double cumulative=previousDistance>Circuit.Length*.5f?previousDistance-Circuit.Length:previousDistance,last=cumulative;
            for(int i=0;i<poses.Length;i++){
                var c=game.track.Project(poses[i].position,previousIndex);previousIndex=c.index;if(i>0)cumulative+=Circuit.Delta(previousDistance,c.distance);previousDistance=c.distance;
                last=Math.Min(Circuit.Length*5f,Math.Max(last,cumulative));timingDistance[i]=last;timingTime[i]=poses[i].t;
            }timingDistance[poses.Length-1]=Circuit.Length*5f;
        }
        /// <summary>
        /// Binary-searches for the first entry at or beyond the distance, then interpolates
        /// linearly. With distances [0,100,200], times [0,4,9] and distance 150, low becomes 2 and
        /// the result is 4+5*50/100=6.5. It returns NaN when the input is outside the table or the
        /// arrays mismatch.
        /// </summary>
        public static double AtDistance(double[] distances,float[] times,double distance){
            if(distances==null||times==null||distances.Length<2||times.Length!=distances.Length||distance<distances[0]||distance>distances[distances.Length-1])return double.NaN;
            int low=0,high=distances.Length-1;while(low<high){int middle=(low+high)/2;if(distances[middle]<distance)low=middle+1;else high=middle;}
            // A near-zero span comes from flat stretches that the running maximum creates, and
            // returns the later time instead of dividing by it.
            if(low==0)return times[0];double span=distances[low]-distances[low-1];if(span<=.000001)return times[low];
            return times[low-1]+(times[low]-times[low-1])*(distance-distances[low-1])/span;
        }
        /// <summary>
        /// Compares the player's elapsed time with the ghost's time at the same classification
        /// distance, or with the full durations once the player has finished. A positive gap means
        /// the player is behind.
        /// </summary>
        public string GapLabel { get {
            if(replay==null)return "暂无幽灵";if(game.Player.retired)return "已退赛";if(game.raceTime<=0)return "差距计时中";
            double other=game.Player.progress.finished?replay.duration:AtDistance(timingDistance,timingTime,game.Player.ClassificationDistance);
            if(double.IsNaN(other))return "差距计时中";
            return SignedGap((game.Player.progress.finished?game.Player.finishSeconds:game.raceTime)-other);
        }}
        /// <summary>
        /// Gaps under 0.005 s show as +0.00. Otherwise the sign is written explicitly with two
        /// decimals, e.g. -1.234 becomes "-1.23秒".
        /// </summary>
        public static string SignedGap(double delta){return Math.Abs(delta)<.005?"+0.00秒":(delta<0?"-"+(-delta).ToString("F2"):"+"+delta.ToString("F2"))+"秒";}
        void CreateModel(){
            // The team is clamped to 0..7 before it indexes the RaceSetup tables used as livery
            // fallbacks.
            int team=Mathf.Clamp(replay.team,0,7);
            model=FormulaModel.Create(string.IsNullOrEmpty(replay.liveryName)?RaceSetup.Teams[team]:replay.liveryName,
                Art.Hex(string.IsNullOrEmpty(replay.bodyColor)?RaceSetup.Colours[team]:replay.bodyColor),Art.Hex(string.IsNullOrEmpty(replay.accentColor)?RaceSetup.Accents[team]:replay.accentColor),transform).transform;
            model.name="Personal best ghost (non-colliding)";
            // Disabling behaviours, colliders and rigidbody collisions leaves a purely visual
            // model that cannot drive itself or hit anything.
            foreach(var behaviour in model.GetComponentsInChildren<MonoBehaviour>(true))behaviour.enabled=false;
            foreach(var collider in model.GetComponentsInChildren<Collider>(true))collider.enabled=false;
            foreach(var body in model.GetComponentsInChildren<Rigidbody>(true)){body.isKinematic=true;body.detectCollisions=false;}
            foreach(var renderer in model.GetComponentsInChildren<Renderer>(true)){
                var materials=renderer.sharedMaterials;
                // Only Standard-shader materials are changed. Each is cloned, not edited, and
                // switched to alpha blending at 0.48 alpha with no depth writes in the transparent
                // queue. The clones are tracked so ClearModel can destroy them.
                for(int i=0;i<materials.Length;i++){if(materials[i]==null||materials[i].shader.name!="Standard")continue;var clone=new Material(materials[i]);var color=clone.color;color.a=.48f;
                    clone.color=color;clone.SetFloat("_Mode",3);clone.SetInt("_SrcBlend",(int)BlendMode.SrcAlpha);clone.SetInt("_DstBlend",(int)BlendMode.OneMinusSrcAlpha);clone.SetInt("_ZWrite",0);clone.DisableKeyword("_ALPHATEST_ON");clone.EnableKeyword("_ALPHABLEND_ON");clone.DisableKeyword("_ALPHAPREMULTIPLY_ON");clone.renderQueue=3000;ghostMaterials.Add(clone);materials[i]=clone;}
                renderer.sharedMaterials=materials;renderer.shadowCastingMode=ShadowCastingMode.Off;renderer.receiveShadows=false;}
            foreach(var item in model.GetComponentsInChildren<Transform>(true))item.gameObject.layer=0;
            // The model starts hidden; LateUpdate shows it only while the race clock lies inside
            // the replay.
            model.gameObject.SetActive(false);
        }
        void ClearModel(){
            foreach(var old in ghostMaterials)if(old!=null)Destroy(old);ghostMaterials.Clear();
            if(model!=null)Destroy(model.gameObject);
            if(material!=null)Destroy(material);model=null;material=null;
        }
        void OnDestroy(){ClearModel();}
        /// <summary>
        /// Times that do not advance are dropped. When not recording, only previous is kept
        /// current.
        /// </summary>
        public void Sample(double time){
            if(game.cars.Count==0||!havePrevious)return;
            var car=game.Player;var progress=car.progress;var sample=new GhostPose{t=(float)time,position=car.position,yaw=car.yaw};
            if(sample.t<=previous.t)return;
            if(!recording){previous=sample;return;}
            // Retiring ends recording and throws away the lap, so it can never be saved.
            if(car.retired){recording=false;samples.Clear();previous=sample;return;}
            if(progress.finished){
                recording=false;
                // A ghost is saved only for five laps that are all valid, with a positive finish
                // time and more than two samples.
                if(progress.laps==5&&progress.AllValid&&car.finishSeconds>0&&samples.Count>2){
                    float finish=(float)car.finishSeconds;
                    // The finish pose is interpolated between the last two frames at the finish
                    // time, and its time is forced to that value so the last pose matches duration
                    // for Valid.
                    var exact=GhostPose.Mix(previous,sample,finish);exact.t=finish;
                    if(samples[samples.Count-1].t<finish)samples.Add(exact);
                    // Storage is read again rather than trusting best, so the comparison uses
                    // whatever is saved right now.
                    var existing=Load(key,owner,game.track.Definition.Id);
                    if(existing==null||finish<existing.duration){
                        var candidate=new GhostLap{owner=owner,track=game.track.Definition.Id,team=car.teamId,
                            duration=finish,recordSeconds=car.finishSeconds,liveryName=RaceSetup.Teams[car.teamId],bodyColor=RaceSetup.Colours[car.teamId],accentColor=RaceSetup.Accents[car.teamId],
                            poses=samples.ToArray()};
                        if(Valid(candidate,owner,candidate.track)){
                            var clock=System.Diagnostics.Stopwatch.StartNew();
                            Save(key,candidate);best=candidate;
                            game.GetComponent<GhostCloud>()?.RecordReady();
                            Debug.Log("GHOST_RACE5_SAVED seconds="+finish+" samples="+samples.Count+" saveMs="+clock.Elapsed.TotalMilliseconds.ToString("F2"));
                        }
                    }
                }
                samples.Clear();previous=sample;return;
            }
            // Samples are thinned to at least 0.05 s apart, about 20 per second, and capped at
            // 180000.
            if(sample.t-lastSample>=.05f&&samples.Count<180000){samples.Add(sample);lastSample=sample.t;}
            previous=sample;
        }
        void LateUpdate(){
            if(game==null||game.cars.Count==0)return;
            if(game.online!=null&&game.online.Active&&(game.state==RaceState.Racing||game.state==RaceState.Finishing))Sample(game.raceTime);
            if(model==null)return;var c=game.Player;
            // The ghost is shown only in five-lap races, outside the countdown and finished
            // states, while the player is not done.
            bool show=game.state!=RaceState.Countdown&&game.state!=RaceState.Finished&&game.raceLaps==5&&!c.Done;
            float time=game.raceTime;show&=time>=0&&time<=replay.duration;model.gameObject.SetActive(show);if(!show)return;
            // The cursor walks forward or back from its last position, which suits a clock that
            // moves a little each frame. It stops at Length-2 so cursor+1 always indexes a real
            // pose.
            var poses=replay.poses;while(cursor+1<poses.Length-1&&poses[cursor+1].t<time)cursor++;while(cursor>0&&poses[cursor].t>time)cursor--;
            var mixed=GhostPose.Mix(poses[cursor],poses[cursor+1],time);
            model.SetPositionAndRotation(mixed.position,Quaternion.Euler(0,mixed.yaw,0));
        }
    }

    public sealed class PhysicsRevisionCapture : MonoBehaviour {
        public RacingGame game; string folder; RaceHUD hud;
        /// <summary>
        /// The pose folder is the argument after -capture-physics. Old marker files are deleted
        /// first so any outside watcher sees only this run's files.
        /// </summary>
        IEnumerator Start(){
            var args=Environment.GetCommandLineArgs();folder=args[Array.IndexOf(args,"-capture-physics")+1];System.IO.Directory.CreateDirectory(folder);
            foreach(var name in new[]{"road-ready.txt","road-first.txt","runtime.txt","impacts.csv"}){string p=System.IO.Path.Combine(folder,name);if(System.IO.File.Exists(p))System.IO.File.Delete(p);}
            Application.runInBackground=true;game.muted=true;yield return null;
            while(!SplashScreen.isFinished)yield return null;Screen.SetResolution(1600,900,false);yield return new WaitForSecondsRealtime(.6f);
            hud=game.GetComponent<RaceHUD>();hud.ReviewSetupPage(0);game.SelectTrack("monza");yield return Capture("01-desktop-menu.png");
            MobileDrive.ReviewEnabled=true;yield return Capture("02-mobile-menu.png");MobileDrive.ReviewEnabled=false;
            NewRace();Place(140,0,0);game.SetView(1);hud.enabled=false;yield return Capture("03-glass-halo.png");
            // This option captures only the halo view on two more tracks, then quits.
            if(System.Array.IndexOf(args,"-halo-junction-only")>=0){
                foreach(var id in new[]{"spa","monaco"}){
                    game.enabled=true;game.ReturnToMenu();game.setup.trackId=id;game.BeginRace();game.state=RaceState.Racing;game.weather.Reset();game.enabled=false;
                    Place(140,0,0);game.SetView(1);hud.enabled=false;yield return Capture("halo-"+id+".png");
                }Debug.Log("HALO_JUNCTION_CAPTURE_PASS");Application.Quit();yield break;
            }
            // Each steering direction is applied for 40 ticks of 1/60 s before its wheel capture.
            foreach(float command in new float[]{-1,1}){
                var car=game.Player;for(int i=0;i<40;i++){car.CaptureSteering();new DriverInput{steering=command}.Apply(car,1/60f);car.Render(1);car.model.GetComponent<RealismCarDetail>().ApplySteeringPose();}
                yield return Capture(command<0?"04-left-wheel.png":"05-right-wheel.png");
            }
            game.Player.steer=0;game.Player.SyncPresentation();game.Player.Render(1);
            foreach(float kph in new float[]{50f,170f}){
                NewRace();Place(800,0,kph/3.6f);hud.enabled=false;
                // A temporary 14 m barrier is placed across the road 5 m ahead of the car at 800.
                // It is added to the track solids for collision, with a baked mesh kept inactive.
                var track=game.track;var center=track.Point(805,0)+Vector3.up*1.2f;var rotation=track.Rotation(805);
                var size=new Vector3(14,2.4f,.6f);track.solids.AddBox(center,size,rotation,"review impact barrier");
                var held=new GameObject("Review crash barrier");var batch=new MeshBatch();batch.Box(center,size,rotation);batch.Bake("Concrete review barrier",Art.Material("Review concrete",new Color(.36f,.38f,.4f),0,.25f),held.transform,false);held.SetActive(false);
                SetFrontCamera();yield return Capture("06-before-wall-"+(int)kph+".png");
                // 90 manual ticks simulate 1.5 s of driving into the wall. The first 21 are
                // appended to impacts.csv as speed band, time, ground speed and front crush.
                for(int tick=1;tick<=90;tick++){
                    game.Player.Tick(1/60f,tick/60f,-1);game.raceTime=tick/60f;game.Player.Render(1);
                    if(tick<22)System.IO.File.AppendAllText(System.IO.Path.Combine(folder,"impacts.csv"),kph+","+(tick/60f).ToString("F4")+","+game.Player.GroundSpeed.ToString("F5")+","+game.Player.crush.Front.ToString("F5")+"\n");
                }
                SetFrontCamera();yield return Capture("07-after-wall-"+(int)kph+".png");Destroy(held);yield return null;
            }
            NewRace();Place(140,Circuit.HalfWidth+3,0);game.SetView(1);hud.enabled=true;
            // These marker files signal each stage to an outside process. WaitRoad then polls
            // until the off-road multiplier becomes 0.47 and then 0.72.
            System.IO.File.WriteAllText(System.IO.Path.Combine(folder,"road-ready.txt"),"Ready for backend edit");
            yield return WaitRoad(.47f);yield return Capture("08-live-road-47.png");
            System.IO.File.WriteAllText(System.IO.Path.Combine(folder,"road-first.txt"),"First save applied");
            yield return WaitRoad(.72f);yield return Capture("09-live-road-72.png");
            // The HUD display index must equal the performance index scaled by the 0.72 road
            // multiplier, or the run throws.
            if(Mathf.Abs(game.Player.DisplayIndex-game.Player.PerformanceIndex*.72f)>.001f)throw new Exception("Road display index differs from configured multiplier");
            System.IO.File.WriteAllText(System.IO.Path.Combine(folder,"runtime.txt"),"PASS desktop and mobile menu captures, opaque upper Halo, glass central pillar, closed wheels, real low/high wall impacts, two live backend-to-HUD road updates\n");
            Debug.Log("PHYSICS_RUNTIME_PASS");Application.Quit();
        }
        /// <summary>
        /// Polls each frame for up to 45 s of real time, then waits 0.8 s so the change can reach
        /// the HUD before the capture.
        /// </summary>
        IEnumerator WaitRoad(float value){float end=Time.realtimeSinceStartup+45;while(Mathf.Abs(VehiclePhysics.OffRoadMultiplier-value)>.001f){if(Time.realtimeSinceStartup>end)throw new Exception("Live backend update timeout "+value);yield return null;}yield return new WaitForSecondsRealtime(.8f);}
        /// <summary>
        /// The game is enabled only long enough to rebuild a Monza time trial, then disabled so
        /// this script alone advances the car.
        /// </summary>
        void NewRace(){game.enabled=true;game.ReturnToMenu();game.setup.mode=RaceMode.TimeTrial;game.setup.trackId="monza";game.BeginRace();game.state=RaceState.Racing;game.weather.Reset();game.enabled=false;}
        /// <summary>
        /// Puts the player at track distance s and lateral offset lane, moving forward at speed in
        /// m/s. For example, 50 kph becomes 13.9 m/s.
        /// </summary>
        void Place(float s,float lane,float speed){
            var car=game.Player;car.position=game.track.Point(s,lane);var point=game.track.Project(car.position);car.index=point.index;car.distance=point.distance;car.lateral=point.lateral;
            car.surfaceMultiplier=car.OffRoad?VehiclePhysics.OffRoadMultiplier:1;car.yaw=game.track.Rotation(s).eulerAngles.y;car.SetVelocity(car.Forward*speed);
            car.throttle=car.brake=car.steer=0;car.automatic=false;car.progress.Reset(s,3);car.timeline.Reset(s);car.SyncPresentation();car.Render(1);game.SetView(0);
        }
        void SetFrontCamera(){var car=game.Player;var rotation=car.renderRotation;var camera=game.raceCamera;
            camera.cullingMask=PitGuidance.CameraMask(0,false);
            camera.transform.position=car.position+rotation*new Vector3(4.7f,2.4f,6.4f);
            camera.transform.LookAt(car.position+rotation*new Vector3(0,.7f,.1f));camera.fieldOfView=47f;
        }
        /// <summary>
        /// Waits 0.4 s of real time and then the end of the frame, so the screenshot holds a fully
        /// rendered frame.
        /// </summary>
        IEnumerator Capture(string name){yield return new WaitForSecondsRealtime(.4f);yield return new WaitForEndOfFrame();var texture=ScreenCapture.CaptureScreenshotAsTexture();System.IO.File.WriteAllBytes(System.IO.Path.Combine(folder,name),texture.EncodeToPNG());Destroy(texture);}
    }

    public static class PitAccess {
        public const float HalfOpening=4.2f;
        /// <summary>
        /// Each team's gap in the pit barrier lies 13.4 along the track past its pit box.
        /// </summary>
        public static float Gate(int team)=>PitLane.BoxDistance(team)+13.4f;
        /// <summary>
        /// True when s is inside the pit range and closer than HalfOpening-margin to any of the
        /// eight gates. With margin 0, that is 4.2 on each side.
        /// </summary>
        public static bool Opening(float s,float margin=0){if(!PitLane.InRange(s))return false;for(int i=0;i<8;i++)if(Mathf.Abs(Circuit.Delta(Gate(i),s))<HalfOpening-margin)return true;return false;}
        public static Vector3 Point(Circuit track,int team,float offset){return track.Point(Gate(team),PitLane.Barrier+offset)+Vector3.up*.09f;}
        /// <summary>
        /// A target on the same side of the barrier is returned as is. Otherwise it picks the gate
        /// with the smallest combined distance from origin and target. It aims first at a point
        /// radius+0.6 out on the origin side, and within 0.22 of the gate switches to the matching
        /// point on the far side.
        /// </summary>
        public static Vector3 Waypoint(Circuit track,Vector3 from,Vector3 target,float radius){
            var origin=track.Project(from);var aim=track.Project(target);float boundary=PitLane.Barrier;
            bool side=origin.lateral>boundary;if(side==(aim.lateral>boundary))return target;
            int team=0;float nearest=float.MaxValue;
            for(int i=0;i<8;i++){float value=Mathf.Abs(Circuit.Delta(origin.distance,Gate(i)))+Mathf.Abs(Circuit.Delta(aim.distance,Gate(i)));if(value<nearest){nearest=value;team=i;}}
            float lateral=radius+.6f;var approachPoint=Point(track,team,side?lateral:-lateral);
            return Mathf.Abs(Circuit.Delta(origin.distance,Gate(team)))>.22f?approachPoint:Point(track,team,side?-lateral:lateral);
        }
        /// <summary>
        /// A move ending outside the pit range is always clear. A move that crosses the barrier
        /// needs an opening with margin radius+0.15. A move staying on one side is clear if it ends
        /// far enough from the barrier, inside an opening, or farther from it than it started.
        /// </summary>
        public static bool Clear(Circuit track,Vector3 from,Vector3 to,float radius){
            var a=track.Project(from);var b=track.Project(to);if(!PitLane.InRange(b.distance))return true;
            float start=a.lateral-PitLane.Barrier,end=b.lateral-PitLane.Barrier;
            if(start*end<0)return Opening(b.distance,radius+.15f);
            return Mathf.Abs(end)>=radius+.12f||Opening(b.distance,radius+.15f)||(start*end>0&&Mathf.Abs(end)>Mathf.Abs(start)+1e-4f);
        }
    }
}
