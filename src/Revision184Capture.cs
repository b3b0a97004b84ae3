/*
 * Runs a scripted screenshot session when the game is started with -capture-revision184, taking
 * the output folder from the argument that follows the flag. Start is one coroutine with three
 * stages: the profile records page, a cockpit view, and a pit-box crew contact that the script
 * steps by hand one frame at a time. Place poses the player car on the track, and Capture writes
 * one PNG at the end of a frame. Results go to runtime.txt before the pass check, so a failing
 * rescue throws after its numbers are already saved.
 */
using System;
using System.Collections;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;

namespace FentaTra
{
    public sealed class Revision184Capture : MonoBehaviour
    {
        public RacingGame game;
        string folder;
        RaceHUD hud;

        IEnumerator Start()
        {
            string[] args = Environment.GetCommandLineArgs();
            folder = args[Array.IndexOf(args, "-capture-revision184") + 1];
            Directory.CreateDirectory(folder);
            // Application.runInBackground keeps the coroutine and rendering going while the window
            // is unfocused.
            Application.runInBackground = true;
            game.muted = true;
            yield return null;
            while (!SplashScreen.isFinished) yield return null;
            Screen.SetResolution(1600, 900, false);
            yield return new WaitForSecondsRealtime(0.6f);
            hud = game.GetComponent<RaceHUD>();
            game.SelectTrack("monza");
            game.accounts.Page = PortalPage.Profile;
            game.accounts.FilterTrack = "monza";
            game.accounts.Message = "本地界面验收 · 六赛道个人成绩筛选";
            yield return Capture("01-six-track-records.png");

            game.accounts.Page = PortalPage.Settings;
            game.setup.mode = RaceMode.TimeTrial;
            game.setup.teams[0] = 0;
            game.BeginRace();
            game.state = RaceState.Racing;
            game.weather.Reset();
            // A disabled MonoBehaviour gets no Update calls, so from here only this script moves
            // the car and crew.
            game.enabled = false;
            Place(140f, 0f, 0f);
            game.SetView(1, 0);
            hud.enabled = false;
            yield return Capture("02-cockpit-paint.png");

            game.enabled = true;
            game.ReturnToMenu();
            game.SelectTrack("soltero");
            game.setup.teams[0] = 0;
            game.BeginRace();
            game.state = RaceState.Racing;
            game.enabled = false;
            game.weather.Reset();
            // Puts the car at pit box 0 on the box lateral, moving forward at 12.
            Place(PitLane.BoxDistance(0), PitLane.BoxLateral, 12f);
            RaceCar car = game.Player;
            game.pitCrew.EnsureReady();
            // The crew member starts 2.9 ahead of the car along its heading, so the first contact
            // pass finds someone in front of a moving car.
            game.pitCrew.PlaceForReview(0, car.position + car.Forward * 2.9f);
            // Gives the car a 0.3 displacement along its heading between its previous and current
            // positions before the first contact pass.
            car.previousPosition = car.position - car.Forward * 0.3f;
            game.pitCrew.SimulateContacts(1f / 60f);
            // The run stops here if that first pass records no strike, because every later step
            // depends on a contact.
            if (game.pitCrew.StrikeCount == 0) throw new Exception("Review did not produce actual crew contact");

            hud.enabled = true;
            game.SetView(0, 0);
            float delivered = -1; bool stretcher = false, flag = false;
            // 720 steps of 1/60 s cap the sequence at 12 simulated seconds, with one rendered
            // frame per step.
            for (int frame = 0; frame < 720; frame++)
            {
                car.Tick(1f / 60f, frame / 60f, -1, false);
                car.Render(1f);
                game.raceTime = frame / 60f;
                game.pitCrew.SimulateContacts(1f / 60f);
                // The camera aims at a point 5 past the pit box, and its offset is rotated by the
                // track heading, so it keeps the same place relative to the track direction.
                Vector3 p = game.track.Point(PitLane.BoxDistance(0) + 5, PitLane.BoxLateral);
                Quaternion r = game.track.Rotation(PitLane.BoxDistance(0));
                game.raceCamera.transform.position = p + r * new Vector3(-12, 7, -15);
                game.raceCamera.transform.LookAt(p + r * new Vector3(1, 1, 2));
                game.raceCamera.fieldOfView = 55;
                yield return new WaitForEndOfFrame();
                // These flags are OR-latched, so a flag or stretcher seen on any frame still
                // counts after it disappears.
                stretcher |= game.pitCrew.StretcherCount > 0;
                flag |= game.pitCrew.VisibleMarshals > 0;
                // Frame 60 is one simulated second.
                if (frame == 60) yield return Capture("03-red-flag.png");
                // The file-exists test keeps only the first frame that shows a stretcher.
                if (game.pitCrew.StretcherCount > 0 &&
                    !File.Exists(Path.Combine(folder, "04-stretcher.png")))
                    yield return Capture("04-stretcher.png");
                if (delivered < 0 && game.pitCrew.EscortedCount > 0)
                {
                    // If the first escort appears at frame 300, the time is 300 / 60 = 5.0 s; the
                    // check below rejects anything above 8.
                    delivered = frame / 60f;
                    yield return Capture("05-medical-room.png");
                }
                // The loop ends once delivery has happened and the car's crew lock has been
                // released.
                if (delivered >= 0 && !car.CrewControlsLocked) break;
            }
            File.WriteAllText(Path.Combine(folder, "runtime.txt"),
                "Contact=" + game.pitCrew.StrikeCount + " flag=" + flag + " stretcher=" + stretcher +
                " deliveredSeconds=" + delivered + "\n");
            // To pass, the run needs all of these: a flag was seen, a stretcher was seen, delivery
            // came within 8 s, the car is unlocked, and no marshals remain visible.
            if (!flag || !stretcher || delivered < 0 || delivered > 8 || car.CrewControlsLocked ||
                game.pitCrew.VisibleMarshals != 0)
                throw new Exception("Rescue must show flag, two carriers and delivery within 8 seconds: " + delivered);
            Debug.Log("REV184_RUNTIME_PASS rescue=" + delivered);
            Application.Quit();
        }

        /// <summary>
        /// Sets position 0.1 above the track point, then takes index, distance and lateral from a
        /// projection of that position. Heading comes from the track rotation at s, speed is
        /// applied along the new forward, and inputs and progress are reset. SyncPresentation and
        /// Render make the visuals match at once.
        /// </summary>
        void Place(float s, float lane, float speed)
        {
            RaceCar car = game.Player;
            car.position = game.track.Point(s, lane) + Vector3.up * 0.1f;
            TrackProjection p = game.track.Project(car.position, -1, 60);
            car.index = p.index; car.distance = p.distance; car.lateral = p.lateral;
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
        /// Waiting for end of frame makes the screenshot hold the finished frame; the texture is
        /// destroyed once its PNG is written.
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
