/*
 * Provides on-screen touch driving controls for up to two split-screen players, an automated
 * motion-profiling run, and a Windows chat input helper. MobileDrive keeps static state: finger
 * slot arrays map each touch id to a player and an action, layout centres are stored as fractions
 * of the screen, and two DriverInput values are rebuilt from the held fingers whenever a pointer
 * changes. Sample reads Unity touches each frame and passes them through SamplePointer and
 * ProcessPointer. Recompute turns the held fingers into steering, throttle and brake, and Merge
 * folds these into keyboard input. LoadLayout parses saved layouts, and EncodeLayout and SaveLocal
 * write them to PlayerPrefs. MotionReviewProbe runs scripted driving phases and writes timing
 * files when a command-line flag is present, and NativeChatInput prepares IME input and opens the
 * system on-screen keyboard.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering;
using Unity.Profiling;

namespace FentaTra
{
    public static class MobileDrive
    {
        /// <summary>
        /// Touch-derived input for each player, index 0 or 1; Current and Merge read it.
        /// </summary>
        static readonly DriverInput[] inputs = new DriverInput[2];
        /// <summary>
        /// Ten finger slots share an index: fingers holds the touch id, or -1 when the slot is
        /// free, and owners and actions hold the player and the control that finger took on
        /// touch-down.
        /// </summary>
        static readonly int[] fingers = new int[10], owners = new int[10], actions = new int[10];
        /// <summary>
        /// Centres of actions 0 to 3 as fractions of width and height; ButtonRect reads them only
        /// while customLayout is set.
        /// </summary>
        static readonly Vector2[] centres = new Vector2[4];
        /// <summary>
        /// Suffix of the PlayerPrefs key; while it is empty SaveLocal stores nothing.
        /// </summary>
        static string layoutOwner = "";
        static bool initialized, customLayout;
        internal static bool ReviewEnabled;
        public static bool Enabled => Application.platform == RuntimePlatform.Android || ReviewEnabled;
        public static SteeringControl Steering { get; private set; }
        public static ThrottleControl Throttle { get; private set; }
        /// <summary>
        /// A ReservedFutureOption steering value falls back to Joystick. Reset releases every held
        /// finger so that none stays bound to a control whose shape has just changed.
        /// </summary>
        public static void SetModes(SteeringControl steering, ThrottleControl throttle)
        {
            Steering = steering == SteeringControl.ReservedFutureOption ? SteeringControl.Joystick : steering;
            Throttle = throttle;
            Reset();
        }

        /// <summary>
        /// Action 1 only exists as a button in Buttons steering, and action 2 is hidden in Combined
        /// throttle because the action 3 bar also brakes.
        /// </summary>
        public static bool Visible(int action)
        {
            if (action == 1 && Steering != SteeringControl.Buttons) return false;
            return action != 2 || Throttle != ThrottleControl.Combined;
        }
        /// <summary>
        /// Starts from the square from ButtonRect and reshapes it for joystick, slider or combined
        /// bar. It then clamps the result 18 px inside the sides and into the lower 55% of the
        /// height. Example: at width 800 the joystick side is min(230, 208) * .92 = 191.36.
        /// </summary>
        public static Rect ControlRect(int action, float width, float height)
        {
            var r = ButtonRect(action, width, height);
            if (action == 0 && Steering != SteeringControl.Buttons)
            {
                r.width = r.height = Mathf.Min(230, width * .26f) * .92f;
                // Without a custom layout the joystick sits 150 px above the bottom, at x 150 on
                // narrow views under 1000 and at x 220 otherwise.
                r.center = customLayout ? ButtonRect(0, width, height).center : new Vector2(width < 1000 ? 150 : 220, height - 150);
            }
            if (action == 3 && Throttle == ThrottleControl.Adjustable)
            {
                // Keeps the right edge of the square, so the 104 px-high slider grows leftward.
                var old = r.xMax;
                r.width = Mathf.Min(340, width * .37f);
                r.height = 104;
                r.x = old - r.width;
            }
            if (action == 3 && Throttle == ThrottleControl.Combined)
            {
                // By default the 112x320 bar is centred midway between the default brake and
                // throttle positions.
                var c = customLayout ? r.center : (DefaultCentre(2, width, height) + DefaultCentre(3, width, height)) * .5f;
                r.width = 112; r.height = 320; r.center = c;
            }
            // The Max calls keep each clamp range valid when the rect is larger than the space
            // between the margins.
            r.x = Mathf.Clamp(r.x, 18, Mathf.Max(18, width - r.width - 18));
            r.y = Mathf.Clamp(r.y, height * .45f, Mathf.Max(height * .45f, height - r.height - 18));
            return r;
        }
        /// <summary>
        /// The safe area applies only while touch controls are enabled; otherwise the full screen
        /// is used.
        /// </summary>
        public static Rect Area => Enabled ? Screen.safeArea : new Rect(0, 0, Screen.width, Screen.height);
        static float ControlSize(float width)
        {
            // Example: width 800 gives min(142, 180) * 1.12 = 159.04, and width 400 gives 80 *
            // 1.12 = 89.6.
            return Mathf.Min(142, (width - 80) / 4) * 1.12f;
        }
        static Vector2 DefaultCentre(int action, float width, float height)
        {
            // Actions 0 and 1 sit left to right along the bottom, and 2 and 3 sit on the right
            // with 3 raised 200 px. Example: at width 800 the size is 159.04 and the gap is
            // 130.41, so action 0 is at x 130.41 and action 1 at 130.41 + 211.04 = 341.45.
            var size = ControlSize(width); float gap = Mathf.Max(size * .82f, 98), pitch = size + 52;
            if (action < 2) return new Vector2(gap + action * pitch, height - size * .5f - 28);
            float x = width - (width < 1000 ? 40 : 261) - size * .5f;
            return new Vector2(x, action == 3 ? height - size * .5f - 228 : height - size * .5f - 28);
        }
        public static Rect ButtonRect(int action, float width, float height)
        {
            var size = ControlSize(width); float w = size, h = size;
            // Stored fractions are scaled back to pixels for the current view size.
            var c = customLayout ? new Vector2(centres[action].x * width, centres[action].y * height) : DefaultCentre(action, width, height);
            // Keeps the whole square at least 18 px inside every edge.
            c.x = Mathf.Clamp(c.x, size * .5f + 18, width - size * .5f - 18);
            c.y = Mathf.Clamp(c.y, h * .5f + 18, height - h * .5f - 18);
            return new Rect(c.x - w * .5f, c.y - h * .5f, w, h);
        }
        /// <summary>
        /// A square at 86% of the throttle button size, placed 22 px left of the drive control and
        /// centred on it vertically, never closer than 12 px to the left edge.
        /// </summary>
        public static Rect ERSRect(float width, float height)
        {
            var driveControl = ControlRect(3, width, height);
            float size = ButtonRect(3, width, height).width * .86f;
            return new Rect(Mathf.Max(12, driveControl.x - size - 22), driveControl.y + (driveControl.height - size) * .5f, size, size);
        }
        /// <summary>
        /// Resets to the default layout and the Buttons/Fixed modes first, so any rejected input
        /// leaves those defaults in place. An empty argument falls back to the owner's saved
        /// string. The format is four x,y pairs in invariant culture, optionally followed by
        /// steering and throttle codes 0 to 2. Values parsed before a rejection stay in centres but
        /// are ignored, because customLayout stays false.
        /// </summary>
        public static void LoadLayout(string owner, string encoded)
        {
            layoutOwner = owner ?? ""; customLayout = false;
            SetModes(SteeringControl.Buttons, ThrottleControl.Fixed);
            if (string.IsNullOrEmpty(encoded)) encoded = PlayerPrefs.GetString("SolteroControls." + layoutOwner, "");
            var values = (encoded ?? "").Split(',');
            if (values.Length != 8 && values.Length != 10) return;
            int steering = 0, throttle = 0;
            if (values.Length == 10 &&
                (!int.TryParse(values[8], out steering) || steering < 0 || steering > 2 ||
                 !int.TryParse(values[9], out throttle) || throttle < 0 || throttle > 2)) return;
            for (int i = 0; i < 4; i++)
                if (!float.TryParse(values[i * 2], NumberStyles.Float, CultureInfo.InvariantCulture, out centres[i].x) ||
                    !float.TryParse(values[i * 2 + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out centres[i].y)) return;
            // NaN needs its own test because comparisons with it are false. The ranges match the
            // clamps used when saving.
            for (int i = 0; i < 4; i++)
                if (float.IsNaN(centres[i].x) || float.IsNaN(centres[i].y) ||
                    centres[i].x < .03f || centres[i].x > .97f || centres[i].y < .45f || centres[i].y > .97f) return;
            // Set before SetModes, which leaves customLayout untouched.
            customLayout = true; SetModes((SteeringControl)steering, (ThrottleControl)throttle);
        }
        /// <summary>
        /// Fixes the current positions into centres first, so the result always has ten fields that
        /// LoadLayout accepts.
        /// </summary>
        public static string EncodeLayout(float width, float height)
        {
            EnsureCentres(width, height);
            var values = new string[10];
            for (int i = 0; i < 4; i++)
            {
                values[i * 2] = centres[i].x.ToString("F5", CultureInfo.InvariantCulture);
                values[i * 2 + 1] = centres[i].y.ToString("F5", CultureInfo.InvariantCulture);
            }
            // Modes are written as enum integers, matching the 0 to 2 range that LoadLayout
            // checks.
            values[8] = ((int)Steering).ToString(); values[9] = ((int)Throttle).ToString();
            return string.Join(",", values);
        }
        /// <summary>
        /// Snapshots where each control currently appears as fractions and switches to the custom
        /// layout, so moving one control keeps the others in place. The joystick and the combined
        /// bar take their ControlRect centre because they are not placed at the default square's
        /// centre.
        /// </summary>
        static void EnsureCentres(float width, float height)
        {
            if (customLayout) return;
            for (int i = 0; i < 4; i++)
            {
                var c = (i == 0 && Steering != SteeringControl.Buttons) || (i == 3 && Throttle == ThrottleControl.Combined)
                    ? ControlRect(i, width, height).center : DefaultCentre(i, width, height);
                // Example: a centre of (130.41, 500) on an 800x600 view becomes (0.163, 0.833).
                centres[i] = new Vector2(Mathf.Clamp(c.x / width, .03f, .97f), Mathf.Clamp(c.y / height, .45f, .97f));
            }
            customLayout = true;
        }
        /// <summary>
        /// Action codes outside 0 to 3 are ignored. The pixel centre is stored as a clamped
        /// fraction.
        /// </summary>
        public static void SetButtonCentre(int action, Vector2 centre, float width, float height)
        {
            if (action < 0 || action > 3) return;
            EnsureCentres(width, height);
            centres[action] = new Vector2(Mathf.Clamp(centre.x / width, .03f, .97f), Mathf.Clamp(centre.y / height, .45f, .97f));
        }
        /// <summary>
        /// Only saves once LoadLayout has set an owner.
        /// </summary>
        public static void SaveLocal(float width, float height)
        {
            if (string.IsNullOrEmpty(layoutOwner)) return;
            PlayerPrefs.SetString("SolteroControls." + layoutOwner, EncodeLayout(width, height));
            PlayerPrefs.Save();
        }
        /// <summary>
        /// Saved PlayerPrefs stay as they are until SaveLocal runs again.
        /// </summary>
        public static void ResetLayout()
        {
            customLayout = false; SetModes(SteeringControl.Buttons, ThrottleControl.Fixed);
        }
        /// <summary>
        /// Only the fingers array marks slots as free; owners and actions are read only for slots
        /// that hold an id.
        /// </summary>
        public static void Reset()
        {
            for (int i = 0; i < fingers.Length; i++) fingers[i] = -1;
            inputs[0] = inputs[1] = new DriverInput(); initialized = true;
        }
        /// <summary>
        /// Inputs are cleared on every call, so with no touches both players get zero input.
        /// </summary>
        public static void Sample(RacingGame game)
        {
            if (!Enabled) return;
            if (!initialized) Reset();
            inputs[0] = inputs[1] = new DriverInput();
            // When the window is unfocused, outside countdown and racing, or while an online
            // overlay or spectating is active, every finger is released.
            if (!Application.isFocused || (game.state != RaceState.Racing && game.state != RaceState.Countdown) || game.online != null && (game.online.Overlay || game.online.Spectating))
            { Reset(); return; }
            var area = Area;
            float scale = RaceHUD.UIScale;
            // Each player's viewport width in UI units. Example: a 2400 px area at scale 2 with
            // two players gives 600.
            float width = area.width / scale / game.racePlayers;
            float height = area.height / scale;
            for (int f = 0; f < Input.touchCount; f++)
            {
                var touch = Input.GetTouch(f);
                // Touch y grows upward in Unity, so it is flipped to count down from the top of
                // the safe area.
                SamplePointer(game, touch.fingerId, touch.phase, new Vector2((touch.position.x - area.x) / scale, (area.yMax - touch.position.y) / scale), width, height);
            }
        }
        /// <summary>
        /// A new touch on a player's ERS area triggers ERS and is not bound to any control. After
        /// processing, players without a car, or whose car is done or locked in the pit, lose their
        /// input and fingers.
        /// </summary>
        static void SamplePointer(RacingGame game, int id, TouchPhase phase, Vector2 point, float width, float height)
        {
            int owner = Mathf.FloorToInt(point.x / width);
            if (phase == TouchPhase.Began && owner >= 0 && owner < game.racePlayers)
            {
                var local = new Vector2(point.x - owner * width, point.y);
                if (ERSPresentation.TouchRect(game, owner, width, height).Contains(local))
                { game.ActivateERS(owner); return; }
            }
            ProcessPointer(id, phase, point, width, height, game.racePlayers);
            for (int p = 0; p < game.racePlayers; p++) if (p >= game.cars.Count || game.cars[p].Done || game.cars[p].pit.Locked)
                { inputs[p] = new DriverInput(); for (int f = 0; f < fingers.Length; f++) if (owners[f] == p) fingers[f] = -1; }
        }
        /// <summary>
        /// Ended and Canceled free the finger's slot. Began claims a slot for the first visible
        /// control under the point. Other phases update the held finger's last position. Input is
        /// rebuilt after each change.
        /// </summary>
        public static void ProcessPointer(int id, TouchPhase phase, Vector2 point, float width, float height, int players = 1)
        {
            if (!initialized) Reset();
            int owned = Array.IndexOf(fingers, id);
            if (phase == TouchPhase.Ended || phase == TouchPhase.Canceled)
            { if (owned >= 0) fingers[owned] = -1; Recompute(width, height); return; }
            if (phase == TouchPhase.Began)
            {
                int player = Mathf.FloorToInt(point.x / width);
                // Only two input slots exist, so players past index 1 get no touch controls.
                if (player < 0 || player >= players || player > 1) return;
                point.x -= player * width;
                for (int action = 0; action < 4; action++)
                {
                    if (!Visible(action)) continue;
                    if (!ControlRect(action, width, height).Contains(point)) continue;
                    bool occupied = false;
                    // One finger per control per player; a second finger on an occupied control is
                    // dropped.
                    for (int i = 0; i < fingers.Length; i++) if (fingers[i] >= 0 && owners[i] == player && actions[i] == action) occupied = true;
                    if (occupied) return;
                    // When all ten slots are taken, the touch is ignored.
                    owned = Array.IndexOf(fingers, -1);
                    if (owned < 0) break;
                    fingers[owned] = id; owners[owned] = player; actions[owned] = action;
                    // The touch-down point is kept because the slider and the combined bar measure
                    // drag from it.
                    pointerStarts[owned] = pointerLast[owned] = point; break;
                }
            }
            else if (owned >= 0)
            {
                // Uses the owner recorded at touch-down, so dragging across the split keeps
                // controlling the same player.
                point.x -= owners[owned] * width;
                pointerLast[owned] = point;
            }
            Recompute(width, height);
        }
        /// <summary>
        /// Rebuilds from scratch. Button effects add up, so left and right held together cancel,
        /// while analog controls overwrite their value.
        /// </summary>
        static void Recompute(float width, float height)
        {
            inputs[0] = inputs[1] = new DriverInput();
            for (int f = 0; f < fingers.Length; f++) if (fingers[f] >= 0)
                {
                    int owner = owners[f], action = actions[f]; var rect = ControlRect(action, width, height);
                    // Joystick steering is the horizontal offset from the rect centre over the
                    // travel. Example: width 191.36 gives 45.9 px of travel, so a finger 23 px
                    // right yields 0.5. The slider's throttle is the rightward drag over width
                    // minus 64; at width 340, 138 px gives 0.5.
                    if (action == 0 && Steering != SteeringControl.Buttons)
                        inputs[owner].steering = Mathf.Clamp((pointerLast[f].x - rect.center.x) / JoystickTravel(rect), -1, 1);
                    else if (action == 3 && Throttle == ThrottleControl.Adjustable)
                        inputs[owner].throttle = Mathf.Clamp01((pointerLast[f].x - pointerStarts[f].x) / (rect.width - 64));
                    else if (action == 3 && Throttle == ThrottleControl.Combined)
                    {
                        // Half of the usable bar height: (320 - 64) / 2 = 128. Upward drag is
                        // positive, and a 4% dead zone is cut off and rescaled, so a raw value of
                        // .5 becomes .479. Negative values brake and hold reverse.
                        float half = (rect.height - 64) * .5f;
                        float raw = (pointerStarts[f].y - pointerLast[f].y) / half;
                        float value = Mathf.Sign(raw) * Mathf.Clamp01((Mathf.Abs(raw) - .04f) / .96f);
                        inputs[owner].throttle = Mathf.Max(0, value);
                        inputs[owner].brake = Mathf.Max(0, -value);
                        inputs[owner].reverseHeld = value < 0;
                    }
                    else ApplyAction(ref inputs[owner], action);
                }
        }
        /// <summary>
        /// Horizontal drag in pixels that gives full steering.
        /// </summary>
        public static float JoystickTravel(Rect rect)
        {
            return rect.width * .24f;
        }
        /// <summary>
        /// Out-of-range player indices are clamped to 0 or 1.
        /// </summary>
        public static DriverInput Current(int player)
        {
            return inputs[Mathf.Clamp(player, 0, 1)];
        }
        /// <summary>
        /// Button mapping: 0 steers left, 1 steers right, 2 brakes and holds reverse, 3 gives full
        /// throttle.
        /// </summary>
        public static void ApplyAction(ref DriverInput input, int action)
        {
            switch (action) { case 0: input.steering--; break; case 1: input.steering++; break; case 2: input.brake = 1; input.reverseHeld = true; break; case 3: input.throttle = 1; break; }
        }
        /// <summary>
        /// Keyboard input passes through unchanged when touch is off or the player is not 0 or 1.
        /// Analog values take the larger of the two, reverse is ORed, and steering is summed then
        /// clamped, so opposite steering from the two sources cancels.
        /// </summary>
        public static DriverInput Merge(int player, DriverInput keyboard)
        {
            if (!Enabled || player < 0 || player > 1) return keyboard;
            var touch = inputs[player];
            keyboard.throttle = Mathf.Max(keyboard.throttle, touch.throttle);
            keyboard.brake = Mathf.Max(keyboard.brake, touch.brake);
            keyboard.reverseHeld |= touch.reverseHeld;
            keyboard.steering = Mathf.Clamp(keyboard.steering + touch.steering, -1, 1);
            return keyboard;
        }

        /// <summary>
        /// Indexed by finger slot, in player-local coordinates.
        /// </summary>
        static readonly Vector2[] pointerStarts = new Vector2[10], pointerLast = new Vector2[10];
    }

    /// <summary>
    /// The negative order runs this component's Update before default-order scripts each frame.
    /// </summary>
    [DefaultExecutionOrder(-500)]
    public sealed class MotionReviewProbe : MonoBehaviour
    {
        public RacingGame game;
        /// <summary>
        /// Read as Stopwatch ticks and zeroed by every Update, so each sample covers one frame.
        /// </summary>
        public static long SimulationTicks;
        public static MotionReviewProbe Active { get; private set; }
        public static bool Requested => Array.IndexOf(Environment.GetCommandLineArgs(), "-review-motion") >= 0;

        struct Sample
        {
            public int phase, gc, walls;
            public double elapsed, frame, sim, alloc, batches, draws, main;
            public double speed, steer, x, z;
        }
        /// <summary>
        /// A fixed capacity; frames past 20000 reach only the per-phase summary lists.
        /// </summary>
        readonly Sample[] samples = new Sample[20000];
        readonly List<double> frameMs = new List<double>(1000), simMs = new List<double>(1000), allocations = new List<double>(1000);
        readonly string[] phases = { "straight", "brake", "left-turn", "right-turn", "cockpit-brake", "cockpit-turn" };
        /// <summary>
        /// Stays -1 until Start reaches NextPhase, which keeps Update idle before then.
        /// </summary>
        int phase = -1; string output; int frames, sampleCount, gc0, fontRebuilds;
        float began;
        long priorAllocated;
        ProfilerRecorder batches, drawCalls, mainThread, gcFrame;

        /// <summary>
        /// Destroys itself unless the flag is present. The argument after the flag is the output
        /// folder, otherwise a motion-review folder under persistentDataPath. It then waits for the
        /// splash screen, starts a 50-lap race, starts the profiler recorders and begins the first
        /// phase.
        /// </summary>
        IEnumerator Start()
        {
            var arguments = Environment.GetCommandLineArgs();
            int index = Array.IndexOf(arguments, "-review-motion");
            if (!Requested) { Destroy(this); yield break; }
            output = Path.GetFullPath(index >= 0 && index + 1 < arguments.Length ? arguments[index + 1] : Path.Combine(Application.persistentDataPath, "motion-review"));
            Directory.CreateDirectory(output);
            Application.runInBackground = true;
            game.muted = true;
            yield return null;
            game.tuning.enabled = false; game.accounts.Guest(); game.accounts.Message = "";
            while (!SplashScreen.isFinished) yield return null;
            Active = this;
            game.setup.mode = RaceMode.Competitive; game.setup.laps = 50;
            game.BeginRace(); game.weather.Reset(); yield return null;
            batches = ProfilerRecorder.StartNew(ProfilerCategory.Render, "Batches Count");
            drawCalls = ProfilerRecorder.StartNew(ProfilerCategory.Render, "Draw Calls Count");
            mainThread = ProfilerRecorder.StartNew(ProfilerCategory.Internal, "Main Thread");
            gcFrame = ProfilerRecorder.StartNew(ProfilerCategory.Memory, "GC Allocated In Frame");
            File.WriteAllText(Path.Combine(output, "environment.txt"), "Unity=" + Application.unityVersion + "\nGPU=" + SystemInfo.graphicsDeviceName + "\nCPU=" + SystemInfo.processorType + "\nresolution=" + Screen.width + "x" + Screen.height + "\nEight cars; 60Hz simulation; identical local input replay. Frame timings include GPU/present/OS scheduling and are NOT Android device measurements.\n");
            UnityEngine.Debug.Log("MOTION_ENV version=" + Application.version + " gpu=" + SystemInfo.graphicsDeviceName + " resolution=" + Screen.width + "x" + Screen.height);
            Font.textureRebuilt += FontRebuilt;
            // Active is set again before the first phase begins.
            Active = this; NextPhase();
        }
        /// <summary>
        /// Writes percentile summaries for the finished phase, then advances. After the last phase
        /// it writes every sample to frames.csv and quits; otherwise it repositions the cars for
        /// the next phase.
        /// </summary>
        void NextPhase()
        {
            if (phase >= 0)
            {
                string summary = phases[phase] + " frames=" + frameMs.Count + " frame-p50/p95/p99-ms=" + Percentile(frameMs,.5) + "/" + Percentile(frameMs,.95) + "/" + Percentile(frameMs,.99) + " sim-p95-ms=" + Percentile(simMs,.95) + " alloc-p50=" + Percentile(allocations,.5) + " gc=" + (GC.CollectionCount(0)-gc0) + " fontRebuilds=" + fontRebuilds;
                File.AppendAllText(Path.Combine(output,"summary.txt"), summary + "\n"); UnityEngine.Debug.Log("MOTION_PROFILE " + summary);
            }
            phase++;
            if (phase >= phases.Length)
            {
                using (var rows = new StreamWriter(Path.Combine(output,"frames.csv")))
                {
                    rows.WriteLine("phase,elapsed,frameMs,simulationMs,allocatedBytes,gcCollections,batches,drawCalls,mainThreadMs,speed,steer,wallHits,positionX,positionZ");
                    for (int i = 0; i < sampleCount; i++) { var s=samples[i]; rows.WriteLine(string.Join(",", phases[s.phase], F(s.elapsed),F(s.frame),F(s.sim),F(s.alloc),s.gc,F(s.batches),F(s.draws),F(s.main),F(s.speed),F(s.steer),s.walls,F(s.x),F(s.z))); }
                }
                UnityEngine.Debug.Log("MOTION_REVIEW_PASS " + output); Active = null; Application.Quit(); return;
            }
            frameMs.Clear(); simMs.Clear(); allocations.Clear(); frames = 0; fontRebuilds = 0; began = Time.unscaledTime; gc0 = GC.CollectionCount(0);
            foreach (var car in game.cars)
            {
                car.Reset(50, TyreKind.Medium, car.id);
                // Turn phases 2, 3 and 5 start at 400 and speed 32, the others at 100 and 75. Each
                // car is offset a further 100 per id.
                float distance = phase == 2 || phase == 3 || phase == 5 ? 400 : 100;
                distance += car.id * 100; car.position = game.track.Point(distance, 0); car.RefreshProjection();
                var direction = game.track.Direction(distance); car.yaw = Mathf.Atan2(direction.x, direction.z) * Mathf.Rad2Deg;
                // Only car id 0 is manually driven, with AI disabled for all cars.
                car.speed = phase == 2 || phase == 3 || phase == 5 ? 32 : 75; car.automatic = car.id > 0; car.aiTier = AITier.None; car.aiPhysics = false; car.SyncPresentation(); car.Render(1);
            }
            // Phases 4 and 5 use view 1, which the phase names mark as cockpit.
            game.raceTime = 0; game.weather.Reset(); game.state = RaceState.Racing; game.SetView(phase >= 4 ? 1 : 0, 0);
            SimulationTicks = 0; priorAllocated = Allocated();
        }
        /// <summary>
        /// Scripted by time since the phase began. Brake phases use 0.4 throttle for 2 s, then full
        /// brake with reverse. Turn phases steer 0.18 * sin(2t); at t = 0.785 this gives -0.18 in
        /// phase 2 and +0.18 in phase 3.
        /// </summary>
        public DriverInput Input()
        {
            float age = Time.unscaledTime - began;
            if (phase == 1 || phase == 4) return new DriverInput { brake = age >= 2 ? 1 : 0, throttle = age < 2 ? .4f : 0, reverseHeld = age >= 2 };
            if (phase == 2 || phase == 3 || phase == 5) return new DriverInput { throttle = .35f, steering = (phase == 3 ? 1 : -1) * .18f * Mathf.Sin(age * 2) };
            return new DriverInput { throttle = .4f };
        }
        void Update()
        {
            // The first 1.5 s of each phase is not sampled, and the phase advances at 6 s, leaving
            // about 4.5 s of samples.
            if (Active != this || phase < 0 || phase >= phases.Length) return;
            float age = Time.unscaledTime - began;
            long allocated = Allocated();
            if (age >= 1.5f)
            {
                // Main-thread recorder values are nanoseconds, converted to ms by dividing by one
                // million.
                double frame = Time.unscaledDeltaTime * 1000, sim = SimulationTicks * 1000.0 / Stopwatch.Frequency;
                // Uses the profiler's per-frame GC figure when it is valid and positive, otherwise
                // the thread's allocation change since the previous Update.
                double alloc = gcFrame.Valid && gcFrame.LastValue > 0 ? gcFrame.LastValue : allocated - priorAllocated;
                frameMs.Add(frame); simMs.Add(sim); allocations.Add(alloc);
                var player = game.Player;
                if (sampleCount < samples.Length) samples[sampleCount++] = new Sample { phase=phase, elapsed=age, frame=frame, sim=sim, alloc=alloc, gc=GC.CollectionCount(0)-gc0, batches=batches.Valid ? batches.LastValue : -1, draws=drawCalls.Valid ? drawCalls.LastValue : -1, main=mainThread.Valid ? mainThread.LastValue / 1000000.0 : -1, speed=player.speed, steer=player.steer, walls=player.wallHits, x=player.position.x, z=player.position.z };
            }
            // Updated during the unsampled opening too, so each delta spans exactly one frame.
            priorAllocated = allocated;
            SimulationTicks = 0; frames++; if (age >= 6) NextPhase();
        }
        static string F(double value) { return value.ToString("F3", CultureInfo.InvariantCulture); }
        static long Allocated() { return GC.GetAllocatedBytesForCurrentThread(); }
        /// <summary>
        /// Floor-index percentile: 10 values at .95 take sorted index floor(9 * .95) = 8. An empty
        /// list gives n/a.
        /// </summary>
        static string Percentile(List<double> values, double at) { if (values.Count==0) return "n/a"; var a=values.ToArray(); Array.Sort(a); return F(a[(int)Math.Min(a.Length-1,Math.Floor((a.Length-1)*at))]); }
        void FontRebuilt(Font font) { if (font == game.uiFont) fontRebuilds++; }
        /// <summary>
        /// Unsubscribes the font callback and disposes the four recorders.
        /// </summary>
        void OnDestroy() { Font.textureRebuilt -= FontRebuilt; if (Active==this) Active=null; batches.Dispose(); drawCalls.Dispose(); mainThread.Dispose(); gcFrame.Dispose(); }
    }

    public static class NativeChatInput
    {
        [System.Runtime.InteropServices.DllImport("user32.dll")] static extern IntPtr GetActiveWindow();
        [System.Runtime.InteropServices.DllImport("user32.dll")] static extern int GetKeyboardLayoutList(int n, [System.Runtime.InteropServices.Out] IntPtr[] list);
        [System.Runtime.InteropServices.DllImport("user32.dll")] static extern IntPtr ActivateKeyboardLayout(IntPtr hkl, uint flags);
        [System.Runtime.InteropServices.DllImport("user32.dll")] static extern bool PostMessage(IntPtr hwnd, uint msg, IntPtr w, IntPtr l);
        [System.Runtime.InteropServices.DllImport("imm32.dll")] static extern IntPtr ImmGetContext(IntPtr hwnd);
        [System.Runtime.InteropServices.DllImport("imm32.dll")] static extern bool ImmSetOpenStatus(IntPtr context, bool open);
        [System.Runtime.InteropServices.DllImport("imm32.dll")] static extern bool ImmSetConversionStatus(IntPtr context, uint conversion, uint sentence);
        [System.Runtime.InteropServices.DllImport("imm32.dll")] static extern bool ImmReleaseContext(IntPtr hwnd, IntPtr context);

        /// <summary>
        /// Turns on Unity IME composition. Through user32 and imm32 it activates the first keyboard
        /// layout whose low ten bits equal 0x04, posts message 0x0050 to the active window, opens
        /// the IME and sets its conversion mode, then launches osk.exe from the Windows System32
        /// folder. It returns one status message on success and another if any step throws.
        /// </summary>
        public static string Open()
        {
            Input.imeCompositionMode = IMECompositionMode.On;
            try
            {
                IntPtr window = GetActiveWindow();
                // A first call with size 0 returns the layout count; Max keeps the array non-empty
                // when that count is 0.
                IntPtr[] layouts = new IntPtr[Math.Max(1, GetKeyboardLayoutList(0, null))];
                GetKeyboardLayoutList(layouts.Length, layouts);
                foreach (var layout in layouts)
                    if ((layout.ToInt64() & 0x3ff) == 0x04)
                    {
                        ActivateKeyboardLayout(layout, 0);
                        PostMessage(window, 0x0050, IntPtr.Zero, layout);
                        break;
                    }
                // The IME context is released once it has been configured.
                IntPtr context = ImmGetContext(window);
                if (context != IntPtr.Zero)
                {
                    ImmSetOpenStatus(context, true);
                    ImmSetConversionStatus(context, 0x0001, 0); // Chinese mode
                    ImmReleaseContext(window, context);
                }
                var process = new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32", "osk.exe")) { UseShellExecute = true };
                // The process handle is not kept, and the ?. covers a null result from
                // Process.Start.
                Process.Start(process)?.Dispose();
                return "已打开系统键盘，可用本机中文输入法输入聊天内容";
            }
            catch (Exception) { return "已启用输入法，请在聊天框输入；可用 Shift 切换中英文"; }
        }
    }
}
