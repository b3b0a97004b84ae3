/*
 * Sets up an offline review mode and capture probes for the racing game, and holds the crash
 * damage rules, per-car damage state and crash effects. ControlReview.Initialize configures local
 * play and attaches probe components chosen by command-line flags. ControlReviewProbe drives
 * menus, layouts, resolutions and synthetic touches while saving screenshots and checks to a
 * folder named after its flag. CornerReviewProbe moves every car along the track and records
 * frame-time and render-counter percentiles. CrashRules turns impact speed into a DamageGrade,
 * DamageState accumulates grades and wear, and CrashVisuals shows detached wheels, fire and smoke.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;
using Debug=UnityEngine.Debug;
using Unity.Profiling;
namespace FentaTra {
public static class ControlReview {
  /// <summary>
  /// The getter returns a constant false, so Initialize returns at its first check and none of its
  /// setup runs as written.
  /// </summary>
  public static bool Enabled { get { return false; } }
  /// <summary>
  /// Replaces online play with a local member account on the settings page, turns championship off,
  /// adds offline per-circuit settings and loads the touch layout stored under metal-review.
  /// Joystick steering with combined throttle is only applied when no saved preference exists, so a
  /// saved choice survives restarts.
  /// </summary>
  public static void Initialize(RacingGame game) {
    if (!Enabled) return;
    game.online.enabled = false;
    game.accounts.User = new AccountUser { id="本地测试", team="", member=true };
    game.accounts.Ready = true;
    game.accounts.Page = PortalPage.Settings;
    game.accounts.Message = "六赛道离线试玩 · 参数后台可按赛道独立调整";
    game.setup.championship = false;
    game.gameObject.AddComponent<OfflineCircuitSettings>().game=game;
    MobileDrive.LoadLayout("metal-review","");
    if(!PlayerPrefs.HasKey("SolteroControls.metal-review")) MobileDrive.SetModes(SteeringControl.Joystick,ThrottleControl.Combined);
    // Tuning is applied only when the resource exists, and the null-conditional also skips Apply
    // if parsing yields null.
    var res=Resources.Load<TextAsset>("ControlReviewTuning"); if(res!=null) JsonUtility.FromJson<TyreTuning>(res.text)?.Apply();
    // Each flag is checked on its own, so several flags on one command line attach several probes
    // to the same game object.
    if(Array.IndexOf(Environment.GetCommandLineArgs(),"-capture-six")>=0) game.gameObject.AddComponent<SixCircuitCapture>().game=game;
    if(Array.IndexOf(Environment.GetCommandLineArgs(),"-capture-physics")>=0) game.gameObject.AddComponent<PhysicsRevisionCapture>().game=game;
    if(Array.IndexOf(Environment.GetCommandLineArgs(),"-capture-controls")>=0) game.gameObject.AddComponent<ControlReviewProbe>().game=game;
    if(Array.IndexOf(Environment.GetCommandLineArgs(),"-capture-revision184")>=0) game.gameObject.AddComponent<Revision184Capture>().game=game;
    if(Array.IndexOf(Environment.GetCommandLineArgs(),"-capture-revision185")>=0) game.gameObject.AddComponent<Revision185Capture>().game=game;
    if(Array.IndexOf(Environment.GetCommandLineArgs(),"-capture-revision185-r2")>=0) game.gameObject.AddComponent<Revision185R2Capture>().game=game;
  }
}
public sealed class ControlReviewProbe : MonoBehaviour {
  public RacingGame game; string output;
  IEnumerator Start() {
    // The output folder is the argument directly after -capture-controls.
    output=Environment.GetCommandLineArgs()[Array.IndexOf(Environment.GetCommandLineArgs(),"-capture-controls")+1];
    Directory.CreateDirectory(output); Application.runInBackground=true; game.muted=true;
    // Waits one frame and then until the splash screen ends before changing resolution or UI.
    yield return null; while(!SplashScreen.isFinished) yield return null;
    if(Application.platform!=RuntimePlatform.Android && MobileDrive.Enabled) throw new Exception("Desktop review must use keyboard input");
    Screen.SetResolution(1600,900,false); yield return new WaitForSecondsRealtime(1f);
    var hud=game.GetComponent<RaceHUD>(); var before=game.track; int meshes=FindObjectsByType<MeshFilter>(FindObjectsSortMode.None).Length;
    // Times 300 selections cycling over the first three catalog tracks. The check below requires
    // the same track object and an unchanged MeshFilter count, so selecting a track must not
    // rebuild the scene.
    var clock=Stopwatch.StartNew(); for(int i=0;i<300;i++) game.SelectTrack(TrackCatalog.All[i%3].Id); clock.Stop();
    if(!ReferenceEquals(game.track,before)||FindObjectsByType<MeshFilter>(FindObjectsSortMode.None).Length!=meshes) throw new Exception("Selection rebuilt world");
    File.WriteAllText(Path.Combine(output,"runtime-checks.txt"),$"300 track selections: {clock.Elapsed.TotalMilliseconds} ms; scene meshes unchanged: {meshes}\n");
    yield return Capture("01-赛站选择.png");
    hud.ReviewSetupPage(1); yield return Capture("02-八支车队名称.png");
    game.accounts.Page=PortalPage.Controls;
    // Captures the controls page once per steering mode, pairing buttons with fixed throttle and
    // joystick with combined throttle; the file name carries the enum's integer value.
    foreach(var steer in new[]{SteeringControl.Buttons,SteeringControl.Joystick}) {
      MobileDrive.ResetLayout(); MobileDrive.SetModes(steer,steer==SteeringControl.Buttons?ThrottleControl.Fixed:ThrottleControl.Combined);
      yield return Capture("03-操作设置-"+(int)steer+".png");
    }
    MobileDrive.ResetLayout(); MobileDrive.SetModes(SteeringControl.Joystick,ThrottleControl.Combined);
    yield return Capture("03-操作设置-油刹一体.png");
    Screen.SetResolution(2000,900,false); yield return new WaitForSecondsRealtime(0.3f); yield return Capture("04-宽屏操作设置.png");
    // Each resize waits 0.4 s of real time so the new window size is in effect before the
    // screenshot.
    foreach(var size in new[]{new Vector2Int(1280,720),new Vector2Int(1920,1080),new Vector2Int(2400,1350),new Vector2Int(2400,1080)}) {
      Screen.SetResolution(size.x,size.y,false); yield return new WaitForSecondsRealtime(0.4f);
      yield return Capture("04-缩放布局-"+size.x+"x"+size.y+".png");
    }
    game.accounts.Page=PortalPage.Settings;
    // For every catalog track the state is forced back to Menu before selecting and starting, and
    // the run throws unless the loaded definition matches and the state is Countdown.
    foreach(var d in TrackCatalog.All) {
      game.state=RaceState.Menu; game.SelectTrack(d.Id); game.BeginRace();
      if(game.track.Definition.Id!=d.Id||game.state!=RaceState.Countdown) throw new Exception("Wrong start track "+d.Id);
      File.AppendAllText(Path.Combine(output,"runtime-checks.txt"),"Started correct circuit: "+d.Id+"\n");
      yield return Capture("05-开始比赛-"+d.Id+".png");
    }
    // With the game component disabled its own updates stop, and Racing is set directly for the
    // keyboard-only capture.
    game.enabled=false; game.state=RaceState.Racing; Screen.SetResolution(1600,900,false);
    yield return new WaitForSecondsRealtime(0.4f); yield return Capture("06-Windows仅键盘.png");
    // Pointer 21 presses the centre of control rect 3 at a 1600x900 reference size, moves 100 px
    // up and then 100 px down with a capture at each, then ends the touch to capture the return to
    // centre.
    MobileDrive.ReviewEnabled=true; MobileDrive.ResetLayout(); MobileDrive.SetModes(SteeringControl.Joystick,ThrottleControl.Combined);
    var slider=MobileDrive.ControlRect(3,1600,900);
    MobileDrive.ProcessPointer(21,TouchPhase.Began,slider.center,1600,900,1);
    MobileDrive.ProcessPointer(21,TouchPhase.Moved,slider.center-Vector2.up*100,1600,900,1);
    yield return Capture("06-一体滑块-油门.png");
    MobileDrive.ProcessPointer(21,TouchPhase.Moved,slider.center+Vector2.up*100,1600,900,1);
    yield return Capture("06-一体滑块-刹车.png");
    MobileDrive.ProcessPointer(21,TouchPhase.Ended,slider.center,1600,900,1);
    yield return Capture("06-一体滑块-松手回中.png");
    Screen.SetResolution(2400,1350,false); yield return new WaitForSecondsRealtime(0.4f); yield return Capture("07-安卓缩放比赛.png");
    // Pointer 22 presses control 0's centre and moves right by that rect's full JoystickTravel;
    // coordinates stay at the 1600x900 reference even though the window is now 2400x1350.
    var steering=MobileDrive.ControlRect(0,1600,900); MobileDrive.ProcessPointer(22,TouchPhase.Began,steering.center,1600,900,1);
    MobileDrive.ProcessPointer(22,TouchPhase.Moved,steering.center+Vector2.right*MobileDrive.JoystickTravel(steering),1600,900,1);
    yield return Capture("07-安卓方形摇杆右移.png");
    // Clears touch state and review mode before logging the pass marker and quitting.
    MobileDrive.Reset(); MobileDrive.ReviewEnabled=false; Debug.Log("CONTROL_RUNTIME_PASS"); Application.Quit();
  }
  /// <summary>
  /// Waits 0.35 s and then for end of frame so the frame is fully rendered, writes it as PNG into
  /// the output folder and destroys the texture.
  /// </summary>
  IEnumerator Capture(string file) {
    yield return new WaitForSecondsRealtime(0.35f); yield return new WaitForEndOfFrame();
    var shot=ScreenCapture.CaptureScreenshotAsTexture(); File.WriteAllBytes(Path.Combine(output,file),shot.EncodeToPNG()); UnityEngine.Object.Destroy(shot);
  }
}
/// <summary>
/// An execution order of 300 runs this after scripts with lower order values, so the car and camera
/// poses set in LateUpdate come after theirs.
/// </summary>
[DefaultExecutionOrder(300)]
public sealed class CornerReviewProbe : MonoBehaviour {
  public RacingGame game;
  /// <summary>
  /// began is the real-time start of sampling; running gates LateUpdate until Start finishes and
  /// stops it once the summary is written.
  /// </summary>
  string output; double began; bool running;
  ProfilerRecorder triangles,batches;
  /// <summary>
  /// Parallel lists of per-frame samples, pre-sized for 4000 entries.
  /// </summary>
  readonly List<float> frames=new List<float>(4000),tris=new List<float>(4000),batchCounts=new List<float>(4000);
  readonly StableCameraRig cameraRig=new StableCameraRig();
  /// <summary>
  /// Starts a competitive Silverstone race, forces Racing and disables the game component so only
  /// this probe moves the cars; two frames pass before the profiler recorders start.
  /// </summary>
  IEnumerator Start(){
    var cmd=Environment.GetCommandLineArgs();
    output=cmd[Array.IndexOf(cmd,"-corner-profile")+1];
    Directory.CreateDirectory(output);
    game.muted=true; Application.runInBackground=true;
    while(!SplashScreen.isFinished) yield return null;
    game.SelectTrack("silverstone");
    game.setup.mode=RaceMode.Competitive; game.BeginRace(); game.state=RaceState.Racing;
    game.enabled=false; game.weather.Reset(); Screen.SetResolution(1280,720,false);
    yield return null; yield return null;
    triangles=ProfilerRecorder.StartNew(ProfilerCategory.Render,"Triangles Count",1);
    batches=ProfilerRecorder.StartNew(ProfilerCategory.Render,"Batches Count",1);
    began=Time.realtimeSinceStartupAsDouble; running=true;
  }
  /// <summary>
  /// Each car sits at t*150 m minus 12 m per car id, so at t=2 s car 0 is at 300 m and car 3 at 264
  /// m. Point and Rotation get the raw distance, while the stored lap distance is wrapped by
  /// Circuit.Length.
  /// </summary>
  void LateUpdate(){
    if(!running)return;
    float t=(float)(Time.realtimeSinceStartupAsDouble-began);
    float distance=t*150;
    game.raceTime=t;
    foreach(var car in game.cars){
      float d=distance-car.id*12;
      car.position=game.track.Point(d)+Vector3.up*.1f;
      car.distance=Mathf.Repeat(d,Circuit.Length);
      car.yaw=game.track.Rotation(d).eulerAngles.y;
      car.speed=45;
      car.SyncPresentation();
      car.Render(1);
    }
    Vector3 cameraPosition;Quaternion cameraRotation;float fov;
    // The camera follows the player's render pose through a rig owned by this probe, so it does
    // not depend on the disabled game's own camera update.
    cameraRig.Evaluate(game.Player.renderPosition,game.Player.renderRotation,0,false,Time.unscaledDeltaTime,out cameraPosition,out cameraRotation,out fov);
    game.raceCamera.transform.SetPositionAndRotation(cameraPosition,cameraRotation);
    game.raceCamera.fieldOfView=fov;
    // The first 4 s are skipped as warm-up; after 38 s the summary is written, sampling stops, a
    // screenshot is requested and Finish quits 0.5 s later so the capture can be written.
    if(t>4f){
      frames.Add(Time.unscaledDeltaTime*1000f);
      tris.Add((float)triangles.LastValue);
      batchCounts.Add((float)batches.LastValue);
    }
    if(t>38){
      string summary=$"RENDER_ONLY Silverstone 1280x720; desktop, not Android; samples={frames.Count}\nframe_ms p50={P(frames,.5f)} p95={P(frames,.95f)} p99={P(frames,.99f)}\ntriangles p50={P(tris,.5f)} p95={P(tris,.95f)}\nbatches p50={P(batchCounts,.5f)} p95={P(batchCounts,.95f)}\n";
      File.WriteAllText(Path.Combine(output,"summary.txt"),summary);
      Debug.Log(summary);
      running=false;ScreenCapture.CaptureScreenshot(Path.Combine(output,"silverstone.png"));
      StartCoroutine(Finish());
    }
  }
  IEnumerator Finish(){yield return new WaitForSecondsRealtime(.5f);Application.Quit();}
  /// <summary>
  /// Nearest-rank percentile on a sorted copy: with 100 samples and at=.95, index 99*.95=94.05
  /// truncates to 94. An empty list returns -1.
  /// </summary>
  static float P(List<float>list,float at){var a=list.ToArray();Array.Sort(a);return a.Length==0?-1:a[(int)((a.Length-1)*at)];}
  /// <summary>
  /// Recorders started in Start are disposed with the component.
  /// </summary>
  void OnDestroy(){triangles.Dispose();batches.Dispose();}
}
/// <summary>
/// Impact thresholds in km/h: light from 160, medium from 190, severe from 230. The parallel arrays
/// hold light values at index 0 and medium at index 1; severe has no entries.
/// </summary>
public static class CrashRules {
  public static float SevereKph=230;
  public static readonly float[] ThresholdKph={160,190};
  public static readonly float[] RetainedFactor={.95f,.85f};
  public static readonly float[] RepairTime={1.8f,2.5f};
  public static readonly float[] ExtraWearPerLap={0,.32f};
  public static float LightKph{get{return ThresholdKph[0];}}
  public static float MediumKph{get{return ThresholdKph[1];}}
  public static float LightFactor{get{return RetainedFactor[0];}}
  public static float MediumFactor{get{return RetainedFactor[1];}}
  public static float LightRepairSeconds{get{return RepairTime[0];}}
  public static float MediumRepairSeconds{get{return RepairTime[1];}}
  public static float LightWearPerLap{get{return ExtraWearPerLap[0];}}
  public static float MediumWearPerLap{get{return ExtraWearPerLap[1];}}
  /// <summary>
  /// Light adds 0 wear per lap, medium .32, and any other grade 0.
  /// </summary>
  public static float WearPerLap(DamageGrade grade){
    if(grade==DamageGrade.Light) return LightWearPerLap;
    return grade==DamageGrade.Medium?MediumWearPerLap:0;
  }
  /// <summary>
  /// Converts m/s to km/h and tests from severe downward, with a .0001 tolerance so a value that
  /// lands on a threshold after float conversion still counts. For example 50 m/s is 180 km/h,
  /// giving Light, and 55 m/s is 198 km/h, giving Medium.
  /// </summary>
  public static DamageGrade Grade(float relativeMps) {
    float kph=relativeMps*3.6f;
    if(kph>=SevereKph-.0001f) return DamageGrade.Severe;
    if(kph>=MediumKph-.0001f) return DamageGrade.Medium;
    return kph>=LightKph-.0001f?DamageGrade.Light:DamageGrade.None;
  }
  /// <summary>
  /// Indexes four labels by the grade's integer value, so only values 0 to 3 are valid.
  /// </summary>
  public static string Label(DamageGrade grade){return new[]{"车身完好","轻度损坏","中度损坏","重度损坏"}[(int)grade];}
  /// <summary>
  /// Light takes 1.8 s and medium 2.5 s; other grades return 0.
  /// </summary>
  public static float RepairSeconds(DamageGrade grade){
    if(grade==DamageGrade.Light) return LightRepairSeconds;
    return grade==DamageGrade.Medium?MediumRepairSeconds:0;
  }
  /// <summary>
  /// Returns a wheel bitmask: bits 0-1 for contacts at z&gt;=0, bits 2-3 behind, with the higher
  /// bit of a pair for x&gt;0. A contact within .25 of the centre line sets both bits of its axle.
  /// For (0.4,0,-1) the axle offset is 2 and x&gt;0, giving 1&lt;&lt;3=8; (0.1,0,1) gives 3.
  /// </summary>
  public static int WheelsAt(Vector3 localContact){
    int axle=localContact.z>=0?0:2;
    if(Mathf.Abs(localContact.x)>=.25f) return 1<<(axle+(localContact.x>0?1:0));
    return 3<<axle;
  }
}
/// <summary>
/// Per-car damage record. Apply, Repair and Reset each increment Revision, and ImportOnline sets it
/// directly from a snapshot.
/// </summary>
public sealed class DamageState {
  public DamageGrade Grade{get;private set;}
  public double ProgressiveLoss{get;private set;}
  public int Revision{get;private set;}
  public int Hits{get;private set;}
  public float Factor{get;private set;}=1;
  public float LastRelativeKph{get;private set;}
  public DamageGrade LastImpactGrade{get;private set;}
  public float WarningSince{get;private set;}

  public bool Repairable{get{return Grade==DamageGrade.Light||Grade==DamageGrade.Medium;}}

  /// <summary>
  /// Overwrites grade, revision, factor, loss and warning time from a network snapshot; Hits and
  /// the last-impact fields keep their local values.
  /// </summary>
  internal void ImportOnline(OnlineCarState s){
    Grade=(DamageGrade)s.damage;
    Revision=s.damageRevision;
    Factor=s.damageFactor;
    ProgressiveLoss=s.damageLoss;
    WarningSince=s.warningSince;
  }

  /// <summary>
  /// Only light or medium damage accrues wear, scaled by the fraction of a lap driven: medium over
  /// half a lap adds .32*0.5=.16, and light adds 0.
  /// </summary>
  public void AddDistance(float meters){
    if(Repairable && meters>0) ProgressiveLoss+=CrashRules.WearPerLap(Grade)*((double)meters/Circuit.Length);
  }

  /// <summary>
  /// Returns false for impacts below the light threshold and for any hit once severe. Each accepted
  /// hit multiplies Factor and ProgressiveLoss by its own grade's retained fraction, so two medium
  /// hits leave .85*.85=.7225 and a severe hit gives 0. Grade only rises, so a light hit after a
  /// medium one keeps Medium, and WarningSince is set only when a medium hit arrives below Medium.
  /// </summary>
  public bool Apply(float relativeMps,float time=0){
    var grade=CrashRules.Grade(relativeMps);
    if(grade==DamageGrade.None || Grade==DamageGrade.Severe) return false;
    LastRelativeKph=relativeMps*3.6f;
    LastImpactGrade=grade;
    Hits++;
    Revision++;
    if(grade==DamageGrade.Medium && Grade<DamageGrade.Medium) WarningSince=time;
    float retained=grade==DamageGrade.Medium?CrashRules.MediumFactor:grade==DamageGrade.Light?CrashRules.LightFactor:0;
    Factor*=retained;
    ProgressiveLoss*=retained;
    if(grade>Grade) Grade=grade;
    return true;
  }

  /// <summary>
  /// Only light or medium damage can be repaired; it restores full factor and clears loss and
  /// warning but keeps Hits and the last-impact data.
  /// </summary>
  public void Repair(){
    if(!Repairable)return;
    Grade=DamageGrade.None;
    WarningSince=0;
    Factor=1;
    ProgressiveLoss=0;
    Revision++;
  }
  /// <summary>
  /// Clears the hit count and grade together, and still advances Revision.
  /// </summary>
  public void Reset(){Grade=DamageGrade.None;WarningSince=0;Factor=1;ProgressiveLoss=0;Hits=0;LastRelativeKph=0;Revision++;}
}
/// <summary>
/// Crash effects for one car model: Start detaches wheels and spawns fire and smoke, Step advances
/// everything by a caller-given dt, and Reset restores the wheels and destroys what Start created.
/// </summary>
public sealed class CrashVisuals {
  /// <summary>
  /// Keeps the wheel's original local pose for Reset, plus flight velocity, spin in degrees per
  /// second, ground radius and the last projected track index as a search hint (-1 before the
  /// first).
  /// </summary>
  sealed class LooseWheel{public Transform transform;public Vector3 localPosition;public Quaternion localRotation;public Vector3 velocity,spin;public float radius=WheelMotion.Radius;public int trackHint=-1;}
  readonly Transform car;
  readonly Circuit circuit;
  readonly List<LooseWheel>wheels=new List<LooseWheel>();
  readonly List<ParticleSystem>emitters=new List<ParticleSystem>();
  GameObject effects;Light fireLight;float age;
  public int DetachedCount{get{return wheels.Count;}}
  public int ActiveParticles{get{int count=0;foreach(var p in emitters) if(p!=null)count+=p.particleCount;return count;}}
  public CrashVisuals(Transform model,Circuit track){car=model;circuit=track;}

  /// <summary>
  /// Clears any earlier crash first. Wheels whose bit is set in the mask, as built by
  /// CrashRules.WheelsAt, and found by name move to a new effects object beside the car, keeping
  /// their world pose. Each launches with 24% of the incident velocity, 6 m/s outward, 2 m/s to a
  /// side chosen by index parity and 5 m/s upward plus .45 per index.
  /// </summary>
  public void Start(int mask,Vector3 incidentVelocity,Vector3 outward){
    Reset();age=0;
    effects=new GameObject("Crash debris and engine fire");effects.transform.SetParent(car.parent,false);
    for(int i=0;i<4;i++) if((mask&(1<<i))!=0){
      var wheel=car.Find(FormulaModel.WheelNames[i]);if(wheel==null)continue;
      var loose=new LooseWheel{transform=wheel,localPosition=wheel.localPosition,localRotation=wheel.localRotation,
        velocity=incidentVelocity*.24f+outward.normalized*6+car.right*(i%2==0?-2:2)+Vector3.up*(5+i*.45f),
        spin=new Vector3(340+60*i,110,230-35*i)};
      wheel.SetParent(effects.transform,true);wheels.Add(loose);
    }
    Emitter("Flames",false);Emitter("Black smoke",true);
    var glow=new GameObject("Fire glow");glow.transform.SetParent(car,false);glow.transform.localPosition=new Vector3(0,1,-.9f);
    fireLight=glow.AddComponent<Light>();fireLight.type=LightType.Point;fireLight.color=new Color(1,.21f,.025f);
    fireLight.range=7;fireLight.intensity=2;fireLight.shadows=LightShadows.None;
  }

  /// <summary>
  /// Builds a looping world-space particle system at the car's rear; smoke and flames differ in
  /// count, lifetime, speed, size, colour and growth. Play followed by Pause keeps it from
  /// advancing on its own, so Step drives it through Simulate.
  /// </summary>
  void Emitter(string name,bool smoke){
    var node=new GameObject(name);node.transform.SetParent(car,false);
    node.transform.localPosition=new Vector3(0,.78f,-.92f);node.transform.localRotation=Quaternion.Euler(-90,0,0);
    var p=node.AddComponent<ParticleSystem>();p.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear);
    var main=p.main;main.playOnAwake=false;main.loop=true;main.duration=3;main.simulationSpace=ParticleSystemSimulationSpace.World;
    main.maxParticles=smoke?140:180;
    main.startLifetime=new ParticleSystem.MinMaxCurve(smoke?2.5f:.35f,smoke?4.2f:.8f);
    main.startSpeed=new ParticleSystem.MinMaxCurve(smoke?1.1f:1.8f,smoke?2.1f:3.4f);
    main.startSize=new ParticleSystem.MinMaxCurve(smoke?.65f:.22f,smoke?1.3f:.55f);
    main.startRotation=new ParticleSystem.MinMaxCurve(0,6.28f);main.gravityModifier=smoke?-.045f:-.1f;
    var e=p.emission;e.rateOverTime=smoke?26:95;
    var shape=p.shape;shape.enabled=true;shape.shapeType=ParticleSystemShapeType.Box;
    shape.scale=new Vector3(.95f,1.05f,.04f);
    var color=p.colorOverLifetime;color.enabled=true;
    var gradient=new Gradient();gradient.SetKeys(
      smoke?new[]{new GradientColorKey(new Color(.1f,.11f,.12f),0),new GradientColorKey(new Color(.22f,.23f,.25f),1)}:
      new[]{new GradientColorKey(new Color(1,1,.35f),0),new GradientColorKey(new Color(1,.29f,.015f),.36f),new GradientColorKey(new Color(.7f,.025f,0),1)},
      new[]{new GradientAlphaKey(0,0),new GradientAlphaKey(smoke?.7f:1,.12f),new GradientAlphaKey(0,1)});
    color.color=gradient;
    var size=p.sizeOverLifetime;size.enabled=true;
    size.size=new ParticleSystem.MinMaxCurve(1,AnimationCurve.Linear(0,smoke?.6f:1,1,smoke?2.4f:.16f));
    var renderer=p.GetComponent<ParticleSystemRenderer>();renderer.renderMode=ParticleSystemRenderMode.Billboard;
    renderer.shadowCastingMode=ShadowCastingMode.Off;renderer.receiveShadows=false;
    // Each emitter gets its own material instance, so setting its blend mode leaves the loaded
    // resource untouched; Reset destroys these instances.
    var material=new Material(Resources.Load<Material>("CrashParticle"));
    // Smoke is alpha blended and the flames are additive.
    material.SetFloat("_DstBlend",smoke?(float)BlendMode.OneMinusSrcAlpha:(float)BlendMode.One);renderer.sharedMaterial=material;
    p.Play();p.Pause();emitters.Add(p);
  }

  /// <summary>
  /// Integrates each loose wheel under gravity, projects it onto the circuit using the last index
  /// as a hint, and clamps it at track centre height plus its radius. On contact vertical speed
  /// bounces back at 38%, horizontal speed keeps 82% and spin 85%, and a rebound under .45 m/s is
  /// zeroed so wheels come to rest.
  /// </summary>
  public void Step(float dt){
    age+=dt;
    foreach(var loose in wheels){
      if(loose.transform==null)continue;
      loose.velocity+=Vector3.down*9.81f*dt;
      loose.transform.position+=loose.velocity*dt;
      loose.transform.Rotate(loose.spin*dt,Space.World);
      var surface=circuit.Project(loose.transform.position,loose.trackHint,60);loose.trackHint=surface.index;
      float floor=surface.center.y+loose.radius;
      if(loose.transform.position.y<floor){
        var pos=loose.transform.position;pos.y=floor;loose.transform.position=pos;
        loose.velocity.y=Mathf.Abs(loose.velocity.y)*.38f;loose.velocity.x*=.82f;loose.velocity.z*=.82f;loose.spin*=.85f;
        if(loose.velocity.y<.45f)loose.velocity.y=0;
      }
    }
    // Advances each paused emitter by dt without restarting it, using fixed time steps.
    foreach(var p in emitters) if(p!=null)p.Simulate(dt,false,false,true);
    // Two sines make the fire flicker, keeping intensity between about 1.41 and 2.99.
    if(fireLight!=null)fireLight.intensity=2.2f+.55f*Mathf.Sin(age*23)+.24f*Mathf.Sin(age*39);
  }

  /// <summary>
  /// Uses deferred Destroy in play mode and DestroyImmediate outside it.
  /// </summary>
  static void Remove(UnityEngine.Object value){
    if(value==null)return;
    if(Application.isPlaying)UnityEngine.Object.Destroy(value);else UnityEngine.Object.DestroyImmediate(value);
  }

  /// <summary>
  /// Wheels return under the car with their saved local pose before material instances, emitters,
  /// the light and the effects root are destroyed. A second call finds empty lists and null fields
  /// and does nothing more.
  /// </summary>
  public void Reset(){
    foreach(var loose in wheels)if(loose.transform!=null){
      loose.transform.SetParent(car,false);loose.transform.localPosition=loose.localPosition;loose.transform.localRotation=loose.localRotation;
    }
    wheels.Clear();
    foreach(var p in emitters)if(p!=null){
      Remove(p.GetComponent<ParticleSystemRenderer>().sharedMaterial);Remove(p.gameObject);
    }
    emitters.Clear();if(fireLight!=null)Remove(fireLight.gameObject);
    Remove(effects);effects=null;fireLight=null;
  }
}
}
