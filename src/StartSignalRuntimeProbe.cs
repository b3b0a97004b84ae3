/*
 * Runs a scripted time-trial start in the live game and checks the start lamps, start audio and
 * pause behaviour, writing one PASS or FAIL line per check. Start waits for the account layer,
 * signs in as guest, starts a race on monaco, then samples the countdown once per frame. Each new
 * lamp phase must be one more than the last, must match the physical gantry, and must leave the
 * car on its grid spot; a screenshot is taken for each phase. On the first frame with two lamps
 * lit it pauses and resumes once. After the lamps go out it checks cue counts, the return to the
 * menu and a muted restart, then quits.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace FentaTra {
public sealed class StartSignalRuntimeProbe : MonoBehaviour {
    public RacingGame game;
    string folder;
    readonly List<string> report = new List<string>();

    /// <summary>
    /// The whole report is rewritten after every check, so the file on disk is complete up to a
    /// failure even though the first failed check quits with exit code 1 and throws.
    /// </summary>
    void Check(bool ok, string message) {
        report.Add((ok ? "PASS " : "FAIL ") + message);
        File.WriteAllLines(Path.Combine(folder, "start-runtime.txt"), report);
        if(!ok){ Application.Quit(1); throw new Exception(message); }
    }
    IEnumerator Start() {
        folder = Path.Combine(Application.persistentDataPath, "start-signal-evidence");
        string[] args = Environment.GetCommandLineArgs();
        int i = Array.IndexOf(args, "-signal-evidence");
        // A "-signal-evidence <folder>" pair overrides the default folder; a trailing flag with no
        // value after it is ignored.
        if(i >= 0 && i + 1 < args.Length) folder = args[i + 1];
        Directory.CreateDirectory(folder);
        Application.runInBackground = true;
        // One deadline covers the account wait, the menu-to-countdown wait and the countdown loop,
        // so 45 real seconds is the budget for all three together.
        float timeout = Time.realtimeSinceStartup + 45f;
        while(!game.accounts.Ready && Time.realtimeSinceStartup < timeout) yield return null;
        Check(game.accounts.Ready, "Guest portal initialized");
        game.accounts.Guest();
        game.SetMode(RaceMode.TimeTrial);
        game.SelectTrack("monaco");
        game.muted = false;
        game.BeginRace();
        while(game.state == RaceState.Menu && Time.realtimeSinceStartup < timeout) yield return null;
        Check(game.state == RaceState.Countdown, "Real race starts in countdown");
        game.SetView(1, 0);
        Vector3 grid = game.Player.position;
        int last = 0;
        bool paused = false, heard = false;
        float[] samples = new float[256];
        while(game.state == RaceState.Countdown && Time.realtimeSinceStartup < timeout) {
            // Reading at end of frame sees lamp state after that frame's updates, and lets the
            // screenshot show the rendered frame.
            yield return new WaitForEndOfFrame();
            int c = game.startSignal.LitCount;
            if(c == 0 && game.state == RaceState.Racing) break;
            if(c != last) {
                // A skipped or repeated phase fails here: going from 1 lamp straight to 3 fails
                // because 3 is not 1 + 1.
                Check(c == last + 1, "Lamp phase " + c + " in the running player");
                Check(game.startLights.LitCount == c, "Physical gantry agrees with HUD phase " + c);
                Check(Vector3.Distance(grid, game.Player.position) < 0.001f, "Car remains on grid until lamps go out");
                ScreenCapture.CaptureScreenshot(Path.Combine(folder, "start-" + c + ".png"));
                last = c;
            }
            AudioSource source = game.startSignal.GetComponent<AudioSource>();
            source.GetOutputData(samples, 0);
            // Any sample louder than 0.001 in any frame sets heard, and it is never cleared.
            foreach(float s in samples) if(Mathf.Abs(s) > 0.001f) heard = true;
            if(c == 2 && !paused) {
                paused = true;
                game.Pause();
                // One frame passes after Pause before the cue count and countdown are read as the
                // baseline.
                yield return null;
                int before = game.startSignal.RedCues;
                float remaining = game.countdown;
                yield return new WaitForSecondsRealtime(0.25f);
                Check(!game.startSignal.Playing && game.startSignal.LitCount == 2 && game.countdown == remaining, "Pause freezes countdown and silences cue");
                // The second Pause call is what the next check treats as resuming.
                game.Pause();
                yield return null;
                Check(game.startSignal.RedCues == before, "Resume does not replay a red-light cue");
            }
        }
        yield return new WaitForEndOfFrame();
        Check(game.state == RaceState.Racing && game.startSignal.LitCount == 0 && game.startLights.LitCount == 0, "All lamps extinguish on actual race start");
        // Five red cues and one go cue must have been counted, including the phases lit before and
        // after the pause.
        Check(game.startSignal.RedCues == 5 && game.startSignal.GoCues == 1, "Exactly five countdown cues and one start cue");
        Check(heard, "Actual AudioSource output contains the countdown signal");
        ScreenCapture.CaptureScreenshot(Path.Combine(folder, "start-go.png"));
        yield return new WaitForSecondsRealtime(0.15f);
        Check(game.startSignal.GoCues == 1, "Racing does not repeat start audio");
        game.ReturnToMenu();
        yield return null;
        Check(!game.startSignal.Playing && !game.startSignal.Sequence.Armed && game.startLights.LitCount == 0, "Return to menu stops and clears start signal");
        game.startSignal.ResetSequence();
        game.muted = true;
        // With the sequence reset and audio muted, forcing Countdown at 5 and calling Refresh
        // directly must count one red cue without starting playback.
        game.state = RaceState.Countdown;
        game.countdown = 5;
        game.startSignal.Refresh();
        Check(game.startSignal.RedCues == 1 && !game.startSignal.Playing, "Muted start advances lights without audio");
        game.state = RaceState.Menu;
        Debug.Log("START_SIGNAL_RUNTIME_PASS " + folder);
        yield return new WaitForSecondsRealtime(0.2f);
        Application.Quit();
    }
}
}
