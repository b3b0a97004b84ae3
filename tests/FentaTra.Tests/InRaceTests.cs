/*
 * Plays offline guest races through the game's own input, with keys sent as device commands and
 * buttons clicked by their text, then checks race state, car state and what is shown. The later
 * tests call the pit, damage, ERS and weather rule classes directly, without a race. Race builds a
 * guest race and switches to coarse frames. Drive turns a plan, a function from a car to a target
 * lateral and speed, into one arrow-key hold per frame. Lap and PitLanePlan are such plans, and
 * PlaceAtWall sets the player's car against a barrier. Weather tests restore the WeatherConfig
 * values they force.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using FentaTra;
using UnityEngine;
using Xunit;

namespace FentaTra.Tests
{
    /// <summary>The in-race systems of an offline race, played as a guest with the game's own keys and buttons.</summary>
    public class InRaceTests
    {
        /// <summary>Frames of six of the game's 1/60 s steps, for the long drives.</summary>
        const float Coarse = 1 / 10f;

        /// <summary>A guest race (no server) from the settings page to the green light, in coarse frames.</summary>
        static RacingGame Race(params string[] args)
        {
            // The caller's arguments come first, followed by -api with StartTests.NoServer.
            var game = Game.GuestRace(args.Concat(new[] { "-api", StartTests.NoServer }).ToArray());
            // Set before waiting for the green light, so the countdown also runs in coarse frames.
            Time.captureDeltaTime = Coarse;
            Assert.True(Game.Until(() => game.state == RaceState.Racing, 6));
            return game;
        }

        /// <summary>
        /// Drives player 1 with the arrow keys, one key command a frame as a player watching the road: the pedals on
        /// even frames, the wheel on odd ones, towards the lateral and speed the plan gives for the car's place (a NaN
        /// lateral lets the wheel go straight). Runs until done or for that much game time; returns done.
        /// </summary>
        static bool Drive(RacingGame game, Func<RaceCar, (float lateral, float speed)> plan, Func<bool> done, float seconds)
        {
            // Each key is held for 1.8 frames of game time: 0.18 s at Coarse. The pedals get a
            // command only every second frame, so a pedal hold ends just before the next pedal
            // decision. Invariant formatting keeps the decimal point whatever the machine's
            // culture.
            string hold = " " + (Time.captureDeltaTime * 1.8f).ToString(CultureInfo.InvariantCulture);
            // done is checked before each frame, so a condition already true drives no frame and
            // returns true at once.
            for (int frame = 0; frame * Time.captureDeltaTime < seconds && !done(); frame++)
            {
                // The plan is called again every frame with the car's current state.
                var car = game.Player;
                var (lateral, speed) = plan(car);
                string key = null;
                // Throttle below the target less 0.3, brake above it plus 0.3 (only while moving
                // faster than 0.2), otherwise no pedal key. With a target of 50, a speed of 49.8
                // sends nothing and 49.6 sends UpArrow; the dead band keeps the pedals from
                // alternating.
                if (frame % 2 == 0) key = car.speed < speed - .3f ? "UpArrow" : car.speed > speed + .3f && car.speed > .2f ? "DownArrow" : null;
                else if (!float.IsNaN(lateral))
                {
                    // The look-ahead grows with speed: 6 plus 0.4 times speed, clamped to 6..40.
                    // At speed 50 it is 26; from 85 up it stays at 40.
                    float ahead = Mathf.Clamp(6 + car.speed * .4f, 6, 40);
                    // Undoing the car's yaw moves the target point into the car's frame, with x to
                    // its right and z ahead.
                    var local = Quaternion.Inverse(Quaternion.Euler(0, car.yaw, 0)) * (game.track.Point(car.distance + ahead, lateral) - car.position);
                    // The floor of 6 on the squared distance keeps a point right beside the car
                    // from asking for a full turn. For example, a point 20 ahead and 2 to the
                    // right gives atan2(14, 404), about 2°. Dividing by MaxSteer at this speed
                    // puts the result on the same scale as car.steer.
                    float want = Mathf.Atan2(7 * local.x, Mathf.Max(6, local.x * local.x + local.z * local.z)) * Mathf.Rad2Deg / VehiclePhysics.MaxSteer(car.speed);
                    // A dead band of 0.05 around the current steer; inside it no key is sent that
                    // frame.
                    key = want > car.steer + .05f ? "RightArrow" : want < car.steer - .05f ? "LeftArrow" : null;
                }
                // At most one hold command a frame, read by the game during the single frame that
                // follows.
                if (key != null) Device.Command("hold " + key + hold);
                Game.Frames(1);
            }
            // Evaluated again after the loop, so a drive that ran out of time still returns true
            // if the condition came true on its last frame.
            return done();
        }

        /// <summary>Round the lap on the centre line at the track's corner speeds.</summary>
        static (float, float) Lap(RacingGame game, RaceCar car) { return (0, Mathf.Min(game.track.TargetSpeed(car.distance) * .95f, 80)); }

        /// <summary>The pit lane the game's own pit probe drives (PitRouteProbe): in at the right, to the stop point, out.</summary>
        static (float, float) PitLanePlan(RaceCar car, float stop, bool serviced)
        {
            // s, the PitLane constants and box are all compared in the same signed distance along
            // the lap.
            float s = PitLane.Signed(car.distance), box = PitLane.BoxDistance(car.teamId);
            // From 440 before the entry up to the entry, the line eases from the centre to 5.5 to
            // the right. Through the entry and exit runs it follows PitLane.Center. Before service
            // it moves from the lane centre to the box line, arriving 22 short of the box. After
            // service it returns to the lane centre over the 35 past the box.
            float lateral = s < PitLane.Entry ? Mathf.Lerp(0f, 5.5f, Mathf.InverseLerp(-440f, PitLane.Entry, s))
                : s < PitLane.EntryEnd || s > PitLane.ExitStart ? PitLane.Center(car.distance)
                : !serviced ? Mathf.Lerp(PitLane.LaneCenter, PitLane.BoxLateral, Mathf.InverseLerp(PitLane.EntryEnd, box - 22f, s))
                : Mathf.Lerp(PitLane.BoxLateral, PitLane.LaneCenter, Mathf.InverseLerp(box, box + 35f, s));
            // Once serviced, the speed is 15. Otherwise it is 0 within 2.6 of the stop point, and
            // also past it, since stop - s is then negative; before that it is the lesser of 15
            // and sqrt(12 × (remaining − 2)). So 20 short gives sqrt(216), about 14.7, and 5 short
            // gives 6.
            return (lateral, serviced ? 15 : stop - s < 2.6f ? 0 : Mathf.Min(15, Mathf.Sqrt(Mathf.Max(0, stop - s - 2) * 12)));
        }

        /// <summary>Sets the car at the wall the way the game's own damage check does (RacingGame.Simulate with -damage 1).</summary>
        static void PlaceAtWall(RacingGame game, float distance, float speed)
        {
            var car = game.Player;
            // Lateral 18.1 puts the car at the barrier on the right-hand side.
            car.position = game.track.Point(distance, 18.1f);
            // The car's index, distance and lateral all come from one projection, so they agree
            // with the new position.
            var projection = game.track.Project(car.position, -1, 60);
            car.index = projection.index; car.distance = projection.distance; car.lateral = projection.lateral;
            // Heading is the track direction turned towards its right vector, pointing the car
            // into the barrier it was placed at.
            var hit = (game.track.Direction(car.distance) + game.track.right[projection.index] * .95f).normalized;
            // atan2(x, z) in degrees is the yaw that Quaternion.Euler(0, yaw, 0) turns +z onto,
            // the same convention Drive uses.
            car.yaw = Mathf.Atan2(hit.x, hit.z) * Mathf.Rad2Deg;
            car.speed = speed;
            // Lap progress is moved along with the car, so it matches the distance just set.
            car.progress.Teleport(car.distance);
            car.SyncPresentation();
        }

        /// <summary>
        /// Counts log lines starting with the text, such as race starts or view changes.
        /// </summary>
        static int Lines(string start) { return Game.Log.Split('\n').Count(l => l.StartsWith(start)); }

        [Fact]
        public void DrivingKeysWorkThroughARaceAndEnterRestartsOnTheResults()
        {
            var game = Race("-laps", "1");
            var car = game.Player;
            // Space before the ERS charge has come does not activate the boost.
            Game.Input("key Space", 1);
            Assert.False(game.ers[0].Active);
            // Needs more than 40 within 6 s of game time, so the later keys are tested with the
            // car moving.
            Assert.True(Drive(game, c => Lap(game, c), () => car.speed > 40, 6));

            // C gives view 2 from the drive's view, and keys 1 to 3 pick views 0 to 2 directly;
            // each press logs a view change.
            foreach (var (key, view) in new[] { ("C", 2), ("Alpha1", 0), ("Alpha2", 1), ("Alpha3", 2) })
            {
                Game.Input("key " + key, 1);
                Assert.Equal(view, game.cameraMode);
            }
            Assert.Equal(4, Lines("VIEW_CHANGED player=1"));
            Assert.True(Game.Shows("方向键驾驶 · C视角 · R复位 · H隐藏操作说明"));
            Game.Input("key H");
            Assert.False(Game.Shows("方向键驾驶"));
            Game.Input("key H");
            Assert.True(Game.Shows("方向键驾驶"));
            Game.Input("key M", 1);
            Assert.True(game.muted);
            Game.Input("key M", 1);
            Assert.False(game.muted);
            Game.Input("key F11", 1);
            Assert.True(Screen.fullScreen);
            // F2 switches between 4x antialiasing with all shadows and no antialiasing with
            // shadows off. The expected value depends on the starting setting, and a second press
            // restores it.
            int antiAliasing = QualitySettings.antiAliasing;
            Game.Input("key F2", 1);
            Assert.Equal((antiAliasing == 4 ? 0 : 4, antiAliasing == 4 ? ShadowQuality.Disable : ShadowQuality.All), (QualitySettings.antiAliasing, QualitySettings.shadows));
            Game.Input("key F2", 1);
            Assert.Equal(antiAliasing, QualitySettings.antiAliasing);
            // Old screenshots are removed first, so Single below finds exactly the one F12 writes.
            foreach (var old in Directory.GetFiles(Application.persistentDataPath, "Soltero-*.png")) File.Delete(old);
            Game.Input("key F12", 1);
            string shot = Directory.GetFiles(Application.persistentDataPath, "Soltero-*.png").Single();
            byte[] png = File.ReadAllBytes(shot);
            // Deleted before the checks, so a failing assertion leaves no file behind.
            File.Delete(shot);
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png.Take(4));
            // The same IHDR width and height bytes that PngSize reads in CheckModeTests.
            Assert.Equal((1600, 900), (png[16] << 24 | png[17] << 16 | png[18] << 8 | png[19], png[20] << 24 | png[21] << 16 | png[22] << 8 | png[23]));

            Game.Input("key Escape", 1);
            float paused = game.raceTime;
            Game.Frames(20);
            // Twenty frames while paused leave the race time unchanged.
            Assert.Equal((RaceState.Paused, paused), (game.state, game.raceTime));
            Game.Input("key Escape", 1);
            Assert.Equal(RaceState.Racing, game.state);
            // R sets the car back at its last gate: with the whole field 50 m ahead, no car is there or comes from behind into it.
            Assert.True(Game.Until(() => game.cars.Skip(1).All(c => c.ClassificationDistance > car.ClassificationDistance + 50), 30));
            Game.Input("key R", 1);
            // After R the car has one reset, stands still, and is within 2 of the centre line.
            Assert.Equal((1, 0f), (car.resets, car.speed));
            Assert.True(Mathf.Abs(car.lateral) < 2);

            // The ERS charge comes some 45 to 60 s into the race; the HUD then offers the space bar. It is pressed where some
            // 400 m of full speed lie ahead: in a slow corner the boost runs the car wide.
            Func<float, bool> flatOut = d => game.track.TargetSpeed(d) >= VehiclePhysics.MaxSpeed;
            // Drives until the HUD reports ERS ready with full target speed both at the car and
            // 200 further on.
            Assert.True(Drive(game, c => Lap(game, c), () => ERSPresentation.Ready(game, 0) && flatOut(car.distance) && flatOut(car.distance + 200), 70));
            // One frame, so the HUD draws the space-bar prompt.
            Game.Frames(1);
            Assert.True(Game.Shows("空格键  ·  释放"));
            Game.Input("key Space", 1);
            Assert.True(game.ers[0].Active);
            Assert.False(Game.Shows("空格键  ·  释放"));
            Drive(game, c => Lap(game, c), () => false, 2); // the wheel stays in hand while the boost builds
            // The ramp in the ERS test gives 1.1 at 1.5 s and 1.2 at 3 s, so two seconds in the
            // multiplier is above 1.1.
            Assert.True(car.ersMultiplier > 1.1f);

            // The failure message shows the state and the distance reached.
            Assert.True(Drive(game, c => Lap(game, c), () => game.state == RaceState.Finished, 120), game.state + " at " + car.distance);
            Assert.Equal(1, car.progress.laps);
            Assert.True(Game.Shows("比赛结果 · 颁奖"));
            // Return on the results page restarts: a new countdown, a second RACE_START line and
            // laps back at 0.
            Game.Input("key Return", 1);
            Assert.True(Game.UntilReal(() => game.state == RaceState.Countdown));
            Assert.Equal(2, Lines("RACE_START"));
            Assert.Equal(0, game.Player.progress.laps);
        }

        [Fact]
        public void PitStopInTheTeamBoxFitsTyresAndRepairsThenDrivesOut()
        {
            // Trial mode is the setting under which the guidance board shows P1 and the service
            // offer.
            var game = Race("-mode", "trial");
            var car = game.Player;
            Assert.Contains("P1 · " + car.team + "\n停车换胎 / 维修", game.pitGuidance.Root.GetComponentsInChildren<TextMesh>().Select(t => t.text));

            // Flat out and straight on at the first corner: the barrier damages the car.
            Game.Input("hold UpArrow 11", 1);
            // Waits for the first barrier hit, then checks it is repairable; the failure message
            // gives the grade.
            Assert.True(Game.Until(() => car.damage.Hits > 0, 15));
            Assert.True(car.damage.Repairable, car.damage.Grade.ToString());
            Game.Frames(20);
            // R after twenty frames puts the car back on the road.
            Game.Input("key R", 1);

            // Round the lap, in at the pit entry, and a first stop 20 m short of the team's box.
            float box = PitLane.BoxDistance(car.teamId), stop = box - 20;
            // stop and serviced are captured by the plan below, so changing them later switches
            // the plan mid-test.
            bool serviced = false;
            // The pit plan applies only after half a lap and between 440 before the entry and 20
            // past the exit; everywhere else the car follows the centre-line plan.
            Func<RaceCar, (float, float)> plan = c => c.ClassificationDistance > Circuit.Length / 2 && PitLane.Signed(c.distance) > -440
                && PitLane.Signed(c.distance) < PitLane.Exit + 20 ? PitLanePlan(c, stop, serviced) : Lap(game, c);
            Assert.True(Drive(game, plan, () => Game.Shows("前方维修区入口 → 靠右驶入"), 120));
            // The failure message gives the signed pit distance and the lateral.
            Assert.True(Drive(game, plan, () => car.inPitLane && car.speed < .05f, 60), PitLane.Signed(car.distance) + " " + car.lateral);
            Game.Frames(10);
            // Stopped 20 short of the box: no service menu, no reopen button, and a confirm call
            // is refused.
            Assert.False(Game.Shows("进站项目 · 选好后统一确认"));
            Assert.False(Game.Shows("打开进站服务"));
            Assert.False(game.ConfirmPitService(0, TyreKind.Soft, true, false));

            // Moving the stop point to the box makes the plan roll the last 20 into it.
            stop = box;
            Assert.True(Drive(game, plan, () => car.pit.Phase == PitPhase.Selecting, 20), PitLane.Signed(car.distance) + " " + car.lateral);
            // Single steps for the menu clicks, so each one is seen within a frame or two.
            Time.captureDeltaTime = Game.Step;
            Game.Frames(2);
            Assert.True(Game.Shows("进站项目 · 选好后统一确认"));
            Game.Click("确认并开始作业");
            // Confirming before anything is chosen leaves the phase at Selecting.
            Assert.Equal(PitPhase.Selecting, car.pit.Phase);
            Game.Click("取消并驶离");
            Assert.Equal(PitPhase.Driving, car.pit.Phase);
            Game.Click("打开进站服务");
            Assert.Equal(PitPhase.Selecting, car.pit.Phase);
            Game.Click("软胎 1.10");
            Game.Click("选择维修车身");
            // The repair time and performance index are read before service, for the checks after
            // it.
            float repair = CrashRules.RepairSeconds(car.damage.Grade), index = car.PerformanceIndex;
            Assert.True(Game.Shows("✓ 维修车身"));
            // The estimate equals the repair time because tyres and repair run in parallel, as the
            // rule test's Duration for Both shows.
            Assert.True(Game.Shows("并行作业 · 预计 " + repair.ToString("F1") + " 秒"));
            Game.Click("确认并开始作业");
            Assert.Equal(PitPhase.Servicing, car.pit.Phase);
            Assert.True(Game.Shows("车队作业 · 换胎 + 维修"));
            Assert.True(Game.Shows("本次安装：软胎"));
            // Waits the repair time plus 0.1.
            Assert.True(Game.Until(() => car.pit.Phase == PitPhase.Driving, repair + .1f));
            Assert.Equal((TyreKind.Soft, 0d, DamageGrade.None, 1, 1), (car.tyres.Kind, car.tyres.DistanceMeters, car.damage.Grade, car.pit.TyreChanges, car.pit.Repairs));
            // The repair and fresh tyres raise the performance index by more than 0.05.
            Assert.True(car.PerformanceIndex > index + .05f);

            serviced = true;
            int laps = car.progress.laps;
            // Back to coarse frames for the drive out.
            Time.captureDeltaTime = Coarse;
            Assert.True(Drive(game, plan, () => PitLane.Signed(car.distance) > PitLane.Exit + 30, 60), PitLane.Signed(car.distance) + " " + car.lateral);
            Assert.False(car.inPitLane);
            Assert.True(Mathf.Abs(car.lateral) < Circuit.HalfWidth);
            // Driving out of the pit lane completes a lap.
            Assert.Equal(laps + 1, car.progress.laps);
            Assert.False(car.retired);
        }

        [Fact]
        public void PauseMenuResumesRestartsAndLeavesTheRace()
        {
            var game = Race("-laps", "1");
            // Three seconds of throttle and forty frames put the car in motion before the pause.
            Game.Input("hold UpArrow 3", 1);
            Game.Frames(40);
            Game.Input("key Escape");
            foreach (var text in new[] { "比赛已暂停", "继续比赛 ESC", "重新开始", "退出本场 / 返回设置" }) Assert.True(Game.Shows(text), text);
            float paused = game.raceTime;
            Game.Click("继续比赛 ESC");
            Assert.Equal(RaceState.Racing, game.state);
            // Race time has moved on since the pause, so the resume took effect.
            Assert.True(game.raceTime > paused);
            Assert.False(Game.Shows("比赛已暂停"));

            Game.Input("key Escape");
            Game.Click("重新开始");
            Assert.True(Game.UntilReal(() => game.state == RaceState.Countdown));
            // A restart logs a second RACE_START line and resets race time to 0.
            Assert.Equal((2, 0f), (Lines("RACE_START"), game.raceTime));
            // Back on the grid, the player's classification distance is below 0.
            Assert.True(game.Player.ClassificationDistance < 0);

            Game.Input("key Escape");
            float countdown = game.countdown;
            Game.Frames(20);
            // Pausing during the countdown freezes the countdown as well.
            Assert.Equal((RaceState.Paused, countdown), (game.state, game.countdown));
            Game.Click("退出本场 / 返回设置");
            // Leaving the race returns to the settings page, from which a new race starts.
            Assert.Equal(RaceState.Menu, game.state);
            Assert.True(Game.Shows("开始比赛  →"));
            Game.Click("开始比赛  →");
            Assert.True(Game.UntilReal(() => game.state == RaceState.Countdown));
        }

        [Fact]
        public void ImpactsGradeWarnAndASevereCrashRetiresTheCar()
        {
            var game = Race("-mode", "trial");
            var car = game.Player;
            // Single steps, so an impact is registered within the one-second waits below.
            Time.captureDeltaTime = Game.Step;

            // The impacts: the car set at a barrier as the game's own damage check does, at a speed for each
            // grade (crashing into the first corner by keys hits at 160 to 230 km/h, as the line in goes).
            PlaceAtWall(game, 600, 70);
            // Speeds of 70, 84 and 150 at this placement give Light, Medium and Severe in turn.
            Assert.True(Game.Until(() => car.damage.Hits > 0, 1));
            Assert.Equal(DamageGrade.Light, car.damage.Grade);
            Assert.Contains("COLLISION_DAMAGE slot=0 grade=Light", Game.Log);
            // One light hit sets the factor to LightFactor, 0.95 according to the rule test.
            Assert.Equal(CrashRules.LightFactor, car.damage.Factor);
            Game.Frames(2);
            Assert.True(Game.Shows("轻度损伤"));
            // Light damage gives no warning flash.
            Assert.False(DamageWarning.Flash(car.damage, game.raceTime));
            Game.Input("key R", 1);
            Drive(game, c => Lap(game, c), () => false, 3);
            // Light damage adds no progressive loss over three seconds of driving.
            Assert.Equal(0, car.damage.ProgressiveLoss);

            PlaceAtWall(game, 1500, 84);
            Assert.True(Game.Until(() => car.damage.Hits > 1, 1));
            Assert.Equal(DamageGrade.Medium, car.damage.Grade);
            // Grades stack by multiplying their factors.
            Assert.Equal(CrashRules.LightFactor * CrashRules.MediumFactor, car.damage.Factor);
            // The warning starts at the medium hit, within 0.1 of the current race time.
            Assert.InRange(game.raceTime - car.damage.WarningSince, 0, .1f);
            Game.Frames(1);
            Assert.True(Game.Shows("中度损坏 · 性能持续衰减，尽快进站维修"));
            Assert.True(DamageWarning.Flash(car.damage, game.raceTime));
            Game.Seconds(.25f);
            // The flash alternates every 0.2 s from WarningSince (on at +0.1, off at +0.3 in the
            // rule test), so it is off 0.25 s later.
            Assert.False(DamageWarning.Flash(car.damage, game.raceTime));
            Game.Input("key R", 1);
            Drive(game, c => Lap(game, c), () => false, 3);
            // Medium damage keeps losing performance while the car drives.
            Assert.True(car.damage.ProgressiveLoss > 0);

            PlaceAtWall(game, 600, 150);
            Assert.True(Game.Until(() => car.retired, 1));
            Assert.Contains("CAR_RETIRED slot=0", Game.Log);
            Assert.Equal(DamageGrade.Severe, car.damage.Grade);
            // Matches WheelsAt in the rule test, where bit 1 is the front left and bit 2 the front
            // right.
            Assert.Equal(2, car.lostWheels);  // the wheel mask: the right front
            Game.Seconds(.5f);
            // After half a second one wheel has come off and the fire particles are running.
            Assert.Equal(1, car.damageVisuals.DetachedCount);
            Assert.True(car.damageVisuals.ActiveParticles > 0);
            Assert.True(Game.Shows("撞击起火 · 已退赛，等待比赛结束"));
            Assert.True(Game.Shows("DNF · 退赛"));
            // A retired car does not stop the race; it still finishes within 6.
            Assert.True(Game.Until(() => game.state == RaceState.Finished, 6));
            // The car retired more than 3.9 s before the finish.
            Assert.True(game.raceTime - car.retiredAt > 3.9f);
            Assert.True(Game.Shows("DNF 退赛"));
        }

        [Fact]
        public void ARainSpellLowersGripShowsOnTheHudAndTheRoadDries()
        {
            var game = Race("-laps", "1");
            Assert.False(Game.Shows("抓地力"));
            // A short heavy spell early in the race, set the way the game's own weather review does
            // (WeatherReviewProbe.ConfigureRain): forced rain odds for one Configure, a seed that starts it early.
            float chance = WeatherConfig.Probability, light = WeatherConfig.LightChance, min = WeatherConfig.DurationMin, max = WeatherConfig.DurationMax;
            // Rain is certain and never light, and the spell lasts 0.08 at both bounds.
            WeatherConfig.Probability = 1; WeatherConfig.LightChance = 0; WeatherConfig.DurationMin = WeatherConfig.DurationMax = .08f;
            // Seeds are tried from 1 upward until a schedule starts the rain within the first 2%
            // of race progress.
            int seed = 0;
            do game.weather.Configure(game.raceLaps, 100f * game.track.Definition.PaceRatio, new System.Random(++seed));
            while (game.weather.RainStartProgress > .02f);
            // Restored at once, so only the Configure calls above see the forced odds.
            WeatherConfig.Probability = chance; WeatherConfig.LightChance = light; WeatherConfig.DurationMin = min; WeatherConfig.DurationMax = max;
            var car = game.Player;
            var visuals = game.GetComponent<WeatherVisuals>();
            Func<RaceCar, (float, float)> lap = c => Lap(game, c);

            Assert.True(Drive(game, lap, () => game.weather.Wetness >= 1, 30));
            Assert.True(game.weather.Raining);
            // Full wetness brings the tyres' grip down to RainGrip.
            Assert.Equal(WeatherConfig.RainGrip, car.tyres.Grip, 3);
            Assert.True(Game.Shows("大雨 · 抓地力 90%"));
            // The road surface shows full wetness.
            Assert.Equal(1, WeatherRoadSurface.Current.AppliedWetness);
            // Rain drops are being drawn.
            Assert.True(visuals.LastDropCount > 0);

            Assert.True(Drive(game, lap, () => !game.weather.Raining, 30));
            Drive(game, lap, () => false, 1);
            // One second after the rain ends, grip lies strictly between RainGrip and 1.
            Assert.InRange(car.tyres.Grip, WeatherConfig.RainGrip + .001f, .999f);
            Assert.True(Game.Shows("赛道正在变干 · 抓地力"));
            // No drops are drawn once the rain has stopped.
            Assert.Equal(0, visuals.LastDropCount);
            Assert.True(Drive(game, lap, () => game.weather.Wetness == 0, 30));
            Game.Frames(2);
            // Grip is back to 1 two frames after the road is dry.
            Assert.Equal(1, car.tyres.Grip);
            Assert.False(Game.Shows("抓地力"));
            Assert.Equal(0, WeatherRoadSurface.Current.AppliedWetness);
        }

        [Fact]
        public void PitBoxStopSpeedAndTheServiceStatesFollowTheRules()
        {
            TrackCatalog.Activate("soltero");
            float box = PitLane.BoxDistance(3);
            // InBox measures distance around the lap: a point one lap on, at the box's near end
            // and just inside its outer edge, counts.
            Assert.True(PitLane.InBox(3, Circuit.Length + box - PitLane.BoxHalfLength, PitLane.BoxLateral + PitLane.BoxHalfWidth - .01f));
            // Just past the far end, just outside the inner edge, or in another team's box does
            // not.
            Assert.False(PitLane.InBox(3, box + PitLane.BoxHalfLength + .1f, PitLane.BoxLateral));
            Assert.False(PitLane.InBox(3, box, PitLane.BoxLateral - PitLane.BoxHalfWidth - .1f));
            Assert.False(PitLane.InBox(2, box, PitLane.BoxLateral));
            TrackCatalog.Activate("monaco");
            // Monaco's box for team 2 lies at a negative distance: -112 is inside it, -70 is not.
            Assert.True(PitLane.InBox(2, -112, 17));
            Assert.False(PitLane.InBox(2, -70, 17));
            TrackCatalog.Activate("soltero");
            // 3 km/h is 0.833 m/s and counts, and so does rolling back at 0.8. Since 0.84 does
            // not, the limit lies between 0.833 and 0.84 in magnitude.
            Assert.True(TyreConfig.WithinStopSpeed(3 / 3.6f));
            Assert.True(TyreConfig.WithinStopSpeed(-.8f));
            Assert.False(TyreConfig.WithinStopSpeed(.84f));

            var tyres = new TyreSet();
            var damage = new DamageState();
            var pit = new PitStop();
            tyres.AddDistance(1000, false);
            // At 5 in the box the phase stays Driving; at 0.5 it switches to Selecting.
            pit.Tick(true, 5, .1f, tyres, damage);
            Assert.Equal(PitPhase.Driving, pit.Phase);
            pit.Tick(true, .5f, .1f, tyres, damage);
            Assert.Equal(PitPhase.Selecting, pit.Phase);
            // Confirming with no service is refused, and so is asking for a repair when there is
            // no damage.
            Assert.False(pit.ConfirmService(TyreKind.Soft, false, false, damage));
            Assert.False(pit.ConfirmService(TyreKind.Soft, true, true, damage));
            pit.Cancel();
            // After a cancel, standing in the box does not reopen the menu.
            pit.Tick(true, 0, .1f, tyres, damage);
            Assert.Equal(PitPhase.Driving, pit.Phase);
            // Reopening needs the car standing still: speed 1 is refused and 0 accepted.
            Assert.False(pit.Reopen(true, 1));
            Assert.True(pit.Reopen(true, 0));
            // Leaving the box drops the menu, and standing in it again brings it back.
            pit.Tick(false, 0, .1f, tyres, damage);
            Assert.Equal(PitPhase.Driving, pit.Phase);
            pit.Tick(true, 0, .1f, tyres, damage);
            Assert.Equal(PitPhase.Selecting, pit.Phase);

            // 200 km/h lies in the medium band from 190 to 230.
            damage.Apply(200 / 3.6f);
            Assert.True(pit.ConfirmService(TyreKind.Hard, true, true, damage));
            // Both services together take only the medium repair time.
            Assert.Equal((PitPhase.Servicing, PitService.Both, CrashRules.MediumRepairSeconds), (pit.Phase, pit.Service, pit.Duration));
            pit.Tick(false, 10, 2, tyres, damage);
            // The old tyres, the default medium set, stay on until the service ends.
            Assert.Equal((PitPhase.Servicing, TyreKind.Medium), (pit.Phase, tyres.Kind));
            pit.Tick(false, 10, .5f, tyres, damage);
            // At the end of service the hard tyres are fitted with zero distance, and the damage
            // is cleared.
            Assert.Equal((PitPhase.Driving, TyreKind.Hard, 0d, DamageGrade.None), (pit.Phase, tyres.Kind, tyres.DistanceMeters, damage.Grade));
            Assert.Equal((1, 1, 1), (pit.TyreChanges, pit.Repairs, pit.Completed));
        }

        [Fact]
        public void ImpactGradesWarningsAndRepairFollowTheRules()
        {
            // Grade bands by impact speed: below 160 km/h none, then light, medium from 190 and
            // severe from 230; each threshold is inclusive.
            foreach (var (kph, grade) in new[] { (159.9f, DamageGrade.None), (160f, DamageGrade.Light), (189.9f, DamageGrade.Light),
                (190f, DamageGrade.Medium), (229.9f, DamageGrade.Medium), (230f, DamageGrade.Severe) })
                Assert.Equal(grade, CrashRules.Grade(kph / 3.6f));
            // WheelsAt turns an impact direction into a wheel bit mask: a hit to the right front
            // gives 8, the left rear 1, straight ahead 3 and straight behind 12.
            Assert.Equal((8, 1, 3, 12), (CrashRules.WheelsAt(new Vector3(.4f, 0, -1)), CrashRules.WheelsAt(new Vector3(-.4f, 0, 1)),
                CrashRules.WheelsAt(new Vector3(.1f, 0, 1)), CrashRules.WheelsAt(new Vector3(0, 0, -1))));

            var damage = new DamageState();
            // The second argument is the race time of the hit, later read back as WarningSince.
            Assert.False(damage.Apply(150 / 3.6f, 1));
            Assert.True(damage.Apply(170 / 3.6f, 2));
            Assert.True(damage.Apply(170 / 3.6f, 3));
            // Two light hits compound: 0.95 × 0.95.
            Assert.Equal((DamageGrade.Light, .95f * .95f), (damage.Grade, damage.Factor));
            damage.AddDistance(Circuit.Length);
            Assert.Equal(0, damage.ProgressiveLoss);
            // Light damage has no progressive loss and no warning cycle (-1).
            Assert.Equal(-1, DamageWarning.Cycle(damage, 5));

            Assert.True(damage.Apply(200 / 3.6f, 7));
            damage.AddDistance(Circuit.Length / 2);
            // Half a lap after a medium hit at time 7, the loss is 0.16.
            Assert.Equal(.16, damage.ProgressiveLoss, 5);
            Assert.True(damage.Apply(200 / 3.6f, 9));
            Assert.True(damage.Apply(170 / 3.6f, 10));
            Assert.Equal((DamageGrade.Medium, 7f), (damage.Grade, damage.WarningSince));
            // Later hits scale the existing loss, by 0.85 for a medium hit and 0.95 for a light
            // one: 0.16 × 0.85 × 0.95 = 0.1292. WarningSince stays at the first medium hit.
            Assert.Equal(.16 * .85 * .95, damage.ProgressiveLoss, 5);
            // On for the first 0.2 s of each 0.4 s period after WarningSince: at 11.1 the offset
            // is 4.1, which is 0.1 into a period.
            Assert.Equal(new[] { true, false, true, false, true }, new[] { 7.1f, 7.3f, 7.5f, 7.7f, 11.1f }.Select(t => DamageWarning.Flash(damage, t)));
            Assert.Equal(2, DamageWarning.Cycle(damage, 15.5f));
            damage.Repair();
            // Repair clears grade, factor and loss, and ends the flashing.
            Assert.Equal((DamageGrade.None, 1f, 0d), (damage.Grade, damage.Factor, damage.ProgressiveLoss));
            Assert.False(DamageWarning.Flash(damage, 7.1f));

            Assert.True(damage.Apply(240 / 3.6f, 12));
            // A severe hit sets the factor to 0 and cannot be repaired.
            Assert.Equal((DamageGrade.Severe, 0f, false), (damage.Grade, damage.Factor, damage.Repairable));
            damage.Repair();
            // Repair leaves severe damage in place, and further hits return false.
            Assert.False(damage.Apply(200 / 3.6f, 13));
            Assert.Equal(DamageGrade.Severe, damage.Grade);
        }

        [Fact]
        public void ERSChargesThenRampsTheBoostAndRecharges()
        {
            var ers = new ERSController();
            ers.Configure("monaco", 5);
            ers.Step(1000);
            // Monaco never offers ERS, even after 1000 s.
            Assert.False(ers.Available || ers.Activate(1000));

            ers.Configure("soltero", 5);
            ers.Step(ERSConfig.OpportunityMin - .01f);
            // Just before OpportunityMin, ERS is not yet available.
            Assert.False(ers.Available || ers.Activate(ERSConfig.OpportunityMin - .01f));
            ers.Step(ERSConfig.OpportunityMax);
            Assert.True(ers.Available);
            Assert.True(ers.Activate(60));
            // A second activation during the same boost is refused.
            Assert.False(ers.Activate(60));
            // The multiplier ramps linearly up to 1.2 over 3 s and back down over the next 3 s.
            // Rounding to four places absorbs float error.
            Assert.Equal(new[] { 1.1f, 1.2f, 1.1f, 1f }, new[] { 61.5f, 63f, 64.5f, 66f }.Select(t => { ers.Step(t); return (float)Math.Round(ers.Multiplier, 4); }));
            Assert.False(ers.Active || ers.Available);
            // At 66, 6 s after activation, the cooldown left lies between OpportunityMin − 6 and
            // OpportunityMax − 6, so the next chance falls in Min..Max after activation.
            Assert.InRange(ers.RemainingCooldown(66), ERSConfig.OpportunityMin - 6, ERSConfig.OpportunityMax - 6);
            ers.Step(60 + ERSConfig.OpportunityMax);
            Assert.True(ers.Available);

            // A guest that took the boost mid-ramp from one snapshot drops it with the snapshot that ends it.
            var guest = new ERSController(); var state = new OnlineCarState();
            guest.Configure("soltero", 9);
            Assert.True(ers.Activate(120));
            // The guest's multiplier follows each snapshot: 1.1 mid-ramp, then 1 once the boost is
            // over.
            Assert.Equal(new[] { 1.1f, 1f }, new[] { 121.5f, 127f }.Select(t => { ers.Step(t); ers.CaptureOnline(state); guest.ApplyOnline(state); return (float)Math.Round(guest.Multiplier, 4); }));
        }

        [Fact]
        public void ARainSpellWetsTheRoadThenItDries()
        {
            float chance = WeatherConfig.Probability, light = WeatherConfig.LightChance;
            WeatherConfig.Probability = 1; WeatherConfig.LightChance = 0;
            var weather = new WeatherSystem();
            // Heavy rain is forced for this single Configure and seed 3.
            weather.Configure(1, 100, new System.Random(3));
            WeatherConfig.Probability = chance; WeatherConfig.LightChance = light;
            float start = weather.RainStartProgress, end = weather.RainEndProgress;

            weather.Step(10, start - .01f, 1);
            Assert.Equal((false, "晴朗", 1f), (weather.Raining, weather.Status, WeatherSystem.GripMultiplier));
            // Progress crossed the start halfway between the steps at 10 and 12, so the start time
            // is 11.
            weather.Step(12, start + .01f, 2);
            Assert.Equal((true, "大雨"), (weather.Raining, weather.Status));
            Assert.Equal(11, weather.RainStartedAt, 3);
            Assert.Equal(.35f, weather.Wetness, 3);
            // Grip falls by the wetness share of the rain loss: 1 − wetness × (1 − RainGrip).
            Assert.Equal(1 - .35f * (1 - WeatherConfig.RainGrip), WeatherSystem.GripMultiplier, 5);
            weather.Step(11.5f, end, .5f);
            weather.Step(float.NaN, end, 1);
            // Neither a time earlier than the start nor NaN ends the rain, even at the end
            // progress.
            Assert.True(weather.Raining);
            weather.Step(20, start, 8);
            Assert.Equal((true, 1f), (weather.Raining, weather.Wetness));
            weather.Step(21, end, 1);
            // Wetness is still 1 when the rain ends at 21.
            Assert.Equal((false, "赛道正在变干", 21f, 1f), (weather.Raining, weather.Status, weather.RainEndedAt, weather.Wetness));
            Assert.Equal(5, weather.DryingSeconds, 3);
            weather.Step(23.5f, end, 2.5f);
            // Drying is linear: half of the 5 s gives wetness 0.5.
            Assert.Equal(.5f, weather.Wetness, 3);
            weather.Step(26, 1, 2.5f);
            Assert.Equal(("晴朗", 0f, 1f), (weather.Status, weather.Wetness, WeatherSystem.GripMultiplier));
            // GripMultiplier is read from the type, not the instance, so Reset runs last to leave
            // no rain behind for other tests.
            weather.Reset();
        }
    }
}
