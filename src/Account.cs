/*
 * Talks to a remote account service over HTTP for sign-in, profile, control layout, score boards
 * and race records, and queues race results for later delivery. Request is the one HTTP path every
 * coroutine uses; each public action starts a coroutine guarded by Busy and reports the reply
 * through Message. A race goes through PrepareRace and StartRace, which registers a race id with
 * the server; Lap, Finished and Abandon then add payloads to a persisted outbox, which Update
 * drains through Pump while a user is logged in. The session token and the outbox are kept in
 * PlayerPrefs, except that ephemeral sessions neither read nor write the token.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
namespace FentaTra {
[Serializable] public sealed class AccountUser {
 public string id,team,controls; public int skin; public bool has_team,member,designer;
}
[Serializable] public sealed class ScoreRow {
 public string team,track; public int laps,lap; public double seconds; public string date; public int rank;
}
/// <summary>
/// One shape for every endpoint's reply; JsonUtility leaves fields absent from the body at their
/// defaults, so ok stays false unless the server sends it.
/// </summary>
[Serializable] public sealed class ApiReply {
 public bool ok; public string error;
 public AccountUser user; public ScoreRow[]trials,races,singles; public string race_id; public bool saved,duplicate; public GhostLap ghost;
 public string sessionToken;
}
[Serializable] public sealed class AuthRequest { public string id,password; public bool native; }
[Serializable] public sealed class ProfileRequest { public string team; public int skin; }
[Serializable] public sealed class ControlRequest { public string controls; }
[Serializable] public sealed class RaceRequest { public string race_id,mode,track="soltero"; public int laps; }
[Serializable] public sealed class LapRequest {
 /// <summary>
 /// Lap never sets checkpoints, so every lap payload from this class carries 40.
 /// </summary>
 public string race_id; public int lap; public double seconds,elapsed; public bool valid; public int checkpoints=40;
}
[Serializable] public sealed class FinishRequest { public string race_id; public int rank; public double seconds; public bool normal=true; }
/// <summary>
/// Holds the endpoint path and an already serialized body, so a queued result can be replayed after
/// a restart without its original object.
/// </summary>
[Serializable] public sealed class PendingScore { public string account,path,json; }
[Serializable] public sealed class ScoreOutbox { public List<PendingScore> items=new(); }
public sealed class AccountClient:MonoBehaviour{
 const string BaseUrl="https://bralaza0.example/games/fentatra/api";
 /// <summary>
 /// A "-api" command-line argument followed by a value overrides the base address; for args [game,
 /// -api, X] the index is 1 and X is used, while a trailing "-api" with nothing after it falls back
 /// to the default.
 /// </summary>
 string Url{get{string[] args=Environment.GetCommandLineArgs();int i=Array.IndexOf(args,"-api");return i>=0&&i+1<args.Length?args[i+1]:BaseUrl;}}
 public RacingGame game; public AccountUser User; public PortalPage Page;
 public bool Busy,Ready; public string Message="正在连接账号服务…",SaveStatus="";
 public ScoreRow[]Trials=Array.Empty<ScoreRow>(),Races=Array.Empty<ScoreRow>();
 public string FilterTrack="soltero"; public int FilterLaps=3;
 string nativeToken="";
 public bool LoggedIn=>User!=null&&!string.IsNullOrEmpty(User.id);
 public bool Member=>LoggedIn&&User.member;
 /// <summary>
 /// Needs membership, the designer flag and one of two fixed ids, compared without regard to case.
 /// </summary>
 public bool Designer=>Member&&User.designer&&(string.Equals(User.id,"test",StringComparison.OrdinalIgnoreCase)||string.Equals(User.id,"bralaza",StringComparison.OrdinalIgnoreCase));
 /// <summary>
 /// Counts only the current account's items; items queued by other accounts stay in the outbox
 /// untouched.
 /// </summary>
 public bool HasPending=>LoggedIn&&outbox.items.Exists(x=>x.account==User.id);
 static bool EphemeralSession=>OnlineReview.Enabled||Array.IndexOf(Environment.GetCommandLineArgs(),"-verify-online")>=0;
 public string ApiUrl=>Url;
 public string SessionToken=>nativeToken;
 ScoreOutbox outbox=new();
 public string ActiveRaceId; string activeOwner; bool pumping,guestChosen; float retryAt;
 void Start(){
  nativeToken=EphemeralSession?"":PlayerPrefs.GetString("SolteroSessionToken","");
  // A malformed stored outbox or a missing items list leaves an empty queue, so later Exists and
  // Find calls never see null.
  try{outbox=JsonUtility.FromJson<ScoreOutbox>(PlayerPrefs.GetString("SolteroScoreOutbox","{}"))??new(); outbox.items??=new();}catch{outbox=new();}
  // Verification runs skip the session request and are marked ready at once.
  if(game.verificationMode){Ready=true;Page=PortalPage.Settings;Message="";return;}
  StartCoroutine(Session());
 }
 void Update(){
  if(ControlReview.Enabled)return;
  // Starts at most one Pump at a time, and only after retryAt; a failed send pushes retryAt 15
  // seconds ahead.
  if(LoggedIn&&!pumping&&outbox.items.Exists(x=>x.account==User.id)&&Time.unscaledTime>=retryAt)
   StartCoroutine(Pump());
 }
 /// <summary>
 /// Sends a GET when json is null and otherwise a POST with a UTF-8 JSON body and the client
 /// header, adds the bearer token when one is held, and calls done exactly once.
 /// </summary>
 public IEnumerator Request(string path, string json, Action<ApiReply> done){
  if(ControlReview.Enabled){done(new ApiReply{error="本地检查版：账号及联网功能在正式版使用"});yield break;}
  using var req=new UnityWebRequest(Url+path,json==null?"GET":"POST");
  req.downloadHandler=new DownloadHandlerBuffer();
  req.timeout=20;
  if(json!=null){req.uploadHandler=new UploadHandlerRaw(System.Text.Encoding.UTF8.GetBytes(json));
   req.SetRequestHeader("Content-Type","application/json");
   req.SetRequestHeader("X-Soltero-Client","1");}
  if(!string.IsNullOrEmpty(nativeToken))
   req.SetRequestHeader("Authorization","Bearer "+nativeToken);
  yield return req.SendWebRequest();
  // Replies from board, ghost and single-race endpoints are held back while a race is counting
  // down, running or finishing, so their callbacks cannot change state mid-race.
  while((path.StartsWith("/best-run")||path.StartsWith("/ghost5")||path.StartsWith("/single-races"))
   &&(game.state==RaceState.Countdown||game.state==RaceState.Racing||game.state==RaceState.Finishing))
   yield return null;
  ApiReply reply=null;
  // An unparsable or empty body gives a generic connection error; a transport failure forces ok to
  // false even when the body parsed; any failure without a message gets a default one.
  try{reply=JsonUtility.FromJson<ApiReply>(req.downloadHandler.text);}catch{}
  if(reply==null)reply=new ApiReply{error="无法连接账号服务，请检查网络后重试；游客仍可游玩。"};
  if(req.result!=UnityWebRequest.Result.Success)reply.ok=false;
  if(!reply.ok&&string.IsNullOrEmpty(reply.error))reply.error="保存失败，请稍后重试";
  done(reply);
 }
 IEnumerator Session(){
  Busy=true;
  yield return Request("/session",null,r=>{
   // If the player chose guest play while this request was in flight, the reply is ignored so the
   // session does not sign them back in.
   if(guestChosen)return;
   if(r.ok){User=r.user;ApplyUser();Page=PortalPage.Settings;Message="";}else Message=r.error;
  });
  Busy=false;Ready=true;
 }
 /// <summary>
 /// Loads the account's control layout; Controls passes false so saving key positions does not
 /// reset the car skin the player has picked.
 /// </summary>
 void ApplyUser(bool restoreProfileSkin=true){
  if(!LoggedIn)return;
  MobileDrive.LoadLayout(User.id,User.controls);
  if(restoreProfileSkin&&User.has_team){
   game.setup.teams[0]=User.skin;
   game.RefreshGrid();
  }
  game.tuning?.RefreshNow();
 }
 public void Guest(){guestChosen=true;User=null;MobileDrive.LoadLayout("","");Page=PortalPage.Settings;
  Message="游客可玩单人赛及铃鹿 AI 竞技；其他内容仅登录可开启。";ActiveRaceId=null;}
 public void Authenticate(string id,string password,bool register){if(!Busy)StartCoroutine(Auth(id,password,register));}
 IEnumerator Auth(string id,string password,bool register){
  Busy=true;guestChosen=false;Message="正在验证…";
  yield return Request(register?"/register":"/login",JsonUtility.ToJson(new AuthRequest{id=id,password=password,native=true}),r=>{
   // The new token is stored before ApplyUser, and an account without a team is sent to the
   // profile page first.
   if(r.ok){User=r.user;nativeToken=r.sessionToken;SaveToken();ApplyUser();Page=User.has_team?PortalPage.Settings:PortalPage.Profile;
   Message=User.has_team?"登录成功":"请设置自己的车队名称和配色。";}else Message=r.error;});
  Busy=false;
 }
 void SaveToken(){if(EphemeralSession)return;PlayerPrefs.SetString("SolteroSessionToken",nativeToken??"");PlayerPrefs.Save();}
 public void Logout(){if(!Busy)StartCoroutine(SignOut());}
 IEnumerator SignOut(){
  Busy=true;yield return Request("/logout","{}",r=>{
   // Local sign-out state is cleared only when the server confirms the logout.
   if(r.ok){User=null;MobileDrive.LoadLayout("","");nativeToken="";SaveToken();Trials=Races=Array.Empty<ScoreRow>();Page=PortalPage.Entry;
    Message="已退出登录";ActiveRaceId=null;}else Message=r.error;});
  Busy=false;
 }
 public void SaveProfile(string team,int skin){if(!Busy)StartCoroutine(Profile(team,skin));}
 IEnumerator Profile(string team,int skin){
  Busy=true;
  yield return Request("/profile",JsonUtility.ToJson(new ProfileRequest{team=team,skin=skin}),r=>{
   if(r.ok){User=r.user;ApplyUser();Message="车队资料已保存；历史记录保留原参赛名称。";}else Message=r.error;});
  Busy=false;
 }
 public void SaveControls(string controls){
  if(ControlReview.Enabled){Message="测试设置已保存到本机，重新打开仍保留。";return;}
  if(!LoggedIn||Busy)return;
  StartCoroutine(Controls(controls));
 }
 IEnumerator Controls(string controls){
  Busy=true;Message="正在保存按键位置…";
  yield return Request("/controls",JsonUtility.ToJson(new ControlRequest{controls=controls}),r=>{
   if(r.ok){User=r.user;ApplyUser(false);Message="按键位置已保存到账号。";}else Message=r.error;});
  Busy=false;
 }
 public void Subscribe()=>Application.OpenURL(Url+"/online/subscribe");
 public void OpenProfile(){
  if(!LoggedIn)return;
  Page=PortalPage.Profile;FilterLaps=game.setup.laps;FilterTrack=game.setup.trackId;
  LoadBoards();
 }
 public void LoadBoards(){
  // Offline review mode shows the locally stored best lap, where 0 means none exists.
  if(ControlReview.Enabled){float b=PlayerPrefs.GetFloat("SixCircuit.Best."+FilterTrack,0);
   Trials=b>0?new[]{new ScoreRow{seconds=b,team="本机最佳圈"}}:Array.Empty<ScoreRow>();
   Races=Array.Empty<ScoreRow>();Message="离线试玩显示本机最佳圈；正式账号的历史成绩仍保存在服务器。";return;}
  if(!Busy)StartCoroutine(Boards());
 }
 IEnumerator Boards(){
  Busy=true;Message="正在读取成绩…";
  yield return Request("/boards?track="+FilterTrack+"&laps="+FilterLaps,null,r=>{
  // Server singles are merged into the local store, and Trials shows that store's top five instead
  // of the raw reply.
  if(r.ok){SingleRaceScores.Merge(User.id,FilterTrack,r.singles);Trials=SingleRaceScores.Load(User.id,FilterTrack,5);
  Races=r.races??Array.Empty<ScoreRow>();Message="";}else Message=r.error;});
  Busy=false;
 }
 public void PrepareRace(Action launch){
  // Checks run in order: logged-in non-members are sent to subscribe; guests, local duels and
  // verification launch without a race id; otherwise busy, team-less and pending-outbox cases are
  // handled before a race is registered.
  if(LoggedIn&&!Member&&!game.verificationMode){Message="此账号尚未开通会员；请订阅后再进入游戏。";Subscribe();return;}
  if(!LoggedIn||game.setup.mode==RaceMode.LocalDuel||game.verificationMode){ActiveRaceId=null;SaveStatus="";
   launch();return;}
  if(Busy)return;
  if(!User.has_team){Page=PortalPage.Profile;Message="请先设置车队名称和配色。";return;}
  if(HasPending){StartCoroutine(WaitThenStart(launch));return;}
  StartCoroutine(StartRace(launch));
 }
 IEnumerator WaitThenStart(Action launch){
  // Setting retryAt to 0 lets Update start a Pump at once; the wait gives up after 25 seconds.
  Busy=true;Message="正在同步上一场成绩，同步后自动开赛…";retryAt=0;
  float deadline=Time.unscaledTime+25;
  while(HasPending&&Time.unscaledTime<deadline)yield return null;
  Busy=false;
  if(HasPending){Message="成绩仍在等待同步，请检查网络后再试。";yield break;}
  if(LoggedIn)yield return StartRace(launch);
 }
 IEnumerator StartRace(Action launch){
  Busy=true;
  // The chosen skin is captured before the awaits and written back just before launch, since
  // ApplyUser during a request can overwrite teams[0].
  var selectedSkin=game.setup.teams[0];
  var request=new RaceRequest{race_id=Guid.NewGuid().ToString(),mode=game.setup.mode==RaceMode.TimeTrial?"time_trial":"competitive",
   laps=game.setup.laps,track=game.setup.championship?(game.championship.Active?game.championship.CurrentTrack:"soltero"):game.setup.trackId};
  // After each await the user must still be a member with this id; logging out or switching
  // accounts ends the coroutine without starting a race.
  var ghostOwner=User.id;
  if(game.setup.mode==RaceMode.Competitive){
   yield return Request("/single-races?track="+request.track,null,r=>{
    if(Member&&User.id==ghostOwner&&r.ok)SingleRaceScores.Merge(ghostOwner,request.track,r.singles);});
   if(!Member||User.id!=ghostOwner){Busy=false;yield break;}
  }
  yield return Request("/ghost5?track="+request.track,null,r=>{
   if(Member&&User.id==ghostOwner&&r.ok&&PersonalGhost.Valid(r.ghost,ghostOwner,request.track)){
    var key=PersonalGhost.Key(ghostOwner,request.track);
    var remembered=PersonalGhost.Load(key,ghostOwner,request.track);
    // The server ghost replaces the local one only when none is stored or the server lap is
    // shorter.
    if(remembered==null||r.ghost.duration<remembered.duration)PersonalGhost.Save(key,r.ghost);
   }});
  if(!Member||User.id!=ghostOwner){Busy=false;yield break;}
  yield return Request("/races",JsonUtility.ToJson(request),r=>{
  if(r.ok){ActiveRaceId=r.race_id;activeOwner=User.id;SaveStatus="成绩自动保存";Message="";
  game.setup.laps=request.laps;game.setup.trackId=request.track;
  game.setup.mode=request.mode=="time_trial"?RaceMode.TimeTrial:RaceMode.Competitive;
  game.setup.teams[0]=selectedSkin;launch();}else Message=r.error;});
  Busy=false;
 }
 void Enqueue(string path,object value){
  // Payloads are dropped when no race is active or a different account is now logged in than the
  // one that started it.
  if(string.IsNullOrEmpty(ActiveRaceId)||!LoggedIn||User.id!=activeOwner)return;
  outbox.items.Add(new PendingScore{account=activeOwner,path=path,json=JsonUtility.ToJson(value)});Persist();
  SaveStatus="成绩同步中…";retryAt=0;
 }
 void Persist(){PlayerPrefs.SetString("SolteroScoreOutbox",JsonUtility.ToJson(outbox));PlayerPrefs.Save();}
 public void Lap(RaceCar car){
  // Only the player's car (id 0) in competitive mode reports laps; after lap 2, laps is 2, so
  // index 1 holds that lap's data.
  if(car.id!=0||game.setup.mode==RaceMode.TimeTrial)return;
  int i=car.progress.laps-1;
  Enqueue("/lap",new LapRequest{race_id=ActiveRaceId,lap=i+1,seconds=car.progress.lapDurations[i],
   elapsed=car.progress.lapStartedAt,valid=car.progress.validLaps[i]});
 }
 public void Finished(int rank){
  var p=game.Player;
  if(game.setup.mode==RaceMode.TimeTrial){
   // A time trial sends no result to the server: a valid finish is saved locally and the server
   // race is abandoned either way.
   if(!p.retired&&p.progress.finished&&p.progress.AllValid&&p.finishSeconds>0){
    SingleRaceScores.Save(LoggedIn?User.id:"guest",game.setup.trackId,
     game.setup.laps,p.finishSeconds,p.team);
    Abandon();
    SaveStatus=Member?"总成绩已存本机，成绩与幽灵等待成对同步":"单人赛总成绩已保存到本机";
   }else{Abandon();SaveStatus="包含无效圈或未完赛，本场总成绩不入榜";}
  return;}
  if(game.setup.mode!=RaceMode.Competitive||p.retired||!p.progress.finished)return;
  if(!p.progress.AllValid){SaveStatus="包含无效圈，本场竞技成绩不入榜";Abandon();return;}
  // ActiveRaceId is cleared after queuing, so a later Abandon call adds nothing for this race.
  Enqueue("/finish",new FinishRequest{race_id=ActiveRaceId,rank=rank,
   seconds=p.finishSeconds,normal=p.progress.AllValid});ActiveRaceId=null;
 }
 public void Abandon(){if(!string.IsNullOrEmpty(ActiveRaceId))Enqueue("/abandon",new RaceRequest{race_id=ActiveRaceId});ActiveRaceId=null;}
 IEnumerator Pump(){
  pumping=true;
  while(LoggedIn){
   // Sends the account's oldest item first, one at a time; an item leaves the outbox only on an ok
   // reply, and the first failure stops the loop until retryAt.
   var item=outbox.items.Find(x=>x.account==User.id);if(item==null)break;
   ApiReply reply=null;
   yield return Request(item.path,item.json,r=>reply=r);
   if(reply.ok){outbox.items.Remove(item);Persist();SaveStatus=HasPending?"成绩同步中…":"成绩已保存";}
   else{SaveStatus="成绩尚未保存："+reply.error;retryAt=Time.unscaledTime+15;break;}
  }
  pumping=false;
 }
}
}
