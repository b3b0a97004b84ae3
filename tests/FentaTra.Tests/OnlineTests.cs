using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using UnityEngine;
using Xunit;

namespace FentaTra.Tests
{
    /// <summary>
    /// The online jobs: the server stand-in in this process with its room service, this process's game as one
    /// player and the built player in child processes as the others. Members are made by this test's own calls.
    /// </summary>
    public class OnlineTests : IDisposable
    {
        const string Password = "password1";
        readonly GameServer.RunningServer server = GameServer.GameServerApp.Start("http://127.0.0.1:0");
        readonly List<Player> players = new List<Player>();
        readonly string temp = Directory.CreateTempSubdirectory("online-tests-").FullName;
        readonly Dictionary<string, string> tokens = new Dictionary<string, string>();

        // The child players' waits run this process's frames: a test before may have left its game quit.
        public OnlineTests() { EngineHost.Reset(); }

        public void Dispose()
        {
            EngineHost.Reset();
            foreach (var p in players) p.Dispose();
            server.Stop();
            Directory.Delete(temp, true);
        }

        /// <summary>An account with a team, made a member by this test.</summary>
        void Member(string id, int skin)
        {
            Account(id, skin);
            server.Store.GrantMembership(id);
        }

        void Account(string id, int skin)
        {
            using var http = new HttpClient { BaseAddress = new Uri(server.Url) };
            string reply = http.PostAsync("/register", Json("{\"id\":\"" + id + "\",\"password\":\"" + Password + "\"}")).Result.Content.ReadAsStringAsync().Result;
            tokens[id] = JsonUtility.FromJson<ApiReply>(reply).sessionToken;
            var profile = new HttpRequestMessage(HttpMethod.Post, "/profile") { Content = Json("{\"team\":\"Team " + id + "\",\"skin\":" + skin + "}") };
            profile.Headers.Add("Authorization", "Bearer " + tokens[id]);
            Assert.True(http.Send(profile).IsSuccessStatusCode);
        }

        static StringContent Json(string json) => new StringContent(json, Encoding.UTF8, "application/json");

        /// <summary>Makes two accounts friends over the room service's socket, as their clients would.</summary>
        void Befriend(string a, string b)
        {
            using var first = Socket(a); using var second = Socket(b);
            Say(first, "{\"type\":\"request_friend\",\"id\":\"" + b + "\"}");
            Say(second, "{\"type\":\"request_friend\",\"id\":\"" + a + "\"}");
            var buffer = new byte[65536];
            for (var clock = Stopwatch.StartNew(); clock.Elapsed.TotalSeconds < 10;)
            {
                var r = second.ReceiveAsync(buffer, new CancellationTokenSource(10000).Token).Result;
                var p = JsonUtility.FromJson<OnlinePacket>(Encoding.UTF8.GetString(buffer, 0, r.Count));
                if (p.type == "social" && p.friends.Any(f => f.id == a)) return;
            }
            Assert.Fail("no friendship");
        }

        ClientWebSocket Socket(string id)
        {
            var socket = new ClientWebSocket();
            socket.Options.SetRequestHeader("Authorization", "Bearer " + tokens[id]);
            socket.ConnectAsync(new Uri(server.Url.Replace("http://", "ws://") + "/online/ws?protocol=8&gzip=1"), CancellationToken.None).Wait();
            return socket;
        }

        static void Say(ClientWebSocket socket, string json) =>
            socket.SendAsync(Encoding.UTF8.GetBytes(json), WebSocketMessageType.Text, true, CancellationToken.None).Wait();

        /// <summary>The built player in a child process with its own home, signed in on the online page.</summary>
        Player Online(string id, params string[] args)
        {
            var p = new Player(Path.Combine(temp, id), new[] { "-api", server.Url }.Concat(args).ToArray());
            players.Add(p);
            if (args.Length > 0) return p;
            // The session check answers first; the form's button waits for it.
            p.Until("尚未登录", 60);
            p.Click("登录");
            p.Do("click account", "type " + id, "click password", "type " + Password);
            p.Click("登录");
            p.Click("互联网联机 · 2–4 人");
            p.Until("已连接 · 聊天仅在本次在线会话显示");
            return p;
        }

