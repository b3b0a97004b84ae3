// Stands in for the game server's online room service: the websocket /online/ws that OnlineClient and OnlineTransport talk to, in memory.
// The host's client runs the race; this keeps friends, rooms, their choices and clocks, the results, and relays inputs, actions, snapshots and crew.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;

namespace GameServer {
/// <summary>
/// Map creates one Service, sends websocket requests on /online/ws to Accept, and runs Tick every
/// 100 ms until the application stops. Each connection has an unbounded outgoing channel drained by
/// its own Write task, so Send only queues text while the single gate lock is held. Handle, Tick
/// and Gone all run under that lock. Frames arrive as text or gzip-compressed binary, and any that
/// fail to parse as a JSON object are skipped. A room moves from lobby to loading, racing, results
/// and joining, then either loads again or closes. Its deadlines are compared with Now, in Unix
/// seconds.
/// </summary>
static class Rooms {
 // The game's own lobby defaults (RaceParameters: lobbyChoiceSeconds, lobbyTyreSeconds, lobbyDefaultTyre), the five start lights,
 // the eight-second rematch window (RaceHUD), and four players at most; a load still unfinished after 30 s is called off.
 const double ChoiceSeconds = 5, TyreSeconds = 5, StartSeconds = 5, JoinSeconds = 8, LoadSeconds = 30;
 // A client's copy of the server clock is only as exact as half a round trip: a start sent as its deadlines run out still counts.
 const double ClockSlack = .25;
 const int DefaultTyre = 1, MaxMembers = 4, MaxText = 240;

 internal static void Map(WebApplication app, Store store) {
  var service = new Service(store);
  app.UseWebSockets();
  app.Map("/online/ws", (RequestDelegate)service.Accept);
  var timer = new Timer(_ => service.Tick(), null, 100, 100);
  app.Lifetime.ApplicationStopping.Register(() => { timer.Dispose(); service.Stop(); });
 }

 sealed class Conn { public Account Account; public WebSocket Socket; public readonly Channel<string> Out = Channel.CreateUnbounded<string>(); public Room Room; public bool Gone; }
 sealed class Member { public Account Account; public Conn Conn; public int Slot, Tyre = DefaultTyre, Grid; public bool TyreChosen, Loaded; public double TyreDeadline; public string Id => Account.Id; }
 sealed class Room {
  public string Code, Host, Track = "soltero", State = "lobby", Race = "", Champion = "", TrackOwner = "", LapsOwner = "";
  public int Laps = 3, RaceLaps, NextSlot;
  public double StartAt, JoinDeadline, TrackDeadline, LapsDeadline, LoadDeadline;
  public readonly List<Member> Members = new(), Roster = new();
  public readonly List<string> Joined = new(), FinishOrder = new(), RetireOrder = new();
  public readonly Dictionary<string, JsonObject> Cars = new();
  public readonly Dictionary<string, string> Invites = new();
  public JsonObject LastSnapshot;
  public Member Find(string id) => Members.Find(m => m.Id == id);
 }

 sealed class Service {
  static readonly JsonSerializerOptions Json = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
  readonly Store store;
  readonly object gate = new();
  readonly Dictionary<string, Conn> online = new();
  readonly Dictionary<string, HashSet<string>> friends = new();
  readonly HashSet<(string from, string to)> requests = new();
  readonly Dictionary<string, Room> rooms = new();
  public Service(Store store) { this.store = store; }

  static double Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;
  static string Token(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes));

