/*
 * Starts the game with one of its check or capture flags and an output folder, then lets it run
 * frames until it quits or a stop condition holds. Each test then checks the log, the exit code
 * and the files the mode wrote. Every test instance gets its own temporary folder, which Dispose
 * deletes, so output from one run never counts in another. RunToEnd bounds each run by wall-clock
 * time, not frame count. RacesOn waits for the mode to set up its race before checking the track
 * and the field size. Files and PngSize read back what was written.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using FentaTra;
using UnityEngine;
using Xunit;

namespace FentaTra.Tests
{
    /// <summary>The game's own check modes and flag-driven captures, each run from its flag until it ends.</summary>
    public class CheckModeTests : IDisposable
    {
        /// <summary>
        /// A new GUID-named folder under the system temp path for each instance; xUnit builds a
        /// fresh instance per test, so no two tests share output.
        /// </summary>
        readonly string folder = Path.Combine(Path.GetTempPath(), "check-mode-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// The existence check covers a mode that failed before writing anything and so never
        /// created the folder; the recursive delete also removes scenario subfolders.
        /// </summary>
        public void Dispose() { if (Directory.Exists(folder)) Directory.Delete(folder, true); }

        /// <summary>Runs frames until the game quits or the stop condition holds, for at most that much real time.</summary>
        static bool RunToEnd(double seconds, Func<bool> stop = null)
        {
            // Wall-clock time, not game time: a slow machine runs fewer frames within the same
            // budget.
            var clock = Stopwatch.StartNew();
            // The stop condition is checked before every frame, so a condition already true runs
            // no frame at all; a null condition counts as false. The loop also ends when
            // EngineHost.Frame returns false.
            while (!(stop?.Invoke() ?? false) && clock.Elapsed.TotalSeconds < seconds && EngineHost.Frame()) { }
            // Reports whether the game asked to quit, not why the loop ended: a run stopped by the
            // condition or by the clock returns false unless a quit was also requested.
            return EngineHost.QuitRequested;
        }

        /// <summary>Runs until the capture has set up its race (by default, once it forces Racing), then checks the track and the cars it races with.</summary>
        static void RacesOn(RacingGame game, string track, int cars, Func<bool> setUp = null)
        {
            // Waits up to 20 real seconds. If the race is not set up by then, the assertion below
            // still runs and reports whatever track and car count it finds.
            RunToEnd(20, setUp ?? (() => game.state == RaceState.Racing));
            // Comparing one tuple puts both the track id and the car count into a single failure
            // message.
            Assert.Equal((track, cars), (game.track.Definition.Id, game.cars.Count));
        }

        /// <summary>
        /// Searches subfolders too. Paths are made relative and sorted ordinally, so the expected
        /// arrays follow plain code-point order whatever the culture: "05-…png" sorts before
        /// "weather-…txt" because digits come before lowercase letters.
        /// </summary>
        string[] Files(string pattern = "*") =>
            Directory.GetFiles(folder, pattern, SearchOption.AllDirectories).Select(f => Path.GetRelativePath(folder, f)).OrderBy(f => f, StringComparer.Ordinal).ToArray();

        /// <summary>Width and height from a PNG file's header.</summary>
        static (int, int) PngSize(string path)
        {
            var b = File.ReadAllBytes(path);
            // Only the first four bytes of the eight-byte PNG signature are checked.
            Assert.Equal(new byte[] { 137, 80, 78, 71 }, b.Take(4));
            // After the signature comes the IHDR chunk, which holds width and height as big-endian
            // 32-bit integers at bytes 16-19 and 20-23. For example, 1600 is stored as 0, 0, 6,
            // 64, and 6 << 8 | 64 gives 1600.
            return (b[16] << 24 | b[17] << 16 | b[18] << 8 | b[19], b[20] << 24 | b[21] << 16 | b[22] << 8 | b[23]);
        }

        [Fact]
        public void J26_WeatherReviewCapturesDryRainAndDryingAndPasses()
        {
            Game.Start("-review-weather", folder, "-api", StartTests.NoServer);
            // Passing Game.Log as the message prints the whole log if the game has not quit within
            // 30 s.
            Assert.True(RunToEnd(30), Game.Log);
            // Exit code 0 marks a passing review; the rail audio check below expects 1.
            Assert.Equal(0, EngineHost.ExitCode);
            Assert.Contains("WEATHER_RENDER_REVIEW_PASS " + folder, Game.Log);
            // The heavy-rain capture must log full wetness, its drop and splash counts, and a
            // single camera.
            Assert.Contains("WEATHER_CAPTURE 03-大雨-反光与飞溅.png wetness=1.000 drops=460 splashes=46 cameras=1", Game.Log);
            Assert.Contains("WEATHER_CAPTURE 04-雨停-逐渐变干50%.png wetness=0.500 drops=0", Game.Log);
            // The complete folder listing: five captures and one verification text, with nothing
            // else written.
            Assert.Equal(new[] { "01-晴天-干燥赛道.png", "02-小雨-湿润路面.png", "03-大雨-反光与飞溅.png", "04-雨停-逐渐变干50%.png", "05-完全干燥-恢复原路面.png", "weather-render-verification.txt" }, Files());
            // The light-rain capture is read back at the desktop size of 1600x900.
            Assert.Equal((1600, 900), PngSize(Path.Combine(folder, "02-小雨-湿润路面.png")));
            Assert.StartsWith("PASS Actual race geometry", File.ReadAllText(Path.Combine(folder, "weather-render-verification.txt")));
        }

        /// <summary>Split screen is switched off (RaceSetup.AllowsSplit): the extra review fails on its split-screen check and keeps running.</summary>
        [Fact]
        public void J26_WeatherReviewExtraFailsOnSplitScreenWhileItIsSwitchedOff()
        {
            // The extra flag adds a sixth, split-screen capture on top of the five regular ones.
            Game.Start("-review-weather", folder, "-review-weather-extra", "-api", StartTests.NoServer);
            const string failure = "Split-screen did not render independent rain volumes for both cameras";
            // Stops as soon as the failure text appears in the log. The game has not quit by then,
            // so RunToEnd returns false.
            Assert.False(RunToEnd(60, () => Game.Log.Contains(failure)), Game.Log);
            // The sixth capture is still written, and it logs cameras=1.
            Assert.Contains("WEATHER_CAPTURE 06-PC真实双分屏-两路大雨.png wetness=1.000 drops=460 splashes=46 cameras=1", Game.Log);
            Assert.DoesNotContain("WEATHER_RENDER_REVIEW_PASS", Game.Log);
            // All six captures are present, but no .txt file has been written when the run is
            // stopped at the failure.
            Assert.Equal(6, Files("*.png").Length);
            Assert.Empty(Files("*.txt"));
        }

        [Fact]
        public void J27_MenuReviewCapturesTheSetupPagesAndErsStatesAndPasses()
        {
            Game.Start("-review-ui", folder, "-api", StartTests.NoServer);
            // The menu review gets the longest budget of the weather and menu runs, 120 real
            // seconds.
            Assert.True(RunToEnd(120), Game.Log);
            Assert.Contains("MENU_REVIEW_PASS " + folder, Game.Log);
            // Android-layout captures are logged at 2000x900, PC ones at 1600x900.
            Assert.Contains("REVIEW_CAPTURE 03-安卓布局-赛站选择.png 2000x900", Game.Log);
            Assert.Contains("REVIEW_CAPTURE 06-PC-ERS动力峰值.png 1600x900", Game.Log);
            // Counts only .png files, so the text file checked below is not part of the 14.
            Assert.Equal(14, Files("*.png").Length);
            // The PNG header confirms the Android width of 2000 for the car update page.
            Assert.Equal((2000, 900), PngSize(Path.Combine(folder, "12-update-Android-car.png")));
            Assert.True(File.Exists(Path.Combine(folder, "说明.txt")));
        }

        [Fact]
        public void J28_MotionReviewProfilesSixPhasesAndPasses()
        {
            Game.Start("-review-motion", folder, "-api", StartTests.NoServer);
            Assert.True(RunToEnd(60), Game.Log);
            Assert.Contains("MOTION_REVIEW_PASS " + folder, Game.Log);
            // Each summary line begins with the phase name, up to its first space; the six phases
            // must appear in exactly this order.
            var phases = File.ReadAllLines(Path.Combine(folder, "summary.txt")).Select(l => l.Split(' ')[0]);
            Assert.Equal(new[] { "straight", "brake", "left-turn", "right-turn", "cockpit-brake", "cockpit-turn" }, phases);
            // Row 0 is the header checked below, so rows.Length - 1 counts the samples. At 270 a
            // phase with a margin of 5 either way, six phases give 1590 to 1650.
            var rows = File.ReadAllLines(Path.Combine(folder, "frames.csv"));
            Assert.StartsWith("phase,elapsed,frameMs", rows[0]);
            // 4.5 s of samples a phase at 60 frames a second.
            Assert.InRange(rows.Length - 1, 6 * 265, 6 * 275);
            // The motion profile records the rendering device it ran on in environment.txt.
            Assert.Contains("GPU=Null Device", File.ReadAllText(Path.Combine(folder, "environment.txt")));
        }

        [Fact]
        public void J31_PitRainCaptureServicesWetTyresAndRepairAndPasses()
        {
            // The capture mode sets up its own race; the test only waits for it.
            var game = Game.Start("-capture-pit-rain", folder, "-api", StartTests.NoServer);
            // Waits for the Racing state and checks for a soltero race with the player alone.
            RacesOn(game, "soltero", 1);
            // After the race check the run gets a further 30 s to finish its captures and quit.
            Assert.True(RunToEnd(30), Game.Log);
            Assert.Contains("PIT_CREW_FPS ", Game.Log);
            Assert.Contains("PIT_RAIN_RUNTIME_PASS", Game.Log);
            // Five captures in order, from the track menu to the retreated crew, plus the runtime
            // report.
            Assert.Equal(new[] { "01-track-menu.png", "02-pit-menu.png", "03-crew-ready.png", "04-combined-service.png", "05-crew-retreated.png", "runtime.txt" }, Files());
            Assert.StartsWith("Combined service completed; wet tyres installed", File.ReadAllText(Path.Combine(folder, "runtime.txt")));
        }

        [Fact]
        public void J31_PromoProbeRendersEightShotsWithContactsAPitServiceAndAudio()
        {
            // -promo-probe goes with -capture-promo and selects the short trailer run.
            var game = Game.Start("-capture-promo", folder, "-promo-probe", "-api", StartTests.NoServer);
            // The wait ends on the log line of the spa shot instead of the Racing state, and then
            // expects spa with a field of eight.
            RacesOn(game, "spa", 8, () => Game.Log.Contains("TRAILER SHOT spa-pack"));
            Assert.True(RunToEnd(60), Game.Log);
            // 900 frames over 30 s means the trailer is rendered at 30 frames a second.
            Assert.Contains("TRAILER COMPLETE frames=900 seconds=30", Game.Log);
            Assert.Contains("TRAILER SERVICE_START frame=", Game.Log);
            // The pit service in the trailer changes tyres once, repairs once and leaves no
            // damage.
            Assert.Contains("TRAILER SERVICE_COMPLETE tyreChanges=1 repairs=1 damage=None", Game.Log);
            var events = File.ReadAllLines(Path.Combine(folder, "events.txt"));
            // Exactly eight of the event lines start a shot.
            Assert.Equal(8, events.Count(e => e.StartsWith("SHOT ")));
            // The soltero-wall shot must end with the car at medium damage.
            Assert.Contains(events, e => e.StartsWith("END soltero-wall") && e.Contains("damage=Medium"));
            // One line more than the trailer's 900 frames.
            Assert.Equal(901, File.ReadAllLines(Path.Combine(folder, "telemetry.csv")).Length);
            // Every 15th frame and each shot's last: 60 + 8.
            var frames = Files("frame_*.jpg");
            Assert.Equal(68, frames.Length);
            var jpg = File.ReadAllBytes(Path.Combine(folder, frames[0]));
            // A JPEG file starts with the marker FF D8. For the WAV size below: stereo 16-bit is 4
            // bytes a sample frame, so 30 s at 48 kHz is 5,760,000 bytes, plus the 44-byte header.
            Assert.Equal(new byte[] { 0xFF, 0xD8 }, jpg.Take(2));
            // 30 s of 48 kHz stereo 16-bit behind the 44-byte header.
            Assert.Equal(44 + 30 * 48000 * 4, new FileInfo(Path.Combine(folder, "game-audio.wav")).Length);
        }

        /// <summary>The placeholder clips are silent: the first impact triggers its sound but the mixer's peak is zero, so the check fails there.</summary>
        [Fact]
        public void J31_RailAudioCheckFailsOnTheSilentPlaceholderClips()
        {
            var game = Game.Start("-verify-rail-audio", folder, "-api", StartTests.NoServer);
            // The rail audio check races alone at monza.
            RacesOn(game, "monza", 1);
            Assert.True(RunToEnd(30), Game.Log);
            // Exit code 1 tells the failed check apart from the passing modes' 0.
            Assert.Equal(1, EngineHost.ExitCode);
            // The exception text carries the impact speed and the measured peak of 0.
            Assert.Contains("System.Exception: Mixer output from 8 m/s impact: peak=0, dent=", Game.Log);
            // The crash sound was triggered, so the zero peak does not come from a missing
            // trigger.
            Assert.True(game.crashSound.TriggerCount > 0);
            var report = File.ReadAllLines(Path.Combine(folder, "audio-runtime.txt"));
            // Assert.Single also requires the report to hold exactly one line.
            Assert.StartsWith("FAIL Mixer output from 8 m/s impact: peak=0, dent=", Assert.Single(report));
            // Only the first impact's recording and the report are written before the check fails.
            Assert.Equal(new[] { "01-light-impact.wav", "audio-runtime.txt" }, Files());
            // More than the 44-byte header means the recording holds sample data, even though it
            // is silent.
            Assert.True(new FileInfo(Path.Combine(folder, "01-light-impact.wav")).Length > 44);
        }

        [Fact]
        public void J31_GuardrailCaptureDentsTheRailInThreeScenariosAndPasses()
        {
            var game = Game.Start("-capture-trial182", folder, "-api", StartTests.NoServer);
            // The guardrail capture also races alone at monza.
            RacesOn(game, "monza", 1);
            // The longest budget in these tests, 300 real seconds, for three scenarios of rendered
            // frames.
            Assert.True(RunToEnd(300), Game.Log);
            Assert.Contains("GUARDRAIL_RUNTIME_PASS", Game.Log);
            Assert.StartsWith("PASS continuous rail denting", File.ReadAllText(Path.Combine(folder, "runtime-pass.txt")));
            var rows = File.ReadAllLines(Path.Combine(folder, "rail-motion.csv"));
            // 150 motion rows for each of the three scenarios, plus one more line.
            Assert.Equal(1 + 3 * 150, rows.Length);
            foreach (var scenario in new[] { "light", "side", "front" })
            {
                // Each scenario writes 76 frames into a subfolder named after it, with its after
                // shot placed beside that folder.
                Assert.Equal(76, Directory.GetFiles(Path.Combine(folder, scenario), "frame-*.png").Length);
                Assert.True(File.Exists(Path.Combine(folder, scenario + "-after.png")));
            }
            // Only the side scenario has a peak shot.
            Assert.True(File.Exists(Path.Combine(folder, "side-peak.png")));
            // The default cockpit capture is read back at 1600x900.
            Assert.Equal((1600, 900), PngSize(Path.Combine(folder, "02-default-cockpit.png")));
        }

        /// <summary>The profile samples 34 s of real time by its own clock.</summary>
        [Fact]
        public void J31_CornerProfileWritesItsSummaryAndScreenshot()
        {
            var game = Game.Start("-corner-profile", folder, "-api", StartTests.NoServer);
            // The corner profile races a full field of eight at silverstone.
            RacesOn(game, "silverstone", 8);
            // Waits in real time for the quit request, with 150 as the limit.
            Assert.True(Game.UntilReal(() => EngineHost.QuitRequested, 150), Game.Log);
            // The log states the render size and that it ran on desktop.
            Assert.Contains("RENDER_ONLY Silverstone 1280x720; desktop, not Android; samples=", Game.Log);
            var summary = File.ReadAllLines(Path.Combine(folder, "summary.txt"));
            // The third and fourth summary lines must report zero triangles and zero batches at
            // both percentiles.
            Assert.Equal("triangles p50=0 p95=0", summary[2]);
            Assert.Equal("batches p50=0 p95=0", summary[3]);
            // The screenshot matches the 1280x720 named in the log line.
            Assert.Equal((1280, 720), PngSize(Path.Combine(folder, "silverstone.png")));
        }

        [Fact]
        public void J31_F7ShowsTheAiLapTimesDuringARaceAndHidesThem()
        {
            var game = Game.Start("-api", StartTests.NoServer);
            // Starts as a guest from the menu instead of a check flag.
            Game.Click("游客游玩");
            // F7 is pressed while still in the menu.
            Game.Input("key F7");
            // Pressed outside a race, F7 shows no lap-time overlay.
            Assert.False(Game.Shows("AI 圈时核对"));
            Game.Click("下一步：赛车与轮胎  →");
            Game.Click("开始比赛  →");
            // The overlay is expected from the countdown on, before any lap is driven.
            Assert.True(Game.UntilReal(() => game.state == RaceState.Countdown));
            // One more frame, so the overlay is drawn and counted in Device.Drawn.
            Game.Frames(1);
            Assert.True(Game.Shows("AI 圈时核对 · F7 收起（起步/进站圈另计）"), Game.Screen);
            // Before the first lap each AI line shows its target and a dash.
            Assert.Equal(7, Device.Drawn.Count(d => d.text.Contains(" 目标 ") && d.text.EndsWith("s / 上圈 — ")));
            // The line for the car in slot 1 shows its team and its AI driver's current target
            // seconds, to one decimal.
            Assert.True(Game.Shows(" " + game.cars[1].team + " 目标 " + game.cars[1].aiDriver.CurrentSeconds.ToString("F1") + "s"));
            // The F6 pit trial hint is not on screen while the overlay is.
            Assert.False(Game.Shows("进站雨胎试玩（F6）"));
            Game.Input("key F7");
            // A second F7 hides the overlay again.
            Assert.False(Game.Shows("AI 圈时核对"));
        }
    }
}
