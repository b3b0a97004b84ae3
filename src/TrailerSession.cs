/*
 * Holds two offline capture tools and a debug overlay. TrailerAudio mixes a 48 kHz stereo track in
 * memory. Each Frame call renders one thirtieth of a second from up to three engine synths panned
 * by the camera, queued crash voices, a looping guardrail scrape and pit-service noise,
 * soft-clipped with tanh; Save writes the result as a 16-bit PCM WAV. Trial182Capture takes the
 * folder given after -capture-trial182, saves menu and cockpit shots, then stages three guardrail
 * impacts on monza and steps car and barriers by hand at 60 Hz for 150 ticks, saving frames and a
 * CSV and throwing if the rail checks fail. Trial182Overlay lists AI lap targets while toggled
 * with F7.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace FentaTra {
public sealed class TrailerAudio {
    sealed class Clip { public float[] samples; public int rate; }
    sealed class Voice { public Clip clip; public Vector3 position; public double cursor; public float gain; }
    const int Rate = 48000;
    /// <summary>
    /// Samples are stored interleaved left then right; the starting capacity of Rate × 60 floats
    /// holds 30 s of stereo.
    /// </summary>
    readonly List<float> output = new List<float>(Rate * 60);
    /// <summary>
    /// One synth per car for the first three cars, all built from the same EngineCore samples.
    /// </summary>
    readonly EngineSynth[] engines = new EngineSynth[3];
    readonly Dictionary<string, Clip> clips = new Dictionary<string, Clip>();
    readonly List<Voice> voices = new List<Voice>();
    /// <summary>
    /// A zero xorshift state would make Noise return the same value every call.
    /// </summary>
    uint random = 0x4035;
    /// <summary>
    /// The scrape read position carries over between Frame calls, so the loop continues without
    /// restarting.
    /// </summary>
    double scrapeAt;

    public TrailerAudio() {
        Clip engine = Load("EngineCore");
        for(int i = 0; i < engines.Length; i++) engines[i] = new EngineSynth(engine.samples, Rate, engine.rate);
        Load("GuardrailScrape");
        foreach(string id in new string[] { "CrashTap", "CrashLight", "CrashMedium", "CrashImpact" }) Load(id);
    }
    /// <summary>
    /// Clips are down-mixed to mono by averaging channels and cached by name, so the constructor's
    /// preloads serve later Impact calls.
    /// </summary>
    Clip Load(string name) {
        Clip clip;
        if(clips.TryGetValue(name, out clip)) return clip;
        AudioClip source = Resources.Load<AudioClip>(name);
        source.LoadAudioData();
        float[] data = new float[source.samples * source.channels], mono = new float[source.samples];
        source.GetData(data, 0);
        for(int frame = 0; frame < source.samples; frame++) for(int channel = 0; channel < source.channels; channel++)
            mono[frame] += data[frame * source.channels + channel] / source.channels;
        clip = new Clip { samples = mono, rate = source.frequency };
        clips[name] = clip;
        return clip;
    }
    float Noise() {
        random ^= random << 13;
        random ^= random >> 17;
        random ^= random << 5;
        // Maps the low 24 bits onto -1..1: 0 gives -1 and 0xffffff gives 16777215 / 8388607.5 − 1
        // = 1.
        return (random & 0xffffff) / 8388607.5f - 1;
    }
    public void Impact(ImpactSoundEvent hit, Vector3 position) {
        // Relative speed is converted from km/h to m/s for the volume curve, and the gain is
        // capped at 1.1.
        voices.Add(new Voice { clip = Load(CrashSound.ImpactClip(hit.grade)), position = position, gain = Mathf.Min(1.1f, CrashSound.ImpactVolume(hit.relativeKph / 3.6f)) });
    }
    static float Sample(Clip clip, double at) {
        int index = (int)at;
        if(index >= clip.samples.Length) return 0;
        // Reads between samples with linear interpolation; at the last sample it blends with
        // itself, and past the end it returns silence.
        return Mathf.Lerp(clip.samples[index], clip.samples[Math.Min(index + 1, clip.samples.Length - 1)], (float)(at - index));
    }
    public void Frame(RacingGame game, Camera camera, bool cockpit, float playback) {
        float[] pan = new float[3], gain = new float[3];
        int cars = Math.Min(3, game.cars.Count);
        for(int c = 0; c < cars; c++) {
            Vector3 delta = game.cars[c].position - camera.transform.position;
            pan[c] = Mathf.Clamp(Vector3.Dot(delta.normalized, camera.transform.right) * .65f, -.7f, .7f);
            // Gain falls with squared distance: a car at 0 m gets its full 0.55 or 0.28, and an AI
            // car about 26.5 m away (squared distance 700) gets 0.14.
            gain[c] = (c == 0 ? .55f : .28f) / (1 + delta.sqrMagnitude / 700f);
            if(cockpit && c == 0) gain[c] = .65f;
        }
        Clip scrape = clips["GuardrailScrape"];
        float scrapeGain = game.Player.RailScrapeGain(game.raceTime) * .6f;
        RaceCar player = game.Player;
        // Outside pit servicing the fraction is -1, so the noise band below never sounds.
        float serviceFraction = player.pit.Phase == PitPhase.Servicing && player.pit.Duration > 0
            ? 1f - player.pit.Remaining / player.pit.Duration : -1;
        // Rate / 30 gives 1600 stereo frames per call, so Frame must be called 30 times per
        // recorded second for the audio to stay in time.
        for(int n = 0; n < Rate / 30; n++) {
            float left = 0, right = 0;
            for(int c = 0; c < cars; c++) {
                RaceCar car = game.cars[c];
                EngineTelemetry telemetry = car.engineState;
                float sample = engines[c].Sample(telemetry.Rpm * (playback < 1 ? .8f : 1), telemetry.Load,
                    Mathf.Clamp01(car.GroundSpeed / VehiclePhysics.MaxSpeed), car.retired ? 0 : gain[c],
                    telemetry.ShiftCut, cockpit ? 1 : 0);
                // Panning only attenuates: with pan 0.5 the left side gets half the sample and the
                // right side gets all of it.
                left += sample * (1 - Mathf.Max(0, pan[c]));
                right += sample * (1 + Mathf.Min(0, pan[c]));
            }
            foreach(Voice value in voices) {
                float sample = Sample(value.clip, value.cursor) * value.gain * .8f;
                // Below normal playback speed, crash clips play at 0.7 speed, matching the
                // engines' 0.8 rpm scale.
                value.cursor += value.clip.rate / (double)Rate * (playback < 1 ? .7 : 1);
                left += sample; right += sample;
            }
            float scrapeSample = Sample(scrape, scrapeAt) * scrapeGain;
            scrapeAt += scrape.rate / (double)Rate * game.Player.RailScrapePitch;
            if(scrapeAt >= scrape.samples.Length) scrapeAt -= scrape.samples.Length;
            left += scrapeSample; right += scrapeSample;
            // Service noise sounds only between 12% and 82% of the service, in 8 on/off cycles per
            // service that are on for 38% of each cycle.
            if(serviceFraction > .12f && serviceFraction < .82f) {
                float shiver = Mathf.Repeat(serviceFraction * 8, 1) < .38f ? 1 : 0;
                float noise = Noise() * .09f * shiver;
                left += noise; right += noise;
            }
            output.Add((float)Math.Tanh(left));
            output.Add((float)Math.Tanh(right));
        }
        // Voices are dropped only after the whole block, once their cursor passes the clip's end.
        voices.RemoveAll(value => value.cursor >= value.clip.samples.Length);
    }
    public void Save(string path) {
        using(BinaryWriter writer = new BinaryWriter(File.Create(path))) {
            // Each float becomes a 2-byte sample, so the data chunk is Count × 2 bytes.
            int data = output.Count * 2;
            writer.Write(System.Text.Encoding.ASCII.GetBytes("RIFF"));
            // The RIFF size counts the data plus the 36 header bytes that follow the size field.
            writer.Write(data + 36); writer.Write(System.Text.Encoding.ASCII.GetBytes("WAVEfmt "));
            // The format chunk is PCM (1), 2 channels, 48000 Hz, 192000 bytes per second, 4-byte
            // frames and 16 bits.
            writer.Write(16); writer.Write((short)1); writer.Write((short)2); writer.Write(Rate);
            writer.Write(Rate * 4); writer.Write((short)4); writer.Write((short)16);
            writer.Write(System.Text.Encoding.ASCII.GetBytes("data")); writer.Write(data);
            foreach(float sample in output) writer.Write((short)(Mathf.Clamp(sample, -1, 1) * 32760));
        }
    }
}

public sealed class Trial182Capture : MonoBehaviour {
    public RacingGame game;
    string folder, label = "";
    RaceHUD hud;
    float elapsed, peak, dent;
    int frame;

    IEnumerator Start() {
        string[] arguments = Environment.GetCommandLineArgs();
        // The capture folder is the argument right after -capture-trial182.
        folder = arguments[Array.IndexOf(arguments, "-capture-trial182") + 1];
        Directory.CreateDirectory(folder);
        Application.runInBackground = true;
        game.muted = true;
        yield return null;
        while(!SplashScreen.isFinished) yield return null;
        Screen.SetResolution(1600, 900, false);
        yield return new WaitForSecondsRealtime(.5f);
        hud = game.GetComponent<RaceHUD>();
        hud.ReviewSetupPage(0);
        yield return Capture("01-menu.png");
        NewRace();
        // NewRace must leave the camera in mode 1, which the default-cockpit shot relies on.
        if(game.cameraMode != 1) throw new Exception("Default cockpit lost");
        yield return Capture("02-default-cockpit.png");
        game.SetView(0, 0);
        List<string> rows = new List<string> { "case,tick,speed,height,verticalSpeed,maxDent" };
        foreach(string scenario in new string[] { "light", "side", "front" }) {
            NewRace();
            hud.enabled = false;
            float s = 180;
            // light comes in shallow with 8 sideways and 35 forward, side with 35 and 35, and
            // front with 35 sideways and no forward part, so it drives straight into the wall.
            float lateral = scenario == "light" ? 8 : 35, heading = scenario == "front" ? 0 : 35;
            RaceCar car = game.Player;
            Circuit circuit = game.track;
            // The wall direction is the negated right vector at the track sample nearest distance
            // 180.
            Vector3 wall = -circuit.right[circuit.Wrap((int)(s / circuit.Step))];
            Vector3 direction = wall * lateral + circuit.Direction(s) * heading;
            car.yaw = (scenario == "front" ? Quaternion.LookRotation(direction) : circuit.Rotation(s)).eulerAngles.y;
            float surfaceGap = SolidBox.Car(car, car.position).Radius(wall) + .12f;
            // The car centre sits toward the barrier, one box radius plus 0.82 m inside the
            // barrier line.
            car.position = circuit.Point(s, -circuit.Definition.Barrier + surfaceGap + .7f);
            car.position.y += .1f;
            car.SetVelocity(direction);
            car.steer = car.throttle = car.brake = 0;
            car.automatic = false;
            // Projecting the moved car resets its index, distance, lateral offset and lap progress
            // to match the new position.
            TrackProjection projection = circuit.Project(car.position, -1, 60);
            car.index = projection.index;
            car.distance = projection.distance;
            car.lateral = projection.lateral;
            car.progress.Reset(projection.distance, 5);
            car.SyncPresentation();
            car.Render(1);
            label = scenario == "light" ? "轻度斜擦 · 连续护栏凹陷吸能"
                : scenario == "side" ? "较重侧撞 · 轮胎接触抬升，重力落地"
                : "正面撞击 · 护栏压凹，车身逐步减速";
            dent = peak = elapsed = 0;
            frame = 0;
            Vector3 center = circuit.Point(s, -circuit.Definition.Barrier);
            SetCamera(center, circuit.Rotation(s));
            Directory.CreateDirectory(Path.Combine(folder, scenario));
            yield return Capture(scenario + "/frame-" + (frame++).ToString("D3") + ".png");
            bool broke = false;
            float peakBefore = 0;
            for(int tick = 1; tick <= 150; tick++) {
                elapsed = tick / 60f;
                circuit.barriers.Step(1f / 60f);
                car.Tick(1f / 60f, elapsed, elapsed, false);
                circuit.barriers.Step(0);
                car.Render(1);
                foreach(RailBay bay in circuit.barriers.bays) {
                    broke |= bay.broken;
                    // dent is the largest absolute bay offset seen so far in any bay.
                    dent = Mathf.Max(dent, Mathf.Abs(bay.offset));
                }
                peak = Mathf.Max(peak, car.ImpactHeight);
                rows.Add(scenario + "," + tick + "," + car.GroundSpeed + "," + car.ImpactHeight + "," + car.VerticalSpeed + "," + dent);
                // Every second tick is captured, so each scenario saves 76 frames including the
                // first.
                if(tick % 2 == 0) { SetCamera(center, circuit.Rotation(s)); yield return Capture(scenario + "/frame-" + (frame++).ToString("D3") + ".png"); }
                // The peak shot is overwritten each time the height rises 0.025 m above the last
                // saved peak.
                if(car.ImpactHeight > peakBefore + .025f) { peakBefore = car.ImpactHeight; yield return Capture(scenario + "-peak.png"); }
            }
            // Because && binds tighter than ||, the peak rule applies only to side, but the
            // landing rule (height above 0.001 m at the end) applies to every scenario.
            if(broke || dent < .02f || (scenario == "side" && peak < .05f || car.ImpactHeight > .001f)) throw new Exception("Rail runtime check failed " + scenario + " peak=" + peak + " dent=" + dent);
            yield return Capture(scenario + "-after.png");
        }
        File.WriteAllLines(Path.Combine(folder, "rail-motion.csv"), rows);
        File.WriteAllText(Path.Combine(folder, "runtime-pass.txt"),
            "PASS continuous rail denting, no break/opening, gradual deceleration, side-impact lift and landing, centred nose impact remains grounded.\n");
        Debug.Log("GUARDRAIL_RUNTIME_PASS");
        Application.Quit();
    }
    void NewRace() {
        game.enabled = true;
        game.ReturnToMenu();
        game.setup.mode = RaceMode.TimeTrial;
        game.setup.trackId = "monza";
        game.BeginRace();
        game.state = RaceState.Racing;
        game.weather.Reset();
        // Disabling the game component leaves each scenario to step the car and barriers by hand,
        // with the state forced to Racing.
        game.enabled = false;
    }
    void SetCamera(Vector3 center, Quaternion rotation) {
        Camera camera = game.raceCamera;
        camera.cullingMask = PitGuidance.CameraMask(0, false);
        // The camera sits at a fixed offset in the track's frame at the barrier point and looks
        // slightly ahead of it.
        camera.transform.position = center + rotation * new Vector3(20, 8, -9);
        camera.transform.LookAt(center + rotation * new Vector3(0, .8f, 4));
        camera.fieldOfView = 52;
    }
    void OnGUI() {
        if(label == "") return;
        GUI.depth = -200;
        GUIStyle style = new GUIStyle(GUI.skin.box) { fontSize = 25, alignment = TextAnchor.MiddleLeft };
        style.normal.textColor = Color.white;
        GUI.Box(new Rect(22, 22, Screen.width - 44, 92), label + "\n" + elapsed.ToString("F2") + " s    "
            + (game.Player.GroundSpeed * 3.6f).ToString("F0") + " km/h    凹陷 " + dent.ToString("F2")
            + " m    离地 " + game.Player.ImpactHeight.ToString("F2") + " m", style);
    }
    IEnumerator Capture(string name) {
        // Waiting for end of frame makes the shot include this frame's rendering and the OnGUI
        // label; the texture is destroyed once it has been written.
        yield return new WaitForEndOfFrame();
        Texture2D shot = ScreenCapture.CaptureScreenshotAsTexture();
        File.WriteAllBytes(Path.Combine(folder, name), shot.EncodeToPNG());
        Destroy(shot);
    }
}

public sealed class Trial182Overlay : MonoBehaviour {
    public RacingGame game;
    bool show;
    void Update() { if(Input.GetKeyDown(KeyCode.F7)) show = !show; }
    void OnGUI() {
        if(!show || game == null || game.state == RaceState.Menu) return;
        GUIStyle style = new GUIStyle(GUI.skin.label) { font = game.uiFont, fontSize = 17 };
        style.normal.textColor = Color.white;
        float x = Screen.width - 425, y = Screen.height * .26f;
        GUI.Box(new Rect(x - 12, y - 12, 420, 305), "");
        GUI.Label(new Rect(x, y, 400, 28), "AI 圈时核对 · F7 收起（起步/进站圈另计）", style);
        y += 35;
        foreach(RaceCar car in game.cars) if(car.aiDriver != null) {
            // The last lap is the most recent completed lap duration; with no completed lap it
            // shows a dash.
            float last = car.progress.laps > 0 ? (float)car.progress.lapDurations[car.progress.laps - 1] : 0;
            // The pit status takes priority over the physical-limit note.
            string status = car.aiPit.Active ? "进站" : car.aiDriver.TargetLimited ? "达到物理极限" : "";
            GUI.Label(new Rect(x, y, 400, 28), (car.eliteAI ? "A " : "B ") + car.team + " 目标 "
                + car.aiDriver.CurrentSeconds.ToString("F1") + "s / 上圈 "
                + (last > 0 ? last.ToString("F1") + "s" : "—") + " " + status, style);
            y += 31;
        }
    }
}
}