  // The session token of the HTTP API signs the socket in; online play is for members (billing decides who is one).
  public async Task Accept(HttpContext c) {
   if (!c.WebSockets.IsWebSocketRequest) { c.Response.StatusCode = 400; return; }
   string h = c.Request.Headers.Authorization;
   Account a = null;
   if (h != null && h.StartsWith("Bearer ", StringComparison.Ordinal)) lock (store.Gate) store.Sessions.TryGetValue(h.Substring(7), out a);
   if (a == null) { c.Response.StatusCode = 401; return; }
   if (!a.Member) { c.Response.StatusCode = 403; return; }
   using var socket = await c.WebSockets.AcceptWebSocketAsync();
   var conn = new Conn { Account = a, Socket = socket };
   var writer = Write(conn);
   lock (gate) {
    // A second connection of the same account ends the first one's session.
    if (online.TryGetValue(a.Id, out var old)) { Gone(old); old.Socket.Abort(); }
    online[a.Id] = conn;
    Send(conn, new { type = "hello", id = a.Id, protocol = 8, weatherSupported = true, ersSupported = true, server_time = Now });
    PushSocial(a.Id);
    foreach (string f in Friends(a.Id)) PushSocial(f);
   }
   try {
    var buffer = new byte[65536];
    while (socket.State == WebSocketState.Open) {
     using var message = new MemoryStream();
     WebSocketReceiveResult result;
     do { result = await socket.ReceiveAsync(buffer, c.RequestAborted); message.Write(buffer, 0, result.Count); } while (!result.EndOfMessage);
     if (result.MessageType == WebSocketMessageType.Close) break;
     message.Position = 0;
     string text;
     if (result.MessageType == WebSocketMessageType.Binary) { using var gzip = new GZipStream(message, CompressionMode.Decompress); using var reader = new StreamReader(gzip, Encoding.UTF8); text = reader.ReadToEnd(); }
     else text = Encoding.UTF8.GetString(message.ToArray());
     JsonObject p;
     try { p = JsonNode.Parse(text) as JsonObject; } catch (JsonException) { continue; }
     if (p != null) lock (gate) if (!conn.Gone) Handle(conn, p);
    }
   } catch (Exception e) when (e is WebSocketException || e is OperationCanceledException || e is InvalidDataException) { }
   finally {
    lock (gate) Gone(conn);
    conn.Out.Writer.TryComplete();
    await writer;
   }
  }

  static async Task Write(Conn conn) {
   try { await foreach (string json in conn.Out.Reader.ReadAllAsync()) await conn.Socket.SendAsync(Encoding.UTF8.GetBytes(json), WebSocketMessageType.Text, true, CancellationToken.None); }
   catch (Exception e) when (e is WebSocketException || e is ObjectDisposedException || e is OperationCanceledException) { }
  }

  public void Stop() { lock (gate) foreach (var conn in online.Values.ToList()) conn.Socket.Abort(); }

  static void Send(Conn conn, object packet) { if (conn != null && !conn.Gone) conn.Out.Writer.TryWrite(packet as string ?? JsonSerializer.Serialize(packet, Json)); }
  static void Error(Conn conn, string message) => Send(conn, new { type = "error", message });
  void Broadcast(Room r, object packet) { string json = packet as string ?? JsonSerializer.Serialize(packet, Json); foreach (var m in r.Members) Send(m.Conn, json); }
  void PushRoom(Room r) => Broadcast(r, new { type = "room", room = RoomJson(r) });

  void Gone(Conn conn) {
   if (conn.Gone) return;
   if (conn.Room != null) Leave(conn, null);
   conn.Gone = true;
   string id = conn.Account.Id;
   if (!online.TryGetValue(id, out var current) || current != conn) return;
   online.Remove(id);
   // Direct chats last only while both are online.
   foreach (string f in Friends(id)) { PushSocial(f); if (online.TryGetValue(f, out var other)) Send(other, new { type = "chat_end", id }); }
  }

