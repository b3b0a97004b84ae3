/*
 * Plays per-car crash audio. Each Refresh maps eight channel slots onto the game's cars, where
 * each slot holds five 2D sources: an impact one-shot, debris, a fire loop, an alarm and a scrape
 * loop. It drains each car's pending collisions into impact one-shots and mixes volume and pan
 * from the car's distance to the human players. Refresh calls Initialize lazily, so sources exist
 * before first use. In verification mode, Update toggles mute and pause through Refresh and then
 * restores them. CrushState separately accumulates directional crush amounts from impact energy.
 */
using System;
using UnityEngine;

namespace FentaTra
{
    public sealed class CrashSound:MonoBehaviour
    {
        /// <summary>
        /// Per-slot state: hits is the collision count last seen, triggered makes debris and fire
        /// start only once, and alarmCycle is the last warning cycle played, with -1 meaning none.
        /// </summary>
        private sealed class Channel
        {
            public RaceCar car; public int hits; public bool triggered;
            public AudioSource impact, debris, fire, alarm, scrape;
            public float scrapeGain;
            public int alarmCycle=-1;
        }
        public RacingGame game; private readonly Channel[] channels=new Channel[8]; private readonly AudioClip[] impactClips=new AudioClip[4];
        public int TriggerCount{get;private set;} public int NonDamagingImpacts{get;private set;}
        public int LightImpacts{get;private set;}
        public int MediumImpacts{get;private set;}
        public int AlarmCount{get;private set;} private bool paused;
        public bool RuntimeVerified{get;private set;}
        public int PlayingFires { get { int n=0; foreach(var c in channels) if(c!=null&&c.fire.isPlaying)n++; return n; } }
        public int PlayingImpacts { get { int n=0; foreach(var c in channels) if(c!=null&&c.impact.isPlaying)n++; return n; } }
        public int PlayingDebris { get { int n=0; foreach(var c in channels) if(c!=null&&c.debris.isPlaying)n++; return n; } }
        public int PlayingAlarms { get { int n=0; foreach(var c in channels) if(c!=null&&c.alarm.isPlaying)n++; return n; } }
        public int PlayingScrapes { get { int n=0; foreach(var c in channels) if(c!=null&&c.scrape.isPlaying)n++; return n; } }
        public float ScrapeVolume(int slot)=>channels[slot]==null?0f:channels[slot].scrape.volume;
        public float FireVolume(int slot)=>channels[slot]==null?0f:channels[slot].fire.volume;
        /// <summary>
        /// Falloff with a 22 m half point: at 22 m the gain is 1/(1+1)=0.5, and at 44 m it is
        /// 1/(1+4)=0.2.
        /// </summary>
        public static float DistanceGain(float meters)=>1f/(1f+Mathf.Pow(meters/22f,2));
        public static string ImpactClip(DamageGrade grade)=>grade==DamageGrade.Medium?"CrashMedium":grade==DamageGrade.Light?"CrashLight":grade==DamageGrade.None?"CrashTap":"CrashImpact";
        /// <summary>
        /// Any grade other than None, Light or Medium gets the full 1, so the result spans 0.64 to
        /// 2.
        /// </summary>
        public static float ImpactVolume(DamageGrade grade)=>2f*(grade==DamageGrade.None?0.32f:grade==DamageGrade.Light?0.68f:grade==DamageGrade.Medium?0.94f:1f);
        /// <summary>
        /// Saturating curve of normal speed in m/s: 24 m/s gives 2*(1-e^-1)≈1.26, and negative
        /// input clamps to 0. Refresh uses this overload, converting relativeKph with /3.6.
        /// </summary>
        public static float ImpactVolume(float normalMps)=>2f*(1f-Mathf.Exp(-Mathf.Max(0f,normalMps)/24f));
        /// <summary>
        /// Sources start silent because Refresh sets the volume each frame. Loops get priority 90
        /// and one-shots 25, which in Unity means impacts win over loops when voices run short.
        /// </summary>
        AudioSource Source(string name,string asset,bool loop){
            var go=new GameObject(name); go.transform.SetParent(transform,false);
            var a=go.AddComponent<AudioSource>(); a.clip=Resources.Load<AudioClip>(asset); a.clip?.LoadAudioData();
            a.loop=loop; a.playOnAwake=false; a.spatialBlend=0; a.volume=0; a.priority=loop?90:25; return a;
        }
        public void Initialize(){
            // A non-null first slot means setup already ran, so repeated calls are harmless.
            if(channels[0]!=null)return;
            // impactClips is indexed by casting grades 0..3, and Refresh indexes it with
            // (int)impact.grade, so grades must stay in that range.
            for(int g=0;g<4;g++){impactClips[g]=Resources.Load<AudioClip>(ImpactClip((DamageGrade)g));impactClips[g]?.LoadAudioData();}
            for(int i=0;i<channels.Length;i++)channels[i]=new Channel{impact=Source("Car "+i+" impact","CrashImpact",false),debris=Source("Car "+i+" loose wheels","WheelDebris",false),fire=Source("Car "+i+" engine fire","FireLoop",true),alarm=Source("Car "+i+" damage warning","DamageAlarm",false),scrape=Source("Car "+i+" guardrail scrape","GuardrailScrape",true)};
        }
        /// <summary>
        /// Resets playback and per-slot flags but leaves car and hits for the caller to set.
        /// </summary>
        void Stop(Channel c){c.impact.Stop();c.debris.Stop();c.fire.Stop();c.alarm.Stop();c.scrape.Stop();c.scrapeGain=0f;c.scrape.volume=0f;c.triggered=false;c.alarmCycle=-1;}
        public void Refresh(){
            if(game==null)return; Initialize(); bool pausedNow=game.state==RaceState.Paused;
            bool live=(game.state==RaceState.Racing||game.state==RaceState.Finishing)||pausedNow;
            for(int i=0;i<channels.Length;i++){var c=channels[i]; var car=i<game.cars.Count?game.cars[i]:null;
                // When a slot now points at a different car, or none, the old car's sounds stop
                // and the hit counter restarts.
                if(c.car!=car){Stop(c);c.car=car;c.hits=0;}
                // While not live, hits is synced to the current collision count and pending
                // collisions are discarded, so old impacts do not burst out when racing resumes.
                if(!live||car==null){Stop(c);c.hits=car==null?0:car.collisions.Count;car?.collisions.ClearPending();continue;}
                // Two-player mixes are quieter and pan toward their
                // respective owners.
                float g=0,p=0;for(int k=0;k<game.racePlayers;k++){float d=DistanceGain(Vector3.Distance(car.position,game.cars[k].position));g+=d;p+=d*(game.racePlayers==2?(k==0?-.75f:.75f):0);}
                // Volume sums each human's gain, caps it at 1 and scales it by 0.75 in two-player.
                // Pan is the gain-weighted mean: player 0 at 0 m (gain 1, -0.75) and player 1 at
                // 22 m (gain 0.5, +0.75) give -0.375/1.5 = -0.25.
                float volume=Mathf.Min(1f,g) * (game.racePlayers==2 ? 0.75f : 1f), pan=g>0?p/g:0f; if(game.muted)volume=0;
                c.impact.panStereo=c.debris.panStereo=c.fire.panStereo=c.scrape.panStereo=pan;
                // The alarm pans by slot index, not by distance.
                c.alarm.panStereo=game.racePlayers==2?(i==0?-.75f:.75f):0;
                c.impact.volume=volume;c.debris.volume=volume*.52f;c.fire.volume=volume*.34f;c.alarm.volume=game.muted?0:.27f;
                // A collision count below the last seen value means the car's list was reset, so
                // the slot starts over.
                if(c.hits>car.collisions.Count){Stop(c);c.hits=0;}
                // While paused, impacts stay queued and play after resume.
                if(!pausedNow)while(car.collisions.Take(out var impact)){
                    // The clip follows the damage grade, but the loudness follows impact speed.
                    c.hits=car.collisions.Count;c.impact.PlayOneShot(impactClips[(int)impact.grade],ImpactVolume(impact.relativeKph/3.6f));
                    TriggerCount++;if(impact.grade==DamageGrade.None)NonDamagingImpacts++;
                    if(impact.grade==DamageGrade.Light)LightImpacts++;
                    if(impact.grade==DamageGrade.Medium)MediumImpacts++;
                    // Wheel/fire loops start once, on a severe impact of a
                    // car that has retired.
                    if(impact.grade==DamageGrade.Severe&&car.retired&&!c.triggered){c.debris.Play();c.fire.Play();c.triggered=true;}
                }
                // Scraping is a state-based small-impact sound. It continues
                // while grinding and releases naturally once the car leaves
                // the rail without retriggering the one-shot bus.
                if(!pausedNow){
                    float targetScrape=car.RailScrapeGain(game.raceTime);
                    // One-pole smoothing that is faster when rising (0.04 s) than when falling
                    // (0.1 s), using unscaled time. At dt=0.016 rising, response = 1-e^-0.4 ≈
                    // 0.33.
                    float response=1f-Mathf.Exp(-Time.unscaledDeltaTime/(targetScrape>c.scrapeGain?.04f:.1f));
                    c.scrapeGain=Mathf.Lerp(c.scrapeGain,targetScrape,response);
                    c.scrape.pitch=Mathf.Lerp(c.scrape.pitch,car.RailScrapePitch,response);
                    // Uses last frame's paused flag, so a loop is not started on the frame a pause
                    // ends.
                    if(c.scrapeGain>.002f){if(!c.scrape.isPlaying&&!paused)c.scrape.Play();}else c.scrape.Stop();
                }
                // Applied outside the pause check so that mute still zeroes a paused scrape.
                c.scrape.volume=c.scrapeGain*volume;
                // The alarm only sounds for an unfinished human car at Medium damage, and it plays
                // once each time DamageWarning.Cycle yields a new value.
                if(!(game.IsHuman(car)&&!car.Done&&car.damage.Grade==DamageGrade.Medium)){c.alarm.Stop();c.alarmCycle=-1;}
                else if(!pausedNow){int cycle=DamageWarning.Cycle(car.damage,game.raceTime);if(cycle!=c.alarmCycle){c.alarmCycle=cycle;c.alarm.Play();AlarmCount++;}}
                // Compares against last frame's state. The paused field is updated only after the
                // loop, so every channel sees the same transition.
                if(pausedNow!=paused){foreach(var a in new[]{c.impact,c.debris,c.fire,c.alarm,c.scrape})if(pausedNow)a.Pause();else a.UnPause();}
            }
            paused=pausedNow;
        }
        void Update(){Refresh();
            // Runs once, after the player car has been retired for at least 0.65 s of race time.
            if(game!=null&&game.verificationMode&&!RuntimeVerified&&game.cars.Count>0&&game.Player.retired&&game.raceTime-game.Player.retiredAt>=.65f){
                if(PlayingFires<1||PlayingImpacts<1||PlayingDebris<1)throw new Exception("Crash audio did not start in the actual player");
                int before=TriggerCount;
                // Mute applies to every car. Restore the gameplay mute/state
                // after testing pause retention.
                bool wasMuted=game.muted;game.muted=true;Refresh();
                // Checks slot 0's fire source under mute.
                bool muted=FireVolume(0)==0f;
                var wasState=game.state;game.state=RaceState.Paused;Refresh();
                // Paused sources report isPlaying false, so both counts should drop to zero.
                bool pausedSilent=PlayingFires==0&&PlayingImpacts==0;
                game.state=wasState;game.muted=wasMuted;Refresh();
                // An unchanged TriggerCount shows that the mute and pause toggles did not replay
                // any queued impacts.
                if(!muted||!pausedSilent||PlayingFires<1||TriggerCount!=before)throw new Exception("Crash audio mute/pause/resume verification failed");
                RuntimeVerified=true;Debug.Log("CRASH_AUDIO_RUNTIME_PASS: impact/debris/fire, mute, pause and resume");
            }
        }
        /// <summary>
        /// Clearing paused keeps the next Refresh from unpausing sources that were just stopped.
        /// </summary>
        void OnDisable(){foreach(var c in channels)if(c!=null)Stop(c);paused=false;}
    }
    /// <summary>
    /// Four crush amounts, each capped separately. Maximum reports the largest of them.
    /// </summary>
    public sealed class CrushState
    {
        public float Front,Rear,Left,Right; public float Maximum=>Mathf.Max(Mathf.Max(Front,Rear),Mathf.Max(Left,Right));
        public void Reset()=>Front=Rear=Left=Right=0;
        public void Add(float joules,Vector3 direction)
        {
            // Only the horizontal x and z components count, so non-positive energy and
            // near-vertical directions add nothing.
            if(joules<=0)return;float sum=Mathf.Abs(direction.x)+Mathf.Abs(direction.z);if(sum<.001f)return;
            // Energy is split by each axis's share: 950000 J straight ahead adds 1.0 to Front
            // before its cap, while sideways crush needs 1600000 J per unit.
            float front=joules*Mathf.Abs(direction.z)/sum/950000,side=joules*Mathf.Abs(direction.x)/sum/1600000;
            // Caps are 0.82 front, 0.56 rear and 0.24 per side. A zero z or x component counts as
            // front or right.
            if(direction.z>=0)Front=Mathf.Min(.82f,Front+front);else Rear=Mathf.Min(.56f,Rear+front);
            if(direction.x>=0)Right=Mathf.Min(.24f,Right+side);else Left=Mathf.Min(.24f,Left+side);
        }
    }
}
