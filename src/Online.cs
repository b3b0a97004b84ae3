/*
 * Serializable data shapes for the online game: people, tracks, results, rooms, the packet sent in
 * both directions, and the weather and per-car snapshots carried inside a packet. A room holds
 * people and results, and a packet can carry a room, track and friend lists, car and crew states,
 * and weather. The file also holds a component that signs in and opens the online session once the
 * account system and connection are ready.
 */
using System;
using System.Collections;
using UnityEngine;

namespace FentaTra
{
    /// <summary>
    /// One participant, as listed in a room's members or roster or in a packet's friend lists.
    /// </summary>
    [Serializable] public sealed class OnlinePerson
    {
        public string id, team; public int skin, tyre, slot, grid;
        public bool online, ready, connected, tyre_chosen; public double tyre_deadline;
    }

    [Serializable] public sealed class OnlineTrack { public string id, name; }
    [Serializable] public sealed class OnlineResult
    {
        public string id, team; public int rank, laps, finishOrder, retireOrder;
        public double finish; public bool finished, retired;
    }
    [Serializable] public sealed class OnlineRoom
    {
        public string code, host, track, state, race, champion, track_owner, laps_owner;
        public int laps, race_laps; public double start_at, join_deadline, track_deadline, laps_deadline;
        public TyreTuning tuning;
        /// <summary>
        /// These arrays start empty, so a room created in code never holds null arrays.
        /// </summary>
        public OnlinePerson[] members = new OnlinePerson[0], roster = new OnlinePerson[0];
        public string[] joined = new string[0];
        public OnlineResult[] results = new OnlineResult[0];
    }

    [Serializable] public sealed class OnlinePacket
    {
        public string type,id,to,text,message,code,track,race,action,room_code,inviteToken,choice;
        public int laps,tyre,seq,protocol,crewStrikes; public double crewTime;
        public bool changeTyres,repair,up,down,complete,analogInput,analogBrake,ersSupported,weatherSupported;
        public float turn,throttle,brake;
        public double server_time,echo,time,sent_at;
        public OnlineRoom room; public OnlineTrack[] tracks; public OnlinePerson[] friends,incoming,outgoing;
        public OnlineCarState[] cars; public OnlineCrewState[] crew; public OnlineWeatherState weather;
        /// <summary>
        /// With analogBrake set, brake is clamped to 0..1 (1.3 gives 1, -0.2 gives 0). Otherwise
        /// the digital down flag gives exactly 1 or 0.
        /// </summary>
        public float InputBrake=>analogBrake?Mathf.Clamp01(brake):(down?1:0);
        /// <summary>
        /// Same rule as InputBrake, using throttle when analogInput is set and the up flag
        /// otherwise.
        /// </summary>
        public float InputThrottle=>analogInput?Mathf.Clamp01(throttle):(up?1:0);
    }

    [Serializable] public sealed class OnlineWeatherState
    {
        public bool hasRain,heavy; public float startProgress,endProgress,clock,progress,wetness,dryingSeconds,dryingRatio;
        /// <summary>
        /// startedAt and endedAt default to -1 and rainGrip to 1 whenever these fields are not
        /// assigned.
        /// </summary>
        public float wettingRate,wetnessAtEnd,startedAt=-1,endedAt=-1,rainGrip=1;
    }

    [Serializable] public sealed class OnlineCarState
    {
        public float crewPenalty, lastCrewPenalty, contactPending, contactRemaining;
        public int crewStrikes; public double crewTime;
        public float driftX, driftZ, impulseX, impulseZ;
        public float crushFront, crushRear, crushLeft, crushRight;
        public string id, gap;
        public float x,y,z,yaw,speed,distance,raceDistance,lateral,steer,throttle,brake,index,surface,damageFactor;
        public float warningSince,retiredAt,pitRemaining,pitDuration,stationary,impactKph;
        public double finish,lapStarted,tyreDistance,tyreWear,brakeLoss,damageLoss;
        public int inputAck,laps,nextGate,tyre,installation,damage,damageRevision,lossWheels;
        public int rank,pitPhase,pitService,pitSelected,impactCount,finishOrder,retireOrder;
        public bool started,finished,retired,invalid,inPit;
        public double[] durations; public bool[] valid;
        /// <summary>
        /// ERS values start with ersStarted at -1 and ersMultiplier at 1, so a new state applies no
        /// ERS scaling.
        /// </summary>
        public bool ersEnabled; public float ersStarted=-1,ersNext=0,ersClock=0;
        public float ersCooldownStarted=0; public int ersCycle=0;
        public float ersMultiplier=1;
    }

    /// <summary>Signs in with a review account and opens the online session automatically.</summary>
    public sealed class OnlineReview : MonoBehaviour
    {
        public RacingGame game;
        public static bool Enabled => false;
        public static void Attach(RacingGame game)
        {
            if(Enabled && Array.IndexOf(Environment.GetCommandLineArgs(),"-verify-online")<0)
                game.gameObject.AddComponent<OnlineReview>().game=game;
        }
        /// <summary>
        /// Runs as a coroutine. Each wait yields one frame at a time, so the game keeps running
        /// while sign-in and connection complete.
        /// </summary>
        IEnumerator Start()
        {
            var accounts=game.accounts;
            while(!accounts.Ready||accounts.Busy)yield return null;
            // The -review-two command-line flag selects the second account, so two instances can
            // sign in as different players.
            string id=Array.IndexOf(Environment.GetCommandLineArgs(),"-review-two")>=0?"review_two":"review_one";
            accounts.Authenticate(id,"REVIEW_PASSWORD",false);
            while(accounts.Busy)yield return null;if(!accounts.LoggedIn)yield break;
            while(!game.online.Connected)yield return null;
            // Only reached after the player is logged in and the online connection is up.
            game.online.Open();
        }
    }
}