        /// <summary>This process's game signed in on the online page.</summary>
        static RacingGame SignIn(string url, string id)
        {
            var game = Game.Start("-api", url);
            Assert.True(Game.UntilReal(() => Game.Shows("尚未登录")));
            Game.Click("登录");
            Game.Input("click account"); Game.Input("type " + id);
            Game.Input("click password"); Game.Input("type " + Password);
            Game.Click("登录");
            Game.Click("互联网联机 · 2–4 人");
            Assert.True(Game.UntilReal(() => game.online.Connected), Game.Screen);
            return game;
        }

        [Fact]
        public void ConnectFriendsChatAndInvite()
        {
            Member("alice", 0); Member("bob", 1);
            var bob = Online("bob");
            var game = SignIn(server.Url, "alice");
            var online = game.online;
            Assert.Equal(("alice", true, true), (online.MyId, online.Ready, online.SupportsERS));
            Assert.True(Game.Shows("已连接 · 聊天仅在本次在线会话显示"));

            // A request, turned down; asked again, accepted.
            Game.Input("click netfriend"); Game.Input("type bob"); Game.Click("申请好友");
            Assert.True(Game.UntilReal(() => online.Outgoing.Length == 1 && online.Outgoing[0].id == "bob"));
            bob.Click("申请 1"); bob.Click("拒绝");
            Assert.True(Game.UntilReal(() => online.Outgoing.Length == 0));
            Game.Input("click netfriend"); Game.Input("type bob"); Game.Click("申请好友");
            bob.Until("申请 1"); bob.Click("申请 1"); bob.Click("同意");
            Assert.True(Game.UntilReal(() => online.Friends.Length == 1 && online.Friends[0].online));
            Assert.True(Game.Shows("bob · 在线"));

            // Direct chat reaches the friend and comes back to the sender.
            bob.Click("好友 1"); bob.Click("聊天");
            bob.Do("click netdirect", "type hello alice");
            bob.Click("发送");
            Assert.True(Game.UntilReal(() => online.DirectChats.TryGetValue("bob", out var lines) && lines.Contains("bob：hello alice")));
            bob.Until("我：hello alice");

            // Inviting without a room opens one; the invite's token lets the friend in.
            Game.Click("邀请");
            Assert.True(Game.UntilReal(() => online.Room != null));
            Assert.Equal(("alice", "lobby"), (online.Room.host, online.Room.state));
            bob.Click("接受邀请");
            Assert.True(Game.UntilReal(() => online.Room.members.Length == 2));
            Assert.Equal("bob", online.Room.members[1].id);
            bob.Until("alice [房主]");

            // Going offline ends the direct chat and shows the friend offline.
            bob.Dispose();
            Assert.True(Game.UntilReal(() => !online.DirectChats.ContainsKey("bob") && !online.Friends[0].online));
            Assert.Single(online.Room.members);
        }

        /// <summary>Alice (this process) and her friend Bob (a child process) in Alice's lobby, by her invite.</summary>
        (RacingGame, Player) Lobby()
        {
            Member("alice", 0); Member("bob", 1);
            Befriend("alice", "bob");
            var bob = Online("bob");
            var game = SignIn(server.Url, "alice");
            Game.Click("邀请");
            bob.Click("接受邀请");
            Assert.True(Game.UntilReal(() => game.online.Room != null && game.online.Room.members.Length == 2));
            return (game, bob);
        }

