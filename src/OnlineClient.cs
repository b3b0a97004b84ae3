/*
 * Runs one online racing session over a websocket transport. It connects with the account's
 * session token, parses each incoming JSON packet in ReceivePacket, and keeps the room, social and
 * chat state. A "load" packet starts the race view through Prepare. After that, TickFrame makes
 * the host run the authoritative fixed-step simulation from everyone's inputs and publish
 * snapshots. Other players send one input per step, predict their own car and draw the rest from
 * buffered snapshots on a delayed clock. A dropped connection clears the whole session and
 * schedules reconnects with growing delays.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FentaTra
{
    public sealed class OnlineClient : MonoBehaviour
    {
        public RacingGame game;
        OnlineTransport transport;
        /// <summary>
        /// Social lists are replaced as a whole by each "social" packet, and a missing list becomes
        /// empty.
        /// </summary>
        public OnlinePerson[] Friends=new OnlinePerson[0];
        public OnlinePerson[] Incoming=new OnlinePerson[0];
        public OnlinePerson[] Outgoing=new OnlinePerson[0];
        /// <summary>
        /// Default track list, replaced by the "hello" packet's tracks when it carries any.
        /// </summary>
        public OnlineTrack[] Tracks=new[]{new OnlineTrack{id="soltero",name="铃鹿赛道"},new OnlineTrack{id="silverstone",name="银石赛道"},new OnlineTrack{id="monaco",name="摩纳哥赛道"},new OnlineTrack{id="monza",name="蒙扎赛道"},new OnlineTrack{id="spa",name="斯帕赛道"},new OnlineTrack{id="interlagos",name="因特拉戈斯赛道"}};
        /// <summary>
        /// Holds at most eight invites, one per room code; the oldest is dropped first.
        /// </summary>
        public readonly List<OnlinePacket> Invites=new List<OnlinePacket>();
        /// <summary>
        /// Keyed by the other participant's id, whichever side sent the message; each list keeps
        /// its last 60 lines through Line.
        /// </summary>
        public readonly Dictionary<string,List<string>> DirectChats=new Dictionary<string,List<string>>();
        public readonly List<string> RoomChat=new List<string>();
        /// <summary>
        /// While Overlay is set, TickNetworkFrame drives the player's car with default (empty)
        /// input.
        /// </summary>
        public OnlineRoom Room; public bool Ready,Loaded,Overlay; public string Message="";
        public string MyId=""; public int ReceivedSnapshots; public float PingMilliseconds;
        public bool Completed; public int SpectatedIndex; bool watchOnly;
        /// <summary>
        /// simulationTime is the host's simulated race clock. remoteClock is the non-host render
        /// time, which trails the latest snapshot.
        /// </summary>
        double simulationTime,remoteClock; float physicsAccumulator; bool clockStarted;
        OnlinePrediction prediction; float nextRetireRequest;
        /// <summary>
        /// Positive infinity means no reconnect is scheduled.
        /// </summary>
        float retryConnectAt=float.PositiveInfinity;
        /// <summary>
        /// Highest snapshot sequence accepted so far; -1 lets a first snapshot with seq 0 through.
        /// </summary>
        int lastSequence=-1;
        /// <summary>
        /// Latest input packet per car network id and its local arrival time; HostStep ignores
        /// inputs older than 0.6 s.
        /// </summary>
        readonly Dictionary<string,OnlinePacket> inputs=new Dictionary<string,OnlinePacket>();
        readonly Dictionary<string,float> inputAt=new Dictionary<string,float>();
        /// <summary>
        /// Last received state per car id, used to place cars when this client takes over as host
        /// and to drive non-host rendering.
        /// </summary>
        readonly Dictionary<string,OnlineCarState> latest=new Dictionary<string,OnlineCarState>();
        /// <summary>
        /// clockOffset is server time minus local realtime; nextPing is the local time of the next
        /// ping.
        /// </summary>
        double clockOffset,nextPing;
        double lastSnapshotTime; float nextState,nextCrew,lastArrival;
        string connectedAccount="";
        int failures; int inputSequence,snapshotSequence; bool attempted;
        /// <summary>
        /// awaitingHostSnapshot pauses ticking after this client becomes host mid-race with results
        /// present, until one more snapshot arrives.
        /// </summary>
        OnlineWeatherState lastWeather; bool awaitingHostSnapshot; readonly OnlineContactWorld contactWorld=new OnlineContactWorld();
        public Func<DriverInput> VerificationInput;
        public System.Action<OnlinePacket> PacketObserved;
        public bool SupportsERS{get;private set;}
        public OnlineResult MyResult=>Room==null?null:Array.Find(Room.results,x=>x.id==MyId);
        /// <summary>
        /// &amp;&amp; binds tighter than ||, so a finished or retired result counts only when
        /// MyResult is non-null.
        /// </summary>
        public bool Spectating=>Active&&(watchOnly||Completed||MyResult!=null&&(MyResult.finished||MyResult.retired));
        public bool JoinedNext=>Room!=null&&Array.IndexOf(Room.joined,MyId)>=0;
        /// <summary>
        /// Returns null with no cars; otherwise clamps the index and, if that car is Done, moves to
        /// the first car still running, if there is one.
        /// </summary>
        public RaceCar WatchedCar{get{if(game.cars.Count==0)return null;SpectatedIndex=Mathf.Clamp(SpectatedIndex,0,game.cars.Count-1);if(game.cars[SpectatedIndex].Done){int alive=game.cars.FindIndex(x=>!x.Done);if(alive>=0)SpectatedIndex=alive;}return game.cars[SpectatedIndex];}}
        public void CycleSpectator(){if(game.cars.Count>0)SpectatedIndex=(SpectatedIndex+1)%game.cars.Count;}
        /// <summary>
        /// Rate-limited: a retire request goes out at most once per two unscaled seconds.
        /// </summary>
        public void Retire(){if(Active&&!Spectating&&Time.unscaledTime>=nextRetireRequest){nextRetireRequest=Time.unscaledTime+2;Send(new OnlinePacket{type="retire",race=Room.race});}}
        public bool Connected=>transport!=null&&transport.Connected&&Ready;
        public bool IsHost=>Room!=null&&Room.host==MyId;
        /// <summary>
        /// Requires a loaded race view and a room that has left the lobby; most race handling
        /// checks this first.
        /// </summary>
        public bool Active=>Loaded&&Room!=null&&Room.state!="lobby";
        public double ServerNow=>Time.realtimeSinceStartupAsDouble+clockOffset;public double CrewRenderTime=>remoteClock;
        public float PredictionCorrection=>prediction==null?0:prediction.LastCorrection;public int ContactCorrections=>contactWorld.Corrections;
        public void ResetContactPresentation()=>contactWorld.Clear();
        /// <summary>
        /// runInBackground keeps packets flowing while the window is unfocused; the transport's
        /// callbacks are wired to this client.
        /// </summary>
        void Awake(){Application.runInBackground=true;
            transport=gameObject.AddComponent<OnlineTransport>();
            transport.Receive=Receive;
            transport.Opened=()=>Message="正在验证联机会话…";
            transport.Closed=Disconnected;}
        void Update(){
            if(game==null||game.accounts==null)return;var a=game.accounts;
            // Logging out tears down any attempted or live connection.
            if(!a.LoggedIn){if(attempted||Ready)Disconnect();return;}
            // A change of account drops the old session and reconnects with the new user's token.
            if(connectedAccount!=a.User.id){Disconnect();connectedAccount=a.User.id;Connect();}
            if(!transport.Connected&&Time.unscaledTime>=retryConnectAt)Connect();
            // Pings every two seconds; the echoed local time gives the round trip in the "pong"
            // handler.
            if(transport.Connected&&Time.realtimeSinceStartupAsDouble>=nextPing){nextPing=Time.realtimeSinceStartupAsDouble+2;Send(new OnlinePacket{type="ping",echo=Time.realtimeSinceStartupAsDouble});}
            // Non-host racers show a delay notice once no snapshot has arrived for over three
            // seconds.
            if(Active&&Room.state=="racing"&&!IsHost&&Time.unscaledTime-lastArrival>3f)game.notices[0].Post("online-stale","联机同步延迟，正在等待房主…",1);
        }
        public void Connect(){
            if(ControlReview.Enabled){Message="本地检查版：联机功能在正式版使用";return;}
            if(!game.accounts.LoggedIn)return;
            retryConnectAt=float.PositiveInfinity;
            attempted=true;
            Ready=false;
            Message="正在连接互联网联机服务…";
            // The HTTP scheme of the API URL becomes the matching websocket scheme, and
            // "/online/ws?protocol=8" is appended.
            string url=game.accounts.ApiUrl.Replace("https://","wss://").Replace("http://","ws://")+"/online/ws?protocol=8";
            transport.Connect(url,game.accounts.SessionToken);
            // Zero makes the first ping go out on the next Update once connected.
            nextPing=0;
        }
        /// <summary>
        /// A deliberate disconnect resets the failure count and cancels any scheduled retry.
        /// </summary>
        public void Disconnect(){retryConnectAt=float.PositiveInfinity;failures=0;transport?.Close();Ready=SupportsERS=false;attempted=false;connectedAccount="";MyId="";ClearSession();}
        /// <summary>
        /// Backoff grows by two seconds per failure: 2, 4, 6, 8, then 10 s. The sixth straight
        /// failure stops automatic retries. A "hello" resets the count.
        /// </summary>
        void Disconnected(){Ready=false;ClearSession();failures++;retryConnectAt=failures<=5?Time.unscaledTime+Mathf.Min(15,2*failures):float.PositiveInfinity;Message=failures<=5?"连接中断，正在重连；原房间会话已结束。":"无法连接联机服务，请重新登录或点击重连。";}
        void ClearSession(){
            // The race view is ended before Room is cleared.
            EndRaceView();Room=null;Friends=Incoming=Outgoing=new OnlinePerson[0];DirectChats.Clear();RoomChat.Clear();Invites.Clear();inputs.Clear();inputAt.Clear();latest.Clear();
            game?.GetComponent<RaceHUD>()?.ClearOnlineFields();
        }
        public void Send(OnlinePacket p){transport.Send(OnlineWire.Serialize(p));}
        public void Command(string type,string id="",string text="")=>Send(new OnlinePacket{type=type,id=id,text=text});
        /// <summary>
        /// Clears room state locally right away instead of waiting for the server's "room_left".
        /// </summary>
        public void Leave(){Send(new OnlinePacket{type="leave"});EndRaceView();Room=null;RoomChat.Clear();game.GetComponent<RaceHUD>()?.ClearRoomField();}
        public void Action(string action,int tyre=1,bool changeTyres=false,bool repair=false){if(Active&&!Spectating)Send(new OnlinePacket{type="action",race=Room.race,action=action,tyre=tyre,changeTyres=changeTyres,repair=repair});}
        public bool RequestERS()
        {
            if(!SupportsERS||!Active||Spectating||game.Player.CrewControlsLocked||game.state!=RaceState.Racing||!game.ers[0].Available)return false;
            // The host is the authority, so it applies its own ERS request directly; others send
            // it as an action.
            if(IsHost)ApplyAction(new OnlinePacket{id=MyId,action="ers",race=Room.race});
            else Action("ers");
            return true;
        }
        public void Open()
        {
            game.accounts.Page=PortalPage.Online;
            if(!Connected&&!transport.Connected)Connect();
        }
        /// <summary>
        /// Keeps only the newest 60 lines of a chat.
        /// </summary>
        static void Line(List<string> lines,string value){lines.Add(value);if(lines.Count>60)lines.RemoveAt(0);}
        void Receive(string json)
        {
            ReceivePacket(json);
        }
        void ReceivePacket(string json)
        {
            // Malformed JSON or a null result is dropped before PacketObserved is raised.
            OnlinePacket p;try{p=JsonUtility.FromJson<OnlinePacket>(json);}catch{return;}if(p==null)return;
            switch(p.type)
            {
                case "hello":
                    // Ready needs protocol 8 and weather support; the first clock offset ignores
                    // latency until pongs refine it.
                    MyId=p.id;Ready=p.protocol==8&&p.weatherSupported;SupportsERS=p.ersSupported;failures=0;clockOffset=p.server_time-Time.realtimeSinceStartupAsDouble;
                    Tracks=p.tracks??Tracks;
                    Message=Ready?"已连接 · 聊天仅在本次在线会话显示":"客户端版本不匹配，请更新游戏";
                    break;
                case "pong":
                {
                    double rtt=Time.realtimeSinceStartupAsDouble-p.echo;PingMilliseconds=(float)(rtt*1000);
                    // Assumes the server stamped its time halfway through the round trip.
                    double measured=p.server_time+rtt*.5-Time.realtimeSinceStartupAsDouble;
                    // Moves the offset 10% toward the measurement, capped at 20 ms per pong. For
                    // example, a 0.5 s error gives 0.05, which is clipped to 0.02.
                    clockOffset+=Math.Max(-.02,Math.Min(.02,(measured-clockOffset)*.1));
                    break;
                }
                case "social":
                    Friends=p.friends??new OnlinePerson[0];Incoming=p.incoming??new OnlinePerson[0];Outgoing=p.outgoing??new OnlinePerson[0];
                    break;
                case "error":
                case "notice":Message=p.message;if(Active)game.notices[0].Post("online",Message,4);break;
                case "dm":
                {
                    // For messages this client sent, the chat is filed under the recipient.
                    string partner=p.id==MyId?p.to:p.id;
                    List<string> lines;
                    if(!DirectChats.TryGetValue(partner,out lines)){lines=new List<string>();DirectChats[partner]=lines;}
                    Line(lines,(p.id==MyId?"我":p.id)+"："+p.text);
                    break;
                }
                case "room_chat":
                    if(Room!=null&&p.room_code==Room.code)Line(RoomChat,p.id+"："+p.text);
                    break;
                case "chat_end":
                    DirectChats.Remove(p.id);
                    var hud=game.GetComponent<RaceHUD>();
                    if(hud!=null)hud.ClearDirectField(p.id);
                    break;
                case "invite":
                    // Replaces an older invite for the same room and trims the list to eight.
                    Invites.RemoveAll(x=>x.code==p.code);Invites.Add(p);if(Invites.Count>8)Invites.RemoveAt(0);
                    Message=p.id+" 邀请你进入赛前大厅";if(game.state!=RaceState.Menu)game.notices[0].Post("invite",Message,6);break;
                case "room":
                {
                    bool wasHost=IsHost;
                    string championBefore=Room==null?"":Room.champion;
                    // Room chat is reset only when the room code changes.
                    if(Room==null||Room.code!=p.room.code)RoomChat.Clear();
                    Room=p.room;
                    if(game.state==RaceState.Menu)game.accounts.Page=PortalPage.Online;
                    if(Room.state=="lobby"&&Loaded)EndRaceView();
                    // Host takeover mid-race: resume the simulation from the last snapshot's time
                    // and sequence, restore weather and crew authority, and snap cars to their
                    // last known states.
                    if(!wasHost&&IsHost&&Loaded)
                    {
                        physicsAccumulator=0;clockStarted=true;prediction=null;
                        simulationTime=lastSnapshotTime;game.raceTime=(float)simulationTime;
                        snapshotSequence=lastSequence;
                        // If results already exist, ticking waits for one more snapshot before
                        // simulating.
                        awaitingHostSnapshot=Room.results.Length>0;
                        if(lastWeather!=null)game.weather.ApplyOnline(lastWeather);
                        game.pitCrew?.RestoreOnlineAuthority();
                        foreach(var c in game.cars)if(latest.TryGetValue(c.networkId,out var st)){c.ApplyOnline(st);c.position=new Vector3(st.x,st.y,st.z);c.yaw=st.yaw;c.SyncPresentation();}
                    }
                    // Posts the champion notice once, when the champion first appears or changes.
                    if(Active&&!string.IsNullOrEmpty(Room.champion)&&championBefore!=Room.champion)
                    {
                        var winner=Array.Find(Room.roster,x=>x.id==Room.champion);
                        game.notices[0].Post("champion","冠军产生："+(winner==null?Room.champion:winner.team)+"！继续争取名次，或点击退赛。",12);
                    }
                    break;
                }
                case "load":Room=p.room;Prepare();break;
                // A resumed race is watched only and is not acknowledged as loaded.
                case "resume":Room=p.room;Prepare(acknowledge:false);watchOnly=true;break;
                case "cancel_load":Message=p.message;EndRaceView();break;
                case "room_left":case "room_closed":Message=p.message;EndRaceView();Room=null;RoomChat.Clear();game.GetComponent<RaceHUD>()?.ClearRoomField();break;
                case "back_lobby":EndRaceView();RoomChat.Clear();break;
                // The host keeps only the newest input per player for the current race.
                case "input":if(IsHost&&Active&&p.race==Room.race){inputs[p.id]=p;inputAt[p.id]=Time.unscaledTime;}break;
                case "action":if(IsHost&&Active&&p.race==Room.race)ApplyAction(p);break;
                // Freezes the retiring car's classification distance and stops it.
                case "retired":if(Active&&p.race==Room.race){var retired=game.cars.Find(x=>x.networkId==p.id);if(retired!=null&&!retired.Done){retired.retirementDistance=retired.ClassificationDistance;retired.retired=true;retired.retiredAt=game.raceTime;retired.speed=0;}};break;
                case "crew":
                    if(Active&&p.race==Room.race&&!IsHost)
                    {
                        var crew=game.pitCrew;
                        if(crew!=null)crew.ReceiveOnline(p.crew,p.type=="snapshot"?p.crewTime:p.time,p.crewStrikes);
                    }
                    break;
                case "snapshot":
                    // Older snapshots are dropped; an equal sequence is still accepted.
                    if(Active&&p.race==Room.race&&p.seq>=lastSequence)
                    {
                        lastSequence=p.seq;snapshotSequence=Mathf.Max(snapshotSequence,p.seq);lastArrival=Time.unscaledTime;lastSnapshotTime=p.time;lastWeather=p.weather;ReceivedSnapshots++;
                        // Non-hosts, or a new host waiting to resync, take the full state. An
                        // active host only copies ranking and retirement data from its own echoed
                        // snapshot.
                        if(!IsHost||awaitingHostSnapshot)
                        {
                            AcceptState(p);
                            if(awaitingHostSnapshot)
                            {
                                simulationTime=p.time;
                                // After a takeover, positions are snapped instead of interpolated.
                                foreach(var c in game.cars)if(latest.TryGetValue(c.networkId,out var st)){c.position=new Vector3(st.x,st.y,st.z);c.yaw=st.yaw;c.SyncPresentation();}
                                awaitingHostSnapshot=false;
                            }
                        }
                        else foreach(var c in p.cars)
                        {
                            latest[c.id]=c;var car=game.cars.Find(x=>x.networkId==c.id);
                            if(car!=null)
                            {
                                car.networkRank=c.rank;car.networkGap=c.gap;car.networkFinishOrder=c.finishOrder;car.networkRetireOrder=c.retireOrder;
                                if(c.retired&&!car.retired){car.retirementDistance=c.raceDistance;car.retiredAt=c.retiredAt;car.retired=true;car.speed=0;}
                                if(c.finished)car.finalRank=c.rank;
                            }
                        }
                        // A complete snapshot ends the race locally and hides the overlay.
                        if(p.complete){Completed=true;game.state=RaceState.Finished;Overlay=false;}
                    }
                    break;
            }
            PacketObserved?.Invoke(p);
        }
        void Prepare(bool acknowledge=true)
        {
            // Loading the same race twice is ignored.
            if(Loaded&&game.OnlineRaceId==Room.race)return;
            // Resets all per-race clocks, sequences and prediction so nothing carries over from
            // the previous race.
            Loaded=true;Completed=false;watchOnly=false;SpectatedIndex=0;contactWorld.Clear();simulationTime=0;remoteClock=0;physicsAccumulator=0;clockStarted=false;prediction=null;Overlay=false;lastSequence=-1;snapshotSequence=0;inputSequence=0;nextState=nextCrew=nextRetireRequest=0;
            inputs.Clear();inputAt.Clear();latest.Clear();lastWeather=null;awaitingHostSnapshot=false;
            lastArrival=Time.unscaledTime;lastSnapshotTime=0;
            Room.tuning?.Apply();
            game.StartOnline(Room,MyId);
            // Barriers cannot be destroyed in online races.
            game.track.barriers.Destructible=false;
            // Tells the server this client finished loading.
            if(acknowledge)Send(new OnlinePacket{type="loaded",race=Room.race});
        }
        void EndRaceView()
        {
            // Does nothing when no race view is loaded, so repeated end packets are harmless.
            if(!Loaded)return;
            Loaded=false;Overlay=false;game.EndOnline();
        }
        public void TickFrame()
        {
            TickNetworkFrame();
        }
        void TickNetworkFrame()
        {
            if(!Active||awaitingHostSnapshot)return;
            // During loading the countdown holds at five.
            if(Room.state=="loading"){game.countdown=5;return;}
            // The countdown is the seconds until start_at; for example, a start 3 s ahead shows 3.
            double serverElapsed=ServerNow-Room.start_at;game.countdown=(float)Math.Max(0,-serverElapsed);
            // Before the start, the game stays in Countdown and no physics runs.
            if(!clockStarted&&serverElapsed<0)
            {
                game.state=RaceState.Countdown;return;
            }
            if(!clockStarted)
            {
                // Late starts catch up by at most 100 ms.
                clockStarted=true;physicsAccumulator=(float)Math.Min(.1,Math.Max(0,serverElapsed));
            }
            if(game.state==RaceState.Countdown)game.state=RaceState.Racing;
            // After the finish this client stops stepping, sending inputs and publishing.
            if(game.state==RaceState.Finished)return;
            // Spectators and an open overlay send empty input. VerificationInput replaces the
            // device read when it is set.
            DriverInput input=Overlay||Spectating?default:(VerificationInput==null?DriverInput.Read(0):VerificationInput());
            // Frames are clamped to 0.2 s, so one hitch runs at most 12 steps of 1/60 s.
            float frame=Mathf.Min(.2f,Time.unscaledDeltaTime);
            physicsAccumulator+=frame;
            const float fixedStep=1f/60f;
            if(IsHost)
            {
                // The host's own input goes into the same table as remote inputs, so every car
                // goes through one path.
                var h=InputPacket(input);h.id=MyId;inputs[MyId]=h;inputAt[MyId]=Time.unscaledTime;
                while(physicsAccumulator>=fixedStep&&game.state!=RaceState.Finished)
                {
                    physicsAccumulator-=fixedStep;HostStep(fixedStep);
                }
                if(Time.unscaledTime>=nextCrew&&game.pitCrew!=null)
                {
                    // Crew state is broadcast five times a second while the pit crew is
                    // network-active, otherwise once a second.
                    nextCrew=Time.unscaledTime+(game.pitCrew.NetworkActive?.2f:1f);
                    Send(new OnlinePacket{type="crew",race=Room.race,time=simulationTime,crew=game.pitCrew.CaptureOnline(),crewStrikes=game.pitCrew.StrikeCount});
                }
                // Snapshots go out about every 50 ms, and on every frame once the race has
                // finished.
                if(Time.unscaledTime>=nextState||game.state==RaceState.Finished){nextState=Time.unscaledTime+.05f;Publish();}
            }
            else
            {
                while(physicsAccumulator>=fixedStep)
                {
                    physicsAccumulator-=fixedStep;
                    if(!Spectating)
                    {
                        // Each fixed step sends one numbered input and runs the local prediction
                        // with it.
                        var packet=InputPacket(input);Send(packet);
                        prediction?.Step(packet.seq,input,fixedStep,game.raceTime);
                    }
                }
                // Render target is 100 ms behind the latest snapshot, plus time since it arrived,
                // capped at 150 ms. For example, 40 ms after arrival gives lastSnapshotTime minus
                // 0.06.
                double target=lastSnapshotTime+Math.Min(.15,Time.unscaledTime-lastArrival)-.1;
                // The first frame jumps straight to the target; later frames move toward it
                // through OnlineRenderClock.
                if(remoteClock==0)remoteClock=target;
                else remoteClock=OnlineRenderClock.Advance(remoteClock,target,frame);
                foreach(var c in game.cars)if(latest.TryGetValue(c.networkId,out var s))
                {
                    // Only the player's own car uses prediction, with physicsAccumulator*60 as the
                    // fraction of a step left over.
                    if(c.networkId==MyId&&prediction!=null&&!Spectating)prediction.Present(c,frame,physicsAccumulator*60);
                    else c.AnimateBuffered(remoteClock,frame);
                }
                game.raceTime=(float)(lastSnapshotTime+Math.Min(.15,Time.unscaledTime-lastArrival));
            }
        }

        /// <summary>
        /// Each packet gets the next sequence number, which hosts echo back as networkInputAck;
        /// digital up/down flags come from the analog values being positive.
        /// </summary>
        OnlinePacket InputPacket(DriverInput input)=>new OnlinePacket{type="input",race=Room.race,seq=++inputSequence,up=input.throttle>0,down=input.brake>0,turn=input.steering,analogInput=true,throttle=input.throttle,analogBrake=true,brake=input.brake};
        void HostStep(float dt)
        {
            simulationTime+=dt;game.raceTime=(float)simulationTime;
            // Lead is the largest share of race distance done by any running car. For example, 1.5
            // laps of a 3-lap race gives 0.5.
            float lead=0; foreach(var c in game.cars)if(!c.retired)lead=Mathf.Max(lead,c.progress.RaceDistance(c.distance)/(game.raceLaps*Circuit.Length));
            game.weather.Step(game.raceTime,lead,dt);
            game.pitCrew?.PrepareTraffic();
            foreach(var c in game.cars)
            {
                c.CaptureSteering();
                c.onlineERS.Step(game.raceTime);
                c.ersMultiplier=c.onlineERS.Multiplier;
                DriverInput d=default;
                // Inputs older than 0.6 s are treated as released controls.
                if(inputs.TryGetValue(c.networkId,out var p) &&Time.unscaledTime-inputAt[c.networkId]<.6f)d=new DriverInput
                {
                    throttle=p.InputThrottle,brake=p.InputBrake,
                    reverseHeld=p.InputBrake>0,
                    steering=p.turn
                };
                // The acknowledged sequence advances even when the input is too old to apply.
                if(p!=null)c.networkInputAck=p.seq;
                // Finished, retired or pit-locked cars get no driver input.
                if(c.Done||c.pit.Locked)d=default;
                d.Apply(c,dt);
                c.Tick(dt,game.raceTime,simulationTime,true);
            }
            // Collisions run after every car has ticked, so contacts see this step's positions.
            RaceCar.Collide(game.cars,game.raceTime);
            game.pitCrew?.SimulateContacts(dt);
            foreach(var c in game.cars)
            {
                int beforeLaps=c.progress.laps;
                c.UpdateProgress(simulationTime);
                // The lap notice is only for the car with id 0 and shows the lap just completed.
                if(c.id==0 && c.progress.laps>beforeLaps)game.notices[0].Post("lap","第 "+c.progress.laps+" 圈完成 · "+RaceHUD.TimeText(c.progress.lapDurations[beforeLaps]),4);
                if(!c.retired)c.timeline.Record(c.ClassificationDistance,c.finishSeconds>=0?c.finishSeconds:game.raceTime);
            }
            var ranked=game.Ranked();
            // Ranks are 1-based; finished cars also fix their final rank.
            for(int i=0;i<ranked.Count;i++){ranked[i].networkRank=i+1;if(ranked[i].progress.finished)ranked[i].finalRank=i+1;}
        }
        void Publish()
        {
            PublishPacket();
        }
        void PublishPacket()
        {
            var ranked=game.Ranked();var states=new List<OnlineCarState>();
            // Gaps are measured on the host's own timelines, not taken from the copies its last
            // snapshot brought back.
            foreach(var c in game.cars){c.networkGap="";var s=c.CaptureOnline();s.gap=RaceTimeline.Label(c,ranked[0],game.raceTime);states.Add(s);}
            // Each snapshot takes the next sequence number, which keeps the client-side "snapshot"
            // seq filter moving forward.
            Send(new OnlinePacket{type="snapshot",race=Room.race,seq=++snapshotSequence,time=simulationTime,cars=states.ToArray(),weather=game.weather.CaptureOnline()});
        }
        void AcceptState(OnlinePacket p)
        {
            AcceptPacket(p);
        }
        void AcceptPacket(OnlinePacket p)
        {
            game.pitCrew?.ReceiveOnline(p.crew,p.type=="snapshot"?p.crewTime:p.time,p.crewStrikes);
            // A host that accepted a resync snapshot takes back pit-crew authority.
            if(IsHost)game.pitCrew?.RestoreOnlineAuthority();
            lastSnapshotTime=p.time;game.raceTime=(float)p.time;game.weather.ApplyOnline(p.weather);
            foreach(var s in p.cars){
                // Each state is added to the car's motion buffer; a jump in motion clears the
                // contact constraints.
                var c=game.cars.Find(x=>x.networkId==s.id);if(c==null)continue;latest[s.id]=s;c.ApplyOnline(s);c.onlineMotion.Add(s,p.time);
                if(c.onlineMotion.Discontinuity)contactWorld.Clear();
                if(s.id==MyId && !IsHost)
                {
                    // Prediction is created on the first state for this player's car and
                    // reconciled against each later one.
                    if(prediction==null)prediction=new OnlinePrediction(c);
                    prediction.Reconcile(s,(float)p.time);
                }
            }
            // A complete snapshot moves every car straight to its final state.
            if(p.complete)foreach(var c in game.cars)c.AnimateOnline(latest[c.networkId],1);
        }
        void ApplyAction(OnlinePacket p)
        {
            // Ignores actions for unknown or done cars, and any action outside the Racing state.
            var c=game.cars.Find(x=>x.networkId==p.id);if(c==null||c.Done||game.state!=RaceState.Racing)return;
            if(p.action=="ers")
            {
                if(SupportsERS&&!c.CrewControlsLocked)c.onlineERS.Activate(game.raceTime,c.BasePerformanceIndex);
                return;
            }
            if(p.action=="recover"){c.Recover();contactWorld.Clear();return;}
            // Pit actions need the car inside its team's box at stop speed; cancelling is allowed
            // anywhere.
            bool valid=c.inPitLane&&PitLane.InBox(c.teamId,c.distance,c.lateral)&&TyreConfig.WithinStopSpeed(c.speed);
            if(p.action=="pit_cancel")c.pit.Cancel();
            else if(valid)
            {
                if(p.action=="pit_open")c.pit.Reopen(true,c.speed);
                if(p.action=="pit_tyre")c.pit.Confirm((TyreKind)p.tyre);
                if(p.action=="pit_service")c.pit.ConfirmService((TyreKind)p.tyre,p.changeTyres,p.repair,c.damage);
                if(p.action=="pit_repair")c.pit.ConfirmRepair(c.damage);
            }
        }
        public void RenderCars()
        {
            // The host interpolates with the leftover fraction of a physics step; other clients
            // draw from their online buffers. Contact constraints run last on the presented
            // positions.
            if(IsHost){foreach(var c in game.cars)c.Render(physicsAccumulator*60);}
            else foreach(var c in game.cars)c.RenderOnline();
            contactWorld.Constrain(game.cars,true);
        }
    }
}
