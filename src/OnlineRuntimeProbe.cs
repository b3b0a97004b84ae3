/*
 * Runs an automated online test client, configured by the JSON file that follows -online-config.
 * Start runs the whole session as one coroutine: it logs in, hosts or joins a room, races with
 * scripted input for the chosen scenario, writes result, metrics, performance and screenshot files
 * next to config.output, and then quits. PlaceContact repositions cars for the contact scenario,
 * and LateUpdate counts rendered frames in which car bodies overlap. Update enforces the timeout
 * and rewrites a status file every 10 seconds, and OnGUI draws the demo overlay. Fail writes a
 * FAIL line to the output file and exits with code 1.
 */
using System;
using System.Collections;
using System.IO;
using UnityEngine;

namespace FentaTra {
/// <summary>
/// Order 1000 runs this component's callbacks after those with a lower execution order in each
/// frame.
/// </summary>
[DefaultExecutionOrder(1000)]
public sealed class OnlineRuntimeProbe : MonoBehaviour {
    public RacingGame game;
    Config config;
    /// <summary>
    /// deadline is the realtime limit set in Start, and nextStatus is the next unscaled time at
    /// which the status file is written.
    /// </summary>
    float deadline, nextStatus;
    /// <summary>
    /// Holds the last layout applied by PlaceContact, from 0 to 2.
    /// </summary>
    int contactPhase;
    /// <summary>
    /// capturePhase counts the contact screenshots already taken, up to 3.
    /// </summary>
    int renderedFrames, overlapFrames, capturePhase;
    /// <summary>
    /// Set once the demo button hands the car over. It also stops the demo's 12-second layout
    /// resets.
    /// </summary>
    bool takeover;
    float demoNext;
    /// <summary>
    /// Exponentially smoothed unscaled frame time, used for the overlay's fps.
    /// </summary>
    float smoothedFrame;
    IEnumerator Start() {
        var args = Environment.GetCommandLineArgs();
        int cfgIndex = Array.IndexOf(args, "-online-config");
        // A missing flag or missing value quits with exit code 2 before anything else runs.
        if (cfgIndex < 0 || cfgIndex + 1 >= args.Length) { Application.Quit(2); yield break; }
        config = JsonUtility.FromJson<Config>(File.ReadAllText(args[cfgIndex + 1]));
        // Hard limit of 650 seconds, checked in Update except in demo mode.
        deadline = Time.realtimeSinceStartup + 650;
        Application.runInBackground = true;
        // Waits until accounts are ready and idle before starting the login.
        var accounts = game.accounts; while (!accounts.Ready || accounts.Busy) yield return null;
        accounts.Authenticate(config.id, config.password, false);
        while (accounts.Busy) yield return null;
        // A failed login ends the run once the login call is no longer busy.
        if (!accounts.LoggedIn) { Fail("authentication"); yield break; }
        var online = game.online;
        while (!online.Connected) yield return null; online.Open();
        // Supplies this client's driver input whenever the online layer asks for it. Takeover in
        // OnGUI sets it to null.
        online.VerificationInput = () => {
            var car = game.Player;
            string scenario = config.scenario;
            if (scenario == "contact") {
                // The phase follows the PlaceContact schedule. In demo mode it cycles 0, 1, 2
                // every 12 s, so raceTime 30 gives phase 2. Otherwise it is 0 before 8 s, 1 until
                // 16 s, then 2.
                int phase = config.demo ? (int)(game.raceTime / 12f) % 3 : game.raceTime < 8 ? 0 : game.raceTime < 16 ? 1 : 2;
                // Role 0 holds 15. Other roles hold 20, or 15.5 in the side-by-side phase so the
                // two cars stay alongside.
                float target = phase == 1 ? (config.role == 0 ? 15f : 15.5f) : (config.role == 0 ? 15f : 20f);
                float steer = 0f;
                if (phase == 1) {
                    // Rotates the vector toward a point 20 units ahead, at lateral -.95 or .95 by
                    // role, into the car's local frame. This makes x sideways and z forward.
                    var delta = Quaternion.Inverse(Quaternion.Euler(0, car.yaw, 0)) *
                        (game.track.Point(car.distance + 20, config.role == 0 ? -.95f : .95f) - car.position);
                    // Computes atan2(7x, max(8, x²+z²)) in degrees, divided by the speed-dependent
                    // maximum steer and clamped to ±1. This keeps each car near the lateral offset
                    // chosen for its role.
                    steer = Mathf.Clamp(Mathf.Atan2(7f * delta.x, Mathf.Max(8f, delta.x * delta.x + delta.z * delta.z)) * Mathf.Rad2Deg / VehiclePhysics.MaxSteer(car.speed), -1f, 1f);
                }
                // Bang-bang speed hold: full throttle below the target, .3 brake with reverse held
                // above target+1, and coasting in between.
                return new DriverInput { throttle = car.speed < target ? 1 : 0,
                    brake = car.speed > target + 1 ? .3f : 0, reverseHeld = car.speed > target + 1, steering = steer };
            }
            if (scenario == "latency") {
                // AI runs only to produce steering. This input holds speed between 18 and 20.
                car.AI(game.cars, 1f / 60f);
                return new DriverInput { throttle = car.speed < 18 ? 1 : 0,
                    brake = car.speed > 20 ? .3f : 0, reverseHeld = car.speed > 20, steering = car.steer };
            }
            // Non-host lifecycle roles accelerate for 4 s, then brake to a stop, then send default
            // input.
            if (scenario == "lifecycle" && config.role != 0) {
                if (game.raceTime < 4) return new DriverInput { throttle = 1 };
                return car.speed > .3f ? new DriverInput { brake = 1, reverseHeld = true }
                    : default;
            }
            // Every other case passes the AI's own controls straight through.
            car.AI(game.cars, 1f / 60f);
            return new DriverInput { throttle = car.throttle, brake = car.brake,
                reverseHeld = car.reverseHeld, steering = car.steer };
        };
        // The host creates a one-lap room and starts it. Every other client only joins.
        if (config.id == config.hostId) {
            online.Send(new OnlinePacket { type = "create", track = config.track, laps = 1 });
            while (online.Room == null) yield return null;
            float last = 0;
            while (online.Room.members.Length < config.players) {
                // Invites are resent every 3 seconds until the room has config.players members.
                if (Time.unscaledTime - last > 3) { last = Time.unscaledTime; foreach (string friend in config.friends) online.Command("invite", friend); }
                yield return null;
            }
            // Allows one second to settle, then waits until no member's tyre_deadline is still
            // ahead of server time before sending start.
            float settle = Time.unscaledTime + 1f;
            while (Time.unscaledTime < settle) yield return null;
            while (Array.Exists(online.Room.members, m => m.tyre_deadline > online.ServerNow)) yield return null;
            online.Command("start");
        } else {
            while (online.Room == null) {
                // Accepts the host's invite and removes it so it is not accepted again on the next
                // frame.
                var invite = online.Invites.Find(x => x.id == config.hostId);
                if (invite != null) { online.Send(new OnlinePacket { type = "accept_invite", inviteToken = invite.inviteToken }); online.Invites.Remove(invite); }
                yield return null;
            }
        }
        while (!online.Loaded) yield return null;
        // Requires one human-driven car per expected player; any automatic or AI-physics car fails
        // the run.
        if (game.cars.Count != config.players || game.cars.Exists(c => c.automatic || c.aiPhysics)) { Fail("human vehicle allocation"); yield break; }
        // Only the host places cars.
        if (config.scenario == "contact" && online.IsHost) PlaceContact(0);
        demoNext = 12f;
        bool profileReset = false, retireSent = false;
        int frames = 0; float measureStart = Time.realtimeSinceStartup; float maxFrame = 0, maxCorrection = 0;
        while (!online.Completed) {
            // Layout changes at 8 s and 16 s match the phase switches in VerificationInput.
            if (!config.demo && config.scenario == "contact" && online.IsHost && game.raceTime > 8f && contactPhase == 0) PlaceContact(1);
            if (!config.demo && config.scenario == "contact" && online.IsHost && game.raceTime > 16f && contactPhase == 1) PlaceContact(2);
            // The demo cycles layouts 0→1→2→0 every 12 s until takeover.
            if (config.demo && !takeover && online.IsHost && game.raceTime > demoNext) { demoNext += 12f; PlaceContact((contactPhase + 1) % 3); }
            if (game.raceTime > 5 && !profileReset) {
                profileReset = true;
            }
            frames++;
            // Skips the first 2 s of racing so the start does not count toward the maxima.
            if (game.raceTime > 2f) { maxFrame = Mathf.Max(maxFrame, Time.unscaledDeltaTime); maxCorrection = Mathf.Max(maxCorrection, online.PredictionCorrection); }
            // After 25 s these scenarios retire once, as long as the client is not spectating.
            if (!retireSent && !config.demo &&
                (config.scenario == "latency" || config.scenario == "contact" || config.scenario == "performance") && game.raceTime > 25 && !online.Spectating) {
                online.Retire(); retireSent = true;
            }
            if (config.scenario == "lifecycle" && config.role != 0 && online.Room != null && !string.IsNullOrEmpty(online.Room.champion) && !online.Spectating) {
                // Waits role seconds before retiring, so role 1 retires after 1 s and role 3 after
                // 3 s.
                float wait = Time.realtimeSinceStartup + config.role;
                while (Time.realtimeSinceStartup < wait) yield return null;
                online.Retire();
            }
            yield return null;
        }
        File.WriteAllText(config.output + ".metrics.json", OnlineMetrics.ReportJson());
        // fps is frames divided by elapsed realtime, with a .1 s floor. Example: 3000 frames over
        // 50 s gives 60.
        File.WriteAllText(config.output + ".performance", "fps=" + (frames / Math.Max(.1, Time.realtimeSinceStartup - measureStart)) +
            " maxFrameMs=" + (maxFrame * 1000f) + " pingMs=" + online.PingMilliseconds +
            " maxCorrectionM=" + maxCorrection + " overlapFrames=" + overlapFrames + " renderedFrames=" + renderedFrames +
            " contactCorrections=" + online.ContactCorrections);
        // passed is true only when no rendered frame showed overlapping cars. overlapFrames stays
        // 0 outside the contact scenario.
        Result result = new Result {
            id = config.id, race = online.Room.race, passed = overlapFrames == 0, cars = game.cars.Count, snapshots = online.ReceivedSnapshots, startAt = online.Room.start_at,
            results = game.cars.ConvertAll(car => car.CaptureOnline()).ToArray()
        };
        File.WriteAllText(config.output, JsonUtility.ToJson(result, true));
        ScreenCapture.CaptureScreenshot(config.output + ".png");
        Debug.Log("ONLINE_RUNTIME_PASS cars=" + game.cars.Count + " snapshots=" + online.ReceivedSnapshots);
        // The lifecycle scenario also tests rematch. Roles 1 and 2 request it; roles 0 and 3 do
        // not and must end up back in the menu.
        if (config.scenario == "lifecycle") {
            string previous = online.Room.race;
            // The host switches laps to 2, which the joiners check in the next race.
            if (config.role == 0) online.Send(new OnlinePacket { type = "settings", choice = "laps", laps = 2 });
            // Role 2 waits 2 s and the others 3 s, so role 2's rematch command goes out about a
            // second before role 1's.
            float wait = Time.realtimeSinceStartup + (config.role == 2 ? 2f : 3f);
            while (Time.realtimeSinceStartup < wait) yield return null;
            if (config.role == 1 || config.role == 2) online.Command("rematch");
            if (config.role == 0 || config.role == 3) {
                while (online.Room != null) yield return null;
                if (game.state != RaceState.Menu) { Fail("nonjoiner return"); yield break; }
                File.WriteAllText(config.output + ".rematch", "PASS nonjoiner returned to online main");
            } else {
                while (online.Room == null || online.Room.race == previous || !online.Loaded || game.OnlineRaceId != online.Room.race) yield return null;
                // The next race must have exactly the two joiners, 2 laps, and role 2 as host.
                if (game.cars.Count != 2 || game.raceLaps != 2 || online.IsHost != (config.role == 2)) { Fail("next roster/laps/host"); yield break; }
                while (game.raceTime < 3 + config.role) yield return null;
                online.Retire();
                while (!online.Completed) yield return null;
                Result next = new Result {
                    id = config.id, race = online.Room.race, passed = true, cars = game.cars.Count, snapshots = online.ReceivedSnapshots, startAt = online.Room.start_at,
                    results = game.cars.ConvertAll(car => car.CaptureOnline()).ToArray()
                };
                File.WriteAllText(config.output + ".rematch", JsonUtility.ToJson(next, true));
                ScreenCapture.CaptureScreenshot(config.output + ".rematch.png");
            }
        }
        // Waits six seconds before disconnecting, then quits with the default exit code.
        float until = Time.realtimeSinceStartup + 6; while (Time.realtimeSinceStartup < until) yield return null;
        online.Disconnect(); Application.Quit();
    }
    /// <summary>
    /// Phase 0 puts the cars in line at distances 20, 13, 6 and so on, so car 1 at speed 20 closes
    /// on car 0 at 15 by 5 units per second. Phase 1 sets both at 40, with the first car at lateral
    /// -1.24 and the others at 1.24. Phase 2 places cars at 70, 82 and so on, with the second car
    /// turned 180° to face the first.
    /// </summary>
    void PlaceContact(int phase) {
        contactPhase = phase; int i = 0;
        foreach (var car in game.cars) {
            // In demo mode every car is reset before each layout.
            if (config.demo) car.Reset(99, TyreKind.Medium, i);
            float d = phase == 0 ? 20 - i * 7 : phase == 1 ? 40 : 70 + i * 12;
            float l = phase == 1 ? (i == 0 ? -1.24f : 1.24f) : 0;
            car.position = game.track.Point(d, l);
            car.yaw = game.track.Rotation(d).eulerAngles.y + (phase == 2 && i == 1 ? 180 : 0);
            car.speed = i == 0 ? 15 : 20; car.RefreshProjection(); car.SyncPresentation(); i++;
        }
        game.online.ResetContactPresentation();
    }
    void LateUpdate() {
        // Counts only in the contact scenario, while racing, after the first second.
        if (config == null || config.scenario != "contact" || game.state != RaceState.Racing || game.raceTime < 1) return;
        renderedFrames++;
        bool overlap = false;
        for (int a = 0; a < game.cars.Count; a++)
            for (int b = a + 1; b < game.cars.Count; b++) {
                var first = game.cars[a]; var second = game.cars[b];
                // Checks each pair once using render poses. Contact up to .01 deep is not counted
                // as overlap.
                overlap |= SolidBox.Overlap(OnlineContactWorld.Shape(first, first.renderPosition, first.renderRotation.eulerAngles.y),
                    OnlineContactWorld.Shape(second, second.renderPosition, second.renderRotation.eulerAngles.y), out _, out var depth, .0f) && depth > .01f;
            }
        if (overlap) overlapFrames++;
        // Takes screenshots at 3, 11 and 19 s, which is 3 seconds into each contact phase.
        if (capturePhase < 3 && game.raceTime > 3 + capturePhase * 8) {
            ScreenCapture.CaptureScreenshot(config.output + ".contact-" + capturePhase + ".png");
            capturePhase++;
        }
    }
    void Update() {
        // Each frame moves 6% of the way toward the latest frame time.
        smoothedFrame = Mathf.Lerp(smoothedFrame, Time.unscaledDeltaTime, .06f);
        // The timeout applies only outside demo mode. Fail quits the application.
        if (config != null && !config.demo && Time.realtimeSinceStartup > deadline) Fail("timeout");
        if (config != null && Time.unscaledTime > nextStatus) {
            nextStatus = Time.unscaledTime + 10f;
            // The status file is overwritten each time, so it always shows the latest state.
            File.WriteAllText(config.output + ".status", "state=" + game.state + " connected=" + game.online.Connected + " room=" + (game.online.Room?.state ?? "none") +
                " members=" + (game.online.Room?.members.Length ?? 0) + " snapshots=" + game.online.ReceivedSnapshots + " time=" + game.raceTime +
                " ping=" + game.online.PingMilliseconds + " transport=" + game.GetComponent<OnlineTransport>().LastFault + " status=" + game.online.Message);
        }
    }
    void OnGUI() {
        if (config == null || !config.demo || !game.online.Loaded) return;
        var previous = GUI.matrix;
        GUI.matrix = Matrix4x4.identity;
        // Scales the GUI to a 1280-pixel reference, never below .65. width is the screen width in
        // scaled units.
        float scale = Mathf.Max(.65f, Screen.width / 1280f);
        GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1));
        float width = Screen.width / scale;
        var style = new GUIStyle(GUI.skin.box) { font = game.uiFont, fontSize = 19, alignment = TextAnchor.MiddleLeft, wordWrap = true };
        // The scenario label follows the same 12 s cycle as the demo's phase selection.
        string scenario = new[] { "追尾", "持续侧擦", "迎面接触" }[(int)(game.raceTime / 12f) % 3];
        GUI.color = new Color(.035f, .05f, .065f, .96f);
        GUI.DrawTexture(new Rect(310, 168, Mathf.Max(580f, width - 620f), 130), Texture2D.whiteTexture);
        GUI.color = Color.white;
        GUI.Box(new Rect(316, 174, Mathf.Max(568f, width - 632f), 74), (takeover ? "本车已接管：方向键 / WASD 驾驶" : "自动联机演示：" + scenario + "（每 12 秒重置场景）") +
            "\n帧率 " + (1 / Mathf.Max(.001f, smoothedFrame)).ToString("F0") +
            "  延迟 " + game.online.PingMilliseconds.ToString("F0") + " ms  重叠帧 " + overlapFrames + " / " + renderedFrames, style);
        var buttonStyle = new GUIStyle(GUI.skin.button) { font = game.uiFont, fontSize = 18 };
        if (!takeover && GUI.Button(new Rect(324, 252, 210, 36), "接管本车驾驶", buttonStyle)) {
            // Clears the scripted input, and takeover stops the demo layout resets.
            takeover = true; game.online.VerificationInput = null;
        }
        // Restores the caller's matrix so later GUI drawing is unaffected.
        GUI.matrix = previous;
    }
    void Fail(string phase) {
        if (config != null) File.WriteAllText(config.output, "FAIL " + phase + " state=" + game.state);
        Debug.LogError("ONLINE_RUNTIME_FAIL " + phase); Application.Quit(1);
    }
    [Serializable] sealed class Config {
        public string id, password, hostId, output;
        public string[] friends;
        public int players = 2;
        public int role;
        public string track = "soltero";
        public bool demo;
        public string scenario;
    }
    [Serializable] sealed class Result {
        public string id, race; public bool passed; public int cars, snapshots; public double startAt;
        public OnlineCarState[] results;
    }
}
}
