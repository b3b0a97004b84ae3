/*
 * Simulates one race car: its driving inputs, position along the circuit, contact, suspension,
 * damage, pit and tyre state, and its copy to and from an online snapshot. Each tick, inputs come
 * from AI or elsewhere, then Tick drains queued contact impulses, integrates speed and yaw,
 * projects onto the track and resolves barriers and solids. Collide then separates cars pairwise,
 * sweeping from motionStart only for cars whose motionTime equals the time passed, so it must run
 * after Tick with the same time value. Impulses queued in contactResponse are applied on the
 * following Tick. Render interpolates between previousPosition and position.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
namespace FentaTra{
public sealed class RaceCar{
 /// <summary>
 /// Velocity splits into speed along Forward plus driftVelocity across it, and ContactVelocity adds
 /// contact impulses that are queued but not yet applied. Collision responses use ContactVelocity
 /// so they do not push twice against impulses already on their way. OffRoad needs both an unpaved
 /// spot and a lateral offset beyond Circuit.HalfWidth.
 /// </summary>
 public readonly Circuit track;public readonly int id,teamId;public string team;public readonly Color color,accent;public const float CollisionRestitution=.08f;public readonly ContactResponse contactResponse=new ContactResponse();public readonly CrushState crush=new CrushState();public Vector3 driftVelocity;public Vector3 Velocity{get{return Forward*speed+driftVelocity;}}public Vector3 ContactVelocity{get{return Velocity+contactResponse.PendingVelocity+Forward*contactResponse.Pending;}}public float GroundSpeed{get{return Velocity.magnitude;}}public bool OffRoad{get{return !PitLane.IsPaved(distance,lateral)&&Mathf.Abs(lateral)>Circuit.HalfWidth;}}
 public Vector3 position;public float yaw,speed,steer,throttle,brake,distance,lateral;public int finalRank,index;public bool automatic;public AITier aiTier;public float aiLane;public AIDriverPace aiDriver;public Transform model;
 public readonly ERSController onlineERS=new ERSController();
 /// <summary>
 /// Splits a flat velocity into its Forward component (speed) and the remainder (drift). Example:
 /// with yaw 0, Forward is (0,0,1), so (3,0,10) gives speed 10 and drift (3,0,0).
 /// </summary>
 public void SetVelocity(Vector3 velocity){velocity.y=0;speed=Vector3.Dot(velocity,Forward);driftVelocity=velocity-Forward*speed;}
 /// <summary>
 /// Both the vector and the scalar parts of the contact queue are released by dt, added to
 /// Velocity, and split back into speed and drift.
 /// </summary>
 public void AdvanceContact(float dt){Vector3 contactStep=contactResponse.StepVector(dt);contactStep+=Forward*contactResponse.Step(dt);SetVelocity(Velocity+contactStep);}
 /// <summary>
 /// Suspension angles are Euler degrees, and the rates are in degrees per second.
 /// </summary>
 float impactPitch,impactRoll,pitchSpeed,rollSpeed;
 /// <summary>
 /// Only motion into the surface counts, taken as the ContactVelocity component along the normal.
 /// Example: an outbound component of 10 queues an impulse of 10.8 against the normal (restitution
 /// 0.08). Damage is dealt only when fresh, and it uses the current Velocity, not pending impulses.
 /// </summary>
 public void WallImpulse(Vector3 normal,float time,bool fresh){float outbound=Mathf.Max(0,Vector3.Dot(ContactVelocity,normal));if(outbound<=0)return;if(fresh)ReceiveImpact(Mathf.Max(0,Vector3.Dot(Velocity,normal)),normal,time);contactResponse.Add(-normal*(1+CollisionRestitution)*outbound);}
 public float crewPenaltyRemaining{get;private set;}public float LastCrewPenalty{get;private set;}public int CrewStrikes{get;private set;}public bool CrewControlsLocked{get{return crewPenaltyRemaining>0;}}
 /// <summary>
 /// Restores contact, drift, crush and crew penalty from a snapshot. The penalty is clamped to 0..8
 /// seconds.
 /// </summary>
 public void ImportContact(OnlineCarState s){crewPenaltyRemaining=Mathf.Clamp(s.crewPenalty,0,8);LastCrewPenalty=s.lastCrewPenalty;CrewStrikes=s.crewStrikes;contactResponse.Restore(s.contactPending,s.contactRemaining);contactResponse.RestoreVector(new Vector3(s.impulseX,0,s.impulseZ));driftVelocity=new Vector3(s.driftX,0,s.driftZ);crush.Front=s.crushFront;crush.Rear=s.crushRear;crush.Left=s.crushLeft;crush.Right=s.crushRight;}
 /// <summary>
 /// Penalties don't add up: the remaining time becomes the larger of the current and new penalty,
 /// while the strike count still rises each call.
 /// </summary>
 public void PenalizeCrewContact(float impact){LastCrewPenalty=CrewContactRules.Penalty(impact);crewPenaltyRemaining=Mathf.Max(crewPenaltyRemaining,LastCrewPenalty);CrewStrikes++;throttle=0;reverseHeld=false;}
 /// <summary>
 /// Returns whether controls were locked when the step began. While locked, brake is held at 1
 /// until the time runs out within this step, and steer eases to centre at 4 per second.
 /// </summary>
 internal bool StepCrewPenalty(float dt){bool locked=CrewControlsLocked;if(locked){crewPenaltyRemaining=Mathf.Max(0,crewPenaltyRemaining-dt);throttle=0;brake=crewPenaltyRemaining>0?1:0;reverseHeld=false;steer=Mathf.MoveTowards(steer,0,dt*4);}return locked;}
 internal void ResetContactState(){contactResponse.Reset();driftVelocity=Vector3.zero;crewPenaltyRemaining=LastCrewPenalty=0;CrewStrikes=0;}
 public float ImpactHeight{get;private set;}
 public float VerticalSpeed{get;private set;}
 /// <summary>
 /// A car counts as airborne when it is more than 0.025 up or still rising faster than 0.35. This
 /// check disables steering and the ground springs.
 /// </summary>
 public bool Airborne{get{return ImpactHeight>0.025f||VerticalSpeed>0.35f;}}
 internal Quaternion SuspensionRotation{get{return Quaternion.Euler(impactPitch,0,impactRoll);}}
 internal void ResetSuspension(){VerticalSpeed=impactPitch=impactRoll=pitchSpeed=rollSpeed=ImpactHeight=0;ResetRailContact();}
 /// <summary>
 /// Lifts the car off a rail and returns the kinetic energy added. slope is 1 for a glancing
 /// contact and 0 head-on, and gate ramps in for closing speed from 12 to 28 and dent from 0 to
 /// 0.4. The new vertical speed is capped at 4.2 and by 6% of work. Example: work 20000 from rest
 /// with Mass 800 gives sqrt(2*20000*0.06/800)=1.73, a gain of 1200. The local normal then kicks
 /// pitch and roll.
 /// </summary>
 internal float AddRailLift(Vector3 normal,float delta,float work,float closing,float dent,float time){float slope=Mathf.Clamp01(1-Mathf.Abs(Vector3.Dot(Forward,normal)));float gate=Mathf.Clamp01((closing-12)/16)*Mathf.Clamp01(dent/.4f);float original=Mathf.Max(0,VerticalSpeed);float target=Mathf.Min(4.2f,original+delta*.45f*slope*gate);target=Mathf.Min(target,Mathf.Sqrt(original*original+2*work*.06f/Mass));if(target<=original)return 0;float gain=.5f*Mass*(target*target-original*original);VerticalSpeed=target;Vector3 local=Quaternion.Inverse(Quaternion.Euler(0,yaw,0))*normal;pitchSpeed-=local.z*(target-original)*7;rollSpeed+=local.x*(target-original)*12;return gain;}
 internal void StepSuspension(float dt){
  // Ballistic flight at g=9.81, where 4.905 is g/2. On landing, height and vertical speed drop to
  // zero and pitch and roll rates are cut to 30%.
  if(ImpactHeight>0||VerticalSpeed>0){ImpactHeight+=VerticalSpeed*dt-4.905f*dt*dt;VerticalSpeed-=9.81f*dt;if(ImpactHeight<=0){ImpactHeight=0;VerticalSpeed=0;pitchSpeed*=.3f;rollSpeed*=.3f;}}
  // On the ground a spring of 100 with damping 15 returns the body to level. In the air there is
  // no spring, only light damping, so the body keeps its tumble.
  float springRate=Airborne?0:100f;float damping=Airborne?2:15;
  pitchSpeed+=(-springRate*impactPitch-damping*pitchSpeed)*dt;rollSpeed+=(-springRate*impactRoll-damping*rollSpeed)*dt;
  // Pitch is clamped to ±18 degrees and roll to ±24.
  impactPitch=Mathf.Clamp(impactPitch+pitchSpeed*dt,-18,18);impactRoll=Mathf.Clamp(impactRoll+rollSpeed*dt,-24,24);
 }
 /// <summary>
 /// Only the latest laps, at most 10, are sent. Example: with 13 laps, indices 3 to 12 are copied.
 /// Some values are taken straight from the car and others from its sub-systems, and ERS adds its
 /// own fields at the end.
 /// </summary>
 public OnlineCarState CaptureOnline(){int count=Math.Min(progress.laps,10);int start=progress.laps-count;double[] durations=new double[count];bool[] valid=new bool[count];Array.Copy(progress.lapDurations,start,durations,0,count);Array.Copy(progress.validLaps,start,valid,0,count);OnlineCarState state=new OnlineCarState{driftX=driftVelocity.x,driftZ=driftVelocity.z,impulseX=contactResponse.PendingVelocity.x,impulseZ=contactResponse.PendingVelocity.z,crushFront=crush.Front,crushRear=crush.Rear,crushLeft=crush.Left,crushRight=crush.Right,crewPenalty=crewPenaltyRemaining,lastCrewPenalty=LastCrewPenalty,crewStrikes=CrewStrikes,contactPending=contactResponse.Pending,contactRemaining=contactResponse.Remaining,id=networkId,inputAck=networkInputAck,x=position.x,y=position.y,z=position.z,yaw=yaw,speed=speed,distance=distance,raceDistance=ClassificationDistance,lateral=lateral,steer=steer,throttle=throttle,brake=brake,index=PerformanceIndex,surface=surfaceMultiplier,laps=progress.laps,nextGate=progress.nextGate,started=progress.started,finished=progress.finished,invalid=progress.CurrentInvalid,lapStarted=progress.lapStartedAt,durations=durations,valid=valid,finish=finishSeconds,rank=networkRank,finishOrder=networkFinishOrder,retireOrder=networkRetireOrder,tyre=(int)tyres.Kind,installation=tyres.Installation,tyreDistance=tyres.DistanceMeters,tyreWear=tyres.WearLoss,brakeLoss=tyres.BrakeLoss,damage=(int)damage.Grade,damageRevision=damage.Revision,damageFactor=damage.Factor,damageLoss=damage.ProgressiveLoss,warningSince=damage.WarningSince,retired=retired,retiredAt=retiredAt,lossWheels=lostWheels,inPit=inPitLane,pitPhase=(int)pit.Phase,pitService=(int)pit.Service,pitSelected=(int)pit.Selected,pitRemaining=pit.Remaining,pitDuration=pit.Duration,stationary=pit.StationarySeconds,impactCount=collisions.Count,impactKph=collisions.LastRelativeKph};onlineERS.CaptureOnline(state);return state;}
 /// <summary>
 /// The previous crush, grade and retired state are kept so visuals update only on change. index is
 /// rebuilt from distance rather than sent, and ERS multiplies by 1 to 2 only when enabled. A
 /// collision is recorded only when the remote impact count rises, using the last reported kph.
 /// Crash visuals start only when the car changes to retired with wheels lost.
 /// </summary>
 public void ApplyOnline(OnlineCarState state){float previousCrushMax=crush.Maximum;DamageGrade previousGrade=damage.Grade;bool previousRetired=retired;ImportContact(state);speed=state.speed;steer=state.steer;throttle=state.throttle;brake=state.brake;distance=state.distance;lateral=state.lateral;index=track.Wrap((int)(distance/track.Step));surfaceMultiplier=state.surface;inPitLane=state.inPit;onlineERS.ApplyOnline(state);ersMultiplier=state.ersEnabled?Mathf.Clamp(state.ersMultiplier,1,2):1;progress.ImportOnline(state);tyres.ImportOnline(state);damage.ImportOnline(state);pit.ImportOnline(state);retired=state.retired;retiredAt=state.retiredAt;retirementDistance=state.raceDistance;lostWheels=state.lossWheels;finishSeconds=state.finish;finishTime=(float)state.finish;finalRank=state.finished?state.rank:0;networkRank=state.rank;networkGap=state.gap;networkFinishOrder=state.finishOrder;networkRetireOrder=state.retireOrder;if(state.impactCount>remoteImpacts){collisions.Record(state.impactKph/3.6f);remoteImpacts=state.impactCount;}if(model!=null){if(previousGrade!=damage.Grade||Mathf.Abs(previousCrushMax-crush.Maximum)>.0001f){if(bodyDamage==null)bodyDamage=new BodyDamageVisuals(model);if(crush.Maximum>0)bodyDamage.ShowCrush(crush);else bodyDamage.Show(damage.Grade,Vector3.right);}}if(model!=null&&!previousRetired&&retired&&lostWheels>0){if(damageVisuals==null)damageVisuals=new CrashVisuals(model,track);damageVisuals.Start(lostWheels,Forward*speed,Vector3.right);}}
 /// <summary>
 /// Snaps to the target on the first call or when more than 25 away, and otherwise blends toward
 /// it. Engine and wheels are stepped from the synced speed, throttle and brake.
 /// </summary>
 public int networkRank,networkFinishOrder,networkRetireOrder,networkInputAck;public string networkId="",networkGap="";int remoteImpacts;public void AnimateOnline(OnlineCarState state,float dt){Vector3 target=new Vector3(state.x,state.y,state.z);if(!smoothReady||Vector3.Distance(smoothPosition,target)>25){smoothPosition=target;smoothYaw=state.yaw;smoothReady=true;}float amount=PresentationMath.Blend(dt,.075f);smoothPosition=Vector3.Lerp(smoothPosition,target,amount);smoothYaw=Mathf.LerpAngle(smoothYaw,state.yaw,amount);position=smoothPosition;yaw=smoothYaw;engineState.Step(speed,throttle,brake,dt);wheelMotion.Step(speed,speed,brake,brake>0&&speed>.15f,dt);wheelVisuals?.Step(wheelMotion,position,BodyRotation(),speed,dt,lostWheels);if(retired)damageVisuals?.Step(dt);}
 public readonly OnlineMotionBuffer onlineMotion=new OnlineMotionBuffer();
 /// <summary>
 /// When the buffer has no sample for time, the last pose is kept, but the visuals still advance.
 /// </summary>
 public void AnimateBuffered(double time,float dt){Vector3 buffered;float bufferedYaw;if(onlineMotion.Sample(time,out buffered,out bufferedYaw)){position=buffered;yaw=bufferedYaw;onlineMotion.Steering(time,out onlineRenderSteer,out onlineRenderAngle);}AnimateOnlineVisuals(dt);}
 public void AnimateOnlineVisuals(float dt){engineState.Step(speed,throttle,brake,dt);wheelMotion.Step(speed,speed,brake,brake>0&&speed>.15f,dt);wheelVisuals?.Step(wheelMotion,position,BodyRotation(),speed,dt,lostWheels);if(retired)damageVisuals?.Step(dt);}
 /// <summary>
 /// After applying the state, the pose is set exactly and the previous pose is reset so
 /// interpolation does not blend from a stale pose. wallContact is cleared so the next solid hit
 /// counts as fresh.
 /// </summary>
 public void RestorePrediction(OnlineCarState state){ApplyOnline(state);position=new Vector3(state.x,state.y,state.z);yaw=state.yaw;previousPosition=position;previousRotation=BodyRotation();wallContact=false;}
 float onlineRenderSteer,onlineRenderAngle;
 public void SetOnlineSteering(float input,float angle){onlineRenderSteer=input;onlineRenderAngle=angle;}
 /// <summary>
 /// Setting previous to current makes Render show the present pose. Steering is then overridden by
 /// the values received online.
 /// </summary>
 public void RenderOnline(){previousPosition=position;previousRotation=BodyRotation();Render();RenderSteer=onlineRenderSteer;RenderSteerDegrees=onlineRenderAngle;wheelVisuals?.Render(wheelMotion,1,RenderSteerDegrees,lostWheels);}
 Vector3 smoothPosition;float smoothYaw;bool smoothReady;
 public int GridSlot{get;private set;}
 public bool eliteAI{get{return aiTier==AITier.SuperProfessional;}}
 /// <summary>
 /// AI-physics cars scale their motion by aiPerformance. Braking scales by its square, and the
 /// steering limit is looked up at speed/MotionScale. Example: with aiPerformance 0.9 at speed 45,
 /// the limit is taken at 50.
 /// </summary>
 public float MotionScale{get{return aiPhysics?aiPerformance:1;}}
 public float BrakingForce{get{return VehiclePhysics.Brakes*MotionScale*MotionScale;}}
 public float SteeringLimit{get{return VehiclePhysics.MaxSteer(speed/MotionScale);}}
 /// <summary>
 /// Grip is mechanical plus v² aero, scaled by tyre grip and by the off-road multiplier. Tick uses
 /// it both to bleed drift and to cap yaw rate.
 /// </summary>
 public float DrivingGrip(float v){return ((aiPhysics?AIConfig.BotMechanicalGrip*MotionScale*MotionScale+v*v*AIConfig.BotAerodynamicGrip:VehiclePhysics.MechanicalGrip+v*v*VehiclePhysics.AerodynamicGrip)*tyres.Grip)*(OffRoad?VehiclePhysics.OffRoadGripMultiplier:1);}
 public readonly TyreSet tyres=new TyreSet();public readonly PitStop pit=new PitStop();public readonly RaceTimeline timeline=new RaceTimeline();public readonly CollisionFeedback collisions=new CollisionFeedback();
 public float aiPace=1f;
 public readonly LapProgress progress=new LapProgress();public float finishTime=-1;public double finishSeconds=-1;
 public float aiPerformance=1;public readonly DamageState damage=new DamageState();
 public readonly AIPitStrategy aiPit=new AIPitStrategy();
 public readonly AILocalPlanner aiNavigation=new AILocalPlanner();
 public readonly WheelMotion wheelMotion=new WheelMotion();
 /// <summary>
 /// For non-AI physics, the base index is tyre index times damage factor minus progressive loss.
 /// ERS multiplies it, and the display value also applies the surface.
 /// </summary>
 public float BasePerformanceIndex{get{return aiPhysics?AIConfig.ReferenceIndex:tyres.Index*damage.Factor-(float)damage.ProgressiveLoss;}}public float PerformanceIndex{get{return BasePerformanceIndex*ersMultiplier;}}public float DisplayIndex{get{return PerformanceIndex*surfaceMultiplier;}}
 public float ersMultiplier=1,retiredAt=-1;
 /// <summary>
 /// A negative performance index clamps top speed to zero.
 /// </summary>
 public float EffectiveMaxSpeed{get{return VehiclePhysics.MaxSpeed*Mathf.Max(0,PerformanceIndex)*MotionScale;}}
 /// <summary>
 /// touching holds ids of cars currently in contact, so Collide deals impact damage only on first
 /// touch.
 /// </summary>
 public bool reverseHeld,inPitLane,aiPhysics;readonly HashSet<int> touching=new HashSet<int>();
 public bool Done{get{return retired||progress.finished;}}public float ClassificationDistance{get{return retired?retirementDistance:progress.RaceDistance(distance);}}
 public WheelVisuals wheelVisuals;public BodyDamageVisuals bodyDamage;
 bool wallContact;public float Mass=800,MaxObservedSpeed,surfaceMultiplier=1;public int wallHits,resets;float stuck;
 public readonly EngineTelemetry engineState=new EngineTelemetry();public bool retired;public float retirementDistance;public int lostWheels;public CrashVisuals damageVisuals;
 /// <summary>
 /// The value -10 makes the first rail touch count as fresh and keeps scrape silent.
 /// </summary>
 float lastRailTouch=-10;
 Vector3 lastRailNormal=Vector3.zero;
 public Vector3 previousPosition,renderPosition;public Quaternion previousRotation,renderRotation;float previousSteerAngle,previousSteerInput;public float RenderSteer{get;private set;}public float RenderSteerDegrees{get;private set;}
 /// <summary>
 /// NaN never equals a time, so Collide does not sweep a car until Tick sets motionTime.
 /// </summary>
 internal float motionTime=float.NaN;internal Vector3 motionStart;
 /// <summary>
 /// Steer in degrees depends on speed through SteeringLimit, so it is captured here as the
 /// interpolation start.
 /// </summary>
 public void CaptureSteering(){previousSteerInput=steer;previousSteerAngle=steer*SteeringLimit;}
 float railScrapePower,railSlideSpeed;
 /// <summary>
 /// teamId defaults to the car number. Only car 0 starts without automatic driving, and every car
 /// starts reset for 3 laps on medium tyres.
 /// </summary>
 public RaceCar(Circuit t,int number,int selectedTeam=-1){track=t;id=number;teamId=selectedTeam<0?number:selectedTeam;team=RaceSetup.Teams[teamId];color=Art.Hex(RaceSetup.Colours[teamId]);accent=Art.Hex(RaceSetup.Accents[teamId]);automatic=id!=0;Reset(3,TyreKind.Medium);}
 /// <summary>
 /// The grid runs two by two, 16 m apart: slots 2 and 3 start 14 m behind the line, 0 and 1 at
 /// 30 m, and slots from 4 on at 46 m and 62 m. Slots are drawn at random, so none is pole by its
 /// number. For example, slot 5 sits at -46 on the right (-2.25).
 /// </summary>
 public void Reset(int raceLaps=3,TyreKind initialTyre=TyreKind.Medium,int gridSlot=-1){ersMultiplier=1;aiNavigation.Reset(id);ResetContactState();ResetSuspension();crush.Reset();wheelMotion.Reset();wheelVisuals?.Reset();tyres.Install(initialTyre);pit.Reset();damage.Reset();collisions.Reset();aiPit.Reset();bodyDamage?.Reset();wallContact=false;touching.Clear();reverseHeld=inPitLane=false;damageVisuals?.Reset();retired=false;retiredAt=-1;retirementDistance=0;lostWheels=0;surfaceMultiplier=1;GridSlot=gridSlot<0?id:Mathf.Clamp(gridSlot,0,RaceSetup.Teams.Length-1);float s=-30+GridSlot/2*16;if(GridSlot>=4)s=-46-(GridSlot-4)/2*16;position=track.Point(s,GridSlot%2==0?2.25f:-2.25f);yaw=Mathf.Atan2(track.Direction(s).x,track.Direction(s).z)*Mathf.Rad2Deg;speed=steer=throttle=brake=0;finishTime=-1;finishSeconds=-1;finalRank=0;TrackProjection projection=track.Project(position,-1,60);index=projection.index;distance=projection.distance;lateral=projection.lateral;progress.Reset(s,raceLaps);timeline.Reset(s);MaxObservedSpeed=0;wallHits=resets=0;stuck=0;engineState.Reset();SyncPresentation();Render();}public Vector3 Forward{get{return Quaternion.Euler(0,yaw,0)*Vector3.forward;}}
 /// <summary>
 /// Finished, pit-locked or penalised cars get zero inputs. The pit strategy and non-Professional
 /// tiers take over completely. Professional cars aim at lane ±1.65 by id parity, looking
 /// 8+0.4*speed ahead (8..44). Steer follows pure pursuit with wheelbase 3.5: a point 2 across and
 /// 20 ahead gives atan(14/404)≈2 degrees, divided by the max steer. Above target+1 the brake rises
 /// by 0.14 per m/s, so 5 over gives 0.7.
 /// </summary>
 public void AI(List<RaceCar> cars,float dt=.0166667f){if(Done||pit.Locked||CrewControlsLocked){throttle=brake=steer=0;reverseHeld=false;return;}if(aiPit.Drive(this,0,progress.targetLaps,cars))return;if(aiTier!=AITier.Professional){EliteDriving.Drive(this,cars,dt);return;}float aiTargetLane=id%2==0?1.65f:-1.65f;float targetSpeed=Mathf.Min(track.TargetSpeed(distance),EffectiveMaxSpeed);EliteDriving.Traffic(this,cars,ref targetSpeed,ref aiTargetLane);aiLane=aiTargetLane;float lookAhead=Mathf.Clamp(8+speed*.4f,8,44);Vector3 local=track.Point(distance+lookAhead,aiTargetLane)-position;Vector3 steerTarget=Quaternion.Inverse(Quaternion.Euler(0,yaw,0))*local;float desired=Mathf.Atan2(2*3.5f*steerTarget.x,Mathf.Max(8,steerTarget.x*steerTarget.x+steerTarget.z*steerTarget.z))*Mathf.Rad2Deg;steer=Mathf.Clamp(desired/VehiclePhysics.MaxSteer(speed),-1,1);throttle=speed<targetSpeed+.2f?1:0;brake=speed>targetSpeed+1?Mathf.Clamp01((speed-targetSpeed)*.14f):0;reverseHeld=brake>0;}
 /// <summary>
 /// Penalty, contact and suspension are stepped before anything returns, so queued impulses are
 /// spent even on early exits. A finished car coasts to rest at 10 per second², aligned with the
 /// track, and still resolves solids. A retired car leaves the pit with zero inputs but keeps
 /// moving below.
 /// </summary>
 public void Tick(float dt,float time,double exactTime=-1,bool deferProgress=false){bool crewLocked=StepCrewPenalty(dt);AdvanceContact(dt);StepSuspension(dt);if(progress.finished&&!retired){previousPosition=motionStart=position;previousRotation=BodyRotation();motionTime=time;speed=Mathf.MoveTowards(speed,0,10*dt);throttle=brake=steer=0;reverseHeld=false;Vector3 direction=track.Direction(distance);yaw=Mathf.Atan2(direction.x,direction.z)*Mathf.Rad2Deg;position+=Forward*speed*dt;Vector3 finishNormal;if(track.solids.Resolve(this,motionStart,out finishNormal))WallImpulse(finishNormal,time,false);RefreshProjection();position.y=track.Point(distance,0).y+.1f+ImpactHeight;wheelMotion.Step(speed,speed,0,false,dt);wheelVisuals?.Step(wheelMotion,position,BodyRotation(),speed,dt,lostWheels);engineState.Step(speed,0,0,dt);return;}if(retired){pit.Leave();reverseHeld=false;throttle=brake=steer=0;damageVisuals?.Step(dt);}previousPosition=position;previousRotation=BodyRotation();
  // A pit-locked car is held still with no drift or queued contact while service ticks. Progress
  // still updates and the presentation is snapped.
  if(pit.Locked){speed=throttle=brake=steer=0;driftVelocity=Vector3.zero;contactResponse.Reset();reverseHeld=false;pit.Tick(PitLane.InBox(teamId,distance,lateral),0,dt,tyres,damage);if(!damage.Repairable){crush.Reset();bodyDamage?.Reset();}if(!deferProgress)UpdateProgress(exactTime<0?time:exactTime);engineState.Step(0,0,0,dt);SyncPresentation();return;}
  previousPosition=position;previousRotation=BodyRotation();
  // The pit strategy can take over the tick and return early, but only on the ground and without a
  // crew lock.
  if(!retired&&!Airborne&&!crewLocked&&aiPit.Step(this,dt,exactTime<0?time:exactTime,deferProgress))return;
  // An automatic car below 2 m/s for more than 4 seconds is recovered, unless it is retired,
  // locked, run by the pit strategy or has no performance.
  if(!retired&&Mathf.Abs(speed)<2&&automatic&&!crewLocked&&!aiPit.Active&&PerformanceIndex>0){stuck+=dt;if(stuck>4){Recover();stuck=0;}}else stuck=0;
  motionStart=position;motionTime=time;ApplySurface();
  float v=Vector3.Dot(Forward*speed,Forward);if(!aiPhysics)tyres.AddBraking(v,reverseHeld,brake>0&&v>.15f,dt);
  // In the air, velocity decays slowly. A retired car slides to rest at 4 per second², or 7
  // off-road. Otherwise speed is integrated, ERS is applied on top, and drift is bled by grip.
  if(Airborne){SetVelocity(Velocity*Mathf.Exp(-.015f*dt));}else if(retired){SetVelocity(Vector3.MoveTowards(Velocity,Vector3.zero,(OffRoad?7:4)*dt));}else{
   speed=crewLocked?Mathf.MoveTowards(speed,0,16*dt):VehiclePhysics.IntegrateSpeed(speed,throttle,brake,dt,OffRoad,PerformanceIndex,MotionScale);
   speed=ERSDrive.Apply(speed,throttle,brake,dt,OffRoad,BasePerformanceIndex,ersMultiplier);
   driftVelocity=Vector3.MoveTowards(driftVelocity,Vector3.zero,DrivingGrip(speed)*dt);
  }
  // Kinematic bicycle model with wheelbase 3.5: yaw rate is speed/3.5·tan(steer). It is capped at
  // grip/|speed| (at least 5 m/s), so lateral acceleration stays within grip. Example: grip 30 at
  // speed 50 limits the yaw rate to 0.6 rad/s.
  float groundSteer=steer*SteeringLimit*Mathf.Deg2Rad;float turn=Airborne?0:speed/3.5f*Mathf.Tan(groundSteer);float limit=DrivingGrip(speed)/Mathf.Max(5,Mathf.Abs(speed));turn=Mathf.Clamp(turn,-limit,limit);yaw+=turn*Mathf.Rad2Deg*dt;position+=Velocity*dt;
  // The projection searches near the previous index. Height follows the track centre plus 0.1 plus
  // the current lift.
  TrackProjection projection=track.Project(position,index,34);index=projection.index;distance=projection.distance;lateral=projection.lateral;position.y=projection.center.y+.1f+ImpactHeight;ApplySurface();
  // Pit-lane membership is decided at the opening by the lateral side of the barrier, is kept
  // through the pit range, and is cleared outside it.
  if(PitLane.Opening(distance))inPitLane=lateral>track.Definition.Barrier;else if(!PitLane.InRange(distance))inPitLane=false;
  // wallHits counts only transitions into contact, not every tick spent against a wall.
  bool hitWall=track.barriers.Resolve(this,time,dt);if(hitWall&&!wallContact)wallHits++;Vector3 solidNormal;
  // Solids are resolved from motionStart, and the projection is refreshed because they may move
  // the car.
  if(track.solids.Resolve(this,motionStart,out solidNormal)){if(!wallContact)wallHits++;WallImpulse(solidNormal,time,!wallContact);hitWall=true;RefreshProjection();}
  wallContact=hitWall;
  // Tyre and damage wear use the displacement that actually happened, after walls and solids moved
  // the car.
  if(!aiPhysics){if(Mathf.Abs(speed)>.0001f||retired){float travelled=Vector3.Distance(motionStart,position);tyres.AddDistance(travelled);damage.AddDistance(travelled);}}
  if(!retired&&!aiPhysics)pit.Tick(inPitLane&&PitLane.InBox(teamId,distance,lateral),speed,dt,tyres,damage);
  MaxObservedSpeed=Mathf.Max(MaxObservedSpeed,speed);
  if(!deferProgress)UpdateProgress(exactTime<0?time:exactTime);
  engineState.Step(speed,throttle,brake,dt);
  wheelMotion.Step(v,speed,brake,brake>0&&v>.15f,dt);
  wheelVisuals?.Step(wheelMotion,position,BodyRotation(),speed,dt,lostWheels);}
 /// <summary>
 /// Places the car on a scripted pit path. Speed is derived from displacement, so a 0.5 step at dt
 /// 1/60 gives 30. Yaw changes only for moves over 0.001.
 /// </summary>
 internal void MoveInServiceLane(float s,float lane,float dt,double exactTime){Vector3 old=position;float oldSpeed=speed;position=track.Point(s,lane);position.y+=.1f;Vector3 move=position-old;if(move.sqrMagnitude>.000001f)yaw=Mathf.Atan2(move.x,move.z)*Mathf.Rad2Deg;TrackProjection projection=track.Project(position,index,34);index=projection.index;distance=projection.distance;lateral=projection.lateral;inPitLane=true;surfaceMultiplier=1;float travelled=move.magnitude;speed=travelled/dt;tyres.AddDistance(travelled);damage.AddDistance(travelled);wheelMotion.Step(oldSpeed,speed,0,false,dt);wheelVisuals?.Step(wheelMotion,position,BodyRotation(),speed,dt,lostWheels);UpdateProgress(exactTime);}
 /// <summary>
 /// Where the pit lane may cross a checkpoint, lateral counts as 0 so the crossing registers. The
 /// finish time is set once, on the first finish report.
 /// </summary>
 internal void UpdateProgress(double exactTime){float progressLateral=PitLane.CanCrossCheckpoint(distance,lateral,inPitLane)?0:lateral;if(!retired&&progress.UpdatePrecise(distance,progressLateral,exactTime)&&finishTime<0){finishTime=progress.lapStart;finishSeconds=progress.lapStartedAt;}}
 void ApplySurface(){surfaceMultiplier=PitLane.IsPaved(distance,lateral)?1:VehiclePhysics.SurfaceMultiplier(lateral);}
 /// <summary>
 /// Impacts above 0.3 m/s crush the body by 0.5·m·v²·(1−e²). Example: 10 m/s at 800 kg gives 39744.
 /// Crush is taken in the body frame. Finished or retired cars take crush only.
 /// </summary>
 public bool ReceiveImpact(float relativeSpeed,Vector3 contactDirection,float time){if(relativeSpeed>.3f){float energy=.5f*Mass*relativeSpeed*relativeSpeed*(1-CollisionRestitution*CollisionRestitution);crush.Add(energy,Quaternion.Inverse(BodyRotation())*contactDirection);if(model!=null&&bodyDamage!=null)bodyDamage.ShowCrush(crush);}if(Done)return false;collisions.Record(relativeSpeed);
  // damage.Apply decides whether this impact changes the damage state. If it does not, nothing
  // more happens.
  if(!damage.Apply(relativeSpeed,time))return false;if(model!=null&&Application.isPlaying){if(bodyDamage==null)bodyDamage=new BodyDamageVisuals(model);bodyDamage.ShowCrush(crush);}Debug.Log("COLLISION_DAMAGE slot="+id+" grade="+damage.Grade+" relativeKph="+(relativeSpeed*3.6f)+" index="+PerformanceIndex);
  // Returns true only when this impact retires the car, which needs a Severe grade. Wheels lost
  // depend on the contact direction in the body frame, and the retirement distance freezes
  // classification.
  if(damage.Grade!=DamageGrade.Severe)return false;retired=true;retiredAt=time;retirementDistance=progress.RaceDistance(distance);lostWheels=CrashRules.WheelsAt(Quaternion.Inverse(BodyRotation())*contactDirection);if(model!=null&&Application.isPlaying){Render();if(damageVisuals==null)damageVisuals=new CrashVisuals(model,track);damageVisuals.Start(lostWheels,Velocity,contactDirection);}steer=throttle=brake=0;Debug.Log("CAR_RETIRED slot="+id+" team="+team+" impact="+(relativeSpeed*3.6f).ToString("F1")+"km/h wheels="+lostWheels+" at="+time);return true;}
 /// <summary>
 /// The pitch follows the track slope under the car, and suspension pitch and roll are applied on
 /// top.
 /// </summary>
 Quaternion BodyRotation(){Vector3 pitchedForward=Forward;pitchedForward.y=track.Direction(distance).y;Quaternion pitch=Quaternion.LookRotation(pitchedForward.normalized,Vector3.up);return pitch*SuspensionRotation;}
 /// <summary>
 /// Collapses interpolation onto the current pose and cancels the sweep marker, used after
 /// teleports so nothing blends across the jump.
 /// </summary>
 public void SyncPresentation(){motionTime=float.NaN;wheelMotion.Stop();wheelVisuals?.Reset();previousPosition=renderPosition=position;previousRotation=renderRotation=BodyRotation();CaptureSteering();RenderSteer=steer;RenderSteerDegrees=previousSteerAngle;}
 internal void RefreshProjection(){TrackProjection projection=track.Project(position,index,34);index=projection.index;distance=projection.distance;lateral=projection.lateral;}
 /// <summary>
 /// The fraction is clamped to 0..1 for rotation and steering, and visuals are skipped when there
 /// is no model.
 /// </summary>
 public void Render(float fraction=1){renderPosition=PresentationMath.Position(previousPosition,position,fraction);renderRotation=Quaternion.Slerp(previousRotation,BodyRotation(),Mathf.Clamp01(fraction));RenderSteer=Mathf.Lerp(previousSteerInput,steer,Mathf.Clamp01(fraction));RenderSteerDegrees=Mathf.Lerp(previousSteerAngle,steer*SteeringLimit,Mathf.Clamp01(fraction));if(model==null)return;model.SetPositionAndRotation(renderPosition,renderRotation);wheelVisuals?.Render(wheelMotion,fraction,RenderSteerDegrees,lostWheels);}
 /// <summary>
 /// Respawns 3 past the last passed gate, wrapped to the lap length, or at -38 before the start, in
 /// lane ±1.5. All contact, suspension and pit state is cleared, and progress is moved rather than
 /// restarted.
 /// </summary>
 public void Recover(){if(Done||pit.Locked||CrewControlsLocked)return;contactResponse.Reset();ResetSuspension();driftVelocity=Vector3.zero;wallContact=false;touching.Clear();surfaceMultiplier=1;inPitLane=false;pit.Leave();reverseHeld=false;float s=progress.started?Mathf.Repeat((progress.nextGate-1)*Circuit.Length/LapProgress.Gates+3,Circuit.Length):-38;position=track.Point(s,id%2==0?1.5f:-1.5f);yaw=Mathf.Atan2(track.Direction(s).x,track.Direction(s).z)*Mathf.Rad2Deg;speed=0;steer=0;TrackProjection projection=track.Project(position,-1,60);index=projection.index;distance=projection.distance;lateral=projection.lateral;progress.Teleport(distance);timeline.Discontinuity();engineState.Reset();SyncPresentation();resets++;}
 /// <summary>
 /// Pairwise car contact, up to 24 passes until no pair moves. A car locked in its pit box gets
 /// inverse mass 0, so the other car takes the whole separation; pairs where both are locked are
 /// skipped. On the first pass, cars moved this tick (motionTime equal to time) are swept from
 /// motionStart so fast cars cannot tunnel through each other. The discrete push adds 0.025 of
 /// extra depth to leave a gap. Impact damage is dealt only when the pair was not already touching,
 /// and a pair stops counting as touching only once the boxes are more than 0.18 apart. The
 /// impactedMask bitmask assumes at most 32 cars.
 /// </summary>
 public static void Collide(List<RaceCar> cars,float time=0){for(int iteration=0;iteration<24;iteration++){bool changed=false;int impactedMask=0;for(int a=0;a<cars.Count;a++)for(int b=a+1;b<cars.Count;b++){RaceCar left=cars[a],right=cars[b];bool leftHome=left.pit.Locked,rightHome=right.pit.Locked;if(leftHome&&rightHome)continue;float inverseMassA=leftHome?0:1/Mathf.Max(1,left.Mass),inverseMassB=rightHome?0:1/Mathf.Max(1,right.Mass),inverseMassSum=inverseMassA+inverseMassB;SolidBox carA=SolidBox.Car(left,left.position),carB=SolidBox.Car(right,right.position);Vector3 normal=Vector3.zero;float penetration=0;bool swept=false;if(iteration==0&&(left.motionTime==time||right.motionTime==time)){Vector3 startLeft=left.motionTime==time?left.motionStart:left.position,startRight=right.motionTime==time?right.motionStart:right.position;Vector3 discreteNormal;float discretePenetration;if(!SolidBox.Overlap(SolidBox.Car(left,startLeft),SolidBox.Car(right,startRight),out discreteNormal,out discretePenetration)&&SolidBox.Sweep(SolidBox.Car(left,startLeft),SolidBox.Car(right,startRight),left.position-startLeft-(right.position-startRight),out float fraction,out normal)){float start=Mathf.Max(0,Vector3.Dot(left.position-startLeft-(right.position-startRight),normal))*(1-fraction)+.001f;if(!leftHome)left.position-=normal*start*inverseMassA/inverseMassSum;if(!rightHome)right.position+=normal*start*inverseMassB/inverseMassSum;swept=changed=true;carA=SolidBox.Car(left,left.position);carB=SolidBox.Car(right,right.position);}}bool discrete=SolidBox.Overlap(carA,carB,out Vector3 currentNormal,out float currentPenetration);if(discrete){normal=currentNormal;penetration=currentPenetration+.025f;if(!leftHome)left.position-=normal*penetration*inverseMassA/inverseMassSum;if(!rightHome)right.position+=normal*penetration*inverseMassB/inverseMassSum;changed=true;}if(swept||discrete){impactedMask|=1<<a|1<<b;float closing=Vector3.Dot(left.ContactVelocity-right.ContactVelocity,normal);if(closing>0){float harmonic=1/inverseMassSum;if(!left.touching.Contains(right.id)){float relative=Mathf.Max(0,Vector3.Dot(left.Velocity-right.Velocity,normal));left.ReceiveImpact(relative*Mathf.Sqrt(harmonic/left.Mass*(rightHome?1:.5f)),normal,time);right.ReceiveImpact(relative*Mathf.Sqrt(harmonic/right.Mass*(leftHome?1:.5f)),-normal,time);}float requiredJ=(1+CollisionRestitution)*closing/inverseMassSum;if(!leftHome)left.contactResponse.Add(-normal*requiredJ*inverseMassA);if(!rightHome)right.contactResponse.Add(normal*requiredJ*inverseMassB);}left.touching.Add(right.id);right.touching.Add(left.id);}else if(!SolidBox.Overlap(carA,carB,out Vector3 ignored,out float ignoredPenetration,.18f)){left.touching.Remove(right.id);right.touching.Remove(left.id);}}for(int i=0;i<cars.Count;i++)if((impactedMask&(1<<i))!=0){RaceCar car=cars[i];Vector3 wallNormal;if(!car.pit.Locked&&car.track.solids.Resolve(car,car.position,out wallNormal))car.WallImpulse(wallNormal,time,false);}if(!changed)break;}foreach(RaceCar car in cars){car.RefreshProjection();car.motionTime=float.NaN;}}
 internal void ResetRailContact(){lastRailTouch=-10;railScrapePower=railSlideSpeed=0;lastRailNormal=Vector3.zero;}
 /// <summary>
 /// A touch is fresh after a gap of more than 0.12 s or when the normal turns so that the dot
 /// product falls below 0.5. Only fresh touches with positive closing deal damage.
 /// </summary>
 internal void TouchRail(Vector3 normal,float closing,float time){bool fresh=time-lastRailTouch>.12f||Vector3.Dot(lastRailNormal,normal)<.5f;lastRailTouch=time;lastRailNormal=normal;if(fresh&&closing>0)ReceiveImpact(closing,normal,time);}
 /// <summary>
 /// Friction work is turned into power by dividing by dt, with a floor of 0.001 on dt.
 /// </summary>
 internal void SetRailScrape(float slideSpeed,float frictionWork,float dt){railSlideSpeed=slideSpeed;railScrapePower=frictionWork/Mathf.Max(.001f,dt);}
 /// <summary>
 /// Silent once the last touch is 0.09 s old or sliding is at most 0.7. Example: power 30000 and
 /// slide 1.5 give 0.72·0.5·0.5=0.18.
 /// </summary>
 public float RailScrapeGain(float time){if(time-lastRailTouch>=.09f||railSlideSpeed<=.7f)return 0;return .72f*Mathf.Sqrt(Mathf.Clamp01(railScrapePower/120000))*Mathf.Clamp01(railSlideSpeed/3);}
 /// <summary>
 /// Pitch rises from 0.72 at rest to 1.45 at a slide of 70 or more.
 /// </summary>
 public float RailScrapePitch{get{return Mathf.Lerp(.72f,1.45f,Mathf.Clamp01(railSlideSpeed/70));}}
}}
