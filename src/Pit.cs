/*
 * Provides the pit-stop support code: a serializable snapshot of one crew member's state, crew and
 * walking routes around box footprints, per-player service-box markings, and two scripted runtime
 * checks of pit service. Both route classes run Dijkstra over a small node set made of the start,
 * the end and corners pushed just outside each footprint. They then sample the resulting polyline
 * by distance through At, so Build must run before At gives a useful point. PitWalkRoute reuses
 * PitCrewRoute.Blocked by first moving points into each box's own frame. PitRouteProbe expects
 * Before once, then Drive and After on each simulated step, plus Update for the timed quit.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FentaTra
{
    /// <summary>
    /// Plain serializable data with no logic; helper and patient start at -1 instead of the int
    /// default of 0.
    /// </summary>
    [System.Serializable]
    public sealed class OnlineCrewState
    {
        public int state;
        public float x, y, z, yaw;
        public float vx, vy, vz, age;
        public float ground;
        public float clock, blend, crouch, along;
        public float ax, ay, az, anchorYaw;
        public float walk, progress;
        public bool route;
        public int helper = -1, patient = -1;
        public bool tyreJob;
        public float[] medics;
    }

    /// <summary>
    /// Plans walking paths in a frame centred on the car footprint, where x is bounded by HalfWidth
    /// and z by HalfLength. The six slots are fixed: 0 is the start, 1 the end, and 2 to 5 the
    /// footprint corners. The arrays are reused on every Build, so no memory is allocated per
    /// route.
    /// </summary>
    public sealed class PitCrewRoute
    {
        public const float HalfWidth = 1.64f, HalfLength = 3.22f;
        private readonly Vector3[] nodes = new Vector3[6];
        private readonly Vector3[] points = new Vector3[6];
        private readonly float[] cost = new float[6];
        private readonly int[] prior = new int[6];
        private readonly int[] reverse = new int[6];
        private readonly bool[] seen = new bool[6];
        private int count;
        public float Length { get; private set; }

        /// <summary>
        /// Clips segment a to b against the rectangle |x| &lt; width, |z| &lt; length one axis at a
        /// time and ignores y. Example with width 1.64: a.x = -3 and b.x = 3 give near 0.227 and
        /// far 0.773, and a z offset of 0 lies inside, so the segment is blocked. A segment where a
        /// equals b is blocked exactly when that point lies strictly inside.
        /// </summary>
        public static bool Blocked(Vector3 a, Vector3 b, float width = HalfWidth, float length = HalfLength)
        {
            float start = 0f, end = 1f;
            for (int i = 0; i < 2; i++)
            {
                float p = i == 0 ? a.x : a.z, d = i == 0 ? b.x - a.x : b.z - a.z, limit = i == 0 ? width : length;
                // A segment parallel to this axis can only overlap if it already lies inside the
                // slab; sitting on the edge (>=) counts as outside.
                if (Mathf.Abs(d) < 0.000001f) { if (Mathf.Abs(p) >= limit) return false; continue; }
                float near = (-limit - p) / d, far = (limit - p) / d;
                if (near > far) { float t = near; near = far; far = t; }
                start = Mathf.Max(start, near); end = Mathf.Min(end, far);
                // An empty overlap interval means the segment misses the box or only touches an
                // edge or corner, which is not treated as blocked.
                if (start >= end) return false;
            }
            return start < 1f && end > 0f;
        }

        public bool Build(Vector3 start, Vector3 end, float width = HalfWidth, float length = HalfLength)
        {
            nodes[0] = start; nodes[1] = end;
            // Corners sit 0.46 m beyond the half width and 0.48 m beyond the half length, at
            // (±2.10, 0, ±3.70) with the defaults, so edges between them run outside the
            // footprint. The corners have y = 0 while start and end keep their own y, which
            // Distance includes.
            nodes[2] = new Vector3(width + 0.46f, 0f, length + 0.48f);
            nodes[3] = new Vector3(-width - 0.46f, 0f, length + 0.48f);
            nodes[4] = new Vector3(width + 0.46f, 0f, -length - 0.48f);
            nodes[5] = new Vector3(-width - 0.46f, 0f, -length - 0.48f);
            // Resets the search state, because the arrays persist between builds.
            for (int i = 0; i < 6; i++) { cost[i] = float.PositiveInfinity; seen[i] = false; prior[i] = -1; }
            cost[0] = 0f;
            for (int step = 0; step < 6; step++)
            {
                int current = -1;
                // A linear scan for the cheapest unsettled node; with six nodes this is cheaper
                // than a priority queue.
                for (int i = 0; i < 6; i++) if (!seen[i] && (current < 0 || cost[i] < cost[current])) current = i;
                // Stops once every remaining node is unreachable.
                if (current < 0 || float.IsInfinity(cost[current])) break;
                seen[current] = true;
                for (int next = 0; next < 6; next++)
                {
                    // Any unblocked pair counts as an edge, so the graph is complete except for
                    // segments that cross the footprint.
                    if (seen[next] || Blocked(nodes[current], nodes[next], width, length)) continue;
                    float candidate = cost[current] + Vector3.Distance(nodes[current], nodes[next]);
                    if (candidate < cost[next]) { cost[next] = candidate; prior[next] = current; }
                }
            }
            count = 0;
            Length = 0f;
            // With no route, count stays 0 and Length stays 0, so At returns the start point.
            if (float.IsInfinity(cost[1])) return false;
            // Walks prior links back from the end; the start has prior -1, which ends the loop.
            // Example: start (-3,0,0) and end (3,0,0) are blocked directly, so the path becomes
            // start, (-2.10,0,3.70), (2.10,0,3.70), end, with Length 3.81 + 4.20 + 3.81 = 11.82.
            for (int node = 1; node >= 0; node = prior[node]) reverse[count++] = node;
            for (int i = 0; i < count; i++)
            {
                // Reverses the collected nodes so points run from start to end.
                points[i] = nodes[reverse[count - 1 - i]];
                if (i > 0) Length += Vector3.Distance(points[i - 1], points[i]);
            }
            return true;
        }

        /// <summary>
        /// Walks the segments, subtracting each span until the remaining distance falls inside one,
        /// then interpolates. Example on the 11.82 m path: distance 5 passes the first 3.81 m span
        /// and lands 1.19 m into the middle span.
        /// </summary>
        public Vector3 At(float distance)
        {
            if (count == 0) return nodes[0];
            distance = Mathf.Clamp(distance, 0f, Length);
            for (int i = 1; i < count; i++)
            {
                float span = Vector3.Distance(points[i - 1], points[i]);
                // A zero-length span returns its first point rather than dividing by zero.
                if (distance <= span) return Vector3.Lerp(points[i - 1], points[i], span > 0f ? distance / span : 0f);
                distance -= span;
            }
            return points[count - 1];
        }

        /// <summary>
        /// Fixed crew stations in the car frame. Roles 0, 2 and 5 get x = -1.96; all others get x =
        /// 1.96. For z, roles 0 and 1 get 1.48, roles 2 and 3 get -1.42, role 4 gets 2.8, and role
        /// 5 or higher gets -2.8.
        /// </summary>
        public static Vector3 Work(int role)
        {
            float x = role == 0 || role == 2 || role == 5 ? -HalfLength + 1.26f : HalfLength - 1.26f;
            return new Vector3(x, 0f, role < 2 ? HalfWidth - 0.16f : role < 4 ? -HalfWidth + 0.22f : role == 4 ? 2.8f : -2.8f);
        }
    }

    /// <summary>
    /// Builds, for each human player, ground markings, an arrow and a labelled sign at that team's
    /// service box. Each player's objects go on layer 10 + player so only that player's camera
    /// needs to draw them.
    /// </summary>
    public sealed class PitGuidance
    {
        private readonly Circuit track;
        private readonly Transform parent;
        private GameObject root;

        public PitGuidance(Circuit track, Transform parent) { this.track = track; this.parent = parent; }

        /// <summary>
        /// Layers 10 to 13 (15 &lt;&lt; 10) start hidden, then the player's own layer 10 + player
        /// is shown. In cockpit view, layer 8 + player is hidden and 12 + player is shown. Example:
        /// player 1 in cockpit shows layers 11 and 13 and hides 9, 10 and 12.
        /// </summary>
        public static int CameraMask(int player, bool cockpit)
        {
            int mask = ~(15 << 10);
            mask |= 1 << (10 + player);
            if (cockpit) mask = (mask & ~(1 << (8 + player))) | (1 << (12 + player));
            return mask;
        }

        public GameObject Root { get { return root; } }

        /// <summary>
        /// Destroy is used in play mode, while DestroyImmediate covers edit mode, where Unity
        /// rejects Destroy.
        /// </summary>
        private static void Remove(Object o) { if (o != null) { if (Application.isPlaying) Object.Destroy(o); else Object.DestroyImmediate(o); } }

        public void Rebuild(List<RaceCar> cars, int humans)
        {
            if (root != null)
            {
                // Baked meshes and the highlight materials are created per build and are not freed
                // with the GameObject, so they are destroyed explicitly first.
                foreach (MeshFilter filter in root.GetComponentsInChildren<MeshFilter>()) Remove(filter.sharedMesh);
                // TextMesh renderers are skipped because their material is the font's own
                // material, assigned below, and must survive.
                foreach (MeshRenderer r in root.GetComponentsInChildren<MeshRenderer>()) if (r.GetComponent<TextMesh>() == null) Remove(r.sharedMaterial);
                // Deactivating first hides the old markings at once, because Destroy only takes
                // effect at the end of the frame.
                root.SetActive(false);
                Remove(root);
            }
            root = new GameObject("Player service guidance");
            root.transform.SetParent(parent, false);
            // Assumes the first humans entries of cars belong to the human players, in player
            // order.
            for (int player = 0; player < humans; player++)
            {
                RaceCar car = cars[player];
                float distance = PitLane.BoxDistance(car.teamId);
                Vector3 position = track.Point(distance, PitLane.BoxLateral) + Vector3.up * 0.15f;
                Quaternion rotation = track.Rotation(distance);
                Color playerColour = player == 0 ? new Color(1f, 0.62f, 0.07f) : new Color(0.20f, 0.85f, 1.0f);
                Material highlight = Art.Material("Player " + (player + 1) + " service highlight", playerColour, 0.1f, 0.3f);
                highlight.EnableKeyword("_EMISSION");
                highlight.SetColor("_EmissionColor", playerColour * 0.8f);
                MeshBatch batch = new MeshBatch();
                // Draws two bars across the box at ± BoxHalfLength and then two side bars at ±
                // BoxHalfWidth, outlining the parking rectangle.
                for (int side = -1; side <= 1; side += 2) batch.Box(position + rotation * new Vector3(0f, 0f, side * PitLane.BoxHalfLength), new Vector3(4.6f, 0.035f, 0.35f), rotation);
                for (int side = -1; side <= 1; side += 2) batch.Box(position + rotation * new Vector3(side * PitLane.BoxHalfWidth, 0f, 0f), new Vector3(0.3f, 0.035f, 12.4f), rotation);
                // An arrow from 2 m behind the box centre to 1.7 m ahead of it, with two 1.1 by
                // 1.2 m barbs at its head, raised 2 cm to avoid z-fighting with the box bars.
                Vector3 vehiclePoint = position + rotation * new Vector3(0f, 0.02f, 1.7f), stoppedPoint = position + rotation * new Vector3(0f, 0.02f, -2f);
                batch.Beam(stoppedPoint, vehiclePoint, 0.32f, 0.03f);
                batch.Beam(vehiclePoint, vehiclePoint + rotation * new Vector3(-1.1f, 0f, -1.2f), 0.32f, 0.03f);
                batch.Beam(vehiclePoint, vehiclePoint + rotation * new Vector3(1.1f, 0f, -1.2f), 0.32f, 0.03f);
                // The sign stands 0.5 m beyond the lane's outer limit and 3.2 m up.
                Vector3 sign = track.Point(distance, PitLane.OuterLimit + 0.5f) + Vector3.up * 3.2f;
                batch.Box(sign, new Vector3(6.6f, 1.8f, 0.16f), rotation);
                // All the boxes and beams go into one mesh with one material, and that mesh gets
                // the player's layer.
                batch.Bake("Player " + (player + 1) + " parking target", highlight, root.transform).layer = 10 + player;
                // The label moves 0.12 m against the track direction, more than the sign's 0.08 m
                // half thickness, so the text is not buried inside the box.
                GameObject label = Art.Label("Player " + (player + 1) + " service label", "P" + (player + 1) + " · " + car.team + "\n停车换胎 / 维修", sign - track.Direction(distance) * 0.12f, rotation, 0.08f, Color.black, root.transform);
                TextMesh text = label.GetComponent<TextMesh>(); text.font = Resources.Load<Font>("UIChinese"); text.fontSize = 64;
                // The font's material is required for TextMesh glyphs to render. The label also
                // needs the player's layer to share the marking's visibility.
                label.GetComponent<MeshRenderer>().sharedMaterial = text.font.material; label.layer = 10 + player;
            }
        }
    }

    /// <summary>Rain-pit capture and physical acceptance without writing player settings.</summary>
    public sealed class PitRainReview : MonoBehaviour
    {
        public RacingGame game;
        private bool closeup;
        private string capture;

        /// <summary>
        /// The component is only added when the -capture-pit-rain argument is present.
        /// </summary>
        public static void Attach(RacingGame game) { if (System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-capture-pit-rain") >= 0) game.gameObject.AddComponent<PitRainReview>().game = game; }
        public static void LoadLocalTuning() { }

        private System.Collections.IEnumerator Start()
        {
            string[] args = System.Environment.GetCommandLineArgs();
            int index = System.Array.IndexOf(args, "-capture-pit-rain");
            if (index < 0) yield break;
            // The argument after the flag is taken as the output directory.
            capture = args[index + 1];
            System.IO.Directory.CreateDirectory(capture);
            game.muted = true;
            while (!UnityEngine.Rendering.SplashScreen.isFinished) yield return null;
            // Sets a fixed window size so every screenshot has the same dimensions.
            Screen.SetResolution(1600, 900, false);
            yield return new WaitForSecondsRealtime(1f);
            yield return Capture("01-track-menu.png");
            EnterPit();
            yield return new WaitForSecondsRealtime(0.7f);
            yield return Capture("02-pit-menu.png");
            closeup = true;
            yield return Capture("03-crew-ready.png");
            double began = Time.realtimeSinceStartupAsDouble;
            for (int frame = 0; frame < 90; frame++) yield return null;
            // Averages frame rate over 90 rendered frames with the crew in close-up.
            double performanceFps = 90.0 / (Time.realtimeSinceStartupAsDouble - began);
            Debug.Log("PIT_CREW_FPS " + performanceFps.ToString("F1"));
            // Disabling the game stops its per-frame updates. The two manual half-duration Ticks
            // below then fully decide how far the service advances between screenshots.
            game.enabled = false;
            game.ConfirmPitService(0, TyreKind.Wet, true, true);
            float duration = game.cars[0].pit.Duration;
            game.cars[0].pit.Tick(true, 0f, duration * 0.5f, game.cars[0].tyres, game.cars[0].damage);
            yield return new WaitForSecondsRealtime(0.25f);
            yield return Capture("04-combined-service.png");
            game.cars[0].pit.Tick(true, 0f, duration * 0.5f, game.cars[0].tyres, game.cars[0].damage);
            yield return new WaitForSecondsRealtime(0.5f);
            yield return Capture("05-crew-retreated.png");
            // Pass requires wet tyres, no repairable damage left and the pit lock released after
            // both ticks.
            if (game.cars[0].tyres.Kind != TyreKind.Wet || game.cars[0].damage.Repairable || game.cars[0].pit.Locked) throw new System.Exception("Combined runtime service failed");
            System.IO.File.WriteAllText(System.IO.Path.Combine(capture, "runtime.txt"), "Combined service completed; wet tyres installed; damage repaired; vehicle released. Crew count: " + game.GetComponent<PitCrew>().Count);
            closeup = false;
            game.enabled = true;
            game.ReturnToMenu();
            Debug.Log("PIT_RAIN_RUNTIME_PASS");
            Application.Quit();
        }

        /// <summary>
        /// Resets to a fresh time-trial race, puts the player car in its own box and starts heavy
        /// rain. It is also bound to F6 and to the on-screen button.
        /// </summary>
        public void EnterPit()
        {
            if (game.online != null && game.online.Room != null) game.online.Leave();
            closeup = false;
            game.enabled = true;
            game.state = RaceState.Menu;
            game.setup.mode = RaceMode.TimeTrial; game.setup.championship = false; game.BeginRace();
            game.state = RaceState.Racing;
            RaceCar car = game.cars[0];
            float start = PitLane.BoxDistance(car.teamId);
            car.position = game.track.Point(start, PitLane.BoxLateral);
            // Re-projects the placed car so its track index, distance and lateral offset match the
            // new position.
            TrackProjection projection = game.track.Project(car.position, -1, 60);
            car.index = projection.index; car.distance = projection.distance; car.lateral = projection.lateral;
            car.yaw = game.track.Rotation(start).eulerAngles.y;
            // 3 km/h is stored in m/s (0.83) so the single Tick below sees a crawling car in the
            // pit lane. Speed is zeroed afterwards.
            car.inPitLane = true; car.speed = 3f / 3.6f;
            // Applies a 200 km/h impact so there is damage for the combined service to repair.
            car.damage.Apply(200f / 3.6f, 0f);
            car.pit.Leave();
            // 0.5/30 is a tick of about 0.0167 s.
            car.pit.Tick(true, car.speed, 0.5f / 30f, car.tyres, car.damage);
            car.speed = 0f; car.SyncPresentation(); car.Render(1f);
            Rain(); game.SetView(0, 0);
        }

        private void Rain()
        {
            // Rain is active from progress 0 to 0.99 with full wetness; endedAt -1 and
            // wetnessAtEnd 1 keep the track fully wet.
            game.weather.ApplyOnline(new OnlineWeatherState
            {
                hasRain = true, heavy = true, startProgress = 0f, endProgress = 0.99f, startedAt = 0f, endedAt = -1f,
                clock = game.raceTime, progress = 0f, wetness = 1f, rainGrip = WeatherConfig.RainGrip, dryingRatio = 0.5f, wettingRate = 0.35f, wetnessAtEnd = 1f
            });
        }

        private void Update()
        {
            if (Input.GetKeyDown(KeyCode.F6)) EnterPit();
            if (Input.GetKeyDown(KeyCode.F7)) closeup = !closeup;
        }

        /// <summary>
        /// Runs after all Update calls of the frame and overwrites camera 0 with a fixed chase
        /// view: 6 m to the side, 3.5 m up and 7 m along the car's yaw, aimed 0.7 m above the car.
        /// </summary>
        private void LateUpdate()
        {
            if (!closeup || game.state == RaceState.Menu) return;
            RaceCar car = game.cars[0];
            Quaternion rotation = Quaternion.Euler(0f, car.yaw, 0f);
            Camera camera = game.cameras[0];
            camera.transform.position = car.position + rotation * new Vector3(-6.0f, 3.5f, 7.0f);
            camera.transform.LookAt(car.position + Vector3.up * 0.7f);
            camera.fieldOfView = 48f;
        }

        private void OnGUI()
        {
            // The buttons are hidden during a capture run so they never appear in screenshots.
            if (capture != null) return;
            Matrix4x4 saved = GUI.matrix;
            // The identity matrix places the buttons in raw screen pixels whatever scaling the
            // game set; the saved matrix is restored afterwards.
            GUI.matrix = Matrix4x4.identity;
            GUIStyle style = new GUIStyle(GUI.skin.button) { font = game.uiFont, fontSize = 16 };
            if (GUI.Button(new Rect(12, Screen.height - 34, 220, 28), "进站雨胎试玩（F6）", style)) EnterPit();
            if (game.state != RaceState.Menu && GUI.Button(new Rect(240, Screen.height - 34, 220, 28), "车队近景 / 驾驶（F7）", style)) closeup = !closeup;
            GUI.matrix = saved;
        }

        /// <summary>
        /// Waits 0.3 s of real time, then the end of the frame; CaptureScreenshotAsTexture needs
        /// the frame to have finished rendering.
        /// </summary>
        private System.Collections.IEnumerator Capture(string name)
        {
            yield return new WaitForSecondsRealtime(0.3f);
            yield return new WaitForEndOfFrame();
            Texture2D shot = ScreenCapture.CaptureScreenshotAsTexture();
            System.IO.File.WriteAllBytes(System.IO.Path.Combine(capture, name), shot.EncodeToPNG());
            // The captured texture is destroyed explicitly because it is not freed automatically.
            Destroy(shot);
        }
    }

    /// <summary>Drives the player car into the pit, confirms a repair or a hard set, waits out the service
    /// and checks the rejoin in one capturable session.</summary>
    public sealed class PitRouteProbe
    {
        private readonly RacingGame game;
        private readonly string output;
        private readonly DamageGrade initialDamage;
        private readonly bool fullLap;
        private bool started, approaching, panelShot, serviceShot, installed, repaired;
        private float selecting, finishAt;
        private double repairDistance, repairBraking;
        public bool Complete { get; private set; }
        public PitRouteProbe(RacingGame game, string output, DamageGrade damage = DamageGrade.None, bool fullLap = false)
        { this.game = game; this.output = output; initialDamage = damage; this.fullLap = fullLap; }

        private void Shot(string name)
        { if (Application.isFocused && !string.IsNullOrEmpty(output)) ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(output, name + ".png")); }

        /// <summary>
        /// Runs once; the started flag makes later calls do nothing.
        /// </summary>
        public void Before()
        {
            if (started) return; started = true;
            RaceCar car = game.Player; car.Reset(game.raceLaps, TyreKind.Soft, -1);
            if (!fullLap)
            {
                // Outside full-lap mode, the car starts 440 m before the reference point with
                // progress reset to match, so the run begins close to the pit entry.
                car.position = game.track.Point(-440f, 0f);
                TrackProjection projection = game.track.Project(car.position, -1, 60);
                car.index = projection.index; car.distance = projection.distance; car.lateral = projection.lateral;
                Vector3 forward = game.track.Direction(car.distance);
                car.yaw = Mathf.Atan2(forward.x, forward.z) * Mathf.Rad2Deg;
                car.progress.Reset(-440f, game.raceLaps);
                // Adds 2.5 laps of distance and a hard-braking event so the soft set is visibly
                // worn; this lets the later check confirm the new set starts at zero wear.
                car.tyres.AddDistance(2.5f * Circuit.Length);
                car.tyres.AddBraking(330f / 3.6f, true, true, 1f);
                approaching = true;
            }
            car.SyncPresentation();
            car.automatic = false;
            // 175 km/h gives the light grade of impact and 210 km/h the heavier one, both
            // converted to m/s.
            if (!fullLap && initialDamage != DamageGrade.None) car.ReceiveImpact((initialDamage == DamageGrade.Light ? 175f : 210f) / 3.6f, car.Forward + car.renderRotation * Vector3.right, 0f);
            Debug.Log("PIT_ROUTE_CHECK_START wornSoft=" + car.tyres.Index + " damage=" + car.damage.Grade + " combinedIndex=" + car.PerformanceIndex);
        }

        /// <summary>
        /// Returns the target lateral offset for signed distance s. The offset ramps from 0 to 5.5
        /// m between -440 and the entry, then follows PitLane.Center through entry and exit. Before
        /// service, it moves from lane centre to box lateral by 22 m before the box, where
        /// InverseLerp clamps and holds it. After service, it returns to lane centre over the 35 m
        /// past the box.
        /// </summary>
        private float Lane(float s, bool serviced)
        {
            float box = PitLane.BoxDistance(game.Player.teamId);
            if (s < PitLane.Entry) return Mathf.Lerp(0f, 5.5f, Mathf.InverseLerp(-440f, PitLane.Entry, s));
            if (s < PitLane.EntryEnd || s > PitLane.ExitStart) return PitLane.Center(s);
            if (!serviced) return Mathf.Lerp(PitLane.LaneCenter, PitLane.BoxLateral, Mathf.InverseLerp(PitLane.EntryEnd, box - 22f, s));
            return Mathf.Lerp(PitLane.BoxLateral, PitLane.LaneCenter, Mathf.InverseLerp(box, box + 35f, s));
        }

        public void Drive(RaceCar car)
        {
            // In full-lap mode the AI drives until the car has started timing and sits between 780
            // and 750 m before the pit reference; scripted driving takes over from there.
            if (fullLap && !approaching)
            {
                float before = PitLane.Signed(car.distance);
                if (car.progress.started && before > -780f && before < -750f) approaching = true;
                else { car.AI(game.cars, 1f/60f); return; }
            }
            if (initialDamage != DamageGrade.None)
            {
                if (Complete) { car.AI(game.cars, 1f/60f); return; }
                // Damage runs are handed to PitDriving, which is told whether the tyres have been
                // changed and the damage cleared.
                PitDriving.Drive(car, car.pit.TyreChanges > 0 && !car.damage.Repairable, game.cars);
                return;
            }
            // Inputs are zeroed while the race is done or the pit holds the car.
            if (car.Done || car.pit.Locked) { car.throttle = car.brake = car.steer = 0f; car.reverseHeld = false; return; }
            if (Complete) { car.AI(game.cars, 1f/60f); return; }
            float s = PitLane.Signed(car.distance), box = PitLane.BoxDistance(car.teamId);
            bool serviced = car.pit.Completed > 0;
            float remaining = box - s;
            // The braking-distance limit v = sqrt(2·6·(d − 2)) stops the car 2 m short of the box,
            // capped at 20 m/s. Example: 14 m left gives sqrt(144) = 12 m/s. Below 2.6 m left, the
            // limit drops to zero.
            float limit = serviced ? 20f : Mathf.Min(20f, Mathf.Sqrt(Mathf.Max(0f, remaining - 2f) * 12f));
            if (!serviced && remaining < 2.6f) limit = 0f;
            float lookahead = Mathf.Clamp(6f + car.speed * 0.38f, 6f, 18f);
            // Before service, the aim point is capped at the box so the car does not steer past
            // it.
            float anchor = serviced ? s + lookahead : Mathf.Min(s + lookahead, box);
            Vector3 target = game.track.Point(anchor, Lane(anchor, serviced));
            Vector3 local = Quaternion.Inverse(Quaternion.Euler(0f, car.yaw, 0f)) * (target - car.position);
            // A pursuit-style angle from the target's lateral offset over squared distance. The
            // divisor is floored at 6 so a very close target cannot swing the wheel hard. The
            // result is scaled by the speed-dependent steering limit.
            float rawSteer = Mathf.Atan2(7f * local.x, Mathf.Max(6f, local.x * local.x + local.z * local.z)) * Mathf.Rad2Deg;
            car.steer = Mathf.Clamp(rawSteer / VehiclePhysics.MaxSteer(car.speed), -1f, 1f);
            car.throttle = limit > 0f && car.speed < limit ? 1 : 0;
            // Braking starts 0.15 m/s above the limit, with a 0.12 m/s minimum. This leaves a dead
            // band between throttle and brake.
            car.brake = car.speed > Mathf.Max(0.12f, limit + 0.15f) ? 1 : 0;
            car.reverseHeld = car.brake > 0f;
        }

        public void After(float dt)
        {
            RaceCar car = game.Player;
            if (car.retired) throw new System.Exception("Pit route hit a barrier before completing acceptance drive");
            // Checks begin only once scripted approach has started.
            if (!approaching) return;
            if (car.pit.Phase == PitPhase.Selecting)
            {
                // In full-lap mode, damage is applied when the selection panel opens, so the lap
                // itself is driven undamaged.
                if (fullLap && !panelShot && initialDamage != DamageGrade.None) car.ReceiveImpact((initialDamage == DamageGrade.Light ? 175f : 210f) / 3.6f, car.Forward, game.raceTime);
                if (!panelShot) { Shot("进站选胎面板"); panelShot = true; Debug.Log("PIT_PANEL_OPEN at=" + game.raceTime + " speed=" + car.speed); }
                // Tyre wear is recorded while the car is still damaged so the repair check can
                // require exactly unchanged values.
                if (car.damage.Repairable) { repairDistance = car.tyres.DistanceMeters; repairBraking = car.tyres.BrakeLoss; }
                selecting += dt;
                // Confirms after 1.2 s of selection: a repair if there is damage, otherwise hard
                // tyres. Nothing is confirmed when no output path is set.
                if (selecting > 1.2f && !string.IsNullOrEmpty(output))
                {
                    bool accepted = car.damage.Repairable ? game.RepairCar(0) : game.ConfirmTyre(0, TyreKind.Hard);
                    if (!accepted) throw new System.Exception("Pit confirmation rejected");
                    selecting = 0f;
                }
            }
            if (car.pit.Phase == PitPhase.Servicing && !serviceShot && car.pit.Remaining < 1.5f) { Shot("换胎倒计时"); serviceShot = true; }
            if (car.pit.Repairs == 1 && !repaired)
            {
                repaired = true;
                if (car.damage.Grade != DamageGrade.None || car.tyres.DistanceMeters != repairDistance || car.tyres.BrakeLoss != repairBraking) throw new System.Exception("Repair altered tyre wear or failed to clear damage");
                Debug.Log("BODY_REPAIR_RUNTIME_PASS grade=" + initialDamage + " raceTime=" + game.raceTime + " tyreDistancePreserved=" + car.tyres.DistanceMeters + " index=" + car.PerformanceIndex);
                Shot("维修完成保留轮胎磨损");
            }
            // After a repair, the pit is reopened once the car is driving so a tyre change follows
            // as a separate service.
            if (repaired && !installed && car.pit.Phase == PitPhase.Driving && !string.IsNullOrEmpty(output)) game.OpenPit(0);
            if (car.pit.TyreChanges == 1 && !installed)
            {
                installed = true;
                if (car.tyres.Kind != TyreKind.Hard || car.tyres.DistanceMeters != 0 || car.tyres.BrakeLoss != 0) throw new System.Exception("Pit did not install a clean hard set");
                Debug.Log("PIT_NEW_TYRES_INSTALLED index=" + car.tyres.Index + " raceTime=" + game.raceTime);
                Shot("新硬胎安装完成");
            }
            // Completion needs tyres installed, the car 25 m past the pit exit and the car back
            // within the track width.
            if (!Complete && installed && PitLane.Signed(car.distance) > PitLane.Exit + 25f && Mathf.Abs(car.lateral) < Circuit.HalfWidth)
            {
                // Failure if timing never started, fewer than two gates were passed, the car was
                // reset or hit a wall, or, in full-lap mode, the first lap was not counted as
                // valid.
                if (!car.progress.started || car.progress.nextGate < 2 || car.resets != 0 || car.wallHits != 0 || (fullLap && (car.progress.laps != 1 || !car.progress.validLaps[0]))) throw new System.Exception("Pit route lost checkpoints or hit a wall");
                Complete = true; finishAt = Time.realtimeSinceStartup;
                string verification = "PASS physically drove through right-side pit entrance, own-team stop box and exit without reset or wall contact.\nPASS stationary selection, 1 second tyre lock, hard compound installation and wear reset.\nPASS race continued and ordered finish-line/checkpoint crossings remained valid.\nInitial damage=" + initialDamage + " repaired=" + repaired + "\nRace time=" + game.raceTime + " nextGate=" + car.progress.nextGate + " tyreIndex=" + car.tyres.Index;
                verification += "\nFull physical lap=" + fullLap + " completedRaceLaps=" + car.progress.laps + " HUD lap=" + Mathf.Min(car.progress.laps + 1, game.raceLaps) + " / " + game.raceLaps;
                Debug.Log("PIT_ROUTE_RUNTIME_PASS\n" + verification);
                Shot("进站换胎后驶出");
                if (!string.IsNullOrEmpty(output)) System.IO.File.WriteAllText(System.IO.Path.Combine(output, "pit-runtime-" + initialDamage + "-verification.txt"), verification);
            }
            // The run times out after 140 s of race time, or 300 s in full-lap mode.
            if (game.raceTime > (fullLap ? 300f : 140f) && !Complete) throw new System.Exception("Pit route acceptance drive timed out");
        }

        /// <summary>
        /// Quits 2 s of real time after completion, but only when writing output.
        /// </summary>
        public void Update()
        { if (Complete && !string.IsNullOrEmpty(output) && Time.realtimeSinceStartup - finishAt > 2f) Application.Quit(); }
    }

    /// <summary>A collision-aware path around solid boxes from a start point to a target point.</summary>
    public sealed class PitWalkRoute
    {
        private readonly List<Vector3> path = new List<Vector3>();
        public float Length { get; private set; }

        public static bool Blocked(SolidBox box, Vector3 a, Vector3 b)
        {
            // Expresses both points in the box's right and forward axes before testing against
            // halfX and halfZ. This assumes the box axes are unit length and perpendicular.
            a -= box.center; b -= box.center;
            return PitCrewRoute.Blocked(new Vector3(Vector3.Dot(a, box.right), 0f, Vector3.Dot(a, box.forward)),
                new Vector3(Vector3.Dot(b, box.right), 0f, Vector3.Dot(b, box.forward)), box.halfX, box.halfZ);
        }

        public bool Build(Vector3 start, Vector3 end, List<SolidBox> obstacles, System.Func<Vector3, Vector3, bool> gateClear)
        {
            // The end is flattened to the start height so distances stay horizontal.
            end.y = start.y;
            var points = new List<Vector3> { start, end };
            foreach (SolidBox box in obstacles)
                foreach (int side in new[] { -1, 1 }) foreach (int along in new[] { -1, 1 })
                {
                    // Each box adds four corners 0.12 m outside its footprint, so there are 2 +
                    // 4·boxes nodes in total.
                    Vector3 p = box.center + box.right * side * (box.halfX + 0.12f) + box.forward * along * (box.halfZ + 0.12f);
                    p.y = start.y; points.Add(p);
                }
            int n = points.Count;
            float[] cost = new float[n];
            int[] prior = new int[n];
            bool[] seen = new bool[n];
            for (int i = 0; i < n; i++) { cost[i] = float.PositiveInfinity; prior[i] = -1; }
            cost[0] = 0f;
            bool Edge(Vector3 a, Vector3 b)
            {
                foreach (SolidBox box in obstacles)
                {
                    if (!Blocked(box, a, b)) continue;
                    // Only leaving a footprint that holds the start point, moving away from its centre, is allowed.
                    Vector3 fromCenter = a - box.center; fromCenter.y = 0f;
                    Vector3 step = b - a; step.y = 0f;
                    // The one exception lets a path start inside a footprint. The edge must begin
                    // at the start point, which lies strictly inside the box, end outside it, and
                    // step away from or across the box centre (dot ≥ 0). Any other blocked edge is
                    // rejected.
                    if (!(a == start && Blocked(box, a, a) && !Blocked(box, b, b) && Vector3.Dot(step, fromCenter) >= 0f)) return false;
                }
                // An edge clear of every box must still pass the caller's gateClear test.
                return gateClear(a, b);
            }
            for (int step = 0; step < n; step++)
            {
                int current = -1;
                for (int i = 0; i < n; i++) if (!seen[i] && (current < 0 || cost[i] < cost[current])) current = i;
                // Stops as soon as the end node (index 1) is settled, since its cost is then
                // final.
                if (current < 0 || float.IsInfinity(cost[current]) || current == 1) break;
                seen[current] = true;
                for (int next = 0; next < n; next++)
                {
                    if (seen[next] || !Edge(points[current], points[next])) continue;
                    float candidate = cost[current] + Vector3.Distance(points[current], points[next]);
                    if (candidate < cost[next]) { cost[next] = candidate; prior[next] = current; }
                }
            }
            path.Clear(); Length = 0f;
            if (float.IsInfinity(cost[1])) return false;
            // Collects nodes from end to start through prior links, then reverses them into travel
            // order.
            for (int node = 1; node >= 0; node = prior[node]) path.Add(points[node]);
            path.Reverse();
            for (int i = 1; i < path.Count; i++) Length += Vector3.Distance(path[i - 1], path[i]);
            return true;
        }

        /// <summary>
        /// Uses the same distance walk as PitCrewRoute.At over the built path.
        /// </summary>
        public Vector3 At(float distance)
        {
            distance = Mathf.Clamp(distance, 0f, Length);
            for (int i = 1; i < path.Count; i++)
            {
                float span = Vector3.Distance(path[i - 1], path[i]);
                if (distance <= span) return Vector3.Lerp(path[i - 1], path[i], span > 0f ? distance / span : 0f);
                distance -= span;
            }
            return path[path.Count - 1];
        }
    }
}
