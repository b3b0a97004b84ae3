/*
 * Runs a capture session when the game is started with -capture-revision185-r2, writing into the
 * folder named by the argument after the flag. First it steps a Soltero pit rescue until every
 * strike has been escorted. It then stops stepping and measures how far the medical carrier
 * transforms drift over 180 idle frames. Finally it lets an AI-driven player car run Monza toward
 * a mid-range lap time, counting off-road and track-edge frames after the first lap. Each phase
 * uses Begin and Place to reset the race and pose the car, and Capture writes the PNGs; the
 * numbers are logged and written to runtime.txt.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace FentaTra
{
    // Uses the same runtime rescue and racing systems.
    public sealed class Revision185R2Capture : MonoBehaviour
    {
        public RacingGame game;
        string folder;
        RaceHUD hud;

        IEnumerator Start()
        {
            string[] args = Environment.GetCommandLineArgs();
            folder = args[Array.IndexOf(args, "-capture-revision185-r2") + 1];
            Directory.CreateDirectory(folder);
            Application.runInBackground = true;
            game.muted = true;
            yield return null;
            while (!SplashScreen.isFinished) yield return null;
            Screen.SetResolution(1600, 900, false);
            yield return new WaitForSecondsRealtime(.3f);
            hud = game.GetComponent<RaceHUD>();

            Begin("soltero");
            // Starts the car 9 past pit box 0 at lateral 34, moving at 12.
            Place(PitLane.BoxDistance(0) + 9, 34, 12);
            RaceCar car = game.Player;
            game.pitCrew.EnsureReady();
            game.pitCrew.PlaceForReview(0, car.position + car.Forward * 2.9f);
            car.previousPosition = car.position - car.Forward * .3f;
            game.pitCrew.SimulateContacts(1f / 60f);
            // Velocity is cleared after the first contact pass, so the car stays put while the
            // crew works.
            car.SetVelocity(Vector3.zero);
            float delivered = -1;
            bool gateCaptured = false;
            for (int frame = 0; frame < 4200; frame++)
            {
                car.Tick(1f / 60f, frame / 60f, -1, false);
                car.Render(1);
                game.raceTime = frame / 60f;
                game.pitCrew.SimulateContacts(1f / 60f);
                MedicalLook();
                yield return null;
                // Frame 120 is two simulated seconds.
                if (frame == 120) yield return Capture("medical-pickup.png");
                if (!gateCaptured && game.pitCrew.EscortedCount > 0)
                {
                    gateCaptured = true;
                    yield return Capture("medical-exit.png");
                }
                // Delivery counts as finished only when at least one strike exists and escorts
                // equal strikes; with strikes at 0, the loop would run all 4200 steps.
                if (game.pitCrew.StrikeCount > 0 && game.pitCrew.EscortedCount == game.pitCrew.StrikeCount)
                {
                    delivered = frame / 60f;
                    break;
                }
            }
            yield return Capture("medical-rest-before.png");
            // Collects each transform named as a front or rear medical carrier, including inactive
            // ones, together with all of its descendants.
            Transform[] medics = game.GetComponentsInChildren<Transform>(true).Where(
                t => t.name == "Medical carrier front" || t.name == "Medical carrier rear")
                .SelectMany(t => t.GetComponentsInChildren<Transform>(true)).ToArray();
            // positions is index-aligned with medics, so position i is the starting point of
            // transform i.
            Vector3[] positions = medics.Select(t => t.position).ToArray();
            float drift = 0;
            // Across 180 plain frames with no stepping, drift keeps the largest distance any of
            // those transforms moves from its snapshot.
            for (int frame = 0; frame < 180; frame++)
            {
                yield return null;
                for (int i = 0; i < medics.Length; i++)
                    drift = Mathf.Max(drift, Vector3.Distance(positions[i], medics[i].position));
            }
            yield return Capture("medical-rest-after.png");
            Debug.Log("REV185_R2_RUNTIME_RESCUE strikes=" + game.pitCrew.StrikeCount +
                " delivered=" + game.pitCrew.EscortedCount + " seconds=" + delivered +
                " idleDrift=" + drift);

            Begin("monza");
            // Places the car at -0.01 with zero speed.
            Place(-.01f, 0, 0);
            car = game.Player;
            car.aiTier = AITier.Professional;
            car.aiPhysics = true;
            // The pace target is the midpoint of the AI config's minimum and maximum for Monza at
            // this tier; for example, 80 and 90 give 85.
            float target = (AIConfig.MinFor("monza", car.aiTier) + AIConfig.MaxFor("monza", car.aiTier)) * .5f;
            car.aiDriver = new AIDriverPace(target, car.aiTier, 1, false);
            car.aiPace = AIConfig.PaceForSeconds(target, 1.03f);
            car.progress.Reset(-.01f, 2);
            int corner = 0;
            for (int i = 1; i < game.track.curvature.Length; i++)
                if (game.track.curvature[i] > game.track.curvature[corner]) corner = i;
            bool normalCaptured = false;
            int grass = 0, edge = 0, samples = 0;
            // Stops after 30000 steps, which is 500 simulated seconds, or when the car reports
            // Done.
            for (int frame = 1; frame < 30000 && !car.Done; frame++)
            {
                // Pace updates and AI decisions run before Tick, so this step's inputs come from
                // the current pace.
                EliteDriving.UpdatePace(game.cars, 1f / 60f);
                car.AI(game.cars, 1f / 60f);
                car.Tick(1f / 60f, frame / 60f, frame / 60d, false);
                car.Render(1);
                // Samples start only after the first lap is complete.
                if (car.progress.laps > 0)
                {
                    samples++;
                    if (car.OffRoad) grass++;
                    // A frame counts as an edge frame when |lateral| comes within 0.7 of the
                    // track's half width.
                    if (Mathf.Abs(car.lateral) > game.track.Definition.HalfWidth - .7f) edge++;
                }
                // The corner shot is taken once, during the second lap, when the car is within 4
                // of the sharpest curvature sample.
                if (!normalCaptured && car.progress.laps == 1 && Mathf.Abs(Circuit.Delta(car.distance,
                    corner * game.track.Step)) < 4)
                {
                    Look(car.position, game.track.Rotation(car.distance), new Vector3(-16, 17, -22));
                    yield return Capture("ai-normal-corner.png");
                    normalCaptured = true;
                }
                // Yielding every 60 steps runs about one simulated second per rendered frame.
                if (frame % 60 == 0) yield return null;
            }
            // lapDurations[1] is the second lap's time.
            Debug.Log("REV185_R2_RUNTIME_PACE target=" + target + " secondLap=" + car.progress.lapDurations[1] +
                " grassFrames=" + grass + " edgeFrames=" + edge + " total=" + samples + " hits=" + car.wallHits);
            File.WriteAllText(Path.Combine(folder, "runtime.txt"),
                "Rescue seconds=" + delivered + "; idle medical drift=" + drift + "\n" +
                "Monza target=" + target + "; second lap=" + car.progress.lapDurations[1] +
                "; grass frames=" + grass + "; edge frames=" + edge + "; hits=" + car.wallHits);
            Application.Quit();
        }

        /// <summary>
        /// Re-enables the game for the return to menu and race setup, then disables it so that only
        /// this script steps the race.
        /// </summary>
        void Begin(string id)
        {
            game.enabled = true;
            game.ReturnToMenu();
            game.SelectTrack(id);
            game.setup.mode = RaceMode.TimeTrial;
            game.setup.teams[0] = 0;
            game.BeginRace();
            game.state = RaceState.Racing;
            game.weather.Reset();
            game.enabled = false;
            game.SetView(0, 0);
            hud.enabled = false;
        }

        /// <summary>
        /// RefreshProjection must run before the pit-lane test, which reads the refreshed distance
        /// and lateral.
        /// </summary>
        void Place(float s, float lane, float speed)
        {
            RaceCar car = game.Player;
            car.position = game.track.Point(s, lane) + Vector3.up * .1f;
            car.RefreshProjection();
            car.inPitLane = PitLane.IsPaved(car.distance, car.lateral);
            car.yaw = game.track.Rotation(s).eulerAngles.y;
            car.SetVelocity(car.Forward * speed);
            car.throttle = car.brake = car.steer = 0;
            car.automatic = false;
            car.progress.Reset(s, 5);
            car.timeline.Reset(s);
            car.SyncPresentation();
            car.Render(1);
        }

        /// <summary>
        /// Fixed view from 10 behind, 6 up and 13 aside, relative to the pit access gate on the
        /// barrier line.
        /// </summary>
        void MedicalLook()
        {
            Look(game.track.Point(PitAccess.Gate(0), PitLane.Barrier), game.track.Rotation(PitAccess.Gate(0)),
                new Vector3(-10, 6, -13));
        }

        /// <summary>
        /// The camera is offset by q from target and aimed 1 above target.
        /// </summary>
        void Look(Vector3 target, Quaternion q, Vector3 offset)
        {
            game.raceCamera.transform.position = target + q * offset;
            game.raceCamera.transform.LookAt(target + Vector3.up);
            game.raceCamera.fieldOfView = 55;
        }

        /// <summary>
        /// Waits for end of frame so the shot holds the finished frame, then destroys the texture
        /// after encoding.
        /// </summary>
        IEnumerator Capture(string name)
        {
            yield return new WaitForEndOfFrame();
            Texture2D t = ScreenCapture.CaptureScreenshotAsTexture();
            File.WriteAllBytes(Path.Combine(folder, name), t.EncodeToPNG());
            UnityEngine.Object.Destroy(t);
        }
    }
}