  void Handle(Conn conn, JsonObject p) {
   var r = conn.Room; var me = r?.Find(conn.Account.Id); string id = conn.Account.Id;
   switch (S(p, "type")) {
    case "ping": Send(conn, new { type = "pong", echo = D(p, "echo"), server_time = Now }); break;
    case "request_friend": RequestFriend(conn, S(p, "id").Trim()); break;
    case "accept_friend": {
     string other = Canonical(S(p, "id"));
     if (other == null || !requests.Remove((other, id))) { Error(conn, "没有这条好友申请"); break; }
     requests.Remove((id, other));
     Befriend(id, other);
     break;
    }
    case "reject_friend": {
     string other = Canonical(S(p, "id"));
     if (other != null && requests.Remove((other, id))) { PushSocial(id); PushSocial(other); }
     break;
    }
    case "dm": {
     string to = Canonical(S(p, "id")), text = Text(p);
     if (to == null || !Friends(id).Contains(to)) { Error(conn, "只能与好友聊天"); break; }
     if (!online.TryGetValue(to, out var other)) { Error(conn, to + " 不在线"); break; }
     if (text == null) break;
     var dm = new { type = "dm", id, to, text };
     Send(other, dm); Send(conn, dm);
     break;
    }
    case "create":
     if (r != null) { Error(conn, "你已在房间中"); break; }
     r = Open(conn);
     if (Store.Tracks.Contains(S(p, "track"))) r.Track = S(p, "track");
     if (I(p, "laps") >= 1 && I(p, "laps") <= 50) r.Laps = I(p, "laps");
     PushRoom(r);
     break;
    case "invite": Invite(conn, Canonical(S(p, "id"))); break;
    case "accept_invite": {
     string token = S(p, "inviteToken");
     var room = rooms.Values.FirstOrDefault(x => x.Invites.TryGetValue(token, out string to) && to == id);
     if (room == null) { Error(conn, "邀请已失效"); break; }
     if (r != null) { Error(conn, "你已在房间中"); break; }
     if (room.State != "lobby" || room.Members.Count >= MaxMembers) { Error(conn, room.State != "lobby" ? "该房间已开始比赛" : "房间已满"); break; }
     room.Invites.Remove(token);
     Join(room, conn);
     PushRoom(room);
     break;
    }
    case "settings": if (me != null) Settings(r, me, p); break;
    case "tyre": {
     if (me == null || r.State != "lobby") break;
     int tyre = I(p, "tyre");
     if (tyre < 0 || tyre > 2) { Error(conn, "轮胎无效"); break; }
     if (Now >= me.TyreDeadline) { Error(conn, "轮胎已锁定"); break; }
     me.Tyre = tyre; me.TyreChosen = true;
     PushRoom(r);
     break;
    }
    case "start":
     if (me == null || r.State != "lobby") break;
     if (r.Host != id) { Error(conn, "只有房主可以开始比赛"); break; }
     if (r.Members.Count < 2) { Error(conn, "至少两名玩家才能开始"); break; }
     double now = Now + ClockSlack;
     if (now < r.TrackDeadline || now < r.LapsDeadline || r.Members.Exists(m => now < m.TyreDeadline)) { Error(conn, "请等待选择结束"); break; }
     StartRace(r);
     break;
    case "room_chat": {
     string text = Text(p);
     if (me != null && text != null) Broadcast(r, new { type = "room_chat", id, room_code = r.Code, text });
     break;
    }
    case "leave": if (r != null) Leave(conn, "已离开房间"); break;
    case "loaded":
     if (me == null || r.State != "loading" || S(p, "race") != r.Race) break;
     me.Loaded = true;
     if (r.Roster.TrueForAll(m => m.Loaded || r.Find(m.Id) == null)) { r.State = "racing"; r.StartAt = Now + StartSeconds; }
     PushRoom(r);
     break;
    case "input": if (Racing(r, me, p) && r.Host != id) { p["id"] = id; Send(r.Find(r.Host)?.Conn, p.ToJsonString(Json)); } break;
    // Actions go to the host, the host's own ones included: its client applies them as they come back.
    case "action": if (Racing(r, me, p)) { p["id"] = id; Send(r.Find(r.Host)?.Conn, p.ToJsonString(Json)); } break;
    case "crew": if (Racing(r, me, p) && r.Host == id) foreach (var m in r.Members) if (m.Id != id) Send(m.Conn, p.ToJsonString(Json)); break;
    case "snapshot": if (Racing(r, me, p) && r.Host == id) Snapshot(r, p); break;
    case "retire": if (Racing(r, me, p)) Retire(r, id); break;
    case "rematch":
     if (me == null || r.State != "results" && r.State != "joining") break;
     if (r.State == "results") { r.State = "joining"; r.JoinDeadline = Now + JoinSeconds; r.Joined.Clear(); }
     if (!r.Joined.Contains(id)) r.Joined.Add(id);
     if (r.Joined.Count == r.Members.Count) EndJoin(r); else PushRoom(r);
     break;
   }
  }

  // The clocks: loads that never finish are called off, and the rematch window closes.
  public void Tick() {
   lock (gate) foreach (var r in rooms.Values.ToList()) {
    if (r.State == "loading" && Now >= r.LoadDeadline) CancelLoad(r, "有玩家未能加载赛道，本场已取消");
    else if (r.State == "joining" && Now >= r.JoinDeadline) EndJoin(r);
   }
  }

