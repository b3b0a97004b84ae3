/*
 * Hot-reloads tyre tuning from a JSON file beside the game folder, or a bundled resource, at most
 * once a second, and records per-track best laps. Refresh caches the applied tuning, file write
 * time and track id, so it only re-reads when forced or one of these changes. On failure it logs,
 * shows the error and keeps the previous tuning.
 */
using System;
using System.IO;
using UnityEngine;
namespace FentaTra
{
public sealed class OfflineCircuitSettings : MonoBehaviour
{
 public RacingGame game;
 float next;
 static DateTime stamp;
 static TyreTuning latest;
 static string appliedTrack = "";
 public static string DesignerUrl{get{string[] args=Environment.GetCommandLineArgs();int i=Array.IndexOf(args,"-designer-port");return "http://127.0.0.1:"+(i>=0&&i+1<args.Length?args[i+1]:"8767")+"/";}}
 public static string ConfigPath{get{return Path.Combine(Directory.GetParent(Application.dataPath).FullName,"six-circuit-tuning.json");}}
 public static bool Refresh(RacingGame game,bool force=false)
 {
  if(!ControlReview.Enabled||game==null)return false;
  try
  {
   // An absent file yields DateTime.MinValue, which still matches the cache while it stays absent.
   DateTime write=File.Exists(ConfigPath)?File.GetLastWriteTimeUtc(ConfigPath):DateTime.MinValue;
   if(!force&&latest!=null&&stamp==write&&appliedTrack==game.setup.trackId)return true;
   TyreTuning tuning;
   if(File.Exists(ConfigPath))tuning=JsonUtility.FromJson<TyreTuning>(File.ReadAllText(ConfigPath));
   else{TextAsset fallback=Resources.Load<TextAsset>("ControlReviewTuning");tuning=fallback==null?new TyreTuning():JsonUtility.FromJson<TyreTuning>(fallback.text);}
   // The menu uses ApplyFor; any other state uses ApplyRoadFor.
   bool valid=tuning!=null&&(game.state==RaceState.Menu?tuning.ApplyFor(game.setup.trackId):tuning.ApplyRoadFor(game.setup.trackId));
   if(!valid)throw new Exception("参数格式或数值范围不正确");
   foreach(RaceCar c in game.cars)c.surfaceMultiplier=c.OffRoad?VehiclePhysics.OffRoadMultiplier:1f;
   // Set only after validation, so a bad file is re-read every second.
   latest=tuning;stamp=write;appliedTrack=game.setup.trackId;
   if(game.tuning!=null)game.tuning.Latest=tuning;
   game.accounts.Message=TrackCatalog.Label(game.setup.trackId)+" · 参数版本 "+tuning.revision+" · 本地离线试玩";
   return true;
  }
  catch(Exception e){Debug.LogWarning("Offline tuning: "+e.Message);game.accounts.Message="配置读取失败，继续使用上次有效参数："+e.Message;return false;}
 }
 void Update()
 {
  if(game==null)return;
  if(Time.unscaledTime>=next){next=Time.unscaledTime+1f;Refresh(game);}
  // Only player cars' valid laps of at least 40 seconds count.
  if(game.state==RaceState.Racing||game.state==RaceState.Finished||game.state==RaceState.Finishing)
  {for(int c=0;c<game.PlayerCount;c++){RaceCar car=game.cars[c];for(int i=0;i<car.progress.laps;i++)if(car.progress.validLaps[i]){float seconds=(float)car.progress.lapDurations[i];string key="SixCircuit.Best."+game.track.Definition.Id;if(seconds>=40f&&(PlayerPrefs.GetFloat(key,0)==0||seconds<PlayerPrefs.GetFloat(key)))
     {PlayerPrefs.SetFloat(key,seconds);PlayerPrefs.Save();}}}}
 }
}
}