        [Fact]
        public void LobbyChoicesHoldForTheFirstChooserThenLockAndTheHostStarts()
        {
            var (game, bob) = Lobby();
            var online = game.online;
            // Bob's joining opened everyone's tyre choice for the same few seconds; Bob picks his.
            var deadlines = online.Room.members.Select(m => m.tyre_deadline).Distinct().ToArray();
            Assert.Single(deadlines);
            Assert.InRange(deadlines[0] - online.ServerNow, 0, 5.5);
            bob.Click("软胎");
            Assert.True(Game.UntilReal(() => Game.Shows("bob · 软胎")));
            Assert.True(Game.Shows("等待选择结束"));

            // The track is Alice's to choose for a few seconds; Bob's other choice is refused.
            Game.Click("摩纳哥");
            Assert.True(Game.UntilReal(() => online.Room.track == "monaco"));
            Assert.Equal("alice", online.Room.track_owner);
            bob.Click("银石");
            bob.Until("赛道由 alice 先选");
            // The laps are Bob's, who chose them first.
            bob.Click("+");
            Assert.True(Game.UntilReal(() => online.Room.laps == 4 && online.Room.laps_owner == "bob"));
            Game.Click("+");
            Assert.True(Game.UntilReal(() => online.Message == "圈数由 bob 先选"));

            // Room chat reaches everyone in the room, the sender too.
            Game.Input("click netroom"); Game.Input("type 准备好了"); Game.Click("发送");
            bob.Until("alice：准备好了");
            Assert.True(Game.UntilReal(() => online.RoomChat.Contains("alice：准备好了")));

            // Once every deadline has passed the choices are locked and the host starts.
            Assert.True(Game.UntilReal(() => Game.Shows("开始比赛")));
            Assert.True(online.ServerNow >= online.Room.track_deadline && online.ServerNow >= online.Room.laps_deadline);
            Assert.True(Game.Shows("已锁定 · alice 先选") && Game.Shows("已锁定 · bob 先选"));
            Game.Click("开始比赛");
            Assert.True(Game.UntilReal(() => online.Loaded));
            Assert.Equal(("monaco", 4, 2), (game.track.Definition.Id, game.raceLaps, game.cars.Count));
            Assert.Equal(TyreKind.Soft, game.cars.Find(c => c.networkId == "bob").tyres.Kind);
            Assert.Equal(TyreKind.Medium, game.Player.tyres.Kind);
            Assert.Contains("ONLINE_GRID humans=2 cars=2 laps=4 authority=True", Game.Log);
            Assert.True(Game.UntilReal(() => bob.Log.Contains("ONLINE_GRID humans=2 cars=2 laps=4 authority=False")));
        }

        [Fact]
        public void OnlineRaceRunsOnTheHostThenRematchAndHandover()
        {
            var (game, bob) = Lobby();
            var online = game.online;
            Game.Click("摩纳哥"); Game.Click("−"); Game.Click("−");
            Game.Click("开始比赛");
            var bobCar = (Func<RaceCar>)(() => game.cars.Find(c => c.networkId == "bob"));

            // Everyone loads, then the lights run on the server's clock.
            Assert.True(Game.UntilReal(() => online.Loaded && online.Room.state == "racing"));
            Assert.Equal(RaceState.Countdown, game.state);
            Assert.InRange(online.Room.start_at - online.ServerNow, 3, 5.5);
            bob.Do("hold UpArrow 8");
            Assert.True(Game.UntilReal(() => game.state == RaceState.Racing));
            Assert.True(online.ServerNow >= online.Room.start_at - .05);

            // Bob's inputs drive his car in Alice's race; his client follows her snapshots.
            Assert.True(Game.UntilReal(() => bobCar().speed > 10), "bob's car " + bobCar().speed);
            bob.Until("联机 · 位置");
            // Bob drives past Alice, who waits on the grid: the host ranks him first, and so does his client.
            Assert.True(Game.UntilReal(() => bobCar().ClassificationDistance > game.Player.ClassificationDistance + 20 && bobCar().networkRank == 1), bobCar().networkRank + "");
            bob.Until("联机 · 位置 1 / 2");
            Assert.True(Game.UntilReal(() => bobCar().networkGap == "领跑" && game.Player.networkGap != "领跑"));
            // Actions reach the host: Bob's recovery, and Alice's own, which comes back to her.
            bob.Do("key R");
            Assert.True(Game.UntilReal(() => bobCar().resets == 1));
            Game.Input("key R");
            Assert.True(Game.UntilReal(() => game.Player.resets == 1));

            // Alice drives the lap as the game's own online check does; her finish makes her champion and a spectator.
            online.VerificationInput = () => { var car = game.Player; car.AI(game.cars, 1f / 60f); return new DriverInput { throttle = car.throttle, brake = car.brake, reverseHeld = car.reverseHeld, steering = car.steer }; };
            // Recorded at ten frames a second, each frame runs six of the host's 1/60 s steps.
            Time.captureDeltaTime = .1f;
            Assert.True(Game.UntilReal(() => game.Player.progress.finished, 60), game.Player.distance + "");
            Time.captureDeltaTime = Game.Step;
            Assert.True(Game.UntilReal(() => online.Room.champion == "alice" && Game.Shows("你已完赛 · 第 1 名")));
            Assert.True(Game.UntilReal(() => game.Player.networkGap == "领跑" && bobCar().networkGap != "领跑"));
            Assert.True(Game.Shows("比赛实况 / 观赛大厅"));

            // Bob retires; the race is complete with Alice's finish and Bob's retirement.
            bob.Click("退赛并返回房间大厅");
            Assert.True(Game.UntilReal(() => online.Completed && online.Room.state == "results"));
            Assert.True(Game.Shows("最终结算"));
            var results = online.Room.results;
            Assert.Equal(new[] { ("alice", true, 1, false, 0), ("bob", false, 0, true, 1) }, results.Select(r => (r.id, r.finished, r.finishOrder, r.retired, r.retireOrder)));
            Assert.Equal(1, bobCar().networkRetireOrder);

            // Bob asks for a rematch first and hosts it; Alice joins inside the window.
            bob.Click("再比一局");
            Assert.True(Game.UntilReal(() => online.Room.state == "joining" && Game.Shows("加入下一局倒计时")));
            Assert.InRange(online.Room.join_deadline - online.ServerNow, 5, 8.5);
            string first = online.Room.race;
            Game.Click("再比一局");
            Assert.True(Game.UntilReal(() => online.Loaded && online.Room.race != first));
            Assert.Equal("bob", online.Room.host);
            Assert.False(online.IsHost);

            // Bob leaves mid-race: Alice takes over the race from his last snapshot, his car retired.
            Assert.True(Game.UntilReal(() => game.state == RaceState.Racing && online.ReceivedSnapshots > 40));
            bob.Do("key Escape");
            bob.Click("离开房间 / 本场退赛");
            Assert.True(Game.UntilReal(() => online.IsHost && bobCar().retired));
            float taken = game.raceTime;
            Assert.True(Game.UntilReal(() => game.raceTime > taken + 1));
            Assert.Equal(new[] { "alice" }, online.Room.members.Select(m => m.id));

            // Alice leaves too and is back on the online page.
            Game.Input("key Escape");
            Game.Click("离开房间 / 本场退赛");
            Assert.True(online.Room == null && game.state == RaceState.Menu && Game.Shows("互联网联机 · 我的玩家 ID：alice"));
        }

