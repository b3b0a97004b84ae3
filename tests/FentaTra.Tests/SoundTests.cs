using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace FentaTra.Tests
{
    /// <summary>
    /// The sound jobs: the engine sound and the crash, scrape, crew and start cues as a race plays them,
    /// and the game's own sound checks (-verify-feedback, -verify-start-signal, the crash audio of
    /// -verify-run -damage 1). The clips in Resources are silent placeholders; the engine sound is
    /// computed, so it is the one that can be listened to.
    /// </summary>
    public class SoundTests
    {
        /// <summary>The engine's last mixed block (one frame at 60 fps) as the game's checks read it.</summary>
        static float[] Heard(AudioSource source) { var block = new float[800]; source.GetOutputData(block, 0); return block; }
        static double Rms(float[] a) { return Math.Sqrt(a.Average(x => (double)x * x)); }
        static int Crossings(float[] a) { int n = 0; for (int i = 1; i < a.Length; i++) if (a[i - 1] < 0 != a[i] < 0) n++; return n; }
        /// <summary>High-frequency content: the second difference's RMS against the signal's.</summary>
        static double Roughness(float[] a)
        {
            double sum = 0; for (int i = 1; i < a.Length - 1; i++) { double d = a[i + 1] - 2 * a[i] + a[i - 1]; sum += d * d; }
            return Math.Sqrt(sum / (a.Length - 2)) / Rms(a);
        }

        [Fact]
        public void EngineAndCrashSoundsFollowTheCarInARace()
        {
            var game = Game.GuestRace("-mode", "trial", "-track", "monaco", "-api", StartTests.NoServer);
            var engine = UnityEngine.Object.FindObjectsByType<EngineSound>(FindObjectsSortMode.None).First(e => e.playerIndex == 0).GetComponent<AudioSource>();
            Assert.True(game.startSignal.Playing && game.startSignal.RedCues == 1);
            Assert.Equal(0, Rms(Heard(engine)));

            // Idle on the grid once the lights are out (the start cue sounds): the cockpit view muffles
            // the same engine.
            Assert.True(Game.Until(() => game.state == RaceState.Racing, 6));
            Assert.True(game.startSignal.Playing && game.startSignal.RedCues == 5 && game.startSignal.GoCues == 1);
            Game.Input("key Alpha1", 10);
            var outside = Heard(engine);
            Game.Input("key Alpha2", 10);
            var cockpit = Heard(engine);
            Assert.True(Rms(outside) > .01 && Rms(cockpit) > .01, Rms(outside) + " " + Rms(cockpit));
            Assert.True(Roughness(cockpit) < .9 * Roughness(outside), Roughness(cockpit) + " " + Roughness(outside));

            // Full throttle: the engine's pitch rises with its revs; the start cue has ended.
            Game.Input("hold UpArrow 30", 1);
            Game.Seconds(3);
            var fast = Heard(engine);
            Assert.False(game.startSignal.Playing);
            Assert.True(game.Player.speed * 3.6f > 150 && Crossings(fast) > 1.5 * Crossings(cockpit), Crossings(fast) + " " + Crossings(cockpit));

            // Into the barrier on the right: the impact plays and the rail scrapes.
            Game.Input("hold RightArrow 2", 1);
            Assert.True(Game.Until(() => game.crashSound.TriggerCount > 0, 3));
            Assert.Equal(1, game.crashSound.PlayingImpacts);
            Assert.True(Game.Until(() => game.crashSound.PlayingScrapes == 1, 1));

            // M mutes the engine and the crash channels, M again brings them back.
            Game.Input("key M", 10);
            Assert.True(game.muted && Rms(Heard(engine)) < 1e-4 && game.crashSound.FireVolume(0) == 0 && game.crashSound.ScrapeVolume(0) == 0);
            Game.Input("key M", 10);
            Assert.True(!game.muted && Rms(Heard(engine)) > .01 && game.crashSound.FireVolume(0) > 0);

            // A crew member in the car's path (along its last step, as it may slide on the barrier):
            // the scream plays, pauses with the race and resumes with it.
            Assert.True(game.Player.speed > 10, "speed " + game.Player.speed);
            game.pitCrew.PlaceForReview(0, game.Player.position + (game.Player.position - game.Player.previousPosition).normalized * 5);
            Assert.True(Game.Until(() => game.pitCrew.ScreamPlaying, 1), "crew strikes " + game.pitCrew.StrikeCount);
            Game.Input("key Escape", 10);
            Assert.True(game.state == RaceState.Paused && !game.pitCrew.ScreamPlaying && game.crashSound.PlayingScrapes == 0 && Rms(Heard(engine)) < 1e-4);
            Game.Input("key Escape");
            Assert.True(game.state == RaceState.Racing && game.pitCrew.ScreamPlaying);
            Assert.DoesNotContain("Exception", Game.Log);
        }

        /// <summary>The game's collision feedback check: every step passes, with the clips silent or not.</summary>
        [Fact]
        public void VerifyFeedbackPassesEveryStep()
        {
            string report = Path.Combine(Application.persistentDataPath, "feedback-runtime.txt");
            File.Delete(report);
            Game.Start("-verify-feedback", "-api", StartTests.NoServer);
            Assert.True(Game.UntilReal(() => EngineHost.QuitRequested, 60), Game.Log);
            Assert.Equal(0, EngineHost.ExitCode);
            Assert.Contains("FEEDBACK_RUNTIME_PASS " + report, Game.Log);
            var lines = File.ReadAllLines(report);
            Assert.Equal(12, lines.Length);
            Assert.All(lines, line => Assert.StartsWith("PASS ", line));
        }

        /// <summary>
        /// The game's start-light check: lamps, cues, pause and green all pass; it then listens to the
        /// start signal's output for the countdown, which the silent placeholder clips cannot give, and
        /// stops there with exit code 1.
        /// </summary>
        [Fact]
        public void VerifyStartSignalPassesUntilItListensToTheSilentCue()
        {
            string folder = Path.Combine(Path.GetTempPath(), "sound-start-signal-" + Guid.NewGuid().ToString("N"));
            try
            {
                Game.Start("-verify-start-signal", "-signal-evidence", folder, "-api", StartTests.NoServer);
                Assert.True(Game.UntilReal(() => EngineHost.QuitRequested, 60), Game.Log);
                var lines = File.ReadAllLines(Path.Combine(folder, "start-runtime.txt"));
                Assert.Equal("FAIL Actual AudioSource output contains the countdown signal", lines[^1]);
                Assert.All(lines[..^1], line => Assert.StartsWith("PASS ", line));
                foreach (var step in new[] { "Lamp phase 5 in the running player", "Pause freezes countdown and silences cue", "Resume does not replay a red-light cue",
                    "All lamps extinguish on actual race start", "Exactly five countdown cues and one start cue" })
                    Assert.Contains("PASS " + step, lines);
                Assert.Equal(1, EngineHost.ExitCode);
                Assert.DoesNotContain("START_SIGNAL_RUNTIME_PASS", Game.Log);
            }
            finally { if (Directory.Exists(folder)) Directory.Delete(folder, true); }
        }

        /// <summary>The crash audio part of the damage run: the retired player's impact, loose wheels and fire play, mute and pause silence them, resume brings them back.</summary>
        [Fact]
        public void VerifyRunDamagePassesTheCrashAudioCheck()
        {
            string folder = Path.Combine(Path.GetTempPath(), "sound-damage-run-" + Guid.NewGuid().ToString("N"));
            try
            {
                var game = Game.Start("-verify-run", "-evidence", folder, "-damage", "1", "-api", StartTests.NoServer);
                Assert.True(Game.Until(() => game.crashSound.RuntimeVerified, 20), Game.Log);
                Assert.Contains("CRASH_AUDIO_RUNTIME_PASS", Game.Log);
                Assert.True(game.Player.retired && game.crashSound.PlayingFires == 1 && game.crashSound.PlayingDebris == 1);
                Assert.DoesNotContain("Exception", Game.Log);
            }
            finally { if (Directory.Exists(folder)) Directory.Delete(folder, true); }
        }

        /// <summary>The start lights' sequence: reds from the time left, a hitch lights the higher count at once, pause holds, green once per armed countdown, loading and leaving rearm.</summary>
        [Fact]
        public void StartSequenceCuesRedsFromTheTimeLeftAndGreenOnce()
        {
            var lights = new StartSequence();
            Assert.Equal(-1, lights.Step(RaceState.Racing, 0, false));
            Assert.Equal(1, lights.Step(RaceState.Countdown, 5, false));
            Assert.Equal(-1, lights.Step(RaceState.Countdown, 4.1f, false));
            Assert.Equal(2, lights.Step(RaceState.Countdown, 3.9f, false));
            Assert.Equal(-1, lights.Step(RaceState.Paused, .5f, false));
            Assert.Equal(5, lights.Step(RaceState.Countdown, .5f, false));
            Assert.Equal(-1, lights.Step(RaceState.Countdown, -.2f, false));
            Assert.Equal(0, lights.Step(RaceState.Racing, 0, false));
            Assert.Equal((0, true), (lights.LitCount, lights.Released));
            Assert.Equal(-1, lights.Step(RaceState.Racing, 0, false));
            Assert.Equal(-1, lights.Step(RaceState.Countdown, 5, false));

            Assert.Equal(-1, lights.Step(RaceState.Menu, 5, false));
            Assert.False(lights.Armed || lights.Released);
            Assert.Equal(1, lights.Step(RaceState.Countdown, 5, false));
            Assert.Equal(-1, lights.Step(RaceState.Countdown, 3.5f, true));
            Assert.Equal((0, false), (lights.LitCount, lights.Armed));
            Assert.Equal(2, lights.Step(RaceState.Countdown, 3.5f, false));
        }
    }
}
