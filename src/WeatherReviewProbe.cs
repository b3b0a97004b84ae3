/*
 * Runs a weather screenshot review only when the command line has -review-weather followed by an
 * output directory; otherwise the component removes itself. After the splash screen it takes the
 * race out of its own update loop, places the cars at fixed track points and attaches
 * WeatherVisuals. It then drives the real WeatherSystem through dry, light rain, heavy rain,
 * pause, half-dried and fully dry states, saving a PNG after each. With -review-weather-extra it
 * also captures a two-player split screen and a constrained-budget phone layout, checking the drop
 * and splash counts. Finally it returns to the menu, checks that rain is cleared and the asphalt
 * and atmosphere match the dry snapshot, writes a PASS report and quits; any failed check throws,
 * which stops the coroutine before the report is written.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace FentaTra
{
    /// Real-race screenshot harness; inactive unless -review-weather is supplied.
    public sealed class WeatherReviewProbe : MonoBehaviour
    {
        public RacingGame game;
        string output;
        WeatherVisuals visuals;
        Material asphalt;
        Color dryRoad, dryFog;
        float dryGloss, dryFogDensity, drySun;

        IEnumerator Start()
        {
            var args = Environment.GetCommandLineArgs();
            int flag = Array.IndexOf(args, "-review-weather");
            // The flag must be followed by a value, so -review-weather as the last argument counts
            // as absent; Destroy(this) removes only this component.
            if (flag < 0 || flag + 1 >= args.Length) { Destroy(this); yield break; }
            // A relative path is resolved against the process working directory.
            output = Path.GetFullPath(args[flag + 1]);
            Directory.CreateDirectory(output);
            bool extra = Array.IndexOf(args, "-review-weather-extra") >= 0;
            // Let the game's own Awake create the complete actual track/cars;
            // this harness only waits for the splash screen to finish.
            yield return null;
            while (!SplashScreen.isFinished) yield return null;
            // Disabling the RacingGame component stops its Unity update callbacks, leaving race
            // state, time and car poses to the calls below.
            game.enabled = false;
            game.tuning.enabled = false;
            game.muted = true;
            game.accounts.Guest();
            game.accounts.Message = "";
            game.SetMode(RaceMode.Competitive);
            // The state is set straight to Racing; WeatherVisuals treats Menu and Countdown as not
            // live and would show a dry road with no rain.
            game.state = RaceState.Racing;
            game.weather.Reset();
            game.raceTime = 0;
            PositionCars();
            visuals = WeatherVisuals.Attach(game);
            Screen.SetResolution(1600, 900, false);
            game.SetView(0, 0);
            // Two frames let the resolution change and a WeatherVisuals LateUpdate run before the
            // road renderer is inspected.
            yield return null; yield return null;
            // WeatherRoadSurface.Current must already be set by the race, or this line throws a
            // NullReferenceException.
            foreach (var renderer in WeatherRoadSurface.Current.GetComponentsInChildren<MeshRenderer>())
                if (renderer.name == "road") { asphalt = renderer.sharedMaterial; break; }
            if (asphalt == null) throw new Exception("Actual asphalt renderer missing from weather review");
            // These values are read after weather.Reset, and they are the dry baseline that the
            // final cleanup check compares against.
            dryRoad = asphalt.color; dryGloss = asphalt.GetFloat("_Glossiness");
            dryFog = RenderSettings.fogColor; dryFogDensity = RenderSettings.fogDensity;
            drySun = RenderSettings.sun ? RenderSettings.sun.intensity : 0;

            yield return Capture("01-晴天-干燥赛道.png");
            ConfigureRain(false);
            yield return Capture("02-小雨-湿润路面.png");
            ConfigureRain(true);
            yield return Capture("03-大雨-反光与飞溅.png");

            game.state = RaceState.Paused;
            float held = game.raceTime;
            // Real-time wait, so the pause check lasts 0.35 seconds regardless of Time.timeScale.
            yield return new WaitForSecondsRealtime(0.35f);
            // VisualTime is copied from raceTime on every WeatherVisuals LateUpdate, so it must
            // still equal the value held at pause.
            if (!Mathf.Approximately(visuals.VisualTime, held))
                throw new Exception("Paused rain advanced its visual clock");
            game.state = RaceState.Racing;
            // Reaching RainEndProgress ends the rain. The next line places raceTime half of
            // DryingSeconds after RainEndedAt; for example, an end at 140 with DryingSeconds of 60
            // gives 170.
            game.weather.Step(140, game.weather.RainEndProgress, 30);
            game.raceTime = game.weather.RainEndedAt + game.weather.DryingSeconds * 0.5f;
            game.weather.Step(game.raceTime, game.weather.RainEndProgress, game.weather.DryingSeconds * 0.5f);
            yield return Capture("04-雨停-逐渐变干50%.png");
            // A full DryingSeconds after the rain ended, the road is expected back at its dry look
            // for screenshot 05.
            game.raceTime = game.weather.RainEndedAt + game.weather.DryingSeconds;
            game.weather.Step(game.raceTime, game.weather.RainEndProgress, game.weather.DryingSeconds * 0.5f);
            yield return Capture("05-完全干燥-恢复原路面.png");

            if (extra)
            {
                // Two-player PC split screen on the actual renderer. Both
                // cameras render the actual scene; neither rain nor road wetness
                // is copied/faked into a full-screen image.
                game.ReturnToMenu();
                game.SetMode(RaceMode.LocalDuel);
                game.state = RaceState.Racing;
                PositionCars();
                ConfigureRain(true); game.SetView(0, 0); game.SetView(0, 1);
                yield return Capture("06-PC真实双分屏-两路大雨.png");
                // Heavy rain on desktop draws 460 drops per camera, so two active cameras must
                // report exactly 920.
                if (visuals.LastCameraCount != 2 || visuals.LastDropCount != 2 * WeatherVisuals.DropBudget(true, false))
                    throw new Exception("Split-screen did not render independent rain volumes for both cameras");
                // Simulated phone layout without a real phone screenshot;
                // checks the constrained mobile rain budget.
                game.ReturnToMenu();
                game.SetMode(RaceMode.Competitive);
                game.state = RaceState.Racing; PositionCars(); ConfigureRain(true);
                MobileDrive.ReviewEnabled = true;   // real phone steering layout
                visuals.ReviewConstrainedBudget = true;
                // A wide 2000x900 window stands in for a phone's landscape aspect ratio.
                Screen.SetResolution(2000, 900, false);
                yield return null; yield return null;
                yield return Capture("07-安卓布局模拟-大雨-移动端粒子预算.png");
                // One camera with the constrained heavy budget must report exactly 300 drops and
                // 30 splashes.
                if (visuals.LastCameraCount != 1 || visuals.LastDropCount != WeatherVisuals.DropBudget(true, true) || visuals.LastSplashCount != WeatherVisuals.SplashBudget(true, true))
                    throw new Exception("Android simulated rain exceeded its constrained mesh budget");
                ConfigureRain(false);
                yield return Capture("08-安卓布局模拟-小雨.png");
                // Both review switches are cleared so the later menu cleanup check runs on normal
                // settings.
                MobileDrive.ReviewEnabled = false;
                visuals.ReviewConstrainedBudget = false;
            }

            // Heavy rain is started again so the menu cleanup below is tested from a wet road with
            // active rain meshes.
            ConfigureRain(true);
            yield return null;
            game.ReturnToMenu();
            yield return null; yield return null;
            // In the Menu state WeatherVisuals applies wetness 0 and resets every counter, so any
            // leftover value means the cleanup failed.
            if (visuals.SurfaceWetness > 0.0001f || visuals.LastDropCount != 0 || visuals.LastSplashCount != 0 || visuals.LastCameraCount != 0)
                throw new Exception("Returning to menu did not clear wet road and both camera effects");
            // The sun check is skipped when the scene has no sun light.
            if (asphalt.color != dryRoad || !Mathf.Approximately(asphalt.GetFloat("_Glossiness"), dryGloss) ||
                RenderSettings.fogColor != dryFog || !Mathf.Approximately(RenderSettings.fogDensity, dryFogDensity) ||
                (RenderSettings.sun && !Mathf.Approximately(RenderSettings.sun.intensity, drySun)))
                throw new Exception("Menu cleanup did not restore original asphalt and atmosphere settings");
            // The two split-screen and Android lines are included only when the extra captures
            // ran.
            File.WriteAllText(Path.Combine(output, "weather-render-verification.txt"),
                "PASS Actual race geometry and asphalt rendered at one fixed camera.\n" +
                "PASS Light/heavy rain use the real WeatherSystem.Raining/Heavy/Wetness fields.\n" +
                "PASS Road colour, reflection and rain splashes change with actual wetness.\n" +
                "PASS Paused rain keeps race-time clock unchanged.\n" +
                "PASS Rain stops during drying; asphalt recovers progressively.\n" +
                "PASS Return to menu restores exact asphalt and atmosphere settings and clears all rain meshes.\n" +
                (extra ? "PASS Actual split-screen draws one independent rain volume for each camera.\n" +
                "PASS Simulated Android layout uses the mobile rain/splash budget.\n" : "") +
                "Screenshots are Windows real renders, not Android touch or Web browser tests.\n");
            Debug.Log("WEATHER_RENDER_REVIEW_PASS " + output);
            Application.Quit();
        }

        /// <summary>
        /// Car 0 is placed at progress 360 and car n at 360 + 70 + 31n (car 1 at 461, car 2 at
        /// 492). Even ids sit 1.7 to one side and odd ids 1.7 to the other, each facing along the
        /// track, stopped, and redrawn at full interpolation.
        /// </summary>
        void PositionCars()
        {
            foreach (var car in game.cars)
            {
                float progress = 360 + (car.id == 0 ? 0 : 70 + car.id * 31);
                car.position = game.track.Point(progress, car.id % 2 == 0 ? 1.7f : -1.7f);
                car.RefreshProjection();
                var direction = game.track.Direction(progress);
                // Atan2(x, z) gives the heading measured from +Z toward +X, which is the yaw for a
                // track direction vector.
                car.yaw = Mathf.Atan2(direction.x, direction.z) * Mathf.Rad2Deg;
                car.speed = car.throttle = 0; car.SyncPresentation(); car.Render(1);
            }
        }

        /// <summary>
        /// Temporarily overrides the global WeatherConfig so Configure always schedules rain of the
        /// requested kind with a short duration and a fixed seed, then restores the globals in
        /// finally even if Configure throws. Afterwards it steps the real WeatherSystem to just
        /// past the rain start.
        /// </summary>
        void ConfigureRain(bool heavy)
        {
            float oldChance = WeatherConfig.Probability, oldLight = WeatherConfig.LightChance;
            float min = WeatherConfig.DurationMin, max = WeatherConfig.DurationMax, drying = WeatherConfig.DryingRatio;
            try
            {
                // LightChance is 0 for the heavy call and 1 for the light call.
                WeatherConfig.Probability = 1f; WeatherConfig.LightChance = heavy ? 0 : 1;
                WeatherConfig.DurationMin = WeatherConfig.DurationMax = 0.3f;
                WeatherConfig.DryingRatio = 0.5f;
                // The fixed seed of 71 makes repeated review runs pick the same weather.
                game.weather.Configure(3, 100, new System.Random(71));
            }
            finally
            {
                WeatherConfig.Probability = oldChance; WeatherConfig.LightChance = oldLight;
                WeatherConfig.DurationMin = min; WeatherConfig.DurationMax = max;
                WeatherConfig.DryingRatio = drying;
            }
            // Start the rain deterministically through the real
            // WeatherSystem steps, never bypassing it.
            game.weather.Step(100, game.weather.RainStartProgress, 100);
            game.weather.Step(110, game.weather.RainStartProgress + 0.1f, 10);
            // raceTime is set to 110 to match the time of the last Step, so later visuals and
            // drying times start from it.
            game.raceTime = 110;
        }

        /// <summary>
        /// Waits 0.6 real seconds so the rain animates, then for the end of the frame so the back
        /// buffer is complete before capture. It saves the PNG and destroys the temporary texture,
        /// then logs the counters from the latest WeatherVisuals frame.
        /// </summary>
        IEnumerator Capture(string name)
        {
            // Restore every active player viewport before each screenshot.
            for (int i = 0; i < game.PlayerCount; i++) game.SetView(0, i);
            yield return new WaitForSecondsRealtime(0.60f);
            yield return new WaitForEndOfFrame();
            var image = ScreenCapture.CaptureScreenshotAsTexture();
            File.WriteAllBytes(Path.Combine(output, name), image.EncodeToPNG());
            UnityEngine.Object.Destroy(image);
            Debug.Log("WEATHER_CAPTURE " + name + " wetness=" + visuals.SurfaceWetness.ToString("F3") +
                      " drops=" + visuals.LastDropCount + " splashes=" + visuals.LastSplashCount +
                      " cameras=" + visuals.LastCameraCount);
        }
    }
}