        [Fact]
        public void VerifyOnlineRunsTheContactScenarioToAPass()
        {
            Member("alice", 0); Member("bob", 1);
            Befriend("alice", "bob");
            string Config(string id, int role)
            {
                string file = Path.Combine(temp, id + ".json");
                File.WriteAllText(file, "{\"id\":\"" + id + "\",\"password\":\"" + Password + "\",\"hostId\":\"alice\",\"output\":\"" + Path.Combine(temp, id + ".result") +
                    "\",\"friends\":[\"" + (role == 0 ? "bob" : "alice") + "\"],\"players\":2,\"role\":" + role + ",\"scenario\":\"contact\"}");
                return file;
            }
            var bob = Online("bob", "-verify-online", "-online-config", Config("bob", 1));
            var game = Game.Start("-api", server.Url, "-verify-online", "-online-config", Config("alice", 0));
            Time.captureDeltaTime = .05f;
            string Status(string id) { string file = Path.Combine(temp, id + ".result.status"); return File.Exists(file) ? File.ReadAllText(file) : ""; }
            Assert.True(Game.UntilReal(() => Game.Log.Contains("ONLINE_RUNTIME_PASS"), 180), Game.Log + Status("alice") + "\n" + bob.Log + Status("bob"));
            Assert.True(Game.UntilReal(() => bob.Log.Contains("ONLINE_RUNTIME_PASS"), 30), bob.Log + Status("bob"));
            Assert.Contains("ONLINE_GRID humans=2 cars=2 laps=1 authority=True", Game.Log);
            foreach (string id in new[] { "alice", "bob" })
            {
                string result = File.ReadAllText(Path.Combine(temp, id + ".result"));
                Assert.Contains("\"passed\": true", result);
                Assert.Contains("\"cars\": 2", result);
                Assert.Contains("overlapFrames=0", File.ReadAllText(Path.Combine(temp, id + ".result.performance")));
            }
        }

