using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace FentaTra.Tests
{
    /// <summary>
    /// Runs the game in the test's process as the player does (the scene's one object with RacingGame, the
    /// stand-in's frame loop), stepping game time by captureDeltaTime, with the command line the test gives.
    /// </summary>
    public static class Game
    {
        public const float Step = 1f / 60f;
        static readonly StringBuilder log = new StringBuilder();

        static Game()
        {
            Console.SetOut(new Capture());
            Console.SetError(new Capture());
        }

        /// <summary>Everything the game printed since the last start.</summary>
        public static string Log { get { lock (log) return log.ToString(); } }

        public static RacingGame Current => UnityEngine.Object.FindFirstObjectByType<RacingGame>();

        /// <summary>A fresh start: no saved preferences, the given command line.</summary>
        public static RacingGame Start(params string[] args)
        {
            EngineHost.Reset();
            string prefs = Path.Combine(Application.persistentDataPath, "PlayerPrefs.txt");
            if (File.Exists(prefs)) File.Delete(prefs);
            return Restart(args);
        }

        /// <summary>The next start of the game, keeping what it saved.</summary>
        public static RacingGame Restart(params string[] args)
        {
            EngineHost.Reset();
            lock (log) log.Clear();
            typeof(Environment).GetField("s_commandLineArgs", BindingFlags.NonPublic | BindingFlags.Static)
                .SetValue(null, new[] { "player" }.Concat(args).ToArray());
            Time.captureDeltaTime = Step;
            EngineHost.Boot(typeof(RacingGame).Assembly, () => new GameObject("Soltero Game").AddComponent<RacingGame>());
            Frames(2);
            return Current;
        }

        public static void Frames(int count) { for (int i = 0; i < count && EngineHost.Frame(); i++) { } }
        public static void Seconds(float seconds) { Frames(Mathf.CeilToInt(seconds / Step)); }

        /// <summary>Runs frames until the condition holds, at most for the given game time; returns the condition.</summary>
        public static bool Until(Func<bool> done, float seconds)
        {
            for (int i = Mathf.CeilToInt(seconds / Step); i > 0 && !done() && EngineHost.Frame(); i--) { }
            return done();
        }

        /// <summary>Waits for the server's answers: real time passes while game time steps.</summary>
        public static bool UntilReal(Func<bool> done, float seconds = 30)
        {
            var clock = System.Diagnostics.Stopwatch.StartNew();
            while (!done() && clock.Elapsed.TotalSeconds < seconds && EngineHost.Frame()) System.Threading.Thread.Sleep(5);
            return done();
        }

        /// <summary>One input device command (click, type, key, hold...), then the frames it takes.</summary>
        public static void Input(string command, int frames = 2) { Device.Command(command); Frames(frames); }
        /// <summary>Clicks the control once it is drawn (a page may wait for the server first).</summary>
        public static void Click(string text)
        {
            UntilReal(() => Device.Drawn.Any(d => d.text == text));
            Input("click " + text, 30);
        }

        public static string Screen => string.Join("\n", Device.Drawn.Select(d => d.text));
        public static bool Shows(string text) { return Device.Drawn.Any(d => d.text.Contains(text)); }

        /// <summary>Guest play, the settings page, then a race from its start lights.</summary>
        public static RacingGame GuestRace(params string[] args)
        {
            var game = Start(args);
            Click("游客游玩");
            Click("下一步：赛车与轮胎  →");
            Click("开始比赛  →");
            UntilReal(() => game.state == RaceState.Countdown);
            return game;
        }

        sealed class Capture : TextWriter
        {
            public override Encoding Encoding => Encoding.UTF8;
            public override void Write(char value) { lock (log) log.Append(value); }
            public override void Write(string value) { lock (log) log.Append(value); }
            public override void WriteLine(string value) { lock (log) log.Append(value).Append('\n'); }
        }
    }
}