  // ---- friends ----
  HashSet<string> Friends(string id) { if (!friends.TryGetValue(id, out var set)) friends[id] = set = new(); return set; }
  string Canonical(string id) { lock (store.Gate) return id != null && store.Accounts.TryGetValue(id, out var a) ? a.Id : null; }

  void RequestFriend(Conn conn, string target) {
   string id = conn.Account.Id, other = Canonical(target);
   if (other == null) { Error(conn, "找不到玩家 " + target); return; }
   if (other == id) { Error(conn, "不能添加自己为好友"); return; }
   if (Friends(id).Contains(other)) { Error(conn, "你们已是好友"); return; }
   // Asking someone who already asked you makes you friends.
   if (requests.Remove((other, id))) { Befriend(id, other); return; }
   requests.Add((id, other));
   Send(conn, new { type = "notice", message = "好友申请已发送给 " + other });
   PushSocial(id); PushSocial(other);
  }

  void Befriend(string a, string b) { Friends(a).Add(b); Friends(b).Add(a); PushSocial(a); PushSocial(b); }

  void PushSocial(string id) {
   if (!online.TryGetValue(id, out var conn)) return;
   object People(IEnumerable<string> ids) => ids.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).Select(x => { var a = Account(x); return new { id = x, team = Team(a), skin = a.Skin, online = online.ContainsKey(x) }; }).ToArray();
   Send(conn, new { type = "social", friends = People(Friends(id)), incoming = People(requests.Where(q => q.to == id).Select(q => q.from)), outgoing = People(requests.Where(q => q.from == id).Select(q => q.to)) });
  }
  Account Account(string id) { lock (store.Gate) return store.Accounts[id]; }
  static string Team(Account a) => a.Team != "" ? a.Team : a.Id;

  // ---- rooms ----
  Room Open(Conn conn) {
   string code;
   do code = Token(3); while (rooms.ContainsKey(code));
   var r = new Room { Code = code, Host = conn.Account.Id };
   rooms[code] = r;
   Join(r, conn);
   return r;
  }

  void Join(Room r, Conn conn) {
   r.Members.Add(new Member { Account = conn.Account, Conn = conn, Slot = r.NextSlot++ });
   conn.Room = r;
   // Tyre choices open for each member once a second one is in the lobby.
   if (r.Members.Count >= 2) foreach (var m in r.Members) if (m.TyreDeadline == 0) m.TyreDeadline = Now + TyreSeconds;
  }

  void Invite(Conn conn, string to) {
   string id = conn.Account.Id;
   if (to == null || !Friends(id).Contains(to)) { Error(conn, "只能邀请好友"); return; }
   if (!online.TryGetValue(to, out var other)) { Error(conn, to + " 不在线"); return; }
   if (other.Room != null) { Error(conn, to + " 已在房间中"); return; }
   var r = conn.Room;
   if (r != null && r.State != "lobby") { Error(conn, "比赛进行中，暂不能邀请"); return; }
   if (r != null && r.Members.Count >= MaxMembers) { Error(conn, "房间已满"); return; }
   // A player with no room gets one by inviting.
   if (r == null) { r = Open(conn); PushRoom(r); }
   string token = Token(16);
   r.Invites[token] = to;
   Send(other, new { type = "invite", id, code = r.Code, room_code = r.Code, inviteToken = token, track = r.Track, laps = r.Laps });
   Send(conn, new { type = "notice", message = "已邀请 " + to });
  }

  // Track and laps: in the lobby the first to choose holds that choice for a few seconds, then it locks; after a race the host sets the next race's laps.
  void Settings(Room r, Member me, JsonObject p) {
   var conn = me.Conn; string choice = S(p, "choice");
   int laps = I(p, "laps");
   if (choice == "laps" && (laps < 1 || laps > 50)) { Error(conn, "圈数须为 1–50"); return; }
   if (r.State == "results" && choice == "laps") {
    if (r.Host != me.Id) { Error(conn, "由房主设置下一局圈数"); return; }
    r.Laps = laps; PushRoom(r); return;
   }
   if (r.State != "lobby") { Error(conn, "比赛进行中"); return; }
   if (r.Members.Count < 2) { Error(conn, "等待好友进入后开始选择"); return; }
   if (choice == "track") {
    string track = S(p, "track");
    if (!Store.Tracks.Contains(track)) { Error(conn, "未知赛道"); return; }
    if (!Choose(conn, ref r.TrackOwner, ref r.TrackDeadline, "赛道")) return;
    r.Track = track;
   } else if (choice == "laps") {
    if (!Choose(conn, ref r.LapsOwner, ref r.LapsDeadline, "圈数")) return;
    r.Laps = laps;
   } else return;
   PushRoom(r);
  }