        [Fact]
        public void NonMembersAreLockedOutAndTheClientStopsRetrying()
        {
            Account("carol", 2);
            var game = Game.Start("-api", server.Url);
            Assert.True(Game.UntilReal(() => Game.Shows("尚未登录")));
            Game.Click("登录");
            Game.Input("click account"); Game.Input("type carol");
            Game.Input("click password"); Game.Input("type " + Password);
            Game.Click("登录");
            Game.Click("互联网联机 · 2–4 人");
            Assert.Contains("OpenURL " + server.Url + "/online/subscribe", Game.Log);
            Assert.NotEqual(PortalPage.Online, game.accounts.Page);
            // The client still tries the socket for a signed-in account: the server refuses it, and after five retries,
            // each 2 s later than the one before, the client gives up.
            Time.captureDeltaTime = .25f;
            Assert.True(Game.UntilReal(() => game.online.Message == "无法连接联机服务，请重新登录或点击重连。", 20), game.online.Message);
            Assert.False(game.online.Connected);
        }

        /// <summary>A packet from the server, as the transport hands it on.</summary>
        static void Hear(RacingGame game, object packet)
        {
            game.GetComponent<OnlineTransport>().OnOnlineMessage(packet as string ?? JsonUtility.ToJson(packet));
            Game.Frames(1);
        }

        [Fact]
        public void SessionPacketsKeepTheNewestInvitesAndChatLines()
        {
            Member("alice", 0);
            var game = SignIn(server.Url, "alice");
            var online = game.online;

            Hear(game, new OnlinePacket { type = "hello", id = "alice", protocol = 7, weatherSupported = true, server_time = 5 });
            Assert.False(online.Ready);
            Assert.Equal("客户端版本不匹配，请更新游戏", online.Message);
            Hear(game, new OnlinePacket { type = "hello", id = "alice", protocol = 8, weatherSupported = false });
            Assert.False(online.Ready);
            Hear(game, new OnlinePacket { type = "hello", id = "alice", protocol = 8, weatherSupported = true, server_time = 1000 });
            Assert.True(online.Ready);
            // A pong moves the clock a tenth of the way, at most 20 ms.
            double clock = online.ServerNow;
            Hear(game, new OnlinePacket { type = "pong", echo = Time.realtimeSinceStartupAsDouble, server_time = clock + 30 });
            Assert.InRange(online.ServerNow - clock, .015, .05);

            for (int i = 0; i < 10; i++) Hear(game, new OnlinePacket { type = "invite", id = "bob", code = "R" + i, inviteToken = "t" + i });
            Hear(game, new OnlinePacket { type = "invite", id = "dave", code = "R5", inviteToken = "new" });
            Assert.Equal(new[] { "R2", "R3", "R4", "R6", "R7", "R8", "R9", "R5" }, online.Invites.Select(x => x.code));
            Assert.True(Game.Shows("dave 邀请你比赛"));

            for (int i = 0; i < 65; i++) Hear(game, new OnlinePacket { type = "dm", id = i % 2 == 0 ? "bob" : "alice", to = i % 2 == 0 ? "alice" : "bob", text = "m" + i });
            Assert.Equal(60, online.DirectChats["bob"].Count);
            Assert.Equal(("我：m5", "bob：m64"), (online.DirectChats["bob"][0], online.DirectChats["bob"][59]));
            Hear(game, new OnlinePacket { type = "chat_end", id = "bob" });
            Assert.False(online.DirectChats.ContainsKey("bob"));
        }

