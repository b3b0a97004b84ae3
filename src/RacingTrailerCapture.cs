/*
 * Records a scripted promotional clip and checks barrier-contact audio at runtime, both controlled
 * by command-line flags. RacingTrailerCapture runs eight fixed shots at 30 frames per second.
 * Before each shot, Setup places the cars. On each frame, Controls and two physics ticks run, then
 * CameraPose, then an explicit render into a render texture saved as JPEG, while telemetry, an
 * event log and a mix are written to the output folder. RailAudioRuntimeProbe drives a car into
 * the barrier and checks the PCM captured by RailAudioRecorder, writing PASS/FAIL lines.
 * RailContour precomputes a per-sample barrier distance for each track side.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;

namespace FentaTra
{
    /// <summary>
    /// Keeps state across frames of one coroutine. The game component is disabled during shots, so
    /// cars only move when this class ticks them.
    /// </summary>
    public sealed class RacingTrailerCapture : MonoBehaviour
    {
        public RacingGame game;
        private string folder;
        /// <summary>
        /// In probe mode, frames render at 960x540, and a frame is written only every 15th frame
        /// and on each shot's last frame.
        /// </summary>
        private bool probe;
        /// <summary>
        /// When set, only shot 1 is simulated, but skipped shots still add their lengths to frame,
        /// so file names and timestamps match a full capture.
        /// </summary>
        private bool overtakeOnly;
        private RenderTexture target;
        private Texture2D pixels;
        /// <summary>
        /// Global frame index across all shots; its time in seconds is frame / 30.
        /// </summary>
        private int frame;
        /// <summary>
        /// Simulated time mirrored into game.raceTime; Begin resets it to 0, and shots 6 and 7 do
        /// not call Begin, so it keeps counting from shot 5.
        /// </summary>
        private float clock;
        /// <summary>
        /// Simulated seconds spent in the pit Selecting phase during shot 6; set to -100 after
        /// confirming so the request is sent only once, and reset to 0 by Setup.
        /// </summary>
        private float selecting;
        /// <summary>
        /// Barrier point and track rotation at s = 180, stored by Setup so the shot 5 camera stays
        /// fixed relative to the wall rather than to the moving car.
        /// </summary>
        private Vector3 crashAnchor;
        private Quaternion crashHeading;
        /// <summary>
        /// One row per captured frame after this header; the whole file is rewritten after each
        /// shot.
        /// </summary>
        private readonly List<string> rows = new List<string> { "frame,shot,time,speed_kph,distance,lateral,contacts,rail_hits,damage,pit_phase,tyre_changes,repairs,opponent_gap" };
        private readonly List<string> events = new List<string>();
        /// <summary>
        /// Frames per shot, index-matched with labels; 105 frames is 3.5 s, and the eight lengths
        /// total 900 frames, which is 30 s.
        /// </summary>
        private readonly int[] lengths = { 105, 120, 90, 105, 90, 90, 195, 105 };
        private readonly string[] labels = { "spa-pack", "monza-pass", "silverstone-cockpit", "monza-contact", "soltero-scrape", "soltero-wall", "pit-service", "return-to-race" };
        private TrailerAudio mix;

        private void Note(string s)
        {
            // Rewrites the whole events.txt on every note, so the file on disk holds every event
            // logged so far even if the run stops early.
            events.Add(s); Debug.Log("TRAILER " + s); File.WriteAllLines(Path.Combine(folder, "events.txt"), events);
        }

        private IEnumerator Start()
        {
            // The output folder is the argument that follows -capture-promo.
            string[] args = Environment.GetCommandLineArgs(); folder = args[Array.IndexOf(args, "-capture-promo") + 1];
            probe = Array.IndexOf(args, "-promo-probe") >= 0;
            overtakeOnly = Array.IndexOf(args, "-promo-overtake") >= 0;
            Directory.CreateDirectory(folder); Directory.CreateDirectory(Path.Combine(folder, "frames"));
            Application.runInBackground = true; game.muted = true;
            yield return null; while (!SplashScreen.isFinished) yield return null;
            // captureDeltaTime pins Time.deltaTime to 1/30 s whatever the real frame time, so slow
            // JPEG encoding does not change timing; vsync off and an unlimited frame rate let
            // frames run as fast as possible.
            QualitySettings.vSyncCount = 0; Time.captureDeltaTime = 1f / 30f; Application.targetFrameRate = -1;
            Screen.SetResolution(960, 540, false);
            game.GetComponent<RaceHUD>().enabled = false; game.crashSound.enabled = false;
            int w = probe ? 960 : 1920, h = probe ? 540 : 1080;
            // Multisampled color plus 24-bit depth target; Begin assigns it as the race camera's
            // targetTexture, so the camera never draws straight to the screen.
            target = new RenderTexture(w, h, 24, RenderTextureFormat.ARGB32) { antiAliasing = 4 }; target.Create();
            pixels = new Texture2D(w, h, TextureFormat.RGB24, false);
            mix = new TrailerAudio();
            for (int shot = 0; shot < lengths.Length; shot++)
            {
                if (overtakeOnly && shot != 1) { frame += lengths[shot]; continue; }
                Setup(shot);
                // Lets one frame pass after Setup before the shot's first simulated frame.
                yield return null;
                Note("SHOT " + labels[shot] + " starts=" + (frame / 30f));
                for (int local = 0; local < lengths[shot]; local++)
                {
                    float t = local / 30f;
                    // Shots 3 and 5 run in slow motion: each 1/30 s output frame advances two
                    // ticks of displayDelta / 60, which is 1/30 s normally and 1/60 s (half speed)
                    // here.
                    float displayDelta = shot == 3 || shot == 5 ? .5f : 1f;
                    float step = displayDelta / 60f;
                    for (int tick = 0; tick < 2; tick++)
                    {
                        // Inputs are set before each tick, using shot time t, which stays fixed
                        // for both ticks of a frame.
                        Controls(shot, t, step); clock += step; game.raceTime = clock;
                        // Each car integrates and renders, then pairwise collisions, pit crew
                        // contacts and barrier motion resolve; the second Render shows the
                        // positions after collision.
                        foreach (RaceCar car in game.cars) { car.Tick(step, clock, clock, false); car.Render(1f); }
                        RaceCar.Collide(game.cars, clock);
                        game.pitCrew.SimulateContacts(step);
                        game.track.barriers.Step(step);
                        foreach (RaceCar car in game.cars) car.Render(1f);
                        // Drains every queued impact event into the trailer mix and the event log;
                        // Take returns false once the queue is empty.
                        foreach (RaceCar car in game.cars)
                            while (car.collisions.Take(out ImpactSoundEvent ev)) { mix.Impact(ev, car.position); Note("CONTACT frame=" + frame + " car=" + car.id + " relativeKph=" + ev.relativeKph.ToString("F2") + " grade=" + ev.grade); }
                    }
                    // The camera is posed after both ticks, so it frames the car's final render
                    // position for this frame.
                    CameraPose(shot, t);
                    // Called once per output frame with displayDelta, so slow-motion shots pass
                    // 0.5.
                    mix.Frame(game, game.raceCamera, shot == 2, displayDelta);
                    RaceCar player = game.Player;
                    // Speed is stored in m/s and scaled by 3.6, so 20 m/s is logged as 72 kph; the
                    // gap is Circuit.Delta to cars[1], or 0 when the player races alone.
                    rows.Add(frame + "," + labels[shot] + "," + (frame / 30f) + "," + (player.speed * 3.6f) + "," + player.distance + "," + player.lateral + "," + player.collisions.Count + "," + player.wallHits + "," + player.damage.Grade + "," + player.pit.Phase + "," + player.pit.TyreChanges + "," + player.pit.Repairs + "," + (game.cars.Count > 1 ? Circuit.Delta(player.distance, game.cars[1].distance) : 0f));
                    yield return new WaitForEndOfFrame();
                    // Probe example: for a 105-frame shot, locals 0, 15, …, 90 and 104 are
                    // written, which is 8 images.
                    if (!probe || local % 15 == 0 || local == lengths[shot] - 1)
                    {
                        // Renders explicitly after the frame ends; the Blit into a
                        // non-multisampled temporary resolves the 4x MSAA so ReadPixels can copy
                        // it, and the temporary is released every frame.
                        game.raceCamera.Render();
                        RenderTexture resolved = RenderTexture.GetTemporary(target.width, target.height, 0, RenderTextureFormat.ARGB32);
                        Graphics.Blit(target, resolved);
                        RenderTexture.active = resolved;
                        pixels.ReadPixels(new Rect(0, 0, target.width, target.height), 0, 0); pixels.Apply(false);
                        RenderTexture.active = null; RenderTexture.ReleaseTemporary(resolved);
                        // File names carry the global frame number padded to five digits, for
                        // example frame_00042.jpg, at JPEG quality 96.
                        File.WriteAllBytes(Path.Combine(folder, "frames/frame_" + frame.ToString("D5") + ".jpg"), pixels.EncodeToJPG(96));
                    }
                    // Advances even when no image was written, so telemetry times and later file
                    // names keep the 30 fps timeline.
                    frame++;
                }
                Note("END " + labels[shot] + " contacts=" + game.Player.collisions.Count + " railHits=" + game.Player.wallHits + " damage=" + game.Player.damage.Grade + " tyreChanges=" + game.Player.pit.TyreChanges + " repairs=" + game.Player.pit.Repairs);
                File.WriteAllLines(Path.Combine(folder, "telemetry.csv"), rows);
            }
            mix.Save(Path.Combine(folder, "game-audio.wav"));
            // With overtakeOnly, frame also counts skipped shots, so the summary reports shot 1's
            // length: 120 frames, which is 4 s.
            Note("COMPLETE frames=" + (overtakeOnly ? 120 : frame) + " seconds=" + (overtakeOnly ? 4f : frame / 30f));
            // Setting captureDeltaTime to 0 puts time back on real time before quitting.
            Time.captureDeltaTime = 0f; Application.Quit();
        }

        /// <summary>
        /// Resets to the menu and starts a fresh race on track id with count cars: Competitive when
        /// count &gt; 1, else TimeTrial, with the player on team 0 and soft tyres. It then disables
        /// the game component, strips all AI and automatic control, hides and removes cars from the
        /// end of the list so cars[0..count-1] remain, and points the race camera at the capture
        /// texture.
        /// </summary>
        private void Begin(string id, int count)
        {
            game.enabled = true;
            game.ReturnToMenu();
            game.SelectTrack(id); game.setup.mode = count > 1 ? RaceMode.Competitive : RaceMode.TimeTrial; game.setup.teams[0] = 0; game.setup.tyres[0] = TyreKind.Soft; game.BeginRace(); game.state = RaceState.Racing;
            game.weather.Reset();
            game.enabled = false; clock = 0;
            foreach (RaceCar c in game.cars) { c.aiDriver = null; c.aiTier = AITier.None; c.aiPhysics = false; c.automatic = false; c.aiPit.Disable(); }
            while (game.cars.Count > count) { game.cars[game.cars.Count - 1].model.gameObject.SetActive(false); game.cars.RemoveAt(game.cars.Count - 1); }
            game.SetView(0, 0); game.raceCamera.targetTexture = target; game.raceCamera.aspect = 16f / 9f; game.raceCamera.rect = new Rect(0, 0, 1, 1); game.raceCamera.nearClipPlane = .1f; game.raceCamera.farClipPlane = 2800f;
            game.crashSound.enabled = false; game.pitCrew.EnsureReady();
        }

        /// <summary>
        /// Puts a car at track distance s and lane offset, 0.1 m above the surface. Index, distance
        /// and lateral come from projecting that point rather than from s directly. Yaw follows the
        /// track and velocity points along the car's forward axis. Inputs, pit-lane flag, progress
        /// and timeline are reset, and the car is rendered so the first frame shows the new pose.
        /// </summary>
        private void Place(RaceCar c, float s, float lane, float speed)
        {
            c.position = game.track.Point(s, lane) + Vector3.up * .1f;
            var projection = game.track.Project(c.position); c.index = projection.index; c.distance = projection.distance; c.lateral = projection.lateral;
            c.yaw = game.track.Rotation(s).eulerAngles.y; c.SetVelocity(c.Forward * speed);
            c.throttle = c.brake = c.steer = 0;
            c.inPitLane = PitLane.IsPaved(c.distance, c.lateral);
            c.progress.Reset(s, 8); c.timeline.Reset(s);
            c.SyncPresentation();
            c.Render(1);
        }

        private void Setup(int shot)
        {
            selecting = 0;
            // Integer division puts cars in pairs on one row: i = 0 and 1 at 1200 m, 2 and 3 at
            // 1188 m, down to 1164 m; even i at lane -2, odd at +2, with speeds cycling 47, 48, 49
            // m/s.
            if (shot == 0) { Begin("spa", 8); for (int i = 0; i < 8; i++) Place(game.cars[i], 1200 - i / 2 * 12, i % 2 == 0 ? -2 : 2, 47 + i % 3); }
            // The player starts 21 m behind car 1 on the other side at 57 m/s against 45 m/s, so
            // it closes in during the shot.
            if (shot == 1) { Begin("monza", 3); Place(game.Player, 80, -1.8f, 57); Place(game.cars[1], 101, 1.8f, 45); Place(game.cars[2], 220, 2, 48); }
            if (shot == 2) { Begin("silverstone", 3); Place(game.Player, 85, -1.9f, 62); Place(game.cars[1], 99, 1.9f, 47); Place(game.cars[2], 190, 2, 50); game.SetView(1, 0); }
            // The player starts 9 m behind car 1 with lanes only 1.4 m apart, closing at 22 m/s.
            if (shot == 3) { Begin("monza", 2); Place(game.Player, 95, -.7f, 65); Place(game.cars[1], 104, .7f, 43); }
            if (shot == 4)
            {
                Begin("soltero", 1); RaceCar c = game.Player; float s = 180f;
                Quaternion q = game.track.Rotation(s); float side = -1f;
                // Barrier distance on side -1 at s = 180; the car is placed 2.2 m inside it with
                // zero speed, then given a track-frame velocity of 49 forward and 8 sideways.
                float edge = game.track.barriers.Edge(s, (int)side);
                Place(c, s, -edge + 2.2f, 0f);
                c.SetVelocity(q * new Vector3(-8f, 0f, 49f)); crashHeading = q;
            }
            if (shot == 5)
            {
                // Same spot on the same track as shot 4, but the car starts at lane -7 moving
                // mostly sideways (58 sideways, 8 forward in the track frame), with yaw turned to
                // face that velocity.
                Begin("soltero", 1); RaceCar c = game.Player; float s = 180f; Quaternion q = game.track.Rotation(s); float side = -1; Place(c, s, -7f, 0); Vector3 v = q * new Vector3(-58f, 0, 8f); c.yaw = Quaternion.LookRotation(v).eulerAngles.y; c.SetVelocity(v); c.SyncPresentation(); c.Render(1); crashAnchor = game.track.Point(s, side * game.track.barriers.Edge(s, (int)side)); crashHeading = q;
            }
            if (shot == 6)
            {
                // Shot 6 does not call Begin, so it keeps the single car and damage from shot 5;
                // the note records that carried-over damage before placing the car 8 m before box
                // 0 at 7 m/s.
                Note("REPAIR_CONTINUITY damage=" + game.Player.damage.Grade + " revision=" + game.Player.damage.Revision); Place(game.Player, PitLane.BoxDistance(0) - 8f, PitLane.BoxLateral, 7f); game.Player.inPitLane = true;
                game.Player.pit.Leave(); game.SetView(0, 0);
            }
            if (shot == 7)
            {
                Note("SERVICE_COMPLETE tyreChanges=" + game.Player.pit.TyreChanges + " repairs=" + game.Player.pit.Repairs + " damage=" + game.Player.damage.Grade);
                int guard = 0;
                // Drives the player off screen before shot 7, ticking only the player at 1/60 s
                // for up to 6000 ticks (100 s simulated) until it is 70 m past the pit exit. The
                // && short-circuits, so guard equals the number of ticks run when the distance is
                // reached.
                while (PitLane.Signed(game.Player.distance) < PitLane.Exit + 70f && guard++ < 6000)
                {
                    RaceCar player = game.Player;
                    // Pit driving is used until 8 m past the exit, then lane 0 at 52 m/s.
                    if (PitLane.Signed(player.distance) < PitLane.Exit + 8f) PitDriving.Drive(player, true, game.cars);
                    else LaneDrive(player, 0f, 52f);
                    clock += 1f / 60f; game.raceTime = clock;
                    player.Tick(1f / 60f, clock, clock, false);
                    player.Render(1f);
                    game.track.barriers.Step(1f / 60f);
                }
                // Drops contacts queued during this warm-up so the shot's per-tick drain does not
                // log them.
                game.Player.collisions.ClearPending();
                Note("PIT_EXIT physicalTicks=" + guard + " distance=" + PitLane.Signed(game.Player.distance) + " railHits=" + game.Player.wallHits);
            }
        }

        /// <summary>
        /// Steers toward a point on the given lane ahead of the car. Look-ahead is 6 + 0.25·speed,
        /// clamped to 9–29 m, so 40 m/s gives 16 m. The target is converted into the car's yaw
        /// frame, turned into a heading angle, and scaled by SteeringLimit into a steer value
        /// within -1..1.
        /// </summary>
        private void LaneDrive(RaceCar car, float lane, float targetSpeed)
        {
            float look = Mathf.Clamp(6 + car.speed * .25f, 9, 29); Vector3 local = Quaternion.Inverse(Quaternion.Euler(0, car.yaw, 0)) * (game.track.Point(car.distance + look, lane) - car.position);
            float heading = Mathf.Atan2(7 * local.x, Mathf.Max(8, local.x * local.x + local.z * local.z)) * Mathf.Rad2Deg; car.steer = Mathf.Clamp(heading / car.SteeringLimit, -1, 1);
            // Brakes in proportion to overspeed once speed passes the target by 0.12 m/s: 1 m/s
            // over gives 0.65, and 2 m/s over clamps to 1.
            car.brake = car.speed > targetSpeed + .12f ? Mathf.Clamp01((car.speed - targetSpeed) * .65f) : 0;
            // Full throttle only when not braking and below target + 0.1; between +0.1 and +0.12
            // the car coasts with neither pedal.
            car.throttle = car.brake == 0 && car.speed < targetSpeed + .1f ? 1 : 0; car.reverseHeld = false;
        }

        private void Controls(int shot, float t, float dt)
        {
            RaceCar c = game.Player;
            // Every car holds lane -2 or +2 by id parity, at 90% of EliteDriving.BotTarget capped
            // at 56 m/s.
            if (shot == 0) foreach (RaceCar car in game.cars) LaneDrive(car, car.id % 2 == 0 ? -2 : 2, Mathf.Min(56, EliteDriving.BotTarget(game.track, car.distance) * .9f));
            if (shot == 1 || shot == 2) { LaneDrive(c, shot == 1 ? -1.8f : -1.9f, 70f); LaneDrive(game.cars[1], 1.9f, 45); LaneDrive(game.cars[2], 0, 49); }
            // t is time into the shot: the player swings to lane -2.4 after 0.8 s and car 1 to 2.4
            // after 1.3 s.
            if (shot == 3) { LaneDrive(c, t < .8f ? .1f : -2.4f, 54); LaneDrive(game.cars[1], t < 1.3f ? 1.1f : 2.4f, 44); }
            // No inputs in the crash shots, so the motion comes only from the velocity set in
            // Setup.
            if (shot == 4) { c.throttle = 0; c.brake = 0; c.steer = 0; } if (shot == 5) { c.throttle = 0; c.brake = 0; c.steer = 0; }
            if (shot == 6)
            {
                PitDriving.Drive(c, c.pit.Completed > 0, game.cars);
                // selecting grows by the tick step, so the service is confirmed after 1.6
                // simulated seconds in Selecting, asking for hard tyres and repair when the damage
                // is repairable.
                if (c.pit.Phase == PitPhase.Selecting) { selecting += dt; if (selecting > 1.6f) { bool sent = game.ConfirmPitService(0, TyreKind.Hard, true, c.damage.Repairable); Note("SERVICE_START frame=" + frame + " accepted=" + sent + " duration=" + c.pit.Duration); selecting = -100; } }
            }
            if (shot == 7) LaneDrive(c, 0, Mathf.Min(66f, game.track.TargetSpeed(c.distance)));
        }

        /// <summary>
        /// Offsets are rotated by q, the track rotation at the player's distance, so they stay in
        /// the track's frame along curves. By default the camera looks 0.7 m above the car, and
        /// layers 10 and 11 are removed from the culling mask in every shot.
        /// </summary>
        private void CameraPose(int shot, float t)
        {
            RaceCar c = game.Player; Quaternion q = game.track.Rotation(c.distance); Vector3 anchor = c.renderPosition; Vector3 target = anchor + Vector3.up * .7f; Vector3 pos = anchor; float fov = 52;
            // Dolly from (19,19,-38) to (13,8,-22) over 3.5 s, which is shot 0's 105 frames.
            if (shot == 0) { pos = anchor + q * Vector3.Lerp(new Vector3(19, 19, -38), new Vector3(13, 8, -22), t / 3.5f); target = anchor + q * new Vector3(0, .6f, -10); fov = 57; }
            // Frames a point ahead of the player by half the gap to car 1, clamped to -5..8 m, so
            // both cars stay in view during the pass.
            if (shot == 1) { float d = Circuit.Delta(c.distance, game.cars[1].distance); Vector3 mid = c.renderPosition + q * Vector3.forward * Mathf.Clamp(d * .5f, -5, 8); pos = mid + q * new Vector3(-13, 4.4f, -8); target = mid + Vector3.up * .7f; fov = 61; }
            if (shot == 2)
            {
                // Cockpit eye in the car's own frame, pitched by 4°. The early return skips the
                // generic assignment below, so the 0.045 near plane and cockpit mask last only
                // until the next non-cockpit pose.
                game.raceCamera.transform.SetPositionAndRotation(c.renderPosition + c.renderRotation * StableCameraRig.CockpitEye, c.renderRotation * Quaternion.Euler(4f, 0f, 0f)); game.raceCamera.fieldOfView = 74; game.raceCamera.nearClipPlane = .045f; game.raceCamera.cullingMask = PitGuidance.CameraMask(0, true) & ~((1 << 10) | (1 << 11)); return;
            }
            if (shot == 3) { Vector3 mid = (c.renderPosition + game.cars[1].renderPosition) * .5f; pos = mid + q * new Vector3(-9, 3.8f, 9); target = mid + Vector3.up * .65f; fov = 53; }
            if (shot == 4) { pos = anchor + q * new Vector3(9, 3.5f, -8); target = anchor + q * new Vector3(-.8f, .8f, 1.7f); fov = 50; }
            // Position comes from the stored barrier anchor, not the car, and interpolates over 3
            // s, the length of shot 5's 90 frames.
            if (shot == 5) { pos = crashAnchor + crashHeading * Vector3.Lerp(new Vector3(12, 5, 10), new Vector3(8, 3.2f, 6), t / 3f); target = c.renderPosition + Vector3.up * .7f; fov = 51; }
            // k runs over 6.5 s, the 195 frames of the pit shot, and is clamped so the pose holds
            // at the end.
            if (shot == 6) { float k = Mathf.Clamp01(t / 6.5f); pos = anchor + q * Vector3.Lerp(new Vector3(-8, 4, 7), new Vector3(-6, 2.8f, -5), k); target = anchor + Vector3.up * .65f; fov = 51; }
            if (shot == 7) { pos = anchor + q * Vector3.Lerp(new Vector3(-7, 3.6f, -8), new Vector3(-11, 6, -16), t / 3.5f); target = anchor + q * new Vector3(0, .7f, 5); fov = 54; }
            game.raceCamera.transform.position = pos; game.raceCamera.transform.LookAt(target); game.raceCamera.fieldOfView = fov; game.raceCamera.nearClipPlane = .1f; game.raceCamera.cullingMask = PitGuidance.CameraMask(0, false) & ~((1 << 10) | (1 << 11));
        }

        /// <summary>
        /// The camera renders only into the texture, so it is drawn into the window scaled to fit.
        /// </summary>
        private void OnGUI() { if (target != null) GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), target, ScaleMode.ScaleToFit, false); }
    }

    /// <summary>
    /// Runs under -verify-rail-audio. It drives a car into the monza barrier at 8 and 35 m/s, then
    /// holds a scrape, then checks mute, pause, resume, leaving the rail and menu cleanup against
    /// PCM captured by RailAudioRecorder.
    /// </summary>
    public sealed class RailAudioRuntimeProbe : MonoBehaviour
    {
        public RacingGame game;
        private string folder;
        private readonly List<string> report = new List<string>();
        private RailAudioRecorder recorder;

        /// <summary>
        /// Rewrites the report on every check so earlier results survive; on failure it requests
        /// exit code 1 and throws, which ends the coroutine so no later check runs.
        /// </summary>
        private void Check(bool ok, string message)
        {
            report.Add((ok ? "PASS " : "FAIL ") + message);
            File.WriteAllLines(folder + "/audio-runtime.txt", report);
            if (!ok)
            {
                Application.Quit(1);
                throw new Exception(message);
            }
        }

        private IEnumerator Start()
        {
            string[] args = Environment.GetCommandLineArgs(); folder = args[Array.IndexOf(args, "-verify-rail-audio") + 1];
            Directory.CreateDirectory(folder); Application.runInBackground = true;
            while (!SplashScreen.isFinished) yield return null;
            yield return new WaitForSecondsRealtime(.4f);
            game.GetComponent<RaceHUD>().enabled = false;
            foreach (var baked in game.GetComponentsInChildren<EngineSound>()) UnityEngine.Object.Destroy(baked.gameObject);
            // Captures PCM through OnAudioFilterRead on the race camera's object.
            recorder = game.raceCamera.gameObject.AddComponent<RailAudioRecorder>();
            yield return new WaitForSecondsRealtime(.15f);
            float lightPeak = 0;
            // Each pass runs 110 ticks of 1/60 s, about 1.83 s, against the barrier with no
            // sliding speed along the rail.
            foreach (float normalSpeed in new[] { 8f, 35f })
            {
                NewRace(); RaceCar car = game.Player; Place(car, normalSpeed, 0f);
                int before = game.crashSound.TriggerCount;
                recorder.Begin();
                for (int i = 1; i <= 110; i++)
                {
                    game.raceTime = i / 60f;
                    car.Tick(1f / 60f, game.raceTime, -1);
                    game.track.barriers.Step(0);
                    car.Render(1f);
                    game.crashSound.Refresh();
                    yield return new WaitForSecondsRealtime(1f / 60f);
                }
                float peak = recorder.Save(folder + (normalSpeed == 8f ? "/01-light-impact.wav" : "/02-heavy-impact.wav"));
                float dent = 0;
                bool intact = true;
                // dent is the largest absolute bay offset; intact holds only if no bay is broken.
                foreach (RailBay bay in game.track.barriers.bays) { dent = Mathf.Max(dent, Mathf.Abs(bay.offset)); intact &= !bay.broken; }
                // Passing needs a new crash-sound trigger and a recorded peak above 0.001; the 35
                // m/s pass must also peak above 1.4 times the 8 m/s peak.
                Check(game.crashSound.TriggerCount > before && peak > .001f, "Mixer output from " + normalSpeed + " m/s impact: peak=" + peak + ", dent=" + dent);
                Check(dent > .01f && intact, "Permanent continuous denting remains active");
                if (normalSpeed == 8f) lightPeak = peak;
                else Check(peak > lightPeak * 1.4f, "Higher closing speed is louder in actual mixer PCM");
            }

            // Sliding case: no speed into the rail and 40 m/s along it, so the car only rubs.
            NewRace(); RaceCar held = game.Player; Place(held, 0, 40); float initial = held.GroundSpeed;
            recorder.Begin();
            for (int i = 1; i <= 120; i++) { game.raceTime = i / 60f; HoldScrape(held); game.crashSound.Refresh(); yield return new WaitForSecondsRealtime(1f / 60f); }
            float peakScrape = recorder.Save(folder + "/03-metal-scrape.wav");
            Check(game.crashSound.PlayingScrapes == 1 && game.crashSound.ScrapeVolume(0) > .01f && peakScrape > .001f, "Metal scrape reaches actual audio mixer");
            // Rubbing must cost more than 0.1 m/s without stopping the car.
            Check(held.GroundSpeed < initial - .1f && held.GroundSpeed > 0, "Side rubbing slows vehicle: " + initial + " -> " + held.GroundSpeed + " m/s");

            game.muted = true; game.crashSound.Refresh(); yield return new WaitForSecondsRealtime(.2f);
            recorder.Begin(); yield return new WaitForSecondsRealtime(.25f);
            Check(recorder.Save(folder + "/04-muted.wav") < .0001f && game.crashSound.ScrapeVolume(0) == 0, "Mute silences actual scrape output");
            game.muted = false; game.state = RaceState.Paused; game.crashSound.Refresh(); yield return new WaitForSecondsRealtime(.2f);
            recorder.Begin(); yield return new WaitForSecondsRealtime(.25f);
            Check(recorder.Save(folder + "/05-paused.wav") < .0001f && game.crashSound.PlayingScrapes == 0, "Pause suspends scrape playback");
            int impacts = game.crashSound.TriggerCount; game.state = RaceState.Racing; game.crashSound.Refresh(); yield return new WaitForSecondsRealtime(.15f);
            Check(game.crashSound.PlayingScrapes == 1 && game.crashSound.TriggerCount == impacts, "Resume continues without fabricated impact");
            // Stops pressing the car against the rail and moves raceTime 1 s ahead before
            // expecting scraping to have stopped.
            game.raceTime += 1; yield return new WaitForSecondsRealtime(.8f); game.crashSound.Refresh();
            Check(game.crashSound.PlayingScrapes == 0, "Leaving rail fades and stops scraping");

            game.ReturnToMenu(); game.crashSound.Refresh();
            Check(game.crashSound.PlayingScrapes == 0 && game.crashSound.PlayingImpacts == 0, "Menu cleanup stops contact audio");
            Debug.Log("RAIL_AUDIO_RUNTIME_PASS"); Application.Quit();
        }

        private void NewRace()
        {
            // Fresh monza time trial; the game component is disabled again so only the probe ticks
            // the car.
            game.enabled = true; game.ReturnToMenu(); game.setup.mode = RaceMode.TimeTrial; game.setup.trackId = "monza"; game.BeginRace(); game.state = RaceState.Racing;
            game.enabled = false; game.muted = false; game.weather.Reset();
        }

        private void Place(RaceCar c, float normalSpeed, float tangentSpeed)
        {
            Circuit track = game.track;
            // Fixed spot at s = 180; inward is the negated right vector at that track sample.
            float s = 180; Vector3 inward = -track.right[track.Wrap((int)(s / track.Step))];
            Vector3 velocity = inward * normalSpeed + track.Direction(s) * tangentSpeed;
            // Faces along the velocity for a straight-in hit, otherwise along the track.
            c.yaw = (tangentSpeed == 0 ? Quaternion.LookRotation(velocity) : track.Rotation(s)).eulerAngles.y;
            // The car's extent toward the rail plus 0.1 m, and a further 0.04 m, sets how far the
            // start position sits inside the barrier line.
            float shellRadius = SolidBox.Car(c, c.position).Radius(inward) + .1f;
            c.position = track.Point(s, -track.Definition.Barrier + shellRadius + .04f); c.position.y += .1f;
            c.index = track.Project(c.position).index; c.RefreshProjection();
            c.SetVelocity(velocity);
            c.progress.Reset(s, 5); c.automatic = false; c.SyncPresentation(); c.Render(1f);
            Camera camera = game.raceCamera; camera.cullingMask = PitGuidance.CameraMask(0, false);
            camera.transform.position = track.Point(s, -track.Definition.Barrier) + track.Rotation(s) * new Vector3(20, 8, -9);
            camera.transform.LookAt(c.position + Vector3.up); camera.fieldOfView = 52;
        }

        /// <summary>
        /// Re-places the car every tick at its shell radius plus 0.07 m from the barrier line, 7 cm
        /// nearer than Place's 0.14 m, then resolves it against the barriers at the current race
        /// time.
        /// </summary>
        private void HoldScrape(RaceCar c)
        {
            Circuit track = game.track; Vector3 inward = -track.right[c.index];
            float shellRadius = SolidBox.Car(c, c.position).Radius(inward) + .1f;
            c.position = track.Point(c.distance, -track.Definition.Barrier + shellRadius - .03f);
            c.position.y += .1f; c.RefreshProjection(); track.barriers.Resolve(c, game.raceTime, 1f / 60f);
            c.Render(1f);
        }
    }

    /// <summary>
    /// Holds a barrier distance for each track sample on each side. When the definition's Expansion
    /// is set, each distance is capped at 0.8 divided by the local curvature on that side; for
    /// example, 0.01 rad/m (a 100 m radius) gives 80 m. Three forward and backward passes then
    /// limit growth between neighbouring samples to 0.18·Step.
    /// </summary>
    public sealed class RailContour
    {
        private readonly Circuit track;
        private readonly float[][] edges;
        public RailContour(Circuit track)
        {
            this.track = track; int n = track.points.Length; edges = new[] { new float[n], new float[n] };
            for (int side = 0; side < 2; side++)
            {
                int outward = side == 0 ? -1 : 1;
                float[] edge = edges[side];
                for (int i = 0; i < n; i++)
                {
                    edge[i] = track.BarrierAt(i);
                    if (track.Definition.Expansion)
                    {
                        int back = track.Wrap(i - 1), next = track.Wrap(i + 1);
                        // Curvature is the signed turn between the tangents at i-1 and i+1, in
                        // radians, divided by their chord length, with the length floored at 0.01.
                        float curvature = Vector3.SignedAngle(track.tangent[back], track.tangent[next], Vector3.up) * Mathf.Deg2Rad / Mathf.Max(.01f, Vector3.Distance(track.points[back], track.points[next]));
                        if (curvature * outward > 0) edge[i] = Mathf.Min(edge[i], .8f / (curvature * outward));
                    }
                }
                if (track.Definition.Expansion)
                {
                    for (int pass = 0; pass < 3; pass++)
                    {
                        // Each sweep lets an edge exceed its neighbour by at most 0.18·Step,
                        // wrapping around the lap.
                        for (int i = 0; i < n; i++) edge[i] = Mathf.Min(edge[i], edge[track.Wrap(i - 1)] + track.Step * .18f);
                        for (int i = n - 1; i >= 0; i--) edge[i] = Mathf.Min(edge[i], edge[track.Wrap(i + 1)] + track.Step * .18f);
                    }
                }
            }
        }

        public float Edge(float s, int side)
        {
            // Wraps s into one lap and interpolates between neighbouring samples; with Step 5 and
            // s = 12, f = 2.4, so the result lies 40% of the way from sample 2 to 3.
            float f = Mathf.Repeat(s, track.Definition.Length) / track.Step; int i = (int)f;
            // Negative side reads the first array; zero or positive reads the second.
            float[] edge = edges[side < 0 ? 0 : 1];
            return Mathf.Lerp(edge[track.Wrap(i)], edge[track.Wrap(i + 1)], f - i);
        }
    }

    public sealed class RailAudioRecorder : MonoBehaviour
    {
        /// <summary>
        /// Fixed buffer of 1,440,000 interleaved samples: 30 s at 48 kHz mono or 15 s stereo;
        /// anything beyond is dropped.
        /// </summary>
        private readonly float[] samples = new float[48000 * 30];
        private int channels = 2;
        private int rate;
        /// <summary>
        /// OnAudioFilterRead runs on the audio thread, so the flag shared with the main thread is
        /// volatile.
        /// </summary>
        private volatile bool recording;
        private int count;

        private void Awake() { rate = AudioSettings.outputSampleRate; }
        public void Begin()
        {
            // Clears the flag before resetting count, so no new samples are copied into the buffer
            // during the reset, then enables capture again.
            recording = false; count = 0; recording = true;
        }
        private void OnAudioFilterRead(float[] data, int channelCount)
        {
            if (!recording) return;
            channels = channelCount;
            // Copies only what still fits, so count never exceeds the buffer length.
            int copy = Math.Min(data.Length, samples.Length - count);
            Array.Copy(data, 0, samples, count, copy); count += copy;
        }
        /// <summary>
        /// Stops capture and writes a 16-bit PCM WAV: a RIFF size of 36 + data bytes, a byte rate
        /// of rate·channels·2 and a block align of channels·2. Samples are clamped to ±1 and scaled
        /// by 32767, while the returned peak uses the unclamped values.
        /// </summary>
        public float Save(string path)
        {
            recording = false;
            int total = count;
            float peak = 0;
            using (var file = new BinaryWriter(File.Create(path)))
            {
                file.Write(System.Text.Encoding.ASCII.GetBytes("RIFF")); file.Write(36 + total * 2);
                file.Write(System.Text.Encoding.ASCII.GetBytes("WAVEfmt ")); file.Write(16); file.Write((short)1);
                file.Write((short)channels); file.Write(rate); file.Write(rate * channels * 2); file.Write((short)(channels * 2)); file.Write((short)16);
                file.Write(System.Text.Encoding.ASCII.GetBytes("data")); file.Write(total * 2);
                for (int i = 0; i < total; i++)
                {
                    peak = Mathf.Max(peak, Mathf.Abs(samples[i]));
                    file.Write((short)(Mathf.Clamp(samples[i], -1f, 1f) * short.MaxValue));
                }
            }
            // Throws after the file is written, so an empty WAV still exists when no audio
            // arrived.
            if (total == 0) throw new Exception("Listener did not deliver mixer PCM");
            return peak;
        }
    }
}
