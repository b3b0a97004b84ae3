/*
 * Holds race tuning parameters, checks them, and copies them into static configuration holders. It
 * also fetches new tuning from a server and caches it locally, and it models tyre wear, pit stop
 * service, pit-lane geometry and camera smoothing. RaceParameters.Apply checks every value before
 * it writes TyreConfig, AIConfig, CrashRules, ERSConfig, WeatherConfig, VehiclePhysics and the
 * game identity, so a rejected set changes none of them. TuningClient polls every three seconds
 * while in the menu or offline. It applies full tuning in the menu and only road values otherwise,
 * and BeforeRace forces one fresh fetch before launching. TyreSet and PitStop read the tyre tables
 * that Apply writes.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.Networking;

namespace FentaTra
{
    /// <summary>
    /// Serializable tuning set read and written through JsonUtility. Per-compound arrays hold three
    /// dry entries that fill slots 0 to 2 of the matching TyreConfig arrays. Apply enforces every
    /// array length, and for most two-entry arrays it requires the first value not to exceed the
    /// second.
    /// </summary>
    [Serializable]
    public class RaceParameters
    {
        public string gameName = "方程式大奖赛";
        /// <summary>
        /// Cloned, so editing this instance's team names never alters GameIdentity.OriginalTeams
        /// itself.
        /// </summary>
        public string[] teamNames = (string[])GameIdentity.OriginalTeams.Clone();
        public string[] trackNames = { "铃鹿", "银石", "摩纳哥", "蒙扎", "斯帕", "因特拉戈斯" };
        public float lobbyChoiceSeconds = 5f;
        public float lobbyTyreSeconds = 5f;
        public int lobbyDefaultTyre = (int)TyreKind.Medium;
        public int revision = 1;
        public float[] newIndex = { 1.1f, 1.07f, 1.04f };
        public float[] wearPerLap = { .05f, .03f, .01f };
        public float[] brakeLossPerSecond = { .003f, .0015f, .0006f };
        public float[] brakeLossCap = { .01f, .008f, .005f };
        public float[] dryGrip = { 1f, 1f, 1f };
        public float[] aiSpeedIndex = { 1.05f, 1f, 1.05f, 1f, 1.05f, 1f, 1.05f, 1f, 1.05f, 1f, 1.05f, 1f };
        public float pitStopKph = 3f;
        public float wetGrip = .98f;
        public float wetNewIndex = 1.01f;
        public float wetRainWear = .001f;
        public float wetDryWear = .01f;
        public float aiRainExtraSeconds = 2f;
        public float[] rainWearPerLap = { .055f, .035f, .02f };
        /// <summary>
        /// Twelve entries each. Apply requires aiMinSeconds[i] &lt;= aiMaxSeconds[i] at every index
        /// before copying both into AIConfig.
        /// </summary>
        public float[] aiMinSeconds = { 95f, 105f, 90.96f, 100.54f, 76.15f, 84.16f, 109.25f, 120.75f, 133f, 147f, 99.75f, 110.25f };
        public float[] aiMaxSeconds = { 110f, 120f, 105.32f, 114.88f, 88.16f, 96.18f, 126.5f, 138f, 154f, 168f, 115.5f, 126f };
        public float damageSevereKph = 230f;
        public float[] damageThresholdKph = { 160f, 190f };
        public float[] damageFactor = { .95f, .85f };
        public float[] damageWearPerLap = { 0f, .32f };
        public float[] damageRepairSeconds = { 1.8f, 2.5f };
        public float[] aiPitLapInterval = { 2f, 4f };
        public float[] aiPitTotalSeconds = { 10f, 20f };
        public float[] ersOpportunitySeconds = { 45f, 60f };
        public float[] ersPhaseSeconds = { 3f, 3f };
        public float ersMultiplier = 1.2f;
        public int[] ersTracks = { 1, 1, 0, 1, 1, 1 };
        public float rainProbability = .3f;
        public float lightRainChance = .5f;
        public float dryingRatio = .5f;
        public float rainGripMultiplier = .9f;
        public float[] rainDurationRatio = { .2f, .4f };
        public float offRoadGripMultiplier = .65f;
        public float offRoadSpeedMultiplier = .85f;
        public float offRoadDrag = 1.4f;
        public float offRoadDeceleration = 6f;
        public float mechanicalGrip = 17f;
        public float aerodynamicGrip = .0023f;
        /// <summary>
        /// Null by default, in which case Apply substitutes -2, 0, 2. A supplied array must hold
        /// three ascending values between -99 and 100.
        /// </summary>
        public float[] aiOffsetPercent;
        /// <summary>
        /// Optional. When null or empty, Apply sets AIConfig.DefaultLapSeconds to null. Otherwise
        /// it must hold three ascending values between 1 and 600, and a copy is stored.
        /// </summary>
        public float[] aiDefaultLapSeconds;
        public float aiMechanicalGrip = 28f;
        public float aiAerodynamicGrip = .006f;
        /// <summary>
        /// Defaults to 0, which passes Apply's 0 to 100 check.
        /// </summary>
        public float ersDelayPercentPerTenth;

        /// <summary>
        /// Inclusive range check that also fails for NaN and infinities.
        /// </summary>
        static bool InRange(float value, float lo, float hi) { return !float.IsNaN(value) && !float.IsInfinity(value) && value>=lo && value<=hi; }
        /// <summary>
        /// Requires exactly count entries, three unless stated, each passing InRange. A null array
        /// fails rather than throwing.
        /// </summary>
        static bool Valid(float[] a, float lo, float hi, int count = 3)
        {
            if (a==null || a.Length!=count) return false; foreach(float v in a) if (!InRange(v,lo,hi)) return false; return true;
        }
        /// <summary>
        /// Kept separate so the road-only path in TyreTuning.ApplyRoadFor can check just these four
        /// values.
        /// </summary>
        public bool ValidRoad()
        { return InRange(offRoadGripMultiplier,.1f,1f) && InRange(offRoadSpeedMultiplier,.1f,1f) && InRange(offRoadDrag,0f,30f) && InRange(offRoadDeceleration,.1f,40f); }
        /// <summary>
        /// Writes only the off-road values to VehiclePhysics, and writes nothing if any of them
        /// fails the check. It is used alone for mid-race updates and again at the end of Apply.
        /// </summary>
        public bool ApplyRoad()
        {
            if (!ValidRoad()) return false; VehiclePhysics.OffRoadGripMultiplier=offRoadGripMultiplier; VehiclePhysics.OffRoadMultiplier=offRoadSpeedMultiplier;
            VehiclePhysics.OffRoadDrag=offRoadDrag; VehiclePhysics.OffRoadCapDeceleration=offRoadDeceleration; return true;
        }
        /// <summary>
        /// Every check returns false early, and the copies into the static configs begin only after
        /// the last ordering check. A rejected set therefore leaves the running configuration
        /// unchanged. The two defaulting steps are the exception: they replace a null or empty
        /// aiOffsetPercent or dryGrip on this object itself.
        /// </summary>
        public bool Apply()
        {
            if (aiOffsetPercent==null || aiOffsetPercent.Length==0) aiOffsetPercent=new[]{-2f,0f,2f};
            if (!Valid(aiOffsetPercent,-99f,100f) || aiOffsetPercent[0]>aiOffsetPercent[1] || aiOffsetPercent[1]>aiOffsetPercent[2]) return false;
            bool lap=aiDefaultLapSeconds!=null && aiDefaultLapSeconds.Length!=0;
            if (lap && (!Valid(aiDefaultLapSeconds,1,600) || aiDefaultLapSeconds[0]>aiDefaultLapSeconds[1] || aiDefaultLapSeconds[1]>aiDefaultLapSeconds[2])) return false;
            if (dryGrip==null || dryGrip.Length==0) dryGrip=new[]{1f,1f,1f};
            if (!Valid(dryGrip,.1f,2f) || !InRange(ersDelayPercentPerTenth,0,100)) return false;
            if (!InRange(lobbyChoiceSeconds,1,30) || !InRange(lobbyTyreSeconds,1,30) || lobbyDefaultTyre<0 || lobbyDefaultTyre>2) return false;
            if (!InRange(pitStopKph,0,15) || !InRange(wetGrip,.1f,2f) || !InRange(wetNewIndex,.01f,3) || !InRange(wetRainWear,0,1) || !InRange(wetDryWear,0,1) || !InRange(aiRainExtraSeconds,0,60) || !Valid(rainWearPerLap,0,1)) return false;
            if (!GameIdentity.Valid(gameName,teamNames,trackNames)) return false;
            if (!Valid(newIndex,.01f,3) || !Valid(wearPerLap,0,1) || !Valid(brakeLossPerSecond,0,.1f) || !Valid(brakeLossCap,0,.5f) ||
                !Valid(aiMinSeconds,45,240,12) || !Valid(aiMaxSeconds,45,240,12) ||
                !Valid(damageThresholdKph,20,499.99f,2) || !InRange(damageSevereKph,20,500) || !Valid(damageFactor,.1f,1f,2) ||
                !Valid(damageWearPerLap,0,1f,2) || !Valid(damageRepairSeconds,.1f,30,2) || !Valid(aiPitLapInterval,1,50,2) ||
                !Valid(aiPitTotalSeconds,3,120,2) || !Valid(ersOpportunitySeconds,5,600,2) || !Valid(ersPhaseSeconds,.1f,30,2) ||
                !InRange(ersMultiplier,1,2) || ersTracks==null || ersTracks.Length!=6 || !Valid(rainDurationRatio,.01f,1,2) ||
                !InRange(rainProbability,0,1) || !InRange(lightRainChance,0,1) || !InRange(dryingRatio,0,3) ||
                !InRange(rainGripMultiplier,.1f,1) || !InRange(mechanicalGrip,1,50f) || !InRange(aerodynamicGrip,0,.02f)) return false;
            // Pit lap intervals must be whole numbers so that the RoundToInt calls below copy them
            // exactly; 2.5 is rejected here.
            foreach(float v in aiPitLapInterval) if (v!=Mathf.Floor(v)) return false;
            // One flag per track slot, six in all, each of which must be 0 or 1.
            foreach(int v in ersTracks) if (v!=0 && v!=1) return false;
            if (!ValidRoad()) return false;
            if (!InRange(aiMechanicalGrip,1,50f) || !InRange(aiAerodynamicGrip,0,.02f)) return false;
            // Indexing up to 11 stays in bounds because Valid above required twelve entries in
            // both arrays.
            for (int i=0;i<12;i++) if (aiMinSeconds[i]>aiMaxSeconds[i]) return false;
            // The damage thresholds must rise strictly and stay below the severe speed, as in the
            // defaults 160 < 190 < 230. The other pairs only need first <= second.
            if (damageThresholdKph[0]>=damageThresholdKph[1] || damageThresholdKph[1]>=damageSevereKph ||
                aiPitLapInterval[0]>aiPitLapInterval[1] || aiPitTotalSeconds[0]>aiPitTotalSeconds[1] ||
                ersOpportunitySeconds[0]>ersOpportunitySeconds[1] || rainDurationRatio[0]>rainDurationRatio[1]) return false;
            // Array.Copy writes into the existing static arrays, so the same array instances are
            // kept.
            Array.Copy(aiOffsetPercent,AIConfig.OffsetPercent,3);
            // Cloned, so later edits to this object's array do not reach AIConfig.
            AIConfig.DefaultLapSeconds=lap ? (float[])aiDefaultLapSeconds.Clone() : null;
            Array.Copy(dryGrip,TyreConfig.DryGrip,3);
            ERSConfig.DelayPercentPerTenth=ersDelayPercentPerTenth;
            TyreConfig.StopKph=pitStopKph;
            TyreConfig.WetGrip=wetGrip;
            // Slot 3 of NewIndex, WearPerLap and RainWearPerLap receives the wet fields. The
            // length-3 copies fill only slots 0 to 2, so neither kind of write overwrites the
            // other.
            TyreConfig.NewIndex[3]=wetNewIndex;
            TyreConfig.WearPerLap[3]=wetDryWear;
            TyreConfig.RainWearPerLap[3]=wetRainWear;
            Array.Copy(rainWearPerLap,TyreConfig.RainWearPerLap,3);
            WeatherConfig.AIRainExtraSeconds=aiRainExtraSeconds;

            Array.Copy(newIndex,TyreConfig.NewIndex,3);
            Array.Copy(wearPerLap,TyreConfig.WearPerLap,3);
            Array.Copy(brakeLossPerSecond,TyreConfig.BrakeLossPerSecond,3);
            Array.Copy(brakeLossCap,TyreConfig.BrakeLossCap,3);
            Array.Copy(aiMinSeconds,AIConfig.MinSeconds,12);
            Array.Copy(aiMaxSeconds,AIConfig.MaxSeconds,12);
            CrashRules.SevereKph=damageSevereKph;
            Array.Copy(damageThresholdKph,CrashRules.ThresholdKph,2);
            Array.Copy(damageFactor,CrashRules.RetainedFactor,2);
            Array.Copy(damageWearPerLap,CrashRules.ExtraWearPerLap,2);
            Array.Copy(damageRepairSeconds,CrashRules.RepairTime,2);
            // The conversion is exact because fractional intervals were rejected above.
            AIPitConfig.MinLapInterval=Mathf.RoundToInt(aiPitLapInterval[0]);
            AIPitConfig.MaxLapInterval=Mathf.RoundToInt(aiPitLapInterval[1]);
            AIPitConfig.MinTotalSeconds=aiPitTotalSeconds[0];
            AIPitConfig.MaxTotalSeconds=aiPitTotalSeconds[1];
            ERSConfig.OpportunityMin=ersOpportunitySeconds[0];
            ERSConfig.OpportunityMax=ersOpportunitySeconds[1];
            ERSConfig.RampUp=ersPhaseSeconds[0];
            ERSConfig.RampDown=ersPhaseSeconds[1];
            ERSConfig.Multiplier=ersMultiplier;
            Array.Copy(ersTracks,ERSConfig.Tracks,6);
            WeatherConfig.Probability=rainProbability;
            WeatherConfig.LightChance=lightRainChance;
            WeatherConfig.DurationMin=rainDurationRatio[0];
            WeatherConfig.DurationMax=rainDurationRatio[1];
            WeatherConfig.DryingRatio=dryingRatio;
            WeatherConfig.RainGrip=rainGripMultiplier;
            // Its result is ignored because ValidRoad already passed above.
            ApplyRoad();
            VehiclePhysics.MechanicalGrip=mechanicalGrip;
            VehiclePhysics.AerodynamicGrip=aerodynamicGrip;
            AIConfig.BotMechanicalGrip=aiMechanicalGrip;
            AIConfig.BotAerodynamicGrip=aiAerodynamicGrip;
            // GameIdentity.Valid was checked before any write, so the names change only together
            // with the rest of the tuning.
            GameIdentity.Apply(gameName,teamNames,trackNames);
            return true;
        }
    }

    /// <summary>
    /// Top-level payload from the server and the local cache. The outer fields act as the default
    /// set, and trackSettings can replace the whole set for one track id. The first non-null entry
    /// whose id matches is the one used.
    /// </summary>
    [Serializable] public sealed class TyreTuning : RaceParameters
    {
        public CircuitTuning[] trackSettings;
        public bool ApplyRoadFor(string id)
        {
            // When there is no matching entry, or the entry's values are null, the outer object's
            // own road values are applied.
            CircuitTuning t=trackSettings==null ? null : Array.Find(trackSettings,x=>x!=null && x.id==id);
            return (t?.values ?? this).ApplyRoad();
        }
        public bool ApplyFor(string id)
        {
            // The outer identity is checked first, so a track-specific set is never applied when
            // the outer names would be rejected afterwards.
            if (!GameIdentity.Valid(gameName,teamNames,trackNames)) return false;
            CircuitTuning t=trackSettings==null ? null : Array.Find(trackSettings,x=>x!=null && x.id==id);
            if (t==null || t.values==null) return Apply();
            // The track entry's Apply also applies that entry's own identity. The last line
            // then overwrites it with the outer object's names.
            if (!t.values.Apply()) return false;
            return GameIdentity.Apply(gameName,teamNames,trackNames);
        }
    }
    /// <summary>
    /// Per-track override. Its values are a complete RaceParameters set, checked and applied on
    /// their own.
    /// </summary>
    [Serializable] public sealed class CircuitTuning { public string id; public RaceParameters values; }

    public sealed class TuningClient : MonoBehaviour
    {
        /// <summary>
        /// Last tuning that applied successfully. Prepare reapplies it before a race even when the
        /// latest fetch failed.
        /// </summary>
        public TyreTuning Latest = new TyreTuning();
        public RacingGame game;
        /// <summary>
        /// True while Fetch runs. Update and RefreshNow start no second request while it is set,
        /// and Prepare waits on it.
        /// </summary>
        public bool Busy;
        /// <summary>
        /// Earliest unscaled time at which the next automatic poll may start.
        /// </summary>
        float next;
        /// <summary>
        /// Makes repeated BeforeRace calls do nothing while a launch is still pending.
        /// </summary>
        bool launchPending;

        void Start()
        {
            // Verification mode skips cached tuning here, and Update skips fetching too.
            if (game.verificationMode) return;
            try
            {
                // The cached copy becomes Latest only if its Apply succeeds. Any exception from
                // parsing is swallowed, leaving the defaults in place.
                TyreTuning saved=JsonUtility.FromJson<TyreTuning>(PlayerPrefs.GetString("FormulaPublicConfig",""));
                if (saved!=null && saved.Apply()) Latest=saved;
            }
            catch
            {
                // Ignore stale or corrupt local configuration.
            }
        }
        void Update()
        {
            if (game==null || game.accounts==null || game.verificationMode) return;
            // Polls while in the menu or while no online session is active. During an active
            // online session the tuning is left alone.
            if (game.state == RaceState.Menu || game.online==null || !game.online.Active)
                if (!Busy && Time.unscaledTime>=next) StartCoroutine(Fetch());
        }
        IEnumerator Fetch()
        {
            // next is set when the request starts, so the next poll is due three seconds later,
            // though Busy holds it off until this request ends.
            Busy=true; next=Time.unscaledTime+3f;
            using(var req=UnityWebRequest.Get(game.accounts.ApiUrl+"/online/tuning"))
            {
                req.timeout=5;
                yield return req.SendWebRequest();
                if (req.result==UnityWebRequest.Result.Success)
                {
                    TyreTuning parameters=null;
                    try{parameters=JsonUtility.FromJson<TyreTuning>(req.downloadHandler.text);}catch{}
                    // In the menu the full per-track set is applied. Outside the menu, and only
                    // when offline, just the road values are applied, so a race in progress keeps
                    // its tyre, AI and weather settings. A response that fails the checks is
                    // neither kept nor cached.
                    if (parameters!=null &&
                        (game.state==RaceState.Menu ? parameters.ApplyFor(game.setup.trackId) :
                        (game.online==null || !game.online.Active) && parameters.ApplyRoadFor(game.setup.trackId)))
                    {
                        Latest=parameters;
                        // Off-road cars pick up the possibly changed off-road speed multiplier;
                        // on-road cars are set to 1.
                        foreach (var c in game.cars) c.surfaceMultiplier=c.OffRoad ? VehiclePhysics.OffRoadMultiplier : 1f;
                        // The whole set is cached even when only its road values were applied.
                        // Start applies it in full on the next launch.
                        PlayerPrefs.SetString("FormulaPublicConfig",JsonUtility.ToJson(parameters));
                        PlayerPrefs.Save();
                    }
                }
            }
            // Reached after the using block disposes the request, whether or not the fetch
            // succeeded.
            Busy=false;
        }
        /// <summary>
        /// Clears the poll timer. A fetch starts at once only in the menu with nothing in flight;
        /// otherwise Update starts one on its next eligible frame.
        /// </summary>
        public void RefreshNow()
        {
            next=0f;
            if (game!=null && game.state==RaceState.Menu && !Busy) StartCoroutine(Fetch());
        }

        public void BeforeRace(Action launch)
        {
            if (launchPending) return;
            StartCoroutine(Prepare(launch));
        }

        /// <summary>
        /// Order matters: it waits out any running fetch, then runs one more inline via yield
        /// return, so the newest server tuning is in place before launch.
        /// </summary>
        IEnumerator Prepare(Action launch)
        {
            launchPending=true;
            while (Busy) yield return null;
            yield return Fetch();
            // If the state has left the menu while waiting, the launch is dropped.
            if (game.state==RaceState.Menu)
            {
                // Reapplies the last good set for the chosen track, which covers a failed fetch or
                // one applied with another track id. Its return value is not checked.
                Latest.ApplyFor(game.setup.trackId);
                launch();
            }
            launchPending=false;
        }
    }

    /// <summary>
    /// Static tyre tables indexed by (int)TyreKind, with four slots each. RaceParameters.Apply
    /// overwrites slots 0 to 2 of most arrays, and slot 3 of NewIndex, WearPerLap and
    /// RainWearPerLap from its wet fields. The brake-loss slot 3 keeps its default.
    /// </summary>
    public static class TyreConfig
    {
        public static readonly float[] DryGrip = { 1f, 1f, 1f };
        public static readonly float[] NewIndex = { 1.1f, 1.07f, 1.04f, 1.01f };
        public static readonly float[] WearPerLap = { 0.050f, 0.030f, 0.010f, 0.010f };
        public static readonly float[] BrakeLossPerSecond = { 0.0030f, 0.0015f, 0.0006f, 0.0006f };
        public static readonly float[] BrakeLossCap = { 0.010f, 0.008f, 0.005f, 0.005f };
        public static float StopKph = 3f;
        public static float StopHoldSeconds = 0f;
        /// <summary>
        /// Converts km/h to m/s; the default 3 km/h gives about 0.833 m/s.
        /// </summary>
        public static float StopSpeed => StopKph/3.6f;
        /// <summary>
        /// Uses absolute speed, so slow reversing also counts as stopped. The tiny epsilon lets a
        /// speed exactly at the limit pass despite float rounding.
        /// </summary>
        public static bool WithinStopSpeed(float speed) { return Mathf.Abs(speed)<=StopSpeed+.000001f; }
        public static readonly float[] RainWearPerLap = { .055f, .035f, .020f, .001f };
        public static float WetGrip = .98f;
        public const float WarningIndex = .85f;
        public const float ServiceSeconds = 1f;
        public const float BrakeStartRatio = .60f;
        public const float BrakeRange = .40f;
        public const float DisplayResponse = .12f;

        /// <summary>
        /// Labels are indexed by TyreKind; a kind outside the four slots throws
        /// IndexOutOfRangeException.
        /// </summary>
        public static string Label(TyreKind kind) { return new[]{"软胎","中胎","硬胎","雨胎"}[(int)kind]; }
        public static Color Colour(TyreKind kind)
        {
            // Any kind other than Soft, Medium or Wet gets white.
            return kind==TyreKind.Soft ? new Color(1,.22f,.24f) : kind==TyreKind.Medium ? new Color(1,.84f,.14f) :
                kind==TyreKind.Wet ? new Color(.18f,.60f,1) : Color.white;
        }
    }

    /// <summary>
    /// State of one installed tyre set. Distance wear from AddDistance and brake wear from
    /// AddBraking lower Index below the compound's fresh value, and Install resets both.
    /// </summary>
    public sealed class TyreSet
    {
        public TyreKind Kind{get;private set;}=TyreKind.Medium;
        public double DistanceMeters{get;private set;}
        public double WearLoss{get;private set;}
        /// <summary>
        /// Wet tyres use the fixed WetGrip. Dry compounds are scaled by the current weather grip
        /// multiplier.
        /// </summary>
        public float Grip { get { return Kind==TyreKind.Wet ? TyreConfig.WetGrip : TyreConfig.DryGrip[(int)Kind]*WeatherSystem.GripMultiplier; } }
        public double BrakeLoss{get;private set;}
        public int Installation{get;private set;}
        /// <summary>
        /// For example, 8000 m on a 5000 m circuit is 1.6 laps.
        /// </summary>
        public double EquivalentLaps{get{return DistanceMeters/Circuit.Length;}}
        /// <summary>
        /// For example, a soft set at 1.1 after two dry laps (wear 0.1) with brake loss at its 0.01
        /// cap reads 0.99.
        /// </summary>
        public float Index { get { return TyreConfig.NewIndex[(int)Kind]-(float)(WearLoss+BrakeLoss); } }

        /// <summary>
        /// Overwrites the state from a network snapshot without incrementing Installation.
        /// </summary>
        internal void ImportOnline(OnlineCarState s)
        {
            Kind=(TyreKind)s.tyre; DistanceMeters=s.tyreDistance; WearLoss=s.tyreWear; BrakeLoss=s.brakeLoss; Installation=s.installation;
        }

        public void Install(TyreKind kind)
        {
            // Clears all wear and counts one more installation.
            Kind=kind; DistanceMeters=WearLoss=BrakeLoss=0.0; Installation++;
        }
        /// <summary>
        /// Chooses rain or dry wear from the current weather.
        /// </summary>
        public void AddDistance(float actualMeters) { AddDistance(actualMeters,WeatherSystem.IsRaining); }
        public void AddDistance(float actualMeters,bool raining)
        {
            if (actualMeters<=0) return;
            DistanceMeters+=actualMeters;
            // Wear scales with the fraction of a lap driven. Half a lap on mediums in the dry adds
            // 0.03 * 0.5 = 0.015.
            WearLoss+=(raining ? TyreConfig.RainWearPerLap[(int)Kind] : TyreConfig.WearPerLap[(int)Kind])*actualMeters/Circuit.Length;
        }
        public void AddBraking(float forwardSpeed,bool reverseKeyHeld,bool brakingApplied,float dt)
        {
            if (!reverseKeyHeld || !brakingApplied || forwardSpeed<=0f || dt<=0f) return;
            // Braking adds wear only above 60% of 330 km/h, that is 198 km/h, and reaches the full
            // rate at 330 km/h. For example, 264 km/h gives (0.8 - 0.6) / 0.4 = 0.5.
            float ratio=Mathf.Clamp01((forwardSpeed/(330f/3.6f)-TyreConfig.BrakeStartRatio)/TyreConfig.BrakeRange);
            // The loss grows per second but never exceeds the compound's cap for this set. A soft
            // set at ratio 0.5 gains 0.0015 per second, up to 0.01.
            BrakeLoss=Math.Min(TyreConfig.BrakeLossCap[(int)Kind],BrakeLoss+TyreConfig.BrakeLossPerSecond[(int)Kind]*ratio*dt);
        }
    }

    /// <summary>
    /// Per-car pit stop state machine. Tick moves the car from Driving to Selecting once it has
    /// held still in its box long enough. ConfirmService then moves it to Servicing, and the
    /// countdown in Tick completes the work and returns it to Driving.
    /// </summary>
    public sealed class PitStop
    {
        public PitPhase Phase{get;private set;}=PitPhase.Driving;
        public float StationarySeconds{get;private set;}
        public float Duration { get; private set; }
        public bool ChangesTyres { get { return Service != PitService.Repair; } }
        public bool RepairsDamage { get { return Service != PitService.Tyres; } }
        public float Remaining{get;private set;}
        public TyreKind Selected{get;private set;}
        /// <summary>
        /// Set when the selection opens automatically, so a stopped car is offered the choice once
        /// per box visit. Only Leave and Reset clear it; Reopen handles later requests.
        /// </summary>
        bool consumed;
        public int Completed{get;private set;}
        public int TyreChanges { get; private set; }
        public int Repairs { get; private set; }
        public PitService Service { get; private set; } = PitService.Tyres;
        /// <summary>
        /// Every phase except Driving counts as locked.
        /// </summary>
        public bool Locked{get{return Phase!=PitPhase.Driving;}}

        /// <summary>
        /// consumed and the counters are not imported and keep their local values.
        /// </summary>
        internal void ImportOnline(OnlineCarState s)
        {
            Phase=(PitPhase)s.pitPhase; Service=(PitService)s.pitService; Selected=(TyreKind)s.pitSelected;
            Remaining=s.pitRemaining; Duration=s.pitDuration; StationarySeconds=s.stationary;
        }

        /// <summary>
        /// Full reset for a new race, counters and service type included; Leave keeps both.
        /// </summary>
        public void Reset()
        {
            Phase=PitPhase.Driving; Remaining=Duration=StationarySeconds=0f; consumed=false;
            Completed=TyreChanges=Repairs=0;
            Service=PitService.Tyres;
        }

        public void Leave()
        {
            Phase=PitPhase.Driving; Remaining=Duration=StationarySeconds=0f; consumed=false;
        }

        /// <summary>
        /// Servicing ignores inBox and speed, so a countdown that has started always runs to the
        /// end. In the other phases, being outside the box resets the stop through Leave, and any
        /// movement above stop speed restarts the stationary timer.
        /// </summary>
        public void Tick(bool inBox,float speed,float dt,TyreSet tyres,DamageState damage=null)
        {
            if (Phase==PitPhase.Servicing)
            {
                Remaining=Mathf.Max(0,Remaining-dt);
                if (Remaining<=.00001f)
                {
                    // Tyres are fitted and damage repaired only when the countdown ends, not when
                    // service is confirmed.
                    if (ChangesTyres) { tyres.Install(Selected); TyreChanges++; }
                    if (RepairsDamage) { damage?.Repair(); Repairs++; }
                    Completed++; Phase=PitPhase.Driving; Remaining=0;
                }
                return;
            }

            if (!inBox) { Leave(); return; }
            if (Phase==PitPhase.Selecting) return;

            if (TyreConfig.WithinStopSpeed(speed)) StationarySeconds+=dt;
            else { StationarySeconds=0f; return; }
            // With the default StopHoldSeconds of 0, the first stationary frame in the box opens
            // the selection.
            if (!consumed && StationarySeconds+.00001f>=TyreConfig.StopHoldSeconds)
            {
                Phase=PitPhase.Selecting; consumed=true;
            }
        }

        public bool Confirm(TyreKind kind) { return ConfirmService(kind,true,false,null); }
        /// <summary>
        /// Repair-only service keeps the previously selected kind, which is only range-checked
        /// because no tyres are fitted.
        /// </summary>
        public bool ConfirmRepair(DamageState damage) { return ConfirmService(Selected,false,true,damage); }

        public bool ConfirmService(TyreKind kind,bool changeTyres,bool repair,DamageState damage)
        {
            // Rejects calls outside Selecting, requests for no work, and kinds outside Soft to
            // Wet.
            if (Phase!=PitPhase.Selecting || (!changeTyres && !repair) || (kind<TyreKind.Soft || kind>TyreKind.Wet)) return false;
            // Checked before damage.Grade is read below, so a repair request with null damage
            // returns false.
            if (repair && (damage==null || !damage.Repairable)) return false;
            Selected=kind;
            Service=changeTyres ? (repair ? PitService.Both : PitService.Tyres) : PitService.Repair;
            // Service takes the longer of the two jobs, not their sum: tyres (1 s) plus a 2.5 s
            // repair lasts 2.5 s.
            Duration=Remaining=Mathf.Max(changeTyres?TyreConfig.ServiceSeconds:0f,repair?CrashRules.RepairSeconds(damage.Grade):0f);
            Phase=PitPhase.Servicing;
            return true;
        }

        /// <summary>
        /// Lets the driver reopen the selection during the same stop after cancelling or finishing,
        /// since consumed blocks automatic reopening.
        /// </summary>
        public bool Reopen(bool inBox,float speed)
        {
            if (Phase!=PitPhase.Driving || !inBox || !TyreConfig.WithinStopSpeed(speed) || StationarySeconds<TyreConfig.StopHoldSeconds) return false;
            Phase=PitPhase.Selecting; return true;
        }

        public void Cancel()
        {
            // Because StationarySeconds is reset, Reopen requires the car to hold still for
            // StopHoldSeconds again, which is immediate when that value is 0.
            if (Phase==PitPhase.Selecting) { Phase=PitPhase.Driving; StationarySeconds=0f; }
        }
    }

    /// <summary>
    /// Pit-lane geometry for the active track. Positions are signed offsets from distance zero as
    /// given by Circuit.Delta, with negative entry values and positive exit values, paired with
    /// lateral offsets. Values differ for compact pits, street tracks and the track with id spa.
    /// </summary>
    public static class PitLane
    {
        public static float Entry { get { return TrackCatalog.Active.CompactPit ? -275f : -390f; } }
        public static float EntryEnd { get { return TrackCatalog.Active.CompactPit ? -210f : -250f; } }
        public static float ExitStart { get {
            return TrackCatalog.Active.Id=="spa" ? 85f : TrackCatalog.Active.CompactPit ? 95f : 140f; } }
        public static float Exit { get { return TrackCatalog.Active.Id == "spa" ? 175f : TrackCatalog.Active.CompactPit ? 235f : 315f; } }
        public static float LaneCenter { get { return TrackCatalog.Active.Street ? 14.8f : 28.5f; } }
        public static float BoxLateral { get { return TrackCatalog.Active.Street ? 17f : 32f; } }
        public static float InnerLimit { get { return TrackCatalog.Active.Street ? 10.1f : 21.3f; } }
        public static float OuterLimit { get { return TrackCatalog.Active.Street ? 19.5f : 34.5f; } }
        /// <summary>
        /// The opening limit is 0.5 m past the outer lane limit, and the barrier 1.5 m past it.
        /// </summary>
        public static float OpeningLimit { get { return OuterLimit+.5f; } }
        public static float Barrier { get { return OuterLimit+1.5f; } }
        public static float Width { get { return TrackCatalog.Active.Street ? 4.9f : 6.5f; } }
        public const float BoxHalfLength=6f,BoxHalfWidth=2.2f;

        public static float Signed(float distance) { return Circuit.Delta(0f,distance); }
        /// <summary>
        /// Compact pits space boxes 34 m apart starting at -180. Otherwise teams 0 to 3 sit at
        /// -180, -125, -70 and -15, and teams from 4 on start at -152, 55 m apart.
        /// </summary>
        public static float BoxDistance(int team)
        {
            return TrackCatalog.Active.CompactPit ? -180 + team * 34 : team < 4 ? -180 + team * 55 : -152 + (team - 4) * 55;
        }
        public static bool InRange(float distance) { return Signed(distance)>=Entry && Signed(distance)<=Exit; }
        /// <summary>
        /// The entry ramp includes Entry but not EntryEnd; the exit ramp excludes ExitStart and
        /// includes Exit.
        /// </summary>
        public static bool Opening(float distance)
        { float s=Signed(distance); return (s>=Entry && s<EntryEnd)||(s>ExitStart && s<=Exit); }

        /// <summary>
        /// On the ramps the centre line eases between 5.5 m and LaneCenter using SmoothStep. For
        /// example, on a non-compact, non-street track at s = -320 the entry is half done and the
        /// centre is 17 m.
        /// </summary>
        public static float Center(float distance)
        {
            float s=Signed(distance);
            if (s<EntryEnd) return Mathf.Lerp(5.5f,LaneCenter,Mathf.SmoothStep(0f,1f,Mathf.InverseLerp(Entry,EntryEnd,s)));
            if (s>ExitStart) return Mathf.Lerp(LaneCenter,5.5f,Mathf.SmoothStep(0f,1f,Mathf.InverseLerp(ExitStart,Exit,s)));
            return LaneCenter;
        }

        /// <summary>
        /// On the ramps the paved area is a band of plus or minus Width around the moving centre.
        /// Between the ramps it is a fixed band from InnerLimit + 0.7 to OuterLimit + 0.5.
        /// </summary>
        public static bool IsPaved(float distance,float lateral)
        {
            if (!InRange(distance)) return false;
            if (Opening(distance)) return Mathf.Abs(lateral-Center(distance))<=Width;
            return lateral>=InnerLimit+.7f && lateral<=OuterLimit+.5f;
        }
        /// <summary>
        /// On the ramps a car may cross anywhere from 0 to just past OpeningLimit. In the main lane
        /// it must already have entered and be inside the lane limits; both cases allow a 0.01
        /// tolerance.
        /// </summary>
        public static bool CanCrossCheckpoint(float distance,float lateral,bool entered)
        {
            if (!InRange(distance)) return false;
            return Opening(distance) ? lateral>=0 && lateral<=OpeningLimit+.01f :
                entered && lateral>=InnerLimit-.01f && lateral<=OuterLimit+.01f;
        }

        /// <summary>
        /// The box is a 12 m by 4.4 m rectangle centred on the team's box distance and on
        /// BoxLateral.
        /// </summary>
        public static bool InBox(int team,float distance,float lateral)
        {
            return Mathf.Abs(Signed(distance)-BoxDistance(team))<=BoxHalfLength && Mathf.Abs(lateral-BoxLateral)<=BoxHalfWidth;
        }
    }

    public static class PresentationMath
    {
        /// <summary>
        /// Frame-rate-independent smoothing factor: a dt equal to response gives 1 - e^-1, about
        /// 0.63, and a negative dt gives 0.
        /// </summary>
        public static float Blend(float dt,float response) { return 1f-Mathf.Exp(-Mathf.Max(0f,dt)/response); }
        public static Vector3 Position(Vector3 previous,Vector3 current,float fraction)
        { return Vector3.Lerp(previous,current,Mathf.Clamp01(fraction)); }
    }

    /// <summary>
    /// The cockpit view is fixed rigidly to the car. Chase and menu views follow a smoothed yaw and
    /// height and ignore the car's pitch and roll.
    /// </summary>
    public sealed class StableCameraRig
    {
        float yaw,height;
        /// <summary>
        /// False until the first smoothed evaluation, which snaps yaw and height to the car instead
        /// of easing in from zero. Reset forces that snap again.
        /// </summary>
        bool initialized;
        public static Vector3 CockpitEye { get { return RealismLook.Enabled ? new Vector3(0, 1.085f, -.43f) : new Vector3(0, 1.04f, -.08f); } }

        public void Reset() { initialized=false; }

        public void Evaluate(Vector3 carPosition,Quaternion carRotation,int mode,bool menu,float dt,
                            out Vector3 position,out Quaternion rotation,out float fov)
        {
            // This branch bypasses smoothing and leaves yaw and height untouched, so switching
            // back to a chase view eases from their last values unless Reset is called.
            if (mode==1 && !menu)
            {
                position=carPosition + carRotation * CockpitEye;
                rotation=carRotation*Quaternion.Euler(RealismLook.Enabled ? 4f : .32f,0,0);
                fov=74f;
                return;
            }
            float targetYaw=carRotation.eulerAngles.y;
            if (!initialized)
            {
                yaw=targetYaw;
                height=carPosition.y;
                initialized=true;
            }
            // Mode 1 inside the menu uses the faster 0.035 response.
            yaw=Mathf.LerpAngle(yaw,targetYaw,PresentationMath.Blend(dt,mode==1 ? .035f : .07f));
            height=Mathf.Lerp(height,carPosition.y,PresentationMath.Blend(dt,.06f));

            Quaternion look=Quaternion.Euler(0,yaw,0);
            Vector3 anchor=new Vector3(carPosition.x,height,carPosition.z);
            Vector3 target;
            if (menu)
            {
                // The menu camera sits to one side and behind, looking across the car.
                position=anchor + look*new Vector3(4.5f,3.1f,-8.4f);
                target=anchor + look*new Vector3(-3.1f,.5f,1.5f);
                fov=59f;
            }
            else if (mode==2)
            {
                position=anchor + look*new Vector3(0,6.8f,-12);
                target=anchor + look*new Vector3(0,.65f,10);
                fov=60f;
            }
            else
            {
                position=anchor + look*new Vector3(0,3.2f,-7.7f);
                target=anchor + look*new Vector3(0,.75f,8.5f);
                fov=62f;
            }
            // Both points come from the yaw-only frame, so any pitch comes solely from their
            // height offsets.
            rotation=Quaternion.LookRotation(target-position,Vector3.up);
        }
    }
}
