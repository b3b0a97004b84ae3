/*
 * Drives the offline guest race flows headless and checks what they leave behind: setup state, log
 * lines, on-screen text, saved totals and ghost records. Each test starts a fresh game with
 * Game.Start and command-line arguments. It clicks UI labels or types input, then steps the engine
 * with Run on a fixed frame length or waits with UntilReal. Game.Log, Game.Screen and PlayerPrefs
 * are shared static state that the tests read after each step. The later facts check ranking,
 * ghost validation and lookup, AI pace bands and AI pit visits directly on RaceCar and its
 * helpers, without the UI. One theory launches the built player as a separate dotnet process and
 * drives it through standard input.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace FentaTra.Tests
{
    /// <summary>
    /// The offline race jobs played as a guest: race settings, time trial and personal ghost, the
    /// competitive race, the championship, the command-line setup and the verify run; then the rules
    /// they rest on.
    /// </summary>
    public class RaceJobsTests
    {
        /// <summary>Frames of a tenth of a second: the race runs six 1/60 s steps each.</summary>
        const float Fast = .1f;

        /// <summary>Runs frames of the given length until done, at most for the given game time.</summary>
        static bool Run(Func<bool> done, float seconds, float frame = Fast)
        {
            // Fixes each engine frame to exactly `frame` seconds of game time whatever the wall
            // clock does, so a time budget counts game seconds.
            Time.captureDeltaTime = frame;
            // The frame budget is ceil(seconds / frame); 500 s at 0.1 s gives 5000 frames. done()
            // is tested before each frame, so nothing more runs once it holds, and the loop also
            // stops if EngineHost.Frame returns false.
            for (int i = Mathf.CeilToInt(seconds / frame); i > 0 && !done() && EngineHost.Frame(); i--) { }
            // Restores the normal step so later Game.Frames or UntilReal calls are not left
            // running at the test's frame length.
            Time.captureDeltaTime = Game.Step;
            // Reads the condition again, so a spent budget or a stopped host returns false and the
            // caller's assert carries its message.
            return done();
        }

        /// <summary>
        /// Clicks in order, so each label must be on the page that the previous click led to.
        /// </summary>
        static void Clicks(params string[] texts) { foreach (var text in texts) Game.Click(text); }

        [Fact]
        public void GuestSetsModeTrackLapsCarAndTyreAndKeepsTheCompetitiveLock()
        {
            // A guest starts in the competitive mode on soltero with five laps.
            var game = Game.Start("-api", StartTests.NoServer);
            Game.Click("游客游玩");
            Assert.Equal((RaceMode.Competitive, "soltero", 5), (game.setup.mode, game.setup.trackId, game.setup.laps));
            Assert.True(Game.Shows("5 圈"));

            // Guests race competitive on soltero only; a time trial may take any track.
            Game.Click("银石");
            // While the mode is competitive, clicking another track card leaves trackId at soltero
            // and shows the login-only note.
            Assert.Equal("soltero", game.setup.trackId);
            Assert.True(Game.Shows("仅登录可开启"));
            Clicks("单人赛 · 五圈总成绩", "摩纳哥");
            Assert.Equal((RaceMode.TimeTrial, "monaco", 5), (game.setup.mode, game.setup.trackId, game.setup.laps));
            Assert.True(Game.Shows("5 圈 · 固定"));
            // No screen line equals "+", so the lap stepper's plus button is gone in the time
            // trial, where the count is fixed at five.
            Assert.DoesNotContain("+", Game.Screen.Split('\n'));
            Game.Click("竞技 · 1 人 + 7 AI");
            // Switching back to competitive puts the track back to soltero, even though monaco was
            // picked for the trial.
            Assert.Equal((RaceMode.Competitive, "soltero"), (game.setup.mode, game.setup.trackId));

            // The stepper goes from 1 to 50; a press beyond either end is refused.
            for (int i = 0; i < 5; i++) Game.Input("click −");
            // Four presses take 5 down to 1; the fifth press is refused at the lower end.
            Assert.Equal(1, game.setup.laps);
            for (int i = 0; i < 50; i++) Game.Input("click +");
            // Forty-nine presses reach 50 from 1; the fiftieth is refused at the upper end.
            Assert.Equal(50, game.setup.laps);
            Game.Input("click −");
            // One press down from the cap gives 49, and the page shows it.
            Assert.True(Game.Shows("49 圈"));

            // The car and tyre page still carries the 49-lap choice in its summary line.
            Clicks("下一步：赛车与轮胎  →", "Ferrari", "软胎");
            Assert.True(Game.Shows("铃鹿  ·  49 圈"));
            Game.Click("开始比赛  →");
            // UntilReal waits in real time for the countdown, unlike Run's game-time budget.
            Assert.True(Game.UntilReal(() => game.state == RaceState.Countdown));
            // One human, 49 laps, and the picked team listed first in the start line.
            Assert.Contains("RACE_START players=1 laps=49 teams=Ferrari,", Game.Log);
            // Eight cars on the grid: the player plus seven AI, with the picked team id and soft
            // tyres on the player's car.
            Assert.Equal((8, 1, TyreKind.Soft), (game.cars.Count, game.Player.teamId, game.Player.tyres.Kind));
            Assert.True(Game.Shows("圈数 1 / 49"));
        }

        /// <summary>
        /// A clean five-lap time trial (the game's own -demo driver at the wheel) saves the total on
        /// this machine and the ghost; the next race replays the ghost with its gap, and a recovery
        /// with R makes that lap invalid.
        /// </summary>
        [Fact]
        public void TimeTrialSavesTheTotalAndGhostWhichReplaysInTheNextRace()
        {
            var game = Game.Start("-api", StartTests.NoServer, "-demo");
            Clicks("游客游玩", "单人赛 · 五圈总成绩", "摩纳哥", "下一步：赛车与轮胎  →", "开始比赛  →");
            Assert.True(Game.UntilReal(() => game.state == RaceState.Countdown));
            // A time trial puts only the player's car on track.
            Assert.Single(game.cars);
            Assert.True(Game.Shows("单人赛模式"));
            Assert.True(Game.Shows("五圈幽灵 · 完成5个有效圈后生成"));

            // Five demo-driven laps must end within 500 s of game time; on failure the message
            // gives the state and race time.
            Assert.True(Run(() => game.state == RaceState.Finished, 500), game.state + " " + game.raceTime);
            var car = game.Player;
            Assert.Equal(5, car.progress.laps);
            // Every lap must be valid, and none is shown as invalid below.
            Assert.True(car.progress.AllValid);
            Assert.True(Game.Shows("单人赛完成 · 本场成绩"));
            Assert.True(Game.Shows("总成绩 " + RaceHUD.TimeText(car.finishSeconds)));
            // Each lap line numbers laps from 1 and formats that lap's duration with
            // RaceHUD.TimeText.
            for (int lap = 0; lap < 5; lap++) Assert.True(Game.Shows("圈" + (lap + 1) + " " + RaceHUD.TimeText(car.progress.lapDurations[lap])), "lap " + lap);
            Assert.False(Game.Shows("无效"));
            var totals = SingleRaceScores.Load("guest", "monaco", 5);
            // Exactly one total is stored under guest, monaco and five laps, and it equals
            // finishSeconds to six decimals.
            Assert.Equal(car.finishSeconds, Assert.Single(totals).seconds, 6);
            Assert.Contains("GHOST_RACE5_SAVED seconds=", Game.Log);
            double total = car.finishSeconds;

            // Back on the settings page the track card shows the total; the next race replays the
            // ghost with its gap, and the saved total is the best to beat.
            Clicks("返回设置 / 个人主页", "←  返回赛站");
            // The track card writes whole minutes, a colon and zero-padded seconds with three
            // decimals; for example 185.25 s gives 3 and 5.25, shown as "3:05.250".
            Assert.True(Game.Shows("总成绩 " + (int)(total / 60) + ":" + (total % 60).ToString("00.000")));
            // The setup choices persist, so the same trial on the same track starts again.
            Clicks("下一步：赛车与轮胎  →", "开始比赛  →");
            Assert.True(Game.UntilReal(() => game.state == RaceState.Countdown));
            // replay=True shows that the saved ghost was loaded for this race.
            Assert.Contains("GHOST_BEGIN track=monaco replay=True", Game.Log);
            Assert.True(Game.Shows("历史最佳总成绩 " + RaceHUD.TimeText(total)));
            // After 5 s of racing, the gap line is expected to show a number rather than the
            // still-timing text.
            Assert.True(Run(() => game.state == RaceState.Racing && game.raceTime > 5, 20));
            // The line must start with the ghost label and the saved total, end with the seconds
            // unit and not contain the timing placeholder.
            Assert.Contains(Game.Screen.Split('\n'), t => t.StartsWith("五圈幽灵 " + RaceHUD.TimeText(total) + " · ") && t.EndsWith("秒") && !t.Contains("计时中"));
            // The ghost car is looked up by name as a child of the game object; it must be active
            // and within 60 units of the player.
            var ghostCar = game.transform.Find("Personal best ghost (non-colliding)");
            Assert.NotNull(ghostCar);
            Assert.True(ghostCar.gameObject.activeSelf && (ghostCar.position - game.Player.position).magnitude < 60, "ghost far from the car");

            // Recovery with R marks the current lap invalid at once.
            Game.Input("key R");
            Assert.True(game.Player.progress.CurrentInvalid);
            // Up to 120 s for the lap to complete, after which validLaps[0] stays false and the
            // HUD says the lap does not count.
            Assert.True(Run(() => game.Player.progress.laps == 1, 120));
            Assert.False(game.Player.progress.validLaps[0]);
            Assert.True(Game.Shows("本圈无效，不计最佳成绩"));
        }

        /// <summary>A one-lap guest race on soltero, the player's car driven by the game's -demo driver.</summary>
        [Fact]
        public void CompetitiveRaceGoesFromTheLightsThroughPositionsAndGapsToThePodium()
        {
            var game = Game.Start("-api", StartTests.NoServer, "-demo");
            Game.Click("游客游玩");
            // Four presses take the default five laps down to one.
            for (int i = 0; i < 4; i++) Game.Input("click −");
            Clicks("下一步：赛车与轮胎  →", "开始比赛  →");
            Assert.True(Game.UntilReal(() => game.state == RaceState.Countdown));
            // Eight cars, one human player and a one-lap race.
            Assert.Equal((8, 1, 1), (game.cars.Count, game.racePlayers, game.raceLaps));
            Assert.True(Game.Shows("发车倒计时 "));

            // The five red lights come on one by one, then go out at the start.
            var lit = new List<int>();
            // LitCount is sampled every frame until racing starts. Distinct keeps first-seen
            // order, so the array proves the lights came on 1 to 5 and then went to 0.
            Assert.True(Run(() => { lit.Add(game.startSignal.LitCount); return game.state == RaceState.Racing; }, 7));
            Assert.Equal(new[] { 1, 2, 3, 4, 5, 0 }, lit.Distinct().ToArray());
            // Two more frames pass before the lights-out text is checked.
            Game.Frames(2);
            Assert.True(Game.Shows("灯灭，起步！"));
            // One red cue for each of the five lights, then a single go cue.
            Assert.Equal((5, 1), (game.startSignal.RedCues, game.startSignal.GoCues));

            // Seven AI cars: three of the faster tier, two fast, three normal and two slow pace bands.
            var ai = game.cars.Skip(1).ToList();
            // Three of the seven AI cars are in the SuperProfessional tier.
            Assert.Equal(3, ai.Count(c => c.aiTier == AITier.SuperProfessional));
            // The sorted AI baselines must equal AIConfig.TargetLap for bands 0, 0, 1, 1, 1, 2, 2
            // on soltero.
            Assert.Equal(new[] { 0, 0, 1, 1, 1, 2, 2 }.Select(band => AIConfig.TargetLap("soltero", band, 0)),
                ai.Select(c => c.aiDriver.BaselineSeconds).OrderBy(x => x));

            // Positions and gaps to the leader follow the running order.
            Assert.True(Run(() => game.raceTime > 40, 60));
            var order = game.Ranked();
            Assert.True(Game.Shows("位置 " + (order.IndexOf(game.Player) + 1) + " / 8"));
            // The board is the 24 lines after the gap header: three per car, giving position, team
            // and gap.
            var board = Game.Screen.Split('\n').SkipWhile(t => t != "距第一").Skip(1).Take(24).ToList();
            for (int i = 0; i < 8; i++)
            {
                Assert.Equal((i + 1).ToString(), board[i * 3]);
                Assert.Equal(order[i].team, board[i * 3 + 1]);
                // The leader shows the leading text; every other car shows a plus, digits, one
                // decimal and the seconds unit, such as "+3.4秒".
                Assert.Matches(i == 0 ? "^领跑$" : @"^\+\d+\.\d秒$", board[i * 3 + 2]);
            }

            // The rest of the race gets 150 s of game time.
            Assert.True(Run(() => game.state == RaceState.Finished, 150), game.state + " " + game.raceTime);
            order = game.Ranked();
            // PODIUM_READY lists all eight teams in Ranked order, whether they finished or not.
            Assert.Contains("PODIUM_READY " + string.Join(",", order.Select(c => c.team)), Game.Log);
            var finishers = order.Where(c => c.progress.finished).ToList();
            Assert.True(finishers.Count >= 3);
            // In ranking order, finishers have non-decreasing finish times and finalRank values 1,
            // 2, 3 and so on.
            Assert.Equal(finishers.Select(c => c.finishSeconds).OrderBy(x => x), finishers.Select(c => c.finishSeconds));
            Assert.Equal(Enumerable.Range(1, finishers.Count), finishers.Select(c => c.finalRank));
            var screen = Game.Screen.Split('\n').ToList();
            Assert.Contains("比赛结果 · 颁奖", screen);
            // The player's line joins the default team with its finalRank and formatted finish
            // time.
            Assert.Contains("McLaren  ·  第 " + game.Player.finalRank + " 名  /  " + RaceHUD.TimeText(game.Player.finishSeconds), screen);
            foreach (var (place, title) in new[] { (0, "冠军"), (1, "亚军"), (2, "季军") })
                Assert.Equal(finishers[place].team, screen[screen.IndexOf(title) - 1]);
            // From the "P1" line on, each finisher takes three lines: place label, team and time.
            int first = screen.IndexOf("P1");
            for (int i = 0; i < finishers.Count; i++)
                Assert.Equal(new[] { "P" + (i + 1), finishers[i].team, RaceHUD.TimeText(finishers[i].finishSeconds) }, screen.Skip(first + i * 3).Take(3));
        }

        [Fact]
        public void ChampionshipRecordsTheFirstRoundAndGoesOnToSilverstone()
        {
            // -cup 1 starts the championship, -laps 1 gives one-lap rounds, and -demo drives the
            // player's car.
            var game = Game.Start("-api", StartTests.NoServer, "-cup", "1", "-laps", "1", "-demo");
            Clicks("游客游玩", "下一步：赛车与轮胎  →", "开始比赛  →");
            Assert.True(Game.UntilReal(() => game.state == RaceState.Countdown));
            Assert.True(game.championship.Active);
            // Round one runs on soltero with one lap.
            Assert.Equal(("soltero", 1), (game.track.Definition.Id, game.raceLaps));
            Assert.True(Game.Shows("P1 · McLaren · 铃鹿 / 第1站"));

            // The race gets 200 s of game time.
            Assert.True(Run(() => game.state == RaceState.Finished, 200), game.state + " " + game.raceTime);
            var cup = game.championship;
            Assert.True(cup.Recorded);
            Assert.True(Game.Shows("三站联合积分赛 · 第 1 / 3 站"));
            Assert.True(Game.Shows("本站积分已计入"));
            var ranked = game.Ranked();
            for (int i = 0; i < 8; i++)
            {
                var car = ranked[i];
                // A car earns Championship.Awards at its ranked index only if it finished with
                // every lap valid, and 0 otherwise. For example, a clean third place gets
                // Awards[2]. The points sit in RoundPoints[0] for the first round.
                int points = car.progress.finished && car.progress.AllValid ? Championship.Awards[i] : 0;
                Assert.Equal(points, cup.Teams.Find(t => t.TeamId == car.teamId).RoundPoints[0]);
            }
            // The standings are shown from "1" to "8" with two spaces before each name.
            var standings = cup.Standings();
            Assert.True(Game.Shows("1  " + standings[0].Name));
            Assert.True(Game.Shows("8  " + standings[7].Name));

            Game.Click("下一站 · 银石");
            Assert.True(Game.UntilReal(() => game.state == RaceState.Countdown));
            // cup.Round reads 1 for the second round, so it counts from zero; laps stay at one.
            Assert.Equal((1, "silverstone", 1), (cup.Round, game.track.Definition.Id, game.raceLaps));
            // A ghost run begins for the new track as well.
            Assert.Contains("GHOST_BEGIN track=silverstone", Game.Log);
            Assert.True(Game.Shows("P1 · McLaren · 银石 / 第2站"));
        }

        [Fact]
        public void CommandLineSetsLapsTeamViewTrackModeAndGhostOff()
        {
            // -team1 picks the player's team, and -view1 picks camera mode 1.
            var game = Game.Start("-api", StartTests.NoServer, "-laps", "3", "-team1", "5", "-view1", "1");
            Clicks("游客游玩", "下一步：赛车与轮胎  →");
            Assert.True(Game.Shows("铃鹿  ·  3 圈"));
            Game.Click("开始比赛  →");
            Assert.True(Game.UntilReal(() => game.state == RaceState.Countdown));
            // The team chosen by -team1 comes first in the start line, and laps follow -laps.
            Assert.Contains("RACE_START players=1 laps=3 teams=Alpine,", Game.Log);
            Assert.Equal(1, game.cameraMode);
            // Camera mode 1 sets the race camera's near clip plane to 0.045.
            Assert.Equal(.045f, game.raceCamera.nearClipPlane);

            // A time trial keeps five laps whatever -laps says; -ghost-off hides the ghost car but
            // keeps its time and gap.
            game = Game.Start("-api", StartTests.NoServer, "-mode", "trial", "-track", "monaco", "-laps", "9", "-ghost-off");
            // A 60-second ghost is stored before the race, under the key built from owner and
            // track, so the trial finds it.
            PersonalGhost.Save(PersonalGhost.Key("guest", "monaco"), StraightGhost(game.track, "guest", 60));
            Clicks("游客游玩", "下一步：赛车与轮胎  →");
            // The trial shows five laps despite -laps 9.
            Assert.True(Game.Shows("摩纳哥  ·  5 圈"));
            Game.Click("开始比赛  →");
            Assert.True(Game.UntilReal(() => game.state == RaceState.Countdown));
            Assert.Contains("GHOST_BEGIN track=monaco replay=True", Game.Log);
            Assert.Equal((RaceMode.TimeTrial, 5), (game.setup.mode, game.raceLaps));
            // The 60 s saved time shows as "01:00.000" in the ghost line, so the time is kept with
            // the ghost hidden.
            Assert.True(Game.Shows("五圈幽灵 01:00.000 · "));
            // With -ghost-off no ghost car object is created.
            Assert.Null(game.transform.Find("Personal best ghost (non-colliding)"));
        }

        /// <summary>A valid five-lap ghost record: one pose a second along the centre line.</summary>
        static GhostLap StraightGhost(Circuit track, string owner, int seconds)
        {
            // seconds + 1 poses, so both t = 0 and t = seconds are present.
            var poses = new GhostPose[seconds + 1];
            // Each second advances 5 × Circuit.Length / seconds from -30, so the poses cover
            // exactly five laps over the duration.
            for (int t = 0; t <= seconds; t++) poses[t] = new GhostPose { t = t, position = track.Point(-30 + t * 5 * Circuit.Length / seconds, 0) };
            // Version 2, and duration equal to recordSeconds and the last pose time, which the
            // validity test below depends on.
            return new GhostLap { version = 2, owner = owner, track = track.Definition.Id, team = 2, duration = seconds, recordSeconds = seconds, poses = poses };
        }

        /// <summary>
        /// The two RealismLook flags are read once per process, so the built player runs each (the
        /// baseline look leaves the render-cost flag nothing to change) with its own home folder and a
        /// few commands on standard input.
        /// </summary>
        [Theory]
        [InlineData("-realism-baseline")]
        [InlineData("-previous-render-cost")]
        public void PlayerStartsARaceWithARealismFlag(string flag)
        {
            // A fresh temporary home folder for each run keeps saved data apart between runs.
            string build = AppContext.BaseDirectory, home = Path.Combine(Path.GetTempPath(), "race-jobs-" + Guid.NewGuid().ToString("N"));
            // The configuration is the name of the build folder's parent, such as the folder above
            // net10.0.
            string configuration = new DirectoryInfo(build).Parent.Name;
            // Climbs five levels to find the player project's output for the same configuration.
            string player = Path.GetFullPath(Path.Combine(build, "..", "..", "..", "..", "..", "player", "bin", configuration, "net10.0", "player.dll"));
            Assert.True(File.Exists(player), "build the solution first: " + player);
            // All three streams are redirected so the test can script input and read both outputs.
            var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var arg in new[] { player, "-api", StartTests.NoServer, flag }) start.ArgumentList.Add(arg);
            // HOME points the player at the temporary folder.
            start.Environment["HOME"] = home;
            try
            {
                using var process = Process.Start(start);
                // The script waits, clicks through to the race start, waits again, dumps the
                // screen and quits. Closing input right after ends the script.
                process.StandardInput.Write("wait 0.5\nclick 游客游玩\nclick 下一步：赛车与轮胎  →\nclick 开始比赛  →\nwait 0.5\nscreen\nquit\n");
                process.StandardInput.Close();
                // Error output is read asynchronously while standard output is read to the end, so
                // neither full pipe can stall the process.
                var error = process.StandardError.ReadToEndAsync();
                string log = process.StandardOutput.ReadToEnd();
                // The process must exit within 60 s, with code 0.
                Assert.True(process.WaitForExit(60000));
                Assert.Equal(0, process.ExitCode);
                Assert.Contains("RACE_START players=1 laps=5", log);
                Assert.Contains("发车倒计时 ", log);
                // Error output must not contain "Exception".
                Assert.DoesNotContain("Exception", error.Result);
            }
            finally { if (Directory.Exists(home)) Directory.Delete(home, true); }
        }

        [Fact]
        public void VerifyRunWithDamageRetiresPlayerOneAndWritesItsEvidence()
        {
            // A unique folder receives the evidence files.
            string dir = Path.Combine(Path.GetTempPath(), "race-evidence-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                string capture = Path.Combine(dir, "capture.png");
                // -verify-run runs one lap with damage level 1, writing evidence to dir and a
                // capture to the given path.
                var game = Game.Start("-api", StartTests.NoServer, "-verify-run", "-evidence", dir, "-laps", "1", "-damage", "1", "-capture", capture);
                // Waits up to 120 s of game time for the completion line; on failure the message
                // holds the state and the whole log.
                Assert.True(Run(() => Game.Log.Contains("RUNTIME_VERIFICATION_COMPLETE"), 120), game.state + "\n" + Game.Log);
                Assert.Contains("CAR_RETIRED slot=0", Game.Log);
                Assert.Contains("PODIUM_READY", Game.Log);
                // The evidence file name carries the player count and lap count.
                string evidence = File.ReadAllText(Path.Combine(dir, "damage-runtime-1p-1laps.txt"));
                // Slot 0 retired with no laps completed, so its finish is written as -1.000.
                Assert.Contains("slot=0 team=McLaren laps=0 finish=-1.000", evidence);
                Assert.Contains("retired=True lostWheels=2", evidence);
                Assert.Contains("PASS results reached after every human finished or retired.", evidence);
                Assert.True(File.Exists(Path.Combine(dir, "退赛结算-1人-1圈.png")));
                Assert.True(File.Exists(capture));
                // After verification the run asks the host to quit.
                Assert.True(Game.UntilReal(() => EngineHost.QuitRequested));
            }
            finally { Directory.Delete(dir, true); }
        }

        // The rules those jobs rest on.

        [Fact]
        public void RankingPutsFinishersByTimeThenRunningCarsByDistanceThenRetiredCars()
        {
            var game = Game.Start("-api", StartTests.NoServer);
            var cars = game.cars;
            // One gate spans Circuit.Length / LapProgress.Gates.
            float gate = Circuit.Length / LapProgress.Gates;
            // Sets a running car's lap count, next gate and distance directly.
            void Running(RaceCar car, int laps, int nextGate, float distance) { car.progress.started = true; car.progress.laps = laps; car.progress.nextGate = nextGate; car.distance = distance; }
            cars[3].finishTime = 101; cars[3].finishSeconds = 101.5;
            cars[5].finishTime = 99; cars[5].finishSeconds = 99.2;
            // This car has finishTime but no finishSeconds.
            cars[6].finishTime = 100;
            Running(cars[0], 1, 10, 9.5f * gate);
            Running(cars[1], 1, 10, 9.5f * gate);
            Running(cars[2], 1, 12, 11.2f * gate);
            Running(cars[7], 0, 30, 29 * gate);
            cars[4].retired = true; cars[4].retirementDistance = 3 * Circuit.Length;
            // Finishers come first by finishTime (5 at 99, 6 at 100, 3 at 101). Running cars
            // follow by laps and then gate: 2 at gate 12 before 0 and 1, which tie and stay in id
            // order, then 7 with no laps. Retired car 4 is last despite its three-lap distance.
            Assert.Equal(new[] { 5, 6, 3, 2, 0, 1, 7, 4 }, game.Ranked().Select(c => c.id));
        }

        [Fact]
        public void GhostRecordsRoundTripAndDamagedOrForeignOnesAreRefused()
        {
            var track = new Circuit("monaco");
            var lap = StraightGhost(track, "ghost-rules", 10);
            // recordSeconds 10.0004 checks that the fractional part survives the round trip.
            lap.liveryName = "Team Ghost"; lap.bodyColor = "#112233"; lap.accentColor = "#445566"; lap.recordSeconds = 10.0004;
            string key = PersonalGhost.Key("ghost-rules", "monaco");
            PersonalGhost.Save(key, lap);
            var back = PersonalGhost.Load(key, "ghost-rules", "monaco");
            Assert.Equal((2, 10f, 10.0004, "Team Ghost", "#112233", "#445566"), (back.team, back.duration, back.recordSeconds, back.liveryName, back.bodyColor, back.accentColor));
            Assert.Equal(lap.poses.Select(p => (p.t, p.position)), back.poses.Select(p => (p.t, p.position)));
            // A mismatched owner or track makes Load return null for the same key.
            Assert.Null(PersonalGhost.Load(key, "someone-else", "monaco"));
            Assert.Null(PersonalGhost.Load(key, "ghost-rules", "spa"));
            // The record is stored in PlayerPrefs as base64 text.
            byte[] data = Convert.FromBase64String(PlayerPrefs.GetString(key));
            // One extra trailing zero byte makes Load refuse the record.
            PlayerPrefs.SetString(key, Convert.ToBase64String(data.Concat(new byte[] { 0 }).ToArray()));
            Assert.Null(PersonalGhost.Load(key, "ghost-rules", "monaco"));
            // Dropping the last 30 bytes is refused too, and so is text that is not base64.
            PlayerPrefs.SetString(key, Convert.ToBase64String(data.Take(data.Length - 30).ToArray()));
            Assert.Null(PersonalGhost.Load(key, "ghost-rules", "monaco"));
            PlayerPrefs.SetString(key, "not a ghost");
            Assert.Null(PersonalGhost.Load(key, "ghost-rules", "monaco"));

            Assert.True(PersonalGhost.Valid(lap, "ghost-rules", "monaco"));
            // Each change is made to a fresh copy: first pose time not 0, a repeated pose time,
            // duration off from the last pose, a NaN position, a single pose, or version 1.
            foreach (Action<GhostLap> damage in new Action<GhostLap>[] {
                l => l.poses[0].t = .5f, l => l.poses[4].t = l.poses[3].t, l => l.duration = 10.5f,
                l => l.poses[2].position.x = float.NaN, l => l.poses = l.poses.Take(1).ToArray(), l => l.version = 1 })
            {
                var copy = StraightGhost(track, "ghost-rules", 10);
                damage(copy);
                Assert.False(PersonalGhost.Valid(copy, "ghost-rules", "monaco"));
            }

            double[] distances = { 0, 100, 250, 250 };
            float[] times = { 0, 2, 5, 6 };
            // Interpolates time at a distance: 50 lies halfway between 0 and 100, so the time is
            // halfway between 0 and 2, which is 1.
            Assert.Equal(1, PersonalGhost.AtDistance(distances, times, 50), 6);
            // 200 lies between 100 and 250, so the time is 2 + 3 × 100/150 = 4.
            Assert.Equal(4, PersonalGhost.AtDistance(distances, times, 200), 6);
            // At the repeated distance 250 the first time, 5, is returned rather than 6.
            Assert.Equal(5, PersonalGhost.AtDistance(distances, times, 250), 6);
            // Distances outside the record, or arrays of unequal length, give NaN.
            Assert.True(double.IsNaN(PersonalGhost.AtDistance(distances, times, -1)));
            Assert.True(double.IsNaN(PersonalGhost.AtDistance(distances, times, 251)));
            Assert.True(double.IsNaN(PersonalGhost.AtDistance(distances, new float[] { 0, 1 }, 50)));
            // Two decimals, and a plus sign for zero: -0.004 rounds to "+0.00秒".
            Assert.Equal(("+0.00秒", "-1.25秒", "+0.50秒"), (PersonalGhost.SignedGap(-.004), PersonalGhost.SignedGap(-1.25), PersonalGhost.SignedGap(.5)));
        }

        [Fact]
        public void AIPaceBandsFollowThePersonalRecordAndCatchUpLostTime()
        {
            // The catalog is activated for soltero before the circuit is built.
            TrackCatalog.Activate("soltero");
            var track = new Circuit("soltero");
            var cars = Enumerable.Range(0, 8).Select(i => new RaceCar(track, i)).ToList();
            // Each car is reset for five laps.
            foreach (var car in cars) car.Reset(5);
            // With one human, seed 5 and a 100 s record, the bands come out 2% either side of the
            // record: 98, 100 and 102. Car 0 stays human and has no aiDriver.
            EliteDriving.Assign(cars, 1, new System.Random(5), 100f);
            Assert.Null(cars[0].aiDriver);
            Assert.Equal(new[] { 98f, 98, 100, 100, 100, 102, 102 }, cars.Skip(1).Select(c => c.aiDriver.BaselineSeconds).OrderBy(x => x).Select(x => (float)Math.Round(x, 3)));
            Assert.All(cars.Skip(1), c => Assert.Equal(TyreKind.Soft, c.tyres.Kind));
            EliteDriving.Assign(cars, 1, new System.Random(5), 80f);
            // An 80 s record puts every baseline at TimedAIPace.Minimum for soltero.
            Assert.All(cars.Skip(1), c => Assert.Equal(TimedAIPace.Minimum("soltero"), c.aiDriver.BaselineSeconds));

            // A clean first lap 10 s over the target is made up over the four laps left; a much
            // slower one is capped at 4% of the target a lap.
            foreach (var (lap, stint) in new[] { (110f, 97.5f), (140f, 96f) })
            {
                // A 110 s first lap is 10 s over, spread over the four laps left: 100 - 10/4 =
                // 97.5. A 140 s lap is 40 s over, capped at 4 s a lap, giving 96.
                var car = cars[1];
                var pace = new AIDriverPace(100, AITier.Professional, 1, true);
                // Fakes one completed, valid lap of the given length.
                car.progress.Reset(-30, 5);
                car.progress.started = true; car.progress.laps = 1; car.progress.lapStartedAt = lap;
                car.progress.lapDurations[0] = lap; car.progress.validLaps[0] = true;
                // One step recomputes StintSeconds.
                pace.Step(car, 1 / 60f);
                Assert.Equal(stint, pace.StintSeconds, 3);
            }
        }

        [Fact]
        public void AICarDrivesAPlannedPitVisitThroughItsBoxAndRejoins()
        {
            TrackCatalog.Activate("soltero");
            var track = new Circuit("soltero");
            var car = new RaceCar(track, 3, 3);
            var cars = new List<RaceCar> { car };
            // Ten laps on medium tyres.
            car.Reset(10, TyreKind.Medium, 3);
            car.aiPit.Configure(11);
            // The car starts 1200 units behind the zero distance.
            float start = -1200, gate = Circuit.Length / LapProgress.Gates;
            car.position = track.Point(start, 0);
            // Projecting the start point fills in index, distance and lateral offset so the car
            // sits on the track.
            var projection = track.Project(car.position, -1, 60);
            car.index = projection.index; car.distance = projection.distance; car.lateral = projection.lateral;
            // Heading in degrees from the track direction's x and z parts.
            car.yaw = Mathf.Atan2(track.Direction(start).x, track.Direction(start).z) * Mathf.Rad2Deg;
            car.speed = 60;
            car.progress.Reset(start, 10);
            // The lap count is set one below the planned pit lap, so the stop falls on this lap.
            car.progress.started = true; car.progress.laps = car.aiPit.NextPitLap - 1;
            // nextGate is the first gate ahead of the car, wrapped by LapProgress.Gates.
            car.progress.nextGate = Mathf.CeilToInt(car.distance / gate) % LapProgress.Gates;
            int laps = car.progress.laps;
            // Steps at 60 Hz (steering, AI, then tick) until the first visit ends or 90 s pass.
            for (double t = 0; t < 90 && car.aiPit.Visits == 0; t += 1 / 60d)
            {
                car.CaptureSteering();
                car.AI(cars, 1 / 60f);
                car.Tick(1 / 60f, (float)t, t);
            }
            Assert.Equal(1, car.aiPit.Visits);
            Assert.InRange(car.aiPit.VisitDurations[0], 10f, 20f);
            // The visit lasts 10 to 20 s and matches TargetSeconds to one decimal; the stationary
            // stop takes 2.5 s.
            Assert.Equal(car.aiPit.TargetSeconds, car.aiPit.VisitDurations[0], 1);
            Assert.Equal(2.5f, car.aiPit.LastStopSeconds, 1);
            Assert.Equal(0, car.wallHits);
            // The car completed the lap without wall hits; that lap counts as valid, and the car
            // is out of the pit lane.
            Assert.Equal(laps + 1, car.progress.laps);
            Assert.True(car.progress.validLaps[laps]);
            Assert.False(car.inPitLane);
            // The next planned stop is more than two laps away.
            Assert.True(car.aiPit.NextPitLap > laps + 2);
        }
    }
}