        [Fact]
        public void GuestsTakeSnapshotsInOrderUntilTheCompletingOne()
        {
            Member("alice", 0);
            var game = SignIn(server.Url, "alice");
            var online = game.online;
            OnlinePerson Person(string id, int slot) => new OnlinePerson { id = id, team = "Team " + id, skin = slot, tyre = 1, slot = slot, grid = slot };
            var room = new OnlineRoom { code = "T1", host = "bob", track = "monaco", state = "loading", race = "r1", laps = 1, race_laps = 1 };
            room.members = room.roster = new[] { Person("bob", 0), Person("alice", 1) };
            Hear(game, new OnlinePacket { type = "load", room = room });
            Assert.True(online.Loaded);
            Assert.Equal(("alice", "bob"), (game.Player.networkId, game.cars[1].networkId));
            room.state = "racing"; room.start_at = online.ServerNow - .5;
            Hear(game, new OnlinePacket { type = "room", room = room });
            Game.Frames(2);
            Assert.Equal(RaceState.Racing, game.state);

            OnlinePacket Snapshot(int seq, float bobAt, bool done)
            {
                var cars = game.cars.ConvertAll(c => c.CaptureOnline());
                cars[1].z += bobAt; cars[1].rank = 1; cars[0].rank = 2;
                cars[0].retired = cars[1].finished = done;
                return new OnlinePacket { type = "snapshot", race = "r1", seq = seq, time = seq / 10.0, cars = cars.ToArray(), complete = done };
            }
            Hear(game, Snapshot(5, 0, false));
            Hear(game, Snapshot(4, 0, false));
            Assert.Equal(1, online.ReceivedSnapshots);
            Hear(game, Snapshot(5, 0, false));
            Assert.Equal(2, online.ReceivedSnapshots);
            Assert.Equal(1, game.cars[1].networkRank);
            Assert.False(online.Completed);
            Hear(game, Snapshot(6, 0, true));
            Assert.True(online.Completed && online.Spectating);
            Assert.Equal(RaceState.Finished, game.state);
            Game.Frames(2);
            Assert.True(Game.Shows("最终结算"));
            // Another race's snapshot changes nothing.
            var other = Snapshot(7, 0, false); other.race = "r0";
            Hear(game, other);
            Assert.Equal(3, online.ReceivedSnapshots);
        }

        /// <summary>A game in a child process, driven by the input device's commands on its standard input.</summary>
        sealed class Player : IDisposable
        {
            readonly Process process;
            readonly List<string> output = new List<string>();
            List<string> screen = new List<string>(), collecting;
            int expected, requested, printed;

            public Player(string home, string[] args)
            {
                Directory.CreateDirectory(home);
                string dll = Path.Combine(AppContext.BaseDirectory.Replace(Path.Combine("tests", "FentaTra.Tests"), "player"), "player.dll");
                var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8 };
                start.ArgumentList.Add(dll);
                foreach (var a in args) start.ArgumentList.Add(a);
                start.Environment["HOME"] = home;
                start.Environment.Remove("XDG_DATA_HOME");
                process = Process.Start(start);
                process.StandardInput.AutoFlush = true;
                process.OutputDataReceived += (_, e) => { if (e.Data != null) Read(e.Data); };
                process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (output) output.Add(e.Data); };
                process.BeginOutputReadLine(); process.BeginErrorReadLine();
            }

            // A screen's lines ("  x y w h  text") are kept apart from the log.
            void Read(string line)
            {
                lock (output)
                {
                    if (collecting != null) collecting.Add(line.Substring(line.IndexOf("  ", 2) + 2));
                    else if (line.StartsWith("screen: ")) { collecting = new List<string>(); expected = int.Parse(line.Split(' ')[1]); }
                    else output.Add(line);
                    if (collecting != null && collecting.Count == expected) { screen = collecting; collecting = null; printed++; }
                }
            }

            public string Log { get { lock (output) return string.Join("\n", output); } }

            public void Do(params string[] commands) { foreach (var c in commands) process.StandardInput.WriteLine(c); }

            /// <summary>The texts of the newest screen the player printed; asks for the next one meanwhile.</summary>
            public List<string> Screen
            {
                get
                {
                    lock (output)
                    {
                        if (printed >= requested) { requested++; Do("screen"); }
                        return screen;
                    }
                }
            }

            /// <summary>Runs this process's game while waiting for the player's screen to satisfy the condition.</summary>
            public void Until(Func<List<string>, bool> done, float seconds = 15)
            {
                Assert.True(Game.UntilReal(() => done(Screen), seconds), "screen: " + string.Join("\n", screen) + "\nlog: " + Log + "\nexited: " + process.HasExited);
            }

            public bool Shows(string text) => Screen.Any(l => l.Contains(text));
            public void Until(string text, float seconds = 15) => Until(s => s.Any(l => l.Contains(text)), seconds);

            /// <summary>Clicks a control once drawn; returns after the click's frame.</summary>
            public void Click(string text)
            {
                Until(s => s.Contains(text));
                Do("click " + text);
                int want;
                lock (output) want = ++requested;
                Do("screen");
                Assert.True(Game.UntilReal(() => { lock (output) return printed >= want; }));
            }

            public void Dispose()
            {
                if (process.HasExited) return;
                try { Do("quit"); } catch (IOException) { }
                if (!process.WaitForExit(5000)) process.Kill(true);
            }
        }
    }
}
