// Stands in for the game server's account HTTP API: what AccountClient, GhostCloud, SingleRaceCloud, TrackRecordsClient, ReleaseVersionClient and TuningClient call.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace GameServer {
/// <summary>
/// Registers the HTTP endpoints, each answering JSON through Reply or Fail: a failure carries ok =
/// false and an error message. The local Post and Get helpers read the bearer token. Signed looks
/// the session up under store.Gate and runs the handler only for a known session, still holding
/// that lock. Register and login store and check a salted password hash and open a session. A race
/// moves from running to finished or abandoned, and repeated lap, finish or abandon calls answer
/// duplicate instead of failing. A best-run ghost must pass Valid before it can replace the kept
/// one for its track.
/// </summary>
static class Api {
 static readonly JsonSerializerOptions Json = new() { IncludeFields = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };
 static readonly Regex IdPattern = new("^[A-Za-z0-9_]{3,24}$");

 internal static void Map(WebApplication app, Store store, string version, string tuningFile) {
  void Post<T>(string path, Func<Account, T, IResult> handle) where T : class =>
   app.MapPost(path, async (HttpRequest q) => { T body = await Body<T>(q); return Signed(store, q, a => body == null ? Fail(400, "请求格式错误") : handle(a, body)); });
  void Get(string path, Func<Account, HttpRequest, IResult> handle) => app.MapGet(path, (HttpRequest q) => Signed(store, q, a => handle(a, q)));

  app.MapPost("/register", async (HttpRequest q) => {
   var r = await Body<AuthRequest>(q);
   if (r == null) return Fail(400, "请求格式错误");
   if (r.id == null || !IdPattern.IsMatch(r.id)) return Fail(400, "ID 须为3–24位字母、数字或下划线");
   if (r.password == null || r.password.Length < 8 || r.password.Length > 128) return Fail(400, "密码须为8–128个字符");
   lock (store.Gate) {
    if (store.Accounts.ContainsKey(r.id)) return Fail(409, "该 ID 已被注册");
    var a = new Account { Id = r.id, Salt = RandomNumberGenerator.GetBytes(16) };
    a.PasswordHash = Store.Hash(a.Salt, r.password);
    store.Accounts[a.Id] = a;
    return Reply(new { ok = true, user = User(a), sessionToken = store.Open(a) });
   }
  });
  app.MapPost("/login", async (HttpRequest q) => {
   var r = await Body<AuthRequest>(q);
   if (r == null) return Fail(400, "请求格式错误");
   lock (store.Gate) {
    if (r.id == null || r.password == null || !store.Accounts.TryGetValue(r.id, out var a) ||
        !CryptographicOperations.FixedTimeEquals(a.PasswordHash, Store.Hash(a.Salt, r.password))) return Fail(401, "ID 或密码错误");
    return Reply(new { ok = true, user = User(a), sessionToken = store.Open(a) });
   }
  });
  // Signing out of a session the server no longer knows still succeeds: the session is gone either way.
  app.MapPost("/logout", (HttpRequest q) => { lock (store.Gate) { string token = Token(q); if (token != null) store.Sessions.Remove(token); } return Reply(new { ok = true }); });
  Get("/session", (a, q) => Reply(new { ok = true, user = User(a) }));

  Post<ProfileRequest>("/profile", (a, p) => {
   if (string.IsNullOrWhiteSpace(p.team) || p.team.Length > 24 || p.team.Any(char.IsControl)) return Fail(400, "车队名称须为1–24个字符");
   if (p.skin < 0 || p.skin > 7) return Fail(400, "配色无效");
   a.Team = p.team; a.Skin = p.skin;
   return Reply(new { ok = true, user = User(a) });
  });
  Post<ControlRequest>("/controls", (a, c) => { a.Controls = c.controls ?? ""; return Reply(new { ok = true, user = User(a) }); });

  Get("/boards", (a, q) => {
   string track = q.Query["track"];
   if (!Store.Tracks.Contains(track)) return Fail(400, "未知赛道");
   if (!int.TryParse(q.Query["laps"], NumberStyles.None, CultureInfo.InvariantCulture, out int laps) || laps < 1) return Fail(400, "圈数无效");
   // Competitive history: this account's normal finishes on the track at that lap count, best three by rank then time.
   var races = store.Races.Values.Where(r => r.Owner == a && r.State == "finished" && r.Finish.normal && r.Track == track && r.Laps == laps)
    .OrderBy(r => r.Finish.rank).ThenBy(r => r.Finish.seconds).Take(3)
    .Select(r => new ScoreRow { team = r.Team, track = r.Track, laps = r.Laps, seconds = r.Finish.seconds, date = r.FinishedAt, rank = r.Finish.rank }).ToArray();
   return Reply(new { ok = true, singles = Singles(a, track), races });
  });
  Get("/single-races", (a, q) => Store.Tracks.Contains((string)q.Query["track"]) ? Reply(new { ok = true, singles = Singles(a, q.Query["track"]) }) : Fail(400, "未知赛道"));
  Get("/ghost5", (a, q) => Store.Tracks.Contains((string)q.Query["track"]) ? Reply(new { ok = true, ghost = a.Ghosts.GetValueOrDefault(q.Query["track"]) }) : Fail(400, "未知赛道"));
  Post<GhostUpload>("/best-run", (a, u) => {
   if (!Store.Tracks.Contains(u.track)) return Fail(400, "未知赛道");
   if (!Valid(u.ghost, a.Id, u.track)) return Fail(400, "幽灵数据无效");
   // The ghost carries its five-lap total; every total uploaded joins the account's list, and the faster ghost is kept.
   double seconds = u.ghost.recordSeconds > 0 ? u.ghost.recordSeconds : u.ghost.duration;
   if (!a.Singles.Exists(s => s.track == u.track && Math.Abs(s.seconds - seconds) < .001))
    a.Singles.Add(new ScoreRow { team = a.Team != "" ? a.Team : u.ghost.liveryName ?? "", track = u.track, laps = 5, seconds = seconds, date = Now() });
   bool saved = !a.Ghosts.TryGetValue(u.track, out var kept) || u.ghost.duration < kept.duration;
   if (saved) a.Ghosts[u.track] = u.ghost;
   return Reply(new { ok = true, saved, ghost = a.Ghosts[u.track] });
  });

  Post<RaceRequest>("/races", (a, r) => {
   if (string.IsNullOrEmpty(r.race_id) || r.race_id.Length > 64) return Fail(400, "比赛编号无效");
   if (r.mode != "time_trial" && r.mode != "competitive") return Fail(400, "比赛模式无效");
   if (!Store.Tracks.Contains(r.track)) return Fail(400, "未知赛道");
   if (r.laps < 1 || r.laps > 50) return Fail(400, "圈数无效");
   if (store.Races.TryGetValue(r.race_id, out var old)) return old.Owner == a ? Reply(new { ok = true, race_id = old.Id, duplicate = true }) : Fail(409, "比赛编号已被使用");
   // The team name is taken now, so history keeps the name the race was run under.
   store.Races[r.race_id] = new Race { Id = r.race_id, Mode = r.mode, Track = r.track, Laps = r.laps, Team = a.Team, Owner = a };
   return Reply(new { ok = true, race_id = r.race_id });
  });
  Post<LapRequest>("/lap", (a, l) => {
   if (!store.Races.TryGetValue(l.race_id ?? "", out var race) || race.Owner != a) return Fail(404, "比赛不存在");
   if (race.LapTimes.ContainsKey(l.lap)) return Reply(new { ok = true, duplicate = true });
   if (race.State != "running") return Fail(409, "比赛已结束");
   if (l.lap < 1 || l.lap > race.Laps || !(l.seconds > 0) || double.IsInfinity(l.seconds)) return Fail(400, "圈速无效");
   race.LapTimes[l.lap] = l;
   return Reply(new { ok = true, saved = true });
  });
  Post<FinishRequest>("/finish", (a, f) => {
   if (!store.Races.TryGetValue(f.race_id ?? "", out var race) || race.Owner != a) return Fail(404, "比赛不存在");
   if (race.State == "finished") return Reply(new { ok = true, duplicate = true });
   if (race.State != "running") return Fail(409, "比赛已放弃");
   if (race.Mode != "competitive") return Fail(400, "单人赛不上传完赛成绩");
   if (f.rank < 1 || !(f.seconds > 0) || double.IsInfinity(f.seconds)) return Fail(400, "完赛成绩无效");
   race.State = "finished"; race.Finish = f; race.FinishedAt = Now();
   return Reply(new { ok = true, saved = true });
  });
  Post<RaceRequest>("/abandon", (a, r) => {
   if (!store.Races.TryGetValue(r.race_id ?? "", out var race) || race.Owner != a) return Fail(404, "比赛不存在");
   if (race.State != "running") return Reply(new { ok = true, duplicate = true });
   race.State = "abandoned";
   return Reply(new { ok = true, saved = true });
  });

  // Public: each track's best valid lap over every account's uploaded laps, 0 where there is none.
  // Laps under 40 s are left out, as the game rejects a whole reply holding one (TrackRecordsClient.Apply).
  app.MapGet("/track-bests", () => {
   lock (store.Gate) {
    var records = Store.Tracks.Select(t => new {
     track = t,
     seconds = store.Races.Values.Where(r => r.Track == t).SelectMany(r => r.LapTimes.Values)
      .Where(l => l.valid && l.seconds >= 40).Select(l => l.seconds).DefaultIfEmpty(0).Min()
    }).ToArray();
    return Reply(new { ok = true, records });
   }
  });
  app.MapGet("/online/version", () => Reply(new { version }));
  // Without a tuning file an empty object leaves every parameter at the game's own defaults.
  app.MapGet("/online/tuning", () => Results.Text(tuningFile == null ? "{}" : File.ReadAllText(tuningFile), "application/json"));
 }