  static bool Choose(Conn conn, ref string owner, ref double deadline, string what) {
   if (deadline == 0) { owner = conn.Account.Id; deadline = Now + ChoiceSeconds; return true; }
   if (Now >= deadline) { Error(conn, what + "已锁定"); return false; }
   if (owner != conn.Account.Id) { Error(conn, what + "由 " + owner + " 先选"); return false; }
   return true;
  }

  void StartRace(Room r) {
   r.State = "loading"; r.Race = Token(8).ToLowerInvariant(); r.RaceLaps = r.Laps; r.StartAt = 0; r.LoadDeadline = Now + LoadSeconds;
   r.Champion = ""; r.FinishOrder.Clear(); r.RetireOrder.Clear(); r.Cars.Clear(); r.LastSnapshot = null; r.Joined.Clear(); r.Invites.Clear();
   r.Roster.Clear(); r.Roster.AddRange(r.Members);
   // The grid is drawn.
   var grid = Enumerable.Range(0, r.Roster.Count).OrderBy(_ => RandomNumberGenerator.GetInt32(int.MaxValue)).ToArray();
   for (int i = 0; i < r.Roster.Count; i++) { r.Roster[i].Grid = grid[i]; r.Roster[i].Loaded = false; }
   Broadcast(r, new { type = "load", room = RoomJson(r) });
  }

  void CancelLoad(Room r, string message) {
   r.State = "lobby"; r.Roster.Clear();
   Broadcast(r, new { type = "cancel_load", message });
   PushRoom(r);
  }

  static bool Racing(Room r, Member me, JsonObject p) => me != null && r.State == "racing" && S(p, "race") == r.Race;

  bool Done(Room r, string id) => r.FinishOrder.Contains(id) || r.RetireOrder.Contains(id);

  void Retire(Room r, string id) {
   if (Done(r, id) || !r.Roster.Exists(m => m.Id == id)) return;
   r.RetireOrder.Add(id);
   Broadcast(r, new { type = "retired", race = r.Race, id });
   PushRoom(r);
  }

  // The host's snapshot: the server keeps the finish and retire order, names the champion, and marks the snapshot that ends the race.
  void Snapshot(Room r, JsonObject p) {
   if (p["cars"] is not JsonArray cars) return;
   var states = cars.OfType<JsonObject>().ToList();
   bool changed = false;
   foreach (var c in states.Where(c => B(c, "finished") && !r.FinishOrder.Contains(S(c, "id"))).OrderBy(c => D(c, "finish"))) {
    r.RetireOrder.Remove(S(c, "id")); r.FinishOrder.Add(S(c, "id")); changed = true;
   }
   foreach (var c in states.Where(c => B(c, "retired") && !Done(r, S(c, "id"))).OrderBy(c => D(c, "retiredAt"))) { r.RetireOrder.Add(S(c, "id")); changed = true; }
   foreach (var c in states) {
    string car = S(c, "id");
    c["finishOrder"] = r.FinishOrder.IndexOf(car) + 1; c["retireOrder"] = r.RetireOrder.IndexOf(car) + 1;
    r.Cars[car] = c;
   }
   if (r.Champion == "" && r.FinishOrder.Count > 0) { r.Champion = r.FinishOrder[0]; changed = true; }
   bool complete = states.Count > 0 && states.TrueForAll(c => B(c, "finished") || B(c, "retired"));
   p["complete"] = complete;
   r.LastSnapshot = p;
   if (complete) r.State = "results";
   Broadcast(r, p.ToJsonString(Json));
   if (changed || complete) PushRoom(r);
  }

