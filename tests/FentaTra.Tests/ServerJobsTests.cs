/*
 * Runs the game through its own UI and requests against an in-process GameServerApp that listens
 * on loopback. WithServer starts a server for one test and always stops it. Open starts the game,
 * or restarts it so the saved session and preferences are kept, and waits until the accounts
 * component is ready. SignIn and Member script the entry and profile pages. Send seeds or reads
 * server data directly over HTTP with a bearer token, so a test can set up results, ghosts and
 * races the UI never produced. Game, PlayerPrefs and several static settings are shared process
 * state, which is why the tests rely on running one at a time.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using GameServerApp = GameServer.GameServerApp;
using RunningServer = GameServer.RunningServer;
using UnityEngine;
using Xunit;

namespace FentaTra.Tests
{
    /// <summary>
    /// The jobs that talk to the game's server (session, accounts, profile, controls, the member lock,
    /// the results outbox, the cloud and the menu's server data), each against a server stand-in
    /// started in this process on a free loopback port.
    /// </summary>
    public class ServerJobsTests
    {
        /// <summary>
        /// The default password for every account these tests create.
        /// </summary>
        const string Password = "password1";
        /// <summary>
        /// One HttpClient is reused for every direct request.
        /// </summary>
        static readonly HttpClient http = new HttpClient();

        static void WithServer(Action<RunningServer> test, string version = null, string tuning = null)
        {
            // Port 0 lets the system pick a free port, and the test reaches the server through
            // server.Url. The version and tuning arguments go straight to the server; only the
            // menu test sets them.
            var server = GameServerApp.Start("http://127.0.0.1:0", version, tuning);
            // Stopping the server in finally frees it even when an assertion fails.
            try { test(server); } finally { server.Stop(); }
        }

        /// <summary>A fresh start against the server, once its session check has answered.</summary>
        static RacingGame Open(RunningServer server, bool fresh = true)
        {
            // A fresh Start begins with no saved preferences, like another device. Restart keeps
            // what the earlier run saved, such as the session.
            var game = fresh ? Game.Start("-api", server.Url) : Game.Restart("-api", server.Url);
            Assert.True(Game.UntilReal(() => game.accounts.Ready));
            return game;
        }

        /// <summary>The entry page's "注册" or "登录", the ID (typed after what the field holds) and password fields, then the form's button.</summary>
        static void SignIn(RacingGame game, string entry, string id, string password = Password)
        {
            Game.Click(entry);
            // An empty id skips typing, so the account field keeps whatever it already holds; the
            // tests use this to sign in again as the same user.
            if (id != "") { Game.Input("click account"); Game.Input("type " + id); }
            Game.Input("click password"); Game.Input("type " + password);
            // Each entry page has its own submit button, and the test waits until the request is
            // no longer busy.
            Game.Click(entry == "注册" ? "注册并登录" : "登录");
            Assert.True(Game.UntilReal(() => !game.accounts.Busy));
        }

        /// <summary>Registers, is made a member by this test's own call, and names the team on the profile page.</summary>
        static RacingGame Member(RunningServer server, string id)
        {
            var game = Open(server);
            SignIn(game, "注册", id);
            // Membership is granted in the server's store directly rather than through the
            // subscribe page.
            server.Store.GrantMembership(id);
            Game.Input("click team"); Game.Input("type 闪电车队");
            Game.Click("保存车队资料");
            // Saving the team sends a request; the wait lets it finish before the member flag is
            // checked.
            Assert.True(Game.UntilReal(() => !game.accounts.Busy) && game.accounts.Member);
            Game.Click("返回比赛设置");
            return game;
        }

        /// <summary>
        /// Any body makes the request a JSON POST, serialised with JsonUtility. The call blocks on
        /// the response and returns the body text whatever the status code.
        /// </summary>
        static string Send(RunningServer server, string path, string token, object body = null)
        {
            var request = new HttpRequestMessage(body == null ? HttpMethod.Get : HttpMethod.Post, server.Url + path);
            if (body != null) request.Content = new StringContent(JsonUtility.ToJson(body), Encoding.UTF8, "application/json");
            if (token != null) request.Headers.Add("Authorization", "Bearer " + token);
            return http.Send(request).Content.ReadAsStringAsync().Result;
        }

        /// <summary>A five-lap ghost of the game's own form, straight down the track's start line.</summary>
        static GhostLap Ghost(string owner, string track, float seconds)
        {
            // Eleven poses spread evenly from 0 to the given seconds, each 10 m further along z.
            var poses = new GhostPose[11];
            for (int i = 0; i < poses.Length; i++) poses[i] = new GhostPose { t = seconds * i / 10, position = new Vector3(0, 0, i * 10) };
            return new GhostLap { owner = owner, track = track, duration = seconds, recordSeconds = seconds, poses = poses };
        }

        [Fact]
        public void J1_StartAsksForTheSessionAndShowsTheEntryPage() => WithServer(server =>
        {
            // Game.Start is called directly rather than Open so the ready line can be checked
            // before waiting for the session check.
            var game = Game.Start("-api", server.Url);
            Assert.Contains("SOLTERO_READY", Game.Log);
            Assert.True(Game.UntilReal(() => game.accounts.Ready));
            Assert.Equal(PortalPage.Entry, game.accounts.Page);
            foreach (var button in new[] { "游客游玩", "注册", "登录", "订阅页面" }) Assert.True(Game.Shows(button), button);
            // No saved session: the server's answer is shown. (No server at all: StartTests.)
            Assert.True(Game.Shows("尚未登录：请选择游客游玩，或注册 / 登录账号"), Game.Screen);
            // The subscribe button opens the server's own subscribe path.
            Game.Click("订阅页面");
            Assert.Contains("OpenURL " + server.Url + "/online/subscribe", Game.Log);
            // Guest play goes straight to the race settings page.
            Game.Click("游客游玩");
            Assert.Equal(PortalPage.Settings, game.accounts.Page);
        });

        [Fact]
        public void J3_RegisterLogInLogOutAndTheSavedSession() => WithServer(server =>
        {
            var game = Open(server);
            SignIn(game, "注册", "racer_3");
            Assert.Equal("racer_3", game.accounts.User.id);
            // A new account is asked to set its team name and livery.
            Assert.True(Game.Shows("请设置自己的车队名称和配色。"));

            // A restart keeps the saved session, so the account is signed in without the entry
            // page.
            game = Open(server, fresh: false);
            Assert.True(game.accounts.LoggedIn, Game.Screen);
            Assert.True(Game.Shows("账号 racer_3  ·  尚未开通会员  ·  尚未设置车队"));
            Game.Click("退出登录");
            Assert.True(Game.UntilReal(() => game.accounts.Page == PortalPage.Entry) && !game.accounts.LoggedIn);
            Assert.True(Game.Shows("已退出登录"));

            // A wrong password leaves the game signed out and shows the server's error.
            SignIn(game, "登录", "racer_3", "wrong-password");
            Assert.False(game.accounts.LoggedIn);
            Assert.True(Game.Shows("ID 或密码错误"), Game.Screen);
            Game.Click("返回");
            // With an empty id the field still holds racer_3, so this second registration is
            // refused as a duplicate.
            SignIn(game, "注册", "", "other-password");
            Assert.False(game.accounts.LoggedIn);
            Assert.True(Game.Shows("该 ID 已被注册"), Game.Screen);
            Game.Click("返回");
            // Signing in with the default password works on the same kept id.
            SignIn(game, "登录", "");
            Assert.True(game.accounts.LoggedIn);
        });

        [Fact]
        public void J4_ProfileSavesTeamAndLiveryAndListsResultsByTrackAndLaps() => WithServer(server =>
        {
            var game = Open(server);
            SignIn(game, "注册", "racer_4");
            Game.Input("click team"); Game.Input("type 红色闪电");
            // Picking this livery sets skin 6, and the player's grid team follows it in
            // setup.teams[0].
            Game.Click("威廉姆斯 Williams");
            Game.Click("保存车队资料");
            Assert.True(Game.UntilReal(() => !game.accounts.Busy));
            Assert.True(Game.Shows("车队资料已保存；历史记录保留原参赛名称。"), Game.Screen);
            Assert.Equal(("红色闪电", 6, true), (game.accounts.User.team, game.accounts.User.skin, game.accounts.User.has_team));
            Assert.Equal(6, game.setup.teams[0]);

            // Results on the server for silverstone: a five-lap total (with its ghost) and two competitive finishes.
            string token = game.accounts.SessionToken;
            // The 480.25 s five-lap total is expected back on the card as 08:00.250.
            Send(server, "/best-run", token, new GhostUpload { track = "silverstone", ghost = Ghost("racer_4", "silverstone", 480.25f) });
            // A 3-lap race placed second (300.5 s, shown as 05:00.500) and a 33-lap race won
            // (3300.5 s, shown as 55:00.500).
            foreach (var (id, laps, rank) in new[] { ("a", 3, 2), ("b", 33, 1) })
            {
                Send(server, "/races", token, new RaceRequest { race_id = id, mode = "competitive", track = "silverstone", laps = laps });
                Send(server, "/finish", token, new FinishRequest { race_id = id, rank = rank, seconds = 100 * laps + .5 });
            }
            Game.Click("银石");
            Assert.True(Game.UntilReal(() => !game.accounts.Busy));
            Assert.True(Game.Shows("08:00.250"), Game.Screen);
            Assert.True(Game.Shows("第 2 名   05:00.500   ·   3圈"), Game.Screen);
            // The 33-lap result stays hidden under the current lap filter.
            Assert.False(Game.Shows("33圈"));
            // The typed digit is added to what the filter field holds, so the filter becomes 33
            // laps and only then does the 33-lap row appear.
            Game.Input("click filter"); Game.Input("type 3");
            Game.Click("筛选 / 刷新");
            Assert.True(Game.UntilReal(() => !game.accounts.Busy));
            Assert.Equal(33, game.accounts.FilterLaps);
            Assert.True(Game.Shows("第 1 名   55:00.500   ·   33圈"), Game.Screen);
            // The result row shows the team name saved on the profile.
            Assert.True(Game.Shows("红色闪电"));
        });

        [Fact]
        public void J5_ControlsLayoutSavedToTheAccountAndReset() => WithServer(server =>
        {
            var game = Open(server);
            SignIn(game, "注册", "racer_5");
            Game.Click("返回比赛设置");
            Game.Click("按键布局");
            // Picks the square joystick steering and the combined throttle-brake layout before
            // saving them to the account.
            Game.Click("方形摇杆");
            Game.Click("油刹一体");
            Game.Click("保存到账号");
            Assert.True(Game.UntilReal(() => !game.accounts.Busy));
            Assert.True(Game.Shows("按键位置已保存到账号。"), Game.Screen);

            // Another device (no saved preferences): the layout comes from the account.
            game = Open(server);
            SignIn(game, "登录", "racer_5");
            Assert.Equal((SteeringControl.Joystick, ThrottleControl.Combined), (MobileDrive.Steering, MobileDrive.Throttle));
            Game.Click("返回比赛设置");
            Game.Click("按键布局");
            // Reset brings back button steering and a fixed throttle.
            Game.Click("恢复默认");
            Assert.Equal((SteeringControl.Buttons, ThrottleControl.Fixed), (MobileDrive.Steering, MobileDrive.Throttle));
        });

        [Fact]
        public void J6_SignedInNonMemberIsSentToTheSubscribePage() => WithServer(server =>
        {
            var game = Open(server);
            SignIn(game, "注册", "racer_6");
            Game.Click("返回比赛设置");
            // A signed-in non-member who goes to the next step is sent to the subscribe page, and
            // the start button is never offered.
            Game.Click("下一步：赛车与轮胎  →");
            Assert.Contains("OpenURL " + server.Url + "/online/subscribe", Game.Log);
            Assert.True(Game.Shows("此账号尚未开通会员，请在订阅页面扫码支付并备注游戏账号名称。"));
            Assert.False(Game.Shows("开始比赛  →"));
            // The start itself (as the account probe calls it) is locked too, once the server's tuning has come.
            const string locked = "此账号尚未开通会员；请订阅后再进入游戏。";
            // BeginRace is called directly, bypassing the hidden button. The wait result is not
            // asserted; the lines after it check that the race never left the menu.
            game.BeginRace();
            Game.UntilReal(() => game.accounts.Message == locked);
            Assert.Equal(RaceState.Menu, game.state);
            Assert.Equal(locked, game.accounts.Message);
        });

        [Fact]
        public void J17_RaceIsRegisteredAndItsResultsUploadOnceTheServerIsBack()
        {
            // The server is started by hand because the test replaces it midway, and finally has
            // to stop whichever instance is current.
            var server = GameServerApp.Start("http://127.0.0.1:0");
            try
            {
                var game = Member(server, "racer_17");
                // Four presses of the minus button bring the race down to one lap, as asserted
                // below.
                for (int i = 0; i < 4; i++) Game.Click("−");
                Game.Click("摩纳哥");
                Game.Click("下一步：赛车与轮胎  →");
                Game.Click("开始比赛  →");
                Assert.True(Game.UntilReal(() => game.state == RaceState.Countdown), Game.Screen);
                Assert.Equal(("monaco", 1, RaceMode.Competitive), (game.track.Definition.Id, game.raceLaps, game.setup.mode));
                // Registered: the same race id again is a duplicate.
                string race = game.accounts.ActiveRaceId, token = game.accounts.SessionToken;
                // The race was registered at the start, so posting the same id again comes back
                // marked as a duplicate.
                Assert.Contains("\"duplicate\":true", Send(server, "/races", token, new RaceRequest { race_id = race, mode = "competitive", track = "monaco", laps = 1 }));

                // The server goes down before the lap and the finish are sent: they wait in the outbox.
                server.Stop();
                // The car drives itself, and captureDeltaTime fixes every frame at 0.1 s so the
                // race runs the same way each time.
                game.Player.automatic = true;
                Time.captureDeltaTime = .1f;
                Assert.True(Game.Until(() => game.Player.Done, 300));
                // With the server down, the lap and finish cannot be sent, the save status names
                // the connection failure, and the items stay pending.
                Assert.True(Game.UntilReal(() => game.accounts.SaveStatus.StartsWith("成绩尚未保存：无法连接账号服务")), game.accounts.SaveStatus);
                Assert.True(game.accounts.HasPending);
                // The new server reuses the old URL and store, so the registered race is still
                // known when the outbox retries.
                server = GameServerApp.Start(server.Url, store: server.Store);
                Assert.True(Game.UntilReal(() => !game.accounts.HasPending, 20), game.accounts.SaveStatus);
                Assert.Equal("成绩已保存", game.accounts.SaveStatus);

                var boards = JsonUtility.FromJson<ApiReply>(Send(server, "/boards?track=monaco&laps=1", token));
                // The server's board row has to match the player's final rank and finish time.
                Assert.Equal((game.Player.finalRank, game.Player.finishSeconds), (boards.races.Single().rank, boards.races.Single().seconds));
                // The lap time is written with the invariant culture so it matches the number in
                // the server's JSON.
                Assert.Contains("\"monaco\",\"seconds\":" + game.Player.progress.lapDurations[0].ToString(System.Globalization.CultureInfo.InvariantCulture), Send(server, "/track-bests", null));
            }
            finally { server.Stop(); }
        }

        [Fact]
        public void J18_MemberGhostAndFiveLapTotalsSyncThroughTheCloud() => WithServer(server =>
        {
            var game = Member(server, "racer_18");
            // The server holds a 420 s total, while the device holds a faster 400.5 s ghost.
            Send(server, "/best-run", game.accounts.SessionToken, new GhostUpload { track = "soltero", ghost = Ghost("racer_18", "soltero", 420) });
            PersonalGhost.Save(PersonalGhost.Key("racer_18", "soltero"), Ghost("racer_18", "soltero", 400.5f));
            Game.Click("单人赛 · 五圈总成绩");
            Game.Click("下一步：赛车与轮胎  →");
            Game.Click("开始比赛  →");
            // Fixed 0.1 s frames keep the race steps repeatable.
            Time.captureDeltaTime = .1f;
            Assert.True(Game.UntilReal(() => game.state == RaceState.Racing));
            // The cloud's replies wait while the car races; pausing lets them in: the faster local ghost goes up.
            var cloud = game.GetComponent<GhostCloud>();
            // Within one unit of waiting while racing, the cloud status must not yet reach the
            // track label.
            Assert.False(Game.UntilReal(() => cloud.Status.EndsWith(TrackCatalog.Label("soltero")), 1), cloud.Status);
            // Escape pauses the race.
            Game.Input("key Escape");
            Assert.True(Game.UntilReal(() => cloud.Status.EndsWith(TrackCatalog.Label("soltero"))), cloud.Status);

            // Another device: the totals come down to the track card, and the ghost into the next race.
            game = Open(server);
            SignIn(game, "登录", "racer_18");
            Game.Click("单人赛 · 五圈总成绩");
            // 400.5 s is shown as the total 6:40.500.
            Assert.True(Game.UntilReal(() => Game.Shows("总成绩 6:40.500")), Game.Screen);
            // The fresh device merges both runs from the cloud, fastest first.
            Assert.Equal(new[] { 400.5, 420 }, SingleRaceScores.Load("racer_18", "soltero", 5).Select(r => r.seconds));
            Game.Click("下一步：赛车与轮胎  →");
            Game.Click("开始比赛  →");
            Assert.True(Game.UntilReal(() => game.state == RaceState.Countdown));
            // The next race replays the ghost downloaded from the cloud.
            Assert.Contains("GHOST_BEGIN track=soltero replay=True", Game.Log);
            // The saved ghost is the 400.5 s one, not the slower server copy.
            Assert.Equal(400.5f, PersonalGhost.Load(PersonalGhost.Key("racer_18", "soltero"), "racer_18", "soltero").duration);
        });

        [Fact]
        public void J18_MenuShowsTrackBestsTheNewVersionAndLiveTuning()
        {
            // A tuning file written with the game's own types: a new name, a renamed team and track, a faster soft tyre.
            var tuning = new TyreTuning { gameName = "测试大奖赛", newIndex = new[] { 1.2f, 1.07f, 1.04f } };
            tuning.teamNames[0] = "Lightning"; tuning.trackNames[2] = "蒙特卡洛";
            // The tuning goes into a temporary file whose path the server receives.
            string file = Path.GetTempFileName();
            File.WriteAllText(file, JsonUtility.ToJson(tuning));
            try
            {
                WithServer(server =>
                {
                    // The account is registered through the API alone, without the UI.
                    string token = JsonUtility.FromJson<ApiReply>(Send(server, "/register", null, new AuthRequest { id = "fast_one", password = Password })).sessionToken;
                    Send(server, "/races", token, new RaceRequest { race_id = "r", mode = "competitive", track = "monza", laps = 1 });
                    // A member's 83.4567 s lap should show in the menu as 01:23.457.
                    Send(server, "/lap", token, new LapRequest { race_id = "r", lap = 1, seconds = 83.4567, valid = true });
                    Open(server);
                    Game.Click("游客游玩");
                    Assert.True(Game.UntilReal(() => Game.Shows("会员最佳  01:23.457") && Game.Shows("测试大奖赛")), Game.Screen);
                    Assert.True(Game.Shows("蒙特卡洛"));
                    // Version 9.1 is given to the server, so the menu offers an update that opens
                    // the client's SubscriptionUrl rather than a server path.
                    Game.Click("发现新版 9.1  ·  前往订阅页面更新");
                    Assert.Contains("OpenURL " + ReleaseVersionClient.SubscriptionUrl, Game.Log);
                    Game.Click("下一步：赛车与轮胎  →");
                    // The renamed team and the soft tyre's 1.2 factor, shown as 1.20×, reach the
                    // car and tyre page.
                    Assert.True(Game.Shows("Lightning") && Game.Shows("软胎") && Game.Shows("1.20×"), Game.Screen);
                }, "9.1", file);
            }
            finally { File.Delete(file); new TyreTuning().Apply(); }
        }

        [Fact]
        public void J29_AccountProbeRegistersAndIsStoppedByTheMembershipLock() => WithServer(server =>
        {
            try
            {
                // -verify-account runs the account probe, and the test waits until the membership
                // lock sends it to the subscribe page.
                var game = Game.Start("-api", server.Url, "-verify-account");
                Assert.True(Game.UntilReal(() => Game.Log.Contains("OpenURL " + server.Url + "/online/subscribe")), Game.Log);
                // The extra seconds let the probe write its result file.
                Game.Seconds(5);
                // The probe records three PASS lines in account-runtime.txt under the persistent
                // data path, and the lock keeps the game in the menu without membership.
                Assert.Equal(new[] { "PASS Native registers against the real HTTPS API", "PASS Custom Chinese team name and livery saved", "PASS Native time trial creates exactly one car" },
                    File.ReadAllLines(Path.Combine(Application.persistentDataPath, "account-acceptance", "account-runtime.txt")));
                Assert.Equal(RaceState.Menu, game.state);
                Assert.False(game.accounts.Member);
            }
            finally { AccountRuntimeProbe.Active = false; }
        });

        [Fact]
        public void RepliesCarryTheServersErrorOrTheGamesOwnFallback() => WithServer(server =>
        {
            var game = Open(server);
            (bool, string) Ask(string path)
            {
                ApiReply reply = null;
                game.accounts.StartCoroutine(game.accounts.Request(path, null, r => reply = r));
                Assert.True(Game.UntilReal(() => reply != null));
                return (reply.ok, reply.error);
            }
            // Unauthenticated, the server's own error text comes through unchanged.
            Assert.Equal((false, "尚未登录：请选择游客游玩，或注册 / 登录账号"), Ask("/boards?track=spa&laps=5"));
            // A reply that says nothing of ok or error, and an empty one.
            Assert.Equal((false, "保存失败，请稍后重试"), Ask("/online/version"));
            // An unknown path gets the game's connection-failure text.
            Assert.Equal((false, "无法连接账号服务，请检查网络后重试；游客仍可游玩。"), Ask("/nowhere"));
        });

        [Fact]
        public void OutboxKeepsOtherAccountsItemsAndRetriesARefusedItemAfterItsBackOff() => WithServer(server =>
        {
            var game = Open(server);
            SignIn(game, "注册", "racer_ob");
            string token = game.accounts.SessionToken;
            // Left queued by an earlier run: an item of another account, and a lap of a race this server does not know yet.
            var outbox = new ScoreOutbox();
            outbox.items.Add(new PendingScore { account = "someone_else", path = "/abandon", json = "{\"race_id\":\"x\"}" });
            outbox.items.Add(new PendingScore { account = "racer_ob", path = "/lap", json = JsonUtility.ToJson(new LapRequest { race_id = "late", lap = 1, seconds = 90, valid = true }) });
            // The queued items are written under the outbox's PlayerPrefs key, and the restart
            // that follows keeps them.
            PlayerPrefs.SetString("SolteroScoreOutbox", JsonUtility.ToJson(outbox));
            game = Open(server, fresh: false);
            Time.captureDeltaTime = .1f;
            // The lap item is refused because the server does not know the race yet, and the save
            // status shows that reason.
            Assert.True(Game.UntilReal(() => game.accounts.SaveStatus == "成绩尚未保存：比赛不存在"), game.accounts.SaveStatus);
            // Registering the race lets the next retry succeed.
            Send(server, "/races", token, new RaceRequest { race_id = "late", mode = "competitive", track = "monza", laps = 1 });
            Game.Frames(140); // 14 s: still backing off
            Assert.True(game.accounts.HasPending);
            // After the back-off the lap is sent, so only the other account's item remains stored.
            Assert.True(Game.UntilReal(() => !game.accounts.HasPending), game.accounts.SaveStatus);
            Assert.Equal("成绩已保存", game.accounts.SaveStatus);
            // The retried 90 s lap shows up among the track bests.
            Assert.Contains("\"monza\",\"seconds\":90", Send(server, "/track-bests", null));
            var kept = JsonUtility.FromJson<ScoreOutbox>(PlayerPrefs.GetString("SolteroScoreOutbox"));
            Assert.Equal("someone_else", kept.items.Single().account);
        });

        [Fact]
        public void MergedTotalsKeepTheTenFastestFiveLapRunsOfTheTrackOnce()
        {
            // A unique owner keeps stored scores from other tests or runs out of this one.
            string owner = "m" + Guid.NewGuid().ToString("N");
            // Twelve five-lap spa runs from 509 s down to 498 s.
            var rows = Enumerable.Range(0, 12).Select(i => new ScoreRow { track = "spa", laps = 5, seconds = 509 - i, team = "T" }).ToList();
            // 500.0004 s is dropped as the same time as the existing 500 s run.
            rows.Add(new ScoreRow { track = "spa", laps = 5, seconds = 500.0004 });
            // Rows for another track, another lap count, NaN and null are all left out.
            rows.Add(new ScoreRow { track = "monza", laps = 5, seconds = 400 });
            rows.Add(new ScoreRow { track = "spa", laps = 3, seconds = 300 });
            rows.Add(new ScoreRow { track = "spa", laps = 5, seconds = double.NaN });
            rows.Add(null);
            SingleRaceScores.Merge(owner, "spa", rows.ToArray());
            // Merging the same rows twice must not add duplicates.
            SingleRaceScores.Merge(owner, "spa", rows.ToArray());
            // Only the ten fastest remain, 498 s to 507 s, in ascending order.
            Assert.Equal(Enumerable.Range(0, 10).Select(i => 498.0 + i), SingleRaceScores.Load(owner, "spa", 5).Select(r => r.seconds));
            // The fastest run, 498 s, is shown as 8:18.000.
            Assert.Equal("总成绩 8:18.000", SingleRaceScores.Label(owner, "spa"));
            Assert.Empty(SingleRaceScores.Load(owner, "monza", 5));
        }
    }
}