 static IResult Signed(Store store, HttpRequest q, Func<Account, IResult> handle) {
  string token = Token(q);
  lock (store.Gate) {
   if (token == null) return Fail(401, "尚未登录：请选择游客游玩，或注册 / 登录账号");
   return store.Sessions.TryGetValue(token, out var a) ? handle(a) : Fail(401, "登录已失效，请重新登录");
  }
 }
 static string Token(HttpRequest q) {
  string h = q.Headers.Authorization;
  return h != null && h.StartsWith("Bearer ", StringComparison.Ordinal) && h.Length > 7 ? h.Substring(7) : null;
 }
 static async Task<T> Body<T>(HttpRequest q) where T : class {
  try { return await JsonSerializer.DeserializeAsync<T>(q.Body, Json); } catch (JsonException) { return null; }
 }
 static IResult Reply(object value, int status = 200) => Results.Json(value, Json, statusCode: status);
 static IResult Fail(int status, string error) => Reply(new { ok = false, error }, status);
 static object User(Account a) => new { id = a.Id, team = a.Team, controls = a.Controls, skin = a.Skin, has_team = a.Team != "", member = a.Member, designer = false };
 static string Now() => DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
 static ScoreRow[] Singles(Account a, string track) {
  return a.Singles.Where(s => s.track == track).OrderBy(s => s.seconds).Take(10)
   .Select((s, i) => new ScoreRow { team = s.team, track = s.track, laps = s.laps, seconds = s.seconds, date = s.date, rank = i + 1 }).ToArray();
 }
 // The game's own test of a personal ghost (PersonalGhost.Valid): this owner and track, a finite positive
 // duration, 2 to 180002 poses starting at 0, ending at the duration, strictly rising, all finite.
 static bool Valid(GhostLap g, string owner, string track) {
  if (g == null || g.version != 2 || g.owner != owner || g.track != track || !(g.duration > 0) || float.IsInfinity(g.duration) ||
      g.poses == null || g.poses.Length < 2 || g.poses.Length > 180002) return false;
  if (g.poses[0] == null || g.poses[0].t != 0 || g.poses[^1] == null || Math.Abs(g.poses[^1].t - g.duration) > .01f) return false;
  float previous = -1;
  foreach (var p in g.poses) {
   if (p == null || p.position == null || !(p.t > previous) || !float.IsFinite(p.t) || !float.IsFinite(p.yaw) ||
       !float.IsFinite(p.position.x) || !float.IsFinite(p.position.y) || !float.IsFinite(p.position.z)) return false;
   previous = p.t;
  }
  return true;
 }
}
}