  void Leave(Conn conn, string message) {
   var r = conn.Room; string id = conn.Account.Id;
   r.Members.RemoveAll(m => m.Id == id); r.Joined.Remove(id);
   conn.Room = null;
   if (message != null) Send(conn, new { type = "room_left", message });
   if (r.Members.Count == 0) { rooms.Remove(r.Code); return; }
   bool handover = r.Host == id;
   if (handover) r.Host = r.Members[0].Id;
   switch (r.State) {
    case "loading": CancelLoad(r, id + " 离开了房间，本场已取消"); return;
    case "racing":
     // Leaving a race retires the car; a new host carries on from the last snapshot, which already shows it retired.
     // Without a snapshot yet, the new host hears of the handover before the retirement, so it does not wait for one.
     bool running = r.Roster.Exists(m => m.Id == id) && !Done(r, id);
     if (handover && r.LastSnapshot == null) PushRoom(r);
     if (running) r.RetireOrder.Add(id);
     PushRoom(r);
     if (handover && r.LastSnapshot != null) {
      var last = (JsonObject)r.LastSnapshot.DeepClone();
      foreach (var c in ((JsonArray)last["cars"]).OfType<JsonObject>().Where(c => S(c, "id") == id && running)) { c["retired"] = true; c["retiredAt"] = D(last, "time"); c["retireOrder"] = r.RetireOrder.Count; }
      Send(r.Find(r.Host).Conn, last.ToJsonString(Json));
     }
     if (running) Broadcast(r, new { type = "retired", race = r.Race, id });
     return;
    case "joining": if (r.Joined.Count == r.Members.Count && r.Joined.Count > 0) { EndJoin(r); return; } break;
   }
   PushRoom(r);
  }

  // The rematch window closes: those who joined race again, the first to join hosting; the others go back to the online main page.
  void EndJoin(Room r) {
   foreach (var m in r.Members.Where(m => !r.Joined.Contains(m.Id)).ToList()) {
    r.Members.Remove(m); m.Conn.Room = null;
    Send(m.Conn, new { type = "room_left", message = "未加入下一局，已返回联机主界面" });
   }
   if (r.Members.Count < 2) {
    foreach (var m in r.Members) { m.Conn.Room = null; Send(m.Conn, new { type = "room_closed", message = "加入下一局的玩家不足两人，房间已关闭" }); }
    rooms.Remove(r.Code);
    return;
   }
   r.Host = r.Joined[0];
   StartRace(r);
  }

  object RoomJson(Room r) => new {
   code = r.Code, host = r.Host, track = r.Track, state = r.State, race = r.Race, champion = r.Champion, track_owner = r.TrackOwner, laps_owner = r.LapsOwner,
   laps = r.Laps, race_laps = r.RaceLaps, start_at = r.StartAt, join_deadline = r.JoinDeadline, track_deadline = r.TrackDeadline, laps_deadline = r.LapsDeadline,
   members = r.Members.Select(Person).ToArray(), roster = r.Roster.Select(Person).ToArray(), joined = r.Joined.ToArray(),
   results = r.Roster.Where(m => Done(r, m.Id)).Select(m => {
    r.Cars.TryGetValue(m.Id, out var c);
    return new { id = m.Id, team = Team(m.Account), rank = I(c, "rank"), laps = I(c, "laps"), finishOrder = r.FinishOrder.IndexOf(m.Id) + 1, retireOrder = r.RetireOrder.IndexOf(m.Id) + 1,
     finish = D(c, "finish"), finished = r.FinishOrder.Contains(m.Id), retired = r.RetireOrder.Contains(m.Id) };
   }).OrderBy(x => x.rank == 0 ? int.MaxValue : x.rank).ToArray(),
  };

  object Person(Member m) {
   bool on = online.ContainsKey(m.Id);
   return new { id = m.Id, team = Team(m.Account), skin = m.Account.Skin, tyre = m.Tyre, slot = m.Slot, grid = m.Grid, online = on, ready = m.Loaded, connected = on, tyre_chosen = m.TyreChosen, tyre_deadline = m.TyreDeadline };
  }

  static string Text(JsonObject p) { string t = S(p, "text").Trim(); return t.Length == 0 ? null : t.Length > MaxText ? t.Substring(0, MaxText) : t; }
  static string S(JsonObject p, string key) => p?[key] is JsonValue v && v.TryGetValue(out string s) ? s : "";
  static double D(JsonObject p, string key) => p?[key] is JsonValue v && v.TryGetValue(out double d) ? d : 0;
  static int I(JsonObject p, string key) => (int)D(p, key);
  static bool B(JsonObject p, string key) => p?[key] is JsonValue v && v.TryGetValue(out bool b) && b;
 }
}
}
