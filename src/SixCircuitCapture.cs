/*
 * Runs a scripted runtime check when the game starts with a -capture-six argument and writes
 * screenshots and PASS lines into the folder given after it. Start first runs VerifySettings
 * against the offline circuit config file. It then launches a three-lap competitive race on every
 * circuit in TrackCatalog.All, checks the track and car count, and captures the grid. Expansion
 * circuits also get a screenshot after ten seconds of automatic driving. Any failed check throws,
 * which ends the coroutine before the SIX_CIRCUIT_RUNTIME_PASS log and the quit, so the marker
 * appears only after a full pass.
 */
using System;
using System.Collections;
using System.IO;
using UnityEngine;

namespace FentaTra
{
    public sealed class SixCircuitCapture : MonoBehaviour
    {
        public RacingGame game;
        string folder;

        IEnumerator Start()
        {
            string[] args = Environment.GetCommandLineArgs();
            // The output folder is the argument right after the -capture-six flag. It is created
            // if absent and receives every PNG plus the runtime.txt log.
            folder = args[Array.IndexOf(args, "-capture-six") + 1];
            Directory.CreateDirectory(folder);
            // Keeps frames coming when the window has no focus, and mutes the game for the whole
            // run.
            Application.runInBackground = true;
            game.muted = true;
            // Waits one frame and then until the splash screen finishes before changing the
            // resolution.
            yield return null;
            while (!UnityEngine.Rendering.SplashScreen.isFinished) yield return null;
            // A fixed 1600x900 window gives every screenshot the same size, and the one-second
            // real-time wait lets the resize take effect first.
            Screen.SetResolution(1600, 900, false);
            yield return new WaitForSecondsRealtime(1f);
            VerifySettings();
            RaceHUD hud = game.GetComponent<RaceHUD>();
            hud.ReviewSetupPage(0);
            game.SelectTrack("monza"); yield return Capture("01-six-circuits.png");
            foreach (TrackDefinition def in TrackCatalog.All)
            {
                game.ReturnToMenu();
                game.SelectTrack(def.Id);
                game.setup.mode = RaceMode.Competitive; game.setup.laps = 3;
                game.BeginRace();
                // Fails the run if the race started on a different circuit than requested or the
                // grid does not hold exactly eight cars.
                if (game.track.Definition.Id != def.Id || game.cars.Count != 8) throw new Exception("Circuit launch mismatch " + def.Id);
                yield return Capture("02-grid-" + def.Id + ".png");
                File.AppendAllText(Path.Combine(folder, "runtime.txt"), "PASS launched " + def.Id + " 8 cars\n");
                // Expansion circuits are driven by the automatic player for ten real-time seconds
                // so the second shot shows the car on track.
                if (def.Expansion)
                {
                    game.Player.automatic = true;
                    yield return new WaitForSecondsRealtime(10f);
                    yield return Capture("03-drive-" + def.Id + ".png");
                }
            }
            game.ReturnToMenu();
            game.SelectTrack("monza");
            hud.ReviewSetupPage(0);
            Debug.Log("SIX_CIRCUIT_RUNTIME_PASS");
            Application.Quit();
        }

        /// <summary>
        /// Checks the per-circuit grip overrides by editing the config file on disk and reading
        /// back VehiclePhysics.MechanicalGrip after each OfflineCircuitSettings.Refresh. The
        /// sequence is: entry 3 set to 19 must apply on Monza, entry 4 set to 23 must apply on Spa,
        /// a file change to 25 must be ignored while racing, and the same change must load once the
        /// state is Menu again.
        /// </summary>
        void VerifySettings()
        {
            string path = OfflineCircuitSettings.ConfigPath;
            string original = File.ReadAllText(path);
            // The finally block writes the saved file text back and re-selects Monza in the menu
            // state, so the config is restored even when a check throws.
            try
            {
                TyreTuning t = JsonUtility.FromJson<TyreTuning>(original);
                t.trackSettings[3].values.mechanicalGrip = 19f;
                t.trackSettings[4].values.mechanicalGrip = 23f;
                File.WriteAllText(path, JsonUtility.ToJson(t));
                game.state = RaceState.Menu; game.SelectTrack("monza"); OfflineCircuitSettings.Refresh(game, true);
                if (VehiclePhysics.MechanicalGrip != 19f) throw new Exception("Monza override not applied");
                game.SelectTrack("spa"); OfflineCircuitSettings.Refresh(game, true);
                if (VehiclePhysics.MechanicalGrip != 23f) throw new Exception("Spa override not independent");
                // With the state set to Racing, the refresh below must keep the grip at 23
                // although the file now says 25.
                game.state = RaceState.Racing;
                t.trackSettings[4].values.mechanicalGrip = 25f; File.WriteAllText(path, JsonUtility.ToJson(t));
                OfflineCircuitSettings.Refresh(game, true);
                if (VehiclePhysics.MechanicalGrip != 23f) throw new Exception("Mid-race settings changed");
                game.state = RaceState.Menu; OfflineCircuitSettings.Refresh(game, true);
                if (VehiclePhysics.MechanicalGrip != 25f) throw new Exception("Next race did not reload");
                File.AppendAllText(Path.Combine(folder, "runtime.txt"), "PASS independent circuit parameters, race freeze, next-menu reload\n");
            }
            finally { File.WriteAllText(path, original); game.state = RaceState.Menu; game.SelectTrack("monza"); OfflineCircuitSettings.Refresh(game, true); }
        }

        IEnumerator Capture(string name)
        {
            // The half-second wait lets the scene settle, and WaitForEndOfFrame makes sure the
            // frame is fully rendered before it is read back. The texture is destroyed after
            // encoding so repeated captures do not pile up.
            yield return new WaitForSecondsRealtime(.5f);
            yield return new WaitForEndOfFrame();
            Texture2D shot = ScreenCapture.CaptureScreenshotAsTexture();
            File.WriteAllBytes(Path.Combine(folder, name), shot.EncodeToPNG());
            Destroy(shot);
        }
    }
}
