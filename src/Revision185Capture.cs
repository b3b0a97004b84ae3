/*
 * Runs a capture session when the game is started with -capture-revision185, writing into the
 * folder named by the argument after the flag. It stages three scenarios, each set up by Begin and
 * Place and filmed from a fixed camera through Look. First comes a sharpest-corner overhead shot
 * for three tracks, plus optional renderer-toggle debug shots. Next is an AI car driving at a cube
 * added to Monza's solids. Last is a Soltero pit crew rescue that is stepped until the first
 * escort. Outcomes are logged and written to runtime.txt without a pass or fail check.
 */
using System;
using System.Collections;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;

namespace FentaTra
{
    // It does not create a second simulation or medical model.
    public sealed class Revision185Capture : MonoBehaviour
    {
        public RacingGame game;
        string folder;
        RaceHUD hud;

        IEnumerator Start()
        {
            string[] args = Environment.GetCommandLineArgs();
            folder = args[Array.IndexOf(args, "-capture-revision185") + 1];
            Directory.CreateDirectory(folder);
            Application.runInBackground = true;
            game.muted = true;
            yield return null;
            while (!SplashScreen.isFinished) yield return null;
            Screen.SetResolution(1600, 900, false);
            yield return new WaitForSecondsRealtime(0.4f);
            hud = game.GetComponent<RaceHUD>();

            foreach (string id in new[] { "monza", "spa", "interlagos" })
            {
                Begin(id);
                int corner = 0;
                // Finds the curvature sample with the largest value, keeping the first on ties
                // because the test is strict. Multiplying the index by Step turns it into a track
                // distance.
                for (int i = 1; i < game.track.curvature.Length; i++)
                    if (game.track.curvature[i] > game.track.curvature[corner]) corner = i;
                Place(corner * game.track.Step, 0, 0);
                Look(game.Player.position, game.track.Rotation(game.Player.distance), new Vector3(-24, 60, -30));
                yield return Capture(id + "-corner.png");
                // These debug shots are taken only when -capture-debug-ground is also on the
                // command line.
                if (id == "interlagos" && Array.IndexOf(args, "-capture-debug-ground") >= 0)
                {
                    // The renderer list is gathered once and reused for both hiding and restoring.
                    MeshRenderer[] rs = UnityEngine.Object.FindObjectsByType<MeshRenderer>(FindObjectsSortMode.None);
                    foreach (MeshRenderer r in rs)
                        if (r.name.StartsWith("Terrain_")) r.enabled = false;
                    yield return Capture("debug-without-imported-ground.png");
                    foreach (MeshRenderer r in rs)
                        if (r.name.StartsWith("Terrain_")) r.enabled = true;
                    // Each group is re-enabled right after its capture, so the next shot and later
                    // tracks render with every renderer back on.
                    foreach (MeshRenderer r in rs)
                        if (r.sharedMaterial && r.sharedMaterial.name == "Cut grass") r.enabled = false;
                    yield return Capture("debug-without-grass-ribbons.png");
                    foreach (MeshRenderer r in rs)
                        if (r.sharedMaterial && r.sharedMaterial.name == "Cut grass") r.enabled = true;
                }
            }

            Begin("monza");
            // The car starts at distance 80 at speed 32, 72 ahead of it is the obstruction at 152.
            Place(80, 0, 32);
            RaceCar car = game.Player;
            // These AI fields configure the player car for car.AI, which is called every step
            // below.
            car.aiTier = AITier.Professional;
            car.aiPhysics = true;
            car.aiPace = 0.82f;
            GameObject obstruction = GameObject.CreatePrimitive(PrimitiveType.Cube);
            obstruction.name = "Review solid track obstruction";
            // The cube sits 1 up at distance 152 and follows the track rotation there, so it lies
            // square across the centre line.
            obstruction.transform.SetPositionAndRotation(game.track.Point(152, 0) + Vector3.up, game.track.Rotation(152));
            obstruction.transform.localScale = new Vector3(3, 2, 3);
            obstruction.GetComponent<Renderer>().material.color = new Color(0.9f, 0.25f, 0.02f);
            // Copies the cube's pose and scale into game.track.solids, so the track's own solid
            // set includes the obstruction as well as the rendered cube.
            game.track.solids.AddBox(obstruction.transform.position, obstruction.transform.localScale,
                obstruction.transform.rotation);
            for (int frame = 0; frame < 540; frame++)
            {
                // AI runs before Tick, so the inputs chosen in this step are applied in the same
                // step.
                car.AI(game.cars, 1f / 60f);
                car.Tick(1f / 60f, frame / 60f, -1, false);
                car.Render(1);
                Look(game.track.Point(143, 0), game.track.Rotation(143), new Vector3(-19, 27, -30));
                // Frame 130 is about 2.17 s into the run and frame 260 about 4.33 s.
                if (frame == 130) yield return Capture("ai-avoiding-obstacle.png");
                if (frame == 260) yield return Capture("ai-passed-obstacle.png");
                // Yielding only on every third step runs about three simulation steps per rendered
                // frame; the captures still wait for their own end of frame.
                if (frame % 3 == 0) yield return null;
            }
            UnityEngine.Object.Destroy(obstruction);
            // Wall hits are only logged here; nothing in this method checks them.
            Debug.Log("REV185_RUNTIME_AI hits=" + car.wallHits + " s=" + car.distance);

            Begin("soltero");
            Place(PitLane.BoxDistance(0), PitLane.BoxLateral, 12);
            car = game.Player;
            game.pitCrew.EnsureReady();
            game.pitCrew.PlaceForReview(0, car.position + car.Forward * 2.9f);
            car.previousPosition = car.position - car.Forward * 0.3f;
            Look(game.track.Point(PitAccess.Gate(0), PitLane.Barrier), game.track.Rotation(PitAccess.Gate(0)),
                new Vector3(-15, 10, -21));
            // This shot is taken before the first contact pass, so it shows the scene before any
            // strike.
            yield return Capture("marshal-before-contact.png");
            game.pitCrew.SimulateContacts(1f / 60f);
            bool gate = false, carrying = false;
            float delivered = -1;
            // Up to 4200 steps of 1/60 s, which is 70 simulated seconds.
            for (int frame = 0; frame < 4200; frame++)
            {
                car.Tick(1f / 60f, frame / 60f, -1, false);
                car.Render(1);
                game.raceTime = frame / 60f;
                game.pitCrew.SimulateContacts(1f / 60f);
                // Crew member 0's track projection is what the gate test below uses.
                Vector3 p = game.pitCrew.MemberPosition(0);
                TrackProjection projection = game.track.Project(p, -1, 60);
                Look(game.track.Point(PitAccess.Gate(0), PitLane.Barrier), game.track.Rotation(PitAccess.Gate(0)),
                    new Vector3(-15, 10, -21));
                yield return null;
                if (frame == 90) yield return Capture("marshal-walking-and-flag.png");
                // carrying latches on the first frame with a stretcher, and that frame is captured
                // once.
                if (!carrying && game.pitCrew.StretcherCount > 0) { carrying = true; yield return Capture("stretcher-approaching-exit.png"); }
                // The gate is counted only after carrying starts and member 0's lateral passes
                // Barrier - 0.7.
                if (!gate && carrying && projection.lateral > PitLane.Barrier - .7f) { gate = true; yield return Capture("stretcher-through-gate.png"); }
                // The first escort records its time in seconds, for example frame 420 gives 7.0,
                // then ends the loop.
                if (game.pitCrew.EscortedCount > 0) { delivered = frame / 60f; yield return Capture("stretcher-inside-clinic.png"); break; }
            }
            File.WriteAllText(Path.Combine(folder, "runtime.txt"),
                "AI hits checked in log\nRescue carrying=" + carrying + " gate=" + gate + " deliveredSeconds=" + delivered);
            Debug.Log("REV185_RUNTIME_RESCUE carrying=" + carrying + " gate=" + gate + " delivered=" + delivered);
            Application.Quit();
        }

        /// <summary>
        /// The component is enabled for the return to menu and race setup, then disabled again so
        /// that only this script steps the race. Each call leaves a fresh time-trial race on the
        /// chosen track with the HUD hidden.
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
        /// Poses the player car at distance s and lateral lane, 0.1 above the surface, at the given
        /// forward speed. RefreshProjection fills in distance and lateral before the pit-lane test
        /// reads them.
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
        /// Places the camera at the offset rotated by q from target and aims it 1 above target,
        /// with a field of view of 55.
        /// </summary>
        void Look(Vector3 target, Quaternion q, Vector3 offset)
        {
            game.raceCamera.transform.position = target + q * offset;
            game.raceCamera.transform.LookAt(target + Vector3.up);
            game.raceCamera.fieldOfView = 55;
        }

        /// <summary>
        /// Waits for end of frame so the shot holds the finished frame, writes the PNG, then
        /// destroys the texture.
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
