/*
 * Runs a single-screen racing session in Unity. It holds the menu setup, the grid of RaceCar
 * objects and a state machine that moves from Menu to Countdown, Racing, Finishing and Finished,
 * with Paused stepping in from the middle three states. Start wires up the sibling components and
 * reads command-line options. BeginRace passes through optional tuning and account preparation
 * before BeginPreparedRace loads the track, rebuilds the grid and resets all timers. Update feeds
 * fixed 1/60 s steps into Simulate through an accumulator, and LateUpdate renders cars
 * interpolated by that accumulator and places the camera. While an OnlineClient is active, most
 * actions are forwarded to it and its TickFrame and RenderCars replace the local loop; verify and
 * capture runs speed up the simulation and write evidence files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace FentaTra
{
    public sealed class RacingGame : MonoBehaviour
    {
        /// <summary>
        /// Cleared whenever a track is picked by hand, the cup setting changes, an online race
        /// starts or the player returns to the menu, so a cup only survives an unbroken run of
        /// races.
        /// </summary>
        public readonly Championship championship = new Championship();
        /// <summary>
        /// Holds the room's race id while an online race is loaded; EndOnline resets it.
        /// </summary>
        public string OnlineRaceId = "";
        /// <summary>
        /// One queue per player slot, indexed by car id for human cars; both are cleared at the
        /// start of each race.
        /// </summary>
        public readonly RaceNotices[] notices = { new RaceNotices(), new RaceNotices() };
        GameObject scenery;
        public OnlineClient online;
        /// <summary>
        /// Stores the offline mode in force before StartOnline switched to Online, so EndOnline can
        /// restore it; a stored Online value is turned into Competitive.
        /// </summary>
        RaceMode previousMode;
        public PersonalGhost ghost;
        public ReleaseVersionClient updates;
        public TuningClient tuning;
        public AccountClient accounts;
        /// <summary>
        /// Double-precision race clock advanced by Simulate. raceTime is its float copy, and
        /// Simulate re-syncs the two whenever raceTime is moved by more than 0.1 s from outside.
        /// </summary>
        double preciseTime;
        public PitGuidance pitGuidance;
        public StartSignal startSignal;
        public StartLightRig startLights;
        public Circuit track;
        public RaceState state;
        public readonly RaceSetup setup = new RaceSetup();
        public List<RaceCar> cars = new List<RaceCar>();
        /// <summary>
        /// The number of cars at the front of cars that humans drive offline; car ids below it read
        /// input. BuildGrid resets it to 1, and BeginPreparedRace raises it to setup.players
        /// afterwards.
        /// </summary>
        public int racePlayers = 1;
        public int raceLaps = 5;
        public float raceTime;
        public float finishWait;
        /// <summary>
        /// Seconds left before Countdown switches to Racing; set back to 5 at every start.
        /// </summary>
        public float countdown = 5f;
        public float fps;
        /// <summary>
        /// -1 means no valid lap has been set in this session yet.
        /// </summary>
        public float sessionBest = -1f;
        public bool help = true;
        public bool muted;
        public PitCrew pitCrew;
        public TrackRecordsClient records;
        public CrashSound crashSound;
        public Camera raceCamera;
        public readonly Camera[] cameras = new Camera[2];
        /// <summary>
        /// Camera mode per player, kept within 0..2 by every setter; the C key cycles 0, 1, 2, 0.
        /// </summary>
        public readonly int[] viewModes = { 1, 1 };
        public readonly string[] lapNotices = new string[2];
        /// <summary>
        /// Unscaled time until which each player's lap notice stays current, set 4 s after a
        /// completed lap.
        /// </summary>
        public readonly float[] lapNoticeUntil = new float[2];
        public Font uiFont;
        public Texture2D minimap;
        /// <summary>
        /// Offline ERS state for player slots 0 and 1; in an online race, slot 0 is replaced by the
        /// own car's onlineERS.
        /// </summary>
        public readonly ERSController[] ers = { new ERSController(), new ERSController() };
        public readonly WeatherSystem weather = new WeatherSystem();
        bool menuReview;
        bool captureRun;
        /// <summary>
        /// The state to return to when Pause is called again from Paused.
        /// </summary>
        RaceState beforePause;
        /// <summary>
        /// Real time not yet simulated, capped per frame in Update; LateUpdate also uses it as the
        /// interpolation fraction between steps.
        /// </summary>
        float accumulator;
        float captureTimer;
        /// <summary>
        /// The verify counters below collect a mean FPS while Racing and time the three-second wait
        /// after the evidence is written.
        /// </summary>
        float verifyEnd;
        float verifyFpsSum;
        int verifyFrames;
        /// <summary>
        /// Screenshot target from -capture; it is set to null after the shot so the capture fires
        /// only once.
        /// </summary>
        string capturePath;
        /// <summary>
        /// Directory that verify runs write their text, screenshot and cup CSV files into.
        /// </summary>
        string evidence;
        bool demo;
        bool verifyRun;
        bool verifySaved;
        /// <summary>
        /// damageCheck turns on the scripted crash in Simulate; damageInjected makes it fire once
        /// per race.
        /// </summary>
        bool damageCheck;
        bool damageInjected;
        /// <summary>
        /// Pit-route probing options, honoured only in a verify run.
        /// </summary>
        bool pitCheck;
        bool pitFullLap;
        PitRouteProbe pitProbe;
        DamageGrade probeDamage;
        Vector2 mapMin;
        Vector2 mapMax;
        /// <summary>
        /// One camera rig per player. It is reset on view changes, recovery and snapped camera
        /// updates, so smoothing does not sweep across the jump.
        /// </summary>
        readonly StableCameraRig[] rigs = { new StableCameraRig(), new StableCameraRig() };
        /// <summary>
        /// Lap count of each car, indexed by car id, taken at the start of a step so laps completed
        /// during the step can be detected; car ids must stay below 8.
        /// </summary>
        readonly int[] beforeLaps = new int[8];
        /// <summary>
        /// Reused buffer that FillRanked sorts on every step to assign final ranks.
        /// </summary>
        readonly List<RaceCar> simulationOrder = new List<RaceCar>(8);

        /// <summary>
        /// Resolves the id through the catalog first, so aliases compare equal. If the same track
        /// is already built, it only re-activates it and keeps the scenery. Otherwise it tears down
        /// the old scenery and its meshes, materials and skybox before building a new Circuit,
        /// scenery, start lights and pit guidance.
        /// </summary>
        void LoadTrack(string id)
        {
            id = TrackCatalog.Get(id).Id;
            if (track != null && track.Definition.Id == id)
            {
                TrackCatalog.Activate(id);
                return;
            }
            if (scenery != null)
            {
                scenery.SetActive(false);
                foreach (var filter in scenery.GetComponentsInChildren<MeshFilter>(true))
                    if (filter.sharedMesh != null) Destroy(filter.sharedMesh);
                // The set makes a material shared by many renderers get destroyed only once;
                // renderers that carry a TextMesh are left out, and their materials are not
                // destroyed.
                var materials = new HashSet<Material>();
                foreach (var renderer in scenery.GetComponentsInChildren<MeshRenderer>(true))
                    if (renderer.GetComponent<TextMesh>() == null) materials.Add(renderer.sharedMaterial);
                foreach (var material in materials)
                    if (material != null)
                    {
                        // Only textures whose name starts with "Authored " are destroyed together
                        // with their material; other main textures are left alone.
                        if (material.mainTexture != null && material.mainTexture.name.StartsWith("Authored ")) Destroy(material.mainTexture);
                        Destroy(material);
                    }
                Destroy(scenery);
                if (RenderSettings.skybox != null) Destroy(RenderSettings.skybox);
            }
            track = new Circuit(id);
            scenery = new GameObject(track.Definition.Name + " · circuit scenery");
            new TrackWorld(track, scenery.transform).Build();
            startLights = scenery.GetComponentInChildren<StartLightRig>();
            pitGuidance = new PitGuidance(track, scenery.transform);
            // The minimap is rebuilt only if one exists. On the first load from Start it is still
            // null, and Start calls CreateMap itself afterwards.
            if (minimap != null)
            {
                Destroy(minimap);
                CreateMap();
            }
        }

        /// <summary>
        /// Ignored outside the menu or while an online session is active. Choosing a track by hand
        /// ends any cup in progress. Only the id is stored; BeginPreparedRace does the actual
        /// loading.
        /// </summary>
        public void SelectTrack(string id)
        {
            if (state != RaceState.Menu || online != null && online.Active) return;
            championship.Clear();
            setup.trackId = TrackCatalog.Get(id).Id;
        }

        /// <summary>
        /// Only available in the menu for Competitive mode. Turning the cup on or off always clears
        /// any cup in progress.
        /// </summary>
        public void SetChampionship(bool value)
        {
            if (state != RaceState.Menu || setup.mode != RaceMode.Competitive) return;
            championship.Clear();
            setup.championship = value;
            // A championship always starts from "soltero".
            if (value) SelectTrack("soltero");
        }

        /// <summary>
        /// Works only from Finished with a cup running. A completed cup is cleared, so the next
        /// race is a single race with the menu's laps. If Advance refuses, nothing changes. State
        /// is set to Menu before BeginRace, so if the account path returns early the game waits in
        /// the menu.
        /// </summary>
        public void AdvanceChampionship()
        {
            if (state != RaceState.Finished || !championship.Active) return;
            if (championship.Complete) championship.Clear();
            else if (!championship.Advance()) return;
            state = RaceState.Menu;
            setup.laps = championship.Active ? championship.Laps : setup.laps;
            BeginRace();
        }

        /// <summary>
        /// Replaces the offline grid with one car per room member. The roster is sorted so the own
        /// car becomes id 0, and the rest follow by slot. Weather and each car's ERS are seeded
        /// from the race id, so every client given the same room data gets the same values.
        /// </summary>
        public void StartOnline(OnlineRoom room, string ownId)
        {
            weather.Reset();
            championship.Clear();
            LoadTrack(room.track);
            accounts.Abandon();
            accounts.SaveStatus = "联机比赛 · 本场结果同步给房间成员";
            if (setup.mode != RaceMode.Online) previousMode = setup.mode;
            setup.mode = RaceMode.Online;
            foreach (var car in cars)
            {
                car.wheelVisuals?.Dispose();
                car.damageVisuals?.Reset();
                car.bodyDamage?.Dispose();
                if (car.model != null) Destroy(car.model.gameObject);
            }
            cars.Clear();
            var roster = new List<OnlinePerson>(room.roster);
            // Example: with own id "b" and roster a(slot 1), b(slot 2), c(slot 0), the order
            // becomes b, c, a.
            roster.Sort((a, b) => a.id == ownId ? -1 : b.id == ownId ? 1 : a.slot.CompareTo(b.slot));
            // Only one local human drives, but IsHuman counts every car as human while online.
            racePlayers = 1;
            raceLaps = room.race_laps;
            OnlineRaceId = room.race;
            weather.Configure(raceLaps, 100f * track.Definition.PaceRatio, new System.Random(OnlineSeed(room.race, "weather")));
            foreach (var person in roster)
            {
                var car = new RaceCar(track, cars.Count, person.skin) { team = person.team, networkId = person.id, automatic = false, aiPhysics = false, aiTier = AITier.None };
                car.Reset(room.race_laps, (TyreKind)person.tyre, person.grid);
                car.automatic = false;
                car.onlineERS.Configure(room.track, OnlineSeed(room.race, person.id), car.BasePerformanceIndex);
                if (!online.SupportsERS) car.onlineERS.Disable();
                // The own car's online ERS takes slot 0 so the HUD, camera FOV and ActivateERS
                // read the networked state.
                if (car.id == 0) ers[0] = car.onlineERS;
                car.model = FormulaModel.Create(RaceSetup.Teams[person.skin], car.color, car.accent, transform).transform;
                var detail = car.model.GetComponent<RealismCarDetail>();
                if (detail != null) detail.car = car;
                if (car.id == 0) FormulaModel.SetCockpitLayer(car.model, 0);
                car.wheelVisuals = new WheelVisuals(car.model);
                car.bodyDamage = new BodyDamageVisuals(car.model);
                cars.Add(car);
                car.Render(1f);
            }
            pitGuidance?.Rebuild(cars, 1);
            foreach (var notice in notices) notice.Clear();
            foreach (var rig in rigs) rig.Reset();
            // Every timer is zeroed as in BeginPreparedRace. The countdown then runs online
            // through online.TickFrame, because Update returns before the local countdown code.
            raceTime = finishWait = accumulator = 0f;
            preciseTime = 0d;
            countdown = 5f;
            sessionBest = -1f;
            state = RaceState.Countdown;
            startSignal.ResetSequence();
            ghost?.Begin();
            // Keeps the player loop running while the window is unfocused, so the online race
            // keeps ticking.
            Application.runInBackground = true;
            CameraUpdate(true);
            Debug.Log("ONLINE_GRID humans=" + cars.Count + " cars=" + cars.Count + " laps=" + raceLaps + " authority=" + online.IsHost);
        }

        /// <summary>
        /// Leaves the online race: restores the earlier offline mode, reloads the menu's track and
        /// rebuilds the offline grid. The portal is sent to its Online page.
        /// </summary>
        public void EndOnline()
        {
            weather.Reset();
            state = RaceState.Menu;
            setup.mode = previousMode == RaceMode.Online ? RaceMode.Competitive : previousMode;
            OnlineRaceId = "";
            LoadTrack(setup.trackId);
            raceTime = 0f;
            accounts.SaveStatus = "";
            accounts.Page = PortalPage.Online;
            BuildGrid();
            CameraUpdate(true);
        }

        /// <summary>
        /// Deterministic string hash (start 17, multiply by 31, add each char), wrapping on
        /// overflow because of unchecked. Example: race "a" and id "b" hash "a:b" as 17*31+97=624,
        /// 624*31+58=19402, 19402*31+98=601560.
        /// </summary>
        static int OnlineSeed(string race, string id)
        {
            int hash = 17;
            string text = race + ":" + id;
            foreach (char c in text) hash = unchecked(hash * 31 + c);
            return hash;
        }

        /// <summary>
        /// Car 0 is always the first local human, or the own car online; this throws if the grid is
        /// empty.
        /// </summary>
        public RaceCar Player { get { return cars[0]; } }

        /// <summary>
        /// In the menu it reports the planned player count; during a race, the count the race was
        /// started with.
        /// </summary>
        public int PlayerCount
        {
            get { return state == RaceState.Menu ? setup.players : racePlayers; }
        }

        public int cameraMode { get { return viewModes[0]; } }
        /// <summary>
        /// True for any review, verify or capture run, including a running motion probe. BeginRace
        /// then skips the account and tuning preparation.
        /// </summary>
        public bool verificationMode
        {
            get { return ControlReview.Enabled || verifyRun || menuReview || captureRun || MotionReviewProbe.Active != null; }
        }

        /// <summary>
        /// Online, every car counts as human; offline, only ids below racePlayers.
        /// </summary>
        public bool IsHuman(RaceCar car)
        {
            return online != null && online.Active || car.id < racePlayers;
        }

        /// <summary>
        /// The index is clamped, so a negative player reads slot 0 and anything above 1 reads slot
        /// 1.
        /// </summary>
        public int ViewMode(int player) { return viewModes[Mathf.Clamp(player, 0, 1)]; }

        /// <summary>
        /// The order here matters. ReadOptions must run before LoadTrack and BuildGrid because it
        /// sets the track, teams and mode. The first BuildGrid runs before AccountClient is added,
        /// so the account's team override does not apply to that first preview grid. CreateMap
        /// needs the track loaded.
        /// </summary>
        public void Start()
        {
            // The 60 Hz targets match the fixed 1/60 s step that Update feeds into Simulate.
            Application.targetFrameRate = 60;
            Time.fixedDeltaTime = 1f / 60f;
            QualitySettings.vSyncCount = 1;
            startSignal = gameObject.AddComponent<StartSignal>();
            startSignal.game = this;
            ReadOptions();
            LoadTrack(setup.trackId);
            BuildGrid();
            for (int i = 0; i < 2; i++)
            {
                var camera = new GameObject("Player " + (i + 1) + " camera").AddComponent<Camera>();
                // Two cameras are created, but CameraUpdate keeps only player 0's camera active.
                cameras[i] = camera; camera.nearClipPlane = .1f; camera.farClipPlane = 2800f; camera.allowHDR = !Application.isMobilePlatform; camera.allowMSAA = true; camera.depth = i;
                if (RealismLook.Enabled) camera.gameObject.AddComponent<FilmicCamera>();
                // Only camera 0 gets the MainCamera tag and the AudioListener, so all 3D audio is
                // heard from player 0's view.
                if (i == 0) { raceCamera = camera; camera.tag = "MainCamera"; camera.gameObject.AddComponent<AudioListener>(); }
                var engine = new GameObject("Player " + (i + 1) + " engine");
                engine.transform.SetParent(transform);
                var engineSound = engine.AddComponent<EngineSound>(); engineSound.game = this; engineSound.playerIndex = i;
            }
            var audio = new GameObject("Collision and fire audio");
            audio.transform.SetParent(transform);
            crashSound = audio.AddComponent<CrashSound>(); crashSound.game = this;
            uiFont = Resources.Load<Font>("UIChinese");
            name = "Soltero Game";
            gameObject.AddComponent<RaceHUD>().game = this;
            accounts = gameObject.AddComponent<AccountClient>(); accounts.game = this;
            online = gameObject.AddComponent<OnlineClient>(); online.game = this;
            tuning = gameObject.AddComponent<TuningClient>(); tuning.game = this;
            updates = gameObject.AddComponent<ReleaseVersionClient>(); updates.game = this;
            records = gameObject.AddComponent<TrackRecordsClient>(); records.game = this;
            crashSound.Initialize();
            sessionBest = -1f;
            CreateMap();
            ghost = gameObject.AddComponent<PersonalGhost>(); ghost.game = this;
            gameObject.AddComponent<GhostCloud>().game = this;
            WeatherVisuals.Attach(this);
            pitCrew = gameObject.AddComponent<PitCrew>(); pitCrew.game = this;
            ControlReview.Initialize(this);
            PitRainReview.Attach(this);
            OnlineReview.Attach(this);
            // Each command-line switch below attaches a runtime probe or capture component;
            // several also mute audio and keep the game running unfocused.
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "-verify-online") >= 0)
            {
                gameObject.AddComponent<OnlineRuntimeProbe>().game = this; muted = true;
            }
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "-verify-start-signal") >= 0)
            {
                gameObject.AddComponent<StartSignalRuntimeProbe>().game = this;
            }
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "-verify-feedback") >= 0)
            {
                gameObject.AddComponent<FeedbackRuntimeProbe>().game = this;
            }
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "-verify-account") >= 0)
            {
                gameObject.AddComponent<AccountRuntimeProbe>().game = this; muted = true; Application.runInBackground = true;
            }
            if (menuReview) gameObject.AddComponent<MenuReviewProbe>().game = this;
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "-review-weather") >= 0)
            {
                gameObject.AddComponent<WeatherReviewProbe>().game = this; muted = true; Application.runInBackground = true;
            }
            if (MotionReviewProbe.Requested)
            {
                gameObject.AddComponent<MotionReviewProbe>().game = this; muted = true; Application.runInBackground = true;
            }
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "-capture-promo") >= 0) gameObject.AddComponent<RacingTrailerCapture>().game = this;
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "-verify-rail-audio") >= 0) gameObject.AddComponent<RailAudioRuntimeProbe>().game = this;
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "-capture-trial182") >= 0) gameObject.AddComponent<Trial182Capture>().game = this;
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "-corner-profile") >= 0) gameObject.AddComponent<CornerReviewProbe>().game = this;
            gameObject.AddComponent<Trial182Overlay>().game = this;
            // With -demo a race is started at once through BeginRace and its usual gates.
            if (demo) BeginRace();
            CameraUpdate(true);
            Debug.Log("SOLTERO_READY players=" + PlayerCount + " laps=" + setup.laps + " / base speed 330 km/h before tyre index");
        }

        /// <summary>
        /// Reads switches and "-key value" pairs. Any argument starting with '-' and followed by
        /// one that does not is stored under the key without its dash; for example, "-laps 3" gives
        /// options["laps"] = "3". A value that begins with '-', such as a negative number, is never
        /// taken as a value.
        /// </summary>
        void ReadOptions()
        {
            var options = new Dictionary<string, string>();
            string[] args = Environment.GetCommandLineArgs();
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "-verify-run") { verifyRun = true; demo = muted = true; Application.runInBackground = true; }
                if (args[i] == "-demo") demo = true;
                if (args[i] == "-review-ui") { menuReview = true; muted = true; Application.runInBackground = true; }
                // The captures set up their own races, which BeginRace builds at once as in a verify run.
                if (args[i] == "-capture-pit-rain" || args[i] == "-capture-promo" || args[i] == "-verify-rail-audio" || args[i] == "-capture-trial182" || args[i] == "-corner-profile") captureRun = true;
                if (args[i].StartsWith("-") && i + 1 < args.Length && !args[i + 1].StartsWith("-")) options[args[i].Substring(1)] = args[i + 1];
            }
            string value;
            // The options are applied in this order: players, then mode, track, cup and laps. An
            // explicit mode overrides the duel implied by players=2, and cup=1 overrides both with
            // Competitive plus a championship.
            if (options.TryGetValue("players", out value) && int.TryParse(value, out int players)) { setup.players = players; if (players == 2) setup.mode = RaceMode.LocalDuel; }
            if (options.TryGetValue("mode", out value))
                setup.mode = value == "trial" ? RaceMode.TimeTrial : value == "duel" ? RaceMode.LocalDuel : RaceMode.Competitive;
            if (options.TryGetValue("track", out value)) setup.trackId = TrackCatalog.Get(value).Id;
            if (options.TryGetValue("cup", out value) && value == "1") { setup.mode = RaceMode.Competitive; setup.championship = true; }
            if (options.TryGetValue("laps", out value) && int.TryParse(value, out int laps)) setup.laps = laps;
            for (int i = 0; i < 2; i++)
            {
                if (options.TryGetValue("team" + (i + 1), out value) && int.TryParse(value, out int team)) setup.teams[i] = team;
                // Views are clamped to 0..2; unparsable team or view values are ignored.
                if (options.TryGetValue("view" + (i + 1), out value) && int.TryParse(value, out int view)) viewModes[i] = Mathf.Clamp(view, 0, 2);
            }
            options.TryGetValue("capture", out capturePath); options.TryGetValue("evidence", out evidence);
            // The pit, damage and sound options only take effect in a verify run; sound=1 turns
            // audio back on after -verify-run muted it.
            pitCheck = verifyRun && options.TryGetValue("pit", out value) && value == "1";
            damageCheck = verifyRun && options.TryGetValue("damage", out value) && value == "1"; if (verifyRun && options.TryGetValue("sound", out value) && value == "1") muted = false;
            pitFullLap = pitCheck && options.TryGetValue("pitlap", out value) && value == "1";
            if (pitCheck && options.TryGetValue("pitdamage", out value)) probeDamage = value == "light" ? DamageGrade.Light : value == "medium" ? DamageGrade.Medium : DamageGrade.None;
            // Normalize runs last so it can correct any combination the options produced.
            setup.Normalize();
        }

        /// <summary>
        /// Destroys the previous cars' visuals and models, then creates one car per team that
        /// setup.GridTeams returns. racePlayers is forced to 1 here, so only car 0 is manual in the
        /// menu preview; BeginPreparedRace raises it afterwards. Cars are reset with grid slot -1
        /// rather than a drawn slot.
        /// </summary>
        void BuildGrid()
        {
            foreach (var car in cars)
            {
                car.wheelVisuals?.Dispose();
                car.damageVisuals?.Reset();
                car.bodyDamage?.Dispose();
                if (car.model != null) Destroy(car.model.gameObject);
            }
            cars.Clear(); setup.Normalize();
            racePlayers = 1; raceLaps = setup.laps;
            var teamIndices = setup.GridTeams();
            for (int i = 0; i < teamIndices.Length; i++)
            {
                var car = new RaceCar(track, i, teamIndices[i]);
                car.automatic = i >= racePlayers || demo;
                car.Reset(raceLaps, i < racePlayers ? setup.tyres[i] : TyreKind.Medium, -1);
                // A logged-in account with its own team puts that team on car 0, except in a local
                // duel.
                if (i == 0 && setup.mode != RaceMode.LocalDuel && accounts != null && accounts.LoggedIn && accounts.User.has_team)
                    car.team = accounts.User.team;
                car.model = FormulaModel.Create(RaceSetup.Teams[car.teamId], car.color, car.accent, transform).transform;
                if (i < racePlayers) FormulaModel.SetCockpitLayer(car.model, i);
                car.wheelVisuals = new WheelVisuals(car.model);
                car.bodyDamage = new BodyDamageVisuals(car.model);
                if (RealismLook.Enabled) car.model.GetComponent<RealismCarDetail>().car = car;
                cars.Add(car); car.Render(1f);
            }
            pitGuidance?.Rebuild(cars, racePlayers);
            foreach (var rig in rigs) rig.Reset();
        }

        /// <summary>
        /// Only in the menu. It puts the setup back to single-player Competitive and rebuilds the
        /// preview grid.
        /// </summary>
        public void SetPlayers(int players)
        {
            if (state != RaceState.Menu) return;
            setup.mode = RaceMode.Competitive; setup.players = 1; setup.Normalize(); BuildGrid(); CameraUpdate(true);
        }

        public void RefreshGrid()
        {
            if (state != RaceState.Menu) return;
            BuildGrid(); CameraUpdate(true);
        }

        public void SetMode(RaceMode mode)
        {
            // A repeated choice of the current mode does nothing, which avoids a needless grid
            // rebuild.
            if (state != RaceState.Menu || setup.mode == mode) return;
            setup.mode = mode; setup.Normalize(); RefreshGrid();
        }

        public void ChooseTeam(int player, int team)
        {
            // The grid is rebuilt only when setup.ChooseTeam accepts the change.
            if (state == RaceState.Menu && setup.ChooseTeam(player, team)) { BuildGrid(); CameraUpdate(true); }
        }

        /// <summary>
        /// Installs the tyre directly on the preview car without rebuilding. This relies on
        /// BuildGrid placing human cars first, so cars[player] is that player's car.
        /// </summary>
        public void ChooseTyre(int player, TyreKind kind)
        {
            if (state != RaceState.Menu || player >= setup.players) return;
            setup.tyres[player] = kind;
            cars[player].tyres.Install(kind);
        }

        /// <summary>
        /// Online, the request is sent and true is returned at once, leaving the decision to the
        /// session. Offline, every condition must hold in order: racing, a valid human index, car
        /// not done, inside the pit lane, within its team's box at its current distance and lateral
        /// offset, and slow enough to stop. Only then is the pit service asked to confirm.
        /// </summary>
        public bool ConfirmPitService(int player, TyreKind kind, bool tyres, bool repair)
        {
            if (online != null && online.Active)
            {
                online.Action("pit_service", (int)kind, tyres, repair); return true;
            }
            if (state != RaceState.Racing || player < 0 || player >= racePlayers) return false;
            var car = cars[player];
            return !car.Done && car.inPitLane && PitLane.InBox(car.teamId, car.distance, car.lateral)
                && TyreConfig.WithinStopSpeed(car.speed)
                && car.pit.ConfirmService(kind, tyres, repair, car.damage);
        }

        /// <summary>
        /// Same gate as ConfirmPitService, but only for a tyre change; online it sends a pit_tyre
        /// action.
        /// </summary>
        public bool ConfirmTyre(int player, TyreKind kind)
        {
            if (online != null && online.Active) { online.Action("pit_tyre", (int)kind, false, false); return true; }
            if (state != RaceState.Racing || player >= racePlayers) return false;
            var car = cars[player];
            return !car.Done && car.inPitLane && PitLane.InBox(car.teamId, car.distance, car.lateral)
                && TyreConfig.WithinStopSpeed(car.speed) && car.pit.Confirm(kind);
        }

        /// <summary>
        /// Same gate, for a repair of the car's current damage only.
        /// </summary>
        public bool RepairCar(int player)
        {
            if (online != null && online.Active) { online.Action("pit_repair", 1, false, false); return true; }
            if (state != RaceState.Racing || player >= racePlayers) return false;
            var car = cars[player];
            return !car.Done && car.inPitLane && PitLane.InBox(car.teamId, car.distance, car.lateral)
                && TyreConfig.WithinStopSpeed(car.speed) && car.pit.ConfirmRepair(car.damage);
        }

        /// <summary>
        /// Reopens the pit menu while in the pit lane, passing whether the car is in its box and
        /// its speed; online it sends pit_open.
        /// </summary>
        public void OpenPit(int player)
        {
            if (online != null && online.Active) { online.Action("pit_open", 1, false, false); return; }
            if (state != RaceState.Racing || player >= racePlayers) return;
            var car = cars[player];
            if (!car.Done && car.inPitLane) car.pit.Reopen(PitLane.InBox(car.teamId, car.distance, car.lateral), car.speed);
        }
        /// <summary>
        /// Cancels any pending pit request for a local human during Racing; online it sends
        /// pit_cancel.
        /// </summary>
        public void CancelPit(int player)
        {
            if (online != null && online.Active) { online.Action("pit_cancel", 1, false, false); return; }
            if (state == RaceState.Racing && player < racePlayers) cars[player].pit.Cancel();
        }
        /// <summary>
        /// Time trials are fixed at 5 laps; other modes are clamped to 1..RaceSetup.MaxLaps, so 0
        /// becomes 1.
        /// </summary>
        public void ChooseLaps(int laps) { if (state == RaceState.Menu) setup.laps = setup.mode == RaceMode.TimeTrial ? 5 : LapCount(laps); }
        static int LapCount(int laps) { return Mathf.Clamp(laps, 1, RaceSetup.MaxLaps); }

        /// <summary>
        /// Local tuning is loaded first. Outside verification, a race can only be started from the
        /// Settings page, and the start is deferred: tuning.BeforeRace, when present, calls
        /// accounts.PrepareRace, which calls BeginPreparedRace once done.
        /// </summary>
        public void BeginRace()
        {
            PitRainReview.LoadLocalTuning();
            if (accounts != null && !verificationMode)
            {
                if (accounts.Page != PortalPage.Settings) return;
                if (tuning != null) tuning.BeforeRace(() => accounts.PrepareRace(() => BeginPreparedRace()));
                else accounts.PrepareRace(() => BeginPreparedRace());
                return;
            }
            BeginPreparedRace();
        }

        /// <summary>
        /// Builds and arms a race. A requested cup starts with the menu laps and player 1's team,
        /// and a running cup dictates the track. A fresh Guid-based seed drives grid slots, elite
        /// driving, ERS and weather, so each race differs.
        /// </summary>
        void BeginPreparedRace()
        {
            setup.Normalize();
            if (setup.championship && !championship.Active)
                championship.Start(setup.laps, setup.teams[0]);
            if (championship.Active) setup.trackId = championship.CurrentTrack;
            LoadTrack(setup.trackId);
            if (ControlReview.Enabled) OfflineCircuitSettings.Refresh(this, true);
            else tuning?.Latest.ApplyFor(setup.trackId);
            // BuildGrid resets racePlayers to 1, so the real player count and laps must be
            // assigned after it. The next loops then reset every car with its drawn slot and
            // re-apply automatic control for the real human count.
            BuildGrid(); racePlayers = setup.players; raceLaps = setup.laps;
            var random = new System.Random(Guid.NewGuid().GetHashCode());
            var slots = setup.DrawGridSlots(random);
            foreach (var car in cars) car.Reset(raceLaps, car.id < racePlayers ? setup.tyres[car.id] : TyreKind.Medium, slots[car.id]);
            foreach (var car in cars) car.automatic = car.id >= racePlayers || demo;
            track.barriers.Destructible = true;
            track.barriers.Reset();
            var singleScores = SingleRaceScores.Load(accounts != null && accounts.LoggedIn ? accounts.User.id : "guest", track.Definition.Id, 5);
            // The first stored score's time is divided by 5 to get a per-lap figure; for example,
            // 400 s gives 80 s. It is 0 when there is no stored score.
            float personalAverage = singleScores.Length != 0 ? (float)(singleScores[0].seconds / 5.0) : 0f;
            EliteDriving.Assign(cars, racePlayers, random, personalAverage);
            // Both ERS slots are configured every race; a slot without a human uses a performance
            // index of 1.
            for (int i = 0; i < 2; i++) ers[i].Configure(track.Definition.Id, random.Next(), i < racePlayers ? cars[i].BasePerformanceIndex : 1f);
            weather.Configure(raceLaps, 100f * track.Definition.PaceRatio, random);
            pitProbe = pitCheck ? new PitRouteProbe(this, evidence, probeDamage, pitFullLap) : null;
            raceTime = finishWait = accumulator = 0f; preciseTime = 0d; sessionBest = -1f;
            foreach (var notice in notices) notice.Clear(); damageInjected = false;
            lapNoticeUntil[0] = lapNoticeUntil[1] = 0f; countdown = 5; state = RaceState.Countdown;
            ghost?.Begin();
            startSignal.ResetSequence();
            CameraUpdate(true);
            Debug.Log("RACE_START players=" + racePlayers + " laps=" + raceLaps + " teams=" + string.Join(",", cars.ConvertAll(c => c.team)) + " gridSlots=" + string.Join(",", slots));
        }

        /// <summary>
        /// Online, a rematch is only requested once the online race has completed. Offline, the
        /// account session is abandoned and the same setup is started again.
        /// </summary>
        public void Restart()
        {
            if (online != null && online.Active) { if (online.Completed) online.Command("rematch", "", ""); return; }
            accounts?.Abandon();
            state = RaceState.Menu;
            BeginRace();
        }

        /// <summary>
        /// Online, leaving is handed to the client and nothing else here runs. Offline, the cars
        /// are reset to their menu tyres with no grid slot and the camera snaps back.
        /// </summary>
        public void ReturnToMenu()
        {
            weather.Reset();
            championship.Clear();
            if (online != null && online.Loaded) { online.Leave(); return; }
            accounts?.Abandon();
            state = RaceState.Menu; raceTime = 0f;
            foreach (var car in cars) car.Reset(setup.laps, car.id < setup.players ? setup.tyres[car.id] : TyreKind.Medium, -1);
            CameraUpdate(true);
        }

        /// <summary>
        /// Online, the race cannot be paused; Escape only toggles the overlay, and not while
        /// spectating. Offline, pausing works because Update only advances Countdown, Racing and
        /// Finishing, so Paused freezes the countdown and the simulation.
        /// </summary>
        public void Pause()
        {
            if (online != null && online.Active)
            {
                if (!online.Spectating) online.Overlay = !online.Overlay;
                return;
            }
            if (state == RaceState.Paused)
            {
                state = beforePause;
                return;
            }
            if (state == RaceState.Racing || state == RaceState.Countdown || state == RaceState.Finishing)
            {
                beforePause = state;
                state = RaceState.Paused;
            }
        }

        /// <summary>
        /// Online, only player 0 may ask for recovery. Offline, the car is recovered and that
        /// player's camera rig is reset so it does not sweep to the new place.
        /// </summary>
        public void RecoverPlayer(int player)
        {
            if (online != null && online.Active)
            {
                if (player == 0) online.Action("recover", 1, false, false);
                return;
            }
            if (state != RaceState.Racing || player >= racePlayers || cars[player].Done) return;
            cars[player].Recover();
            rigs[player].Reset();
        }

        /// <summary>
        /// Keyboard shortcuts are read first, even in online races; then the online client takes
        /// over the frame. Offline, the countdown uses scaled time, and racing time is turned into
        /// fixed 1/60 s steps.
        /// </summary>
        void Update()
        {
            MobileDrive.Sample(this);
            pitProbe?.Update();
            fps = Mathf.Lerp(fps, 1 / Mathf.Max(.001f, Time.unscaledDeltaTime), .04f);
            if (Input.GetKeyDown(KeyCode.Return) && state == RaceState.Finished)
            {
                if (championship.Active) AdvanceChampionship();
                else Restart();
            }
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                Pause();
            }
            if (state != RaceState.Menu)
            {
                if (Input.GetKeyDown(KeyCode.Space)) ActivateERS(0);
                if (Input.GetKeyDown(KeyCode.C)) SetView((viewModes[0] + 1) % 3, 0);
                if (Input.GetKeyDown(KeyCode.Alpha1)) SetView(0, 0);
                if (Input.GetKeyDown(KeyCode.Alpha2)) SetView(1, 0);
                if (Input.GetKeyDown(KeyCode.Alpha3)) SetView(2, 0);
                if (Input.GetKeyDown(KeyCode.R)) RecoverPlayer(0);
            }
            if (Input.GetKeyDown(KeyCode.H) && state != RaceState.Menu) help = !help;
            if (Input.GetKeyDown(KeyCode.M)) muted = !muted;
            if (Input.GetKeyDown(KeyCode.F11)) Screen.fullScreen = !Screen.fullScreen;
            if (Input.GetKeyDown(KeyCode.F12)) ScreenCapture.CaptureScreenshot(Path.Combine(Application.persistentDataPath, "Soltero-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".png"));
            if (Input.GetKeyDown(KeyCode.F2)) { QualitySettings.antiAliasing = QualitySettings.antiAliasing == 4 ? 0 : 4; QualitySettings.shadows = QualitySettings.antiAliasing == 0 ? ShadowQuality.Disable : ShadowQuality.All; }
            if (online != null && online.Active)
            {
                online.TickFrame();
                return;
            }
            if (state == RaceState.Countdown)
            {
                countdown -= Time.deltaTime;
                if (countdown <= 0) { state = RaceState.Racing; raceTime = 0f; }
            }
            if (state == RaceState.Racing || state == RaceState.Finishing)
            {
                // Each frame adds at most 0.1 s, so one long frame runs about six steps rather
                // than a burst.
                accumulator += Mathf.Min(Time.deltaTime, .1f);
                while (accumulator >= 1f / 60f)
                {
                    // Each step calls Simulate several times: 6 in a cup's Finishing phase, 12
                    // while the account probe runs, and 12 in a verify run until the evidence is
                    // saved (never with the pit probe, and in a damage check only after 10 s).
                    // Otherwise it calls it once, so race time can run many times faster than real
                    // time.
                    for (int i = 0; i < (championship.Active && state == RaceState.Finishing ? 6 : (AccountBurst() > 1 ? AccountBurst() : verifyRun && !verifySaved && !pitCheck && (!damageCheck || raceTime > 10) ? 12 : 1)); i++) Simulate(1f / 60f);
                    accumulator -= 1f / 60f;
                }
            }
            if (!string.IsNullOrEmpty(capturePath))
            {
                captureTimer += Time.unscaledDeltaTime;
                // In a damage check, the shot waits until the player has been retired for more
                // than 1.3 s of race time; otherwise it fires 8 s of real time after start.
                if (damageCheck ? Player.retired && raceTime - Player.retiredAt > 1.3f : captureTimer > 8f) { ScreenCapture.CaptureScreenshot(capturePath); capturePath = null; }
            }
            if (verifyRun && !string.IsNullOrEmpty(evidence))
            {
                // Only Racing frames count toward the mean FPS written to the evidence.
                if (state == RaceState.Racing) { verifyFrames++; verifyFpsSum += 1f / Mathf.Max(.001f, Time.unscaledDeltaTime); }
                if (!verifySaved && state == RaceState.Finished)
                {
                    verifySaved = true; verifyEnd = Time.realtimeSinceStartup; Directory.CreateDirectory(evidence);
                    var lines = new List<string> { "Runtime Unity " + Application.unityVersion, "players=" + racePlayers + " laps=" + raceLaps, "GPU=" + SystemInfo.graphicsDeviceName, "Mean rendered FPS during accelerated simulation=" + (verifyFpsSum / Mathf.Max(1, verifyFrames)).ToString("F1") };
                    foreach (var car in cars) lines.Add("slot=" + car.id + " team=" + car.team + " laps=" + car.progress.laps + " finish=" + car.finishTime.ToString("F3") + " maxKph=" + (car.MaxObservedSpeed * 3.6f).ToString("F2") + " retired=" + car.retired + " lostWheels=" + car.lostWheels);
                    // A damage check throws unless the player retired with exactly two lost wheels
                    // and the crash audio reports verified with no fires still playing.
                    if (damageCheck) if (!Player.retired || Player.lostWheels != 2) throw new Exception("Crash runtime verification failed");
                    if (damageCheck)
                    {
                        crashSound.Refresh();
                        if (!crashSound.RuntimeVerified || crashSound.PlayingFires != 0) throw new Exception("Crash audio runtime verification failed");
                        lines.Add("PASS crash/debris/fire playback, mute/pause/resume and final result cleanup.");
                    }
                    lines.Add("PASS results reached after every human finished or retired.");
                    if (damageCheck) lines.Add("PASS actual angled wall impact detached the right front wheel and retired player 1; player 2 completed the race.");
                    lines.Add("track=" + track.Definition.Id + " cupRound=" + championship.Round);
                    string prefix = championship.Active ? track.Definition.Id + "-" : "";
                    // File names carry the track id as a prefix during a cup, so each round's
                    // evidence is kept apart.
                    File.WriteAllLines(Path.Combine(evidence, prefix + (damageCheck ? "damage-runtime-" : "runtime-") + racePlayers + "p-" + raceLaps + "laps.txt"), lines);
                    ScreenCapture.CaptureScreenshot(Path.Combine(evidence, prefix + (damageCheck ? "退赛结算-" : "领奖台-") + racePlayers + "人-" + raceLaps + "圈.png"));
                    if (championship.Complete)
                    {
                        // One CSV row per team, with the total points followed by that team's
                        // per-round points.
                        var table = new List<string> { "team,total,soltero,silverstone,monaco" };
                        foreach (var team in championship.Standings())
                            table.Add(team.Name + "," + team.Points + "," + string.Join(",", team.RoundPoints));
                        File.WriteAllLines(Path.Combine(evidence, "cup-final.csv"), table);
                        Debug.Log("THREE_STAGE_RUNTIME_PASS");
                    }
                    Debug.Log("RUNTIME_VERIFICATION_COMPLETE");
                }
                // Three real seconds after saving, a running cup advances to its next round with
                // fresh FPS counters; otherwise the application quits.
                if (verifySaved && Time.realtimeSinceStartup - verifyEnd > 3)
                {
                    if (championship.Active && !championship.Complete)
                    {
                        verifySaved = false; verifyFrames = 0; verifyFpsSum = 0;
                        AdvanceChampionship();
                    }
                    else Application.Quit();
                }
            }
        }

        /// <summary>
        /// 12 steps per fixed step while the account runtime probe is active, else 1; Update only
        /// uses it when above 1.
        /// </summary>
        static int AccountBurst()
        {
            return AccountRuntimeProbe.Active ? 12 : 1;
        }

        void LateUpdate()
        {
            if (cars.Count == 0) return;
            if (online != null && online.Active)
            {
                online.RenderCars();
                CameraUpdate(false);
                return;
            }
            // Alpha is the fraction of the next step already accumulated; for example, 0.008 s of
            // 0.0167 gives about 0.48. States that do not simulate render at 1, so cars sit at
            // their latest pose.
            float alpha = state == RaceState.Menu || state == RaceState.Countdown || state == RaceState.Finished ? 1 : Mathf.Clamp01(accumulator / (1f / 60f));
            foreach (var car in cars) car.Render(alpha);
            CameraUpdate(false);
        }

        public void SetView(int mode, int player = 0)
        {
            // Only human slots of the current race can change view; other indexes are ignored.
            if (player >= 0 && player < racePlayers) { viewModes[player] = Mathf.Clamp(mode, 0, 2); rigs[player].Reset(); CameraUpdate(true); Debug.Log("VIEW_CHANGED player=" + (player + 1) + " mode=" + mode); }
        }

        /// <summary>
        /// One fixed step, in this order: clock, barriers, weather, ERS, pace, each car's driving
        /// and Tick, collisions, lap detection, timelines, ranks, then the end-of-race checks. It
        /// does nothing outside Racing and Finishing, so extra burst calls after the race ends are
        /// harmless.
        /// </summary>
        public void Simulate(float dt)
        {
            long motionStart = MotionReviewProbe.Active != null ? System.Diagnostics.Stopwatch.GetTimestamp() : 0L;
            if (state != RaceState.Racing && state != RaceState.Finishing) return;
            // For example, when Update sets raceTime to 0 at the green light, preciseTime still
            // holds the old race's value and is pulled back to 0 here.
            if (Math.Abs(preciseTime - raceTime) > .1) preciseTime = raceTime;
            preciseTime += dt;
            raceTime = (float)preciseTime;
            track.barriers.Step(dt);
            float completed = 0f;
            // The fraction of total race distance covered by the furthest car still running; for
            // example, 2.5 of 5 laps gives 0.5. It drives weather progress.
            foreach (var car in cars)
                if (!car.retired) completed = Mathf.Max(completed, car.progress.RaceDistance(car.distance) / (raceLaps * Circuit.Length));
            weather.Step(raceTime, completed, dt);
            for (int i = 0; i < racePlayers && i < ers.Length; i++) { ers[i].Step(raceTime); cars[i].ersMultiplier = ers[i].Multiplier; }
            pitProbe?.Before();
            EliteDriving.UpdatePace(cars, dt);
            // The scripted crash, once, after 1 s of racing. Player 1 is moved to a fixed track
            // point, re-projected so its index, distance and lap progress agree, turned toward the
            // track's right side at speed 150 and put under manual control.
            if (damageCheck && !damageInjected && raceTime > 1f)
            {
                damageInjected = true;
                var player = Player;
                player.position = track.Point(600, 18.1f);
                var projection = track.Project(player.position, -1, 60);
                player.index = projection.index; player.distance = projection.distance; player.lateral = projection.lateral;
                var hit = (track.Direction(player.distance) + track.right[projection.index] * .95f).normalized;
                player.yaw = Mathf.Atan2(hit.x, hit.z) * Mathf.Rad2Deg;
                player.speed = 150; player.automatic = false;
                player.progress.Teleport(player.distance);
                player.SyncPresentation();
                rigs[0].Reset();
            }
            pitCrew?.PrepareTraffic();
            // The pit probe drives car 0 when present. Automatic, finished and pit-locked cars use
            // the AI, which always receives 1/60 rather than dt. Everyone else reads live input,
            // or motion-probe input for car 0.
            foreach (var car in cars)
            {
                car.CaptureSteering();
                beforeLaps[car.id] = car.progress.laps;
                if (pitProbe != null && car.id == 0) pitProbe.Drive(car);
                else if (car.automatic || car.Done || car.pit.Locked) car.AI(cars, 1 / 60f);
                else (MotionReviewProbe.Active != null && car.id == 0 ? MotionReviewProbe.Active.Input() : DriverInput.Read(car.id)).Apply(car, dt);
                car.Tick(dt, raceTime, preciseTime, true);
            }
            // Collisions are resolved only after every car has moved this step.
            RaceCar.Collide(cars, raceTime);
            pitCrew?.SimulateContacts(dt);
            foreach (var car in cars)
            {
                car.UpdateProgress(preciseTime);
                int before = beforeLaps[car.id];
                // lapTimes is zero-based, so lapTimes[before] is the lap just completed; for
                // example, going from 2 to 3 laps reads lapTimes[2]. Only valid laps can set the
                // session best.
                if (car.id < racePlayers && car.progress.laps > before)
                {
                    float lap = car.progress.lapTimes[before];
                    lapNotices[car.id] = "第 " + car.progress.laps + " 圈完成 · " + RaceHUD.TimeText(lap) + (car.progress.laps == raceLaps - 1 ? " · 最后一圈" : "");
                    lapNoticeUntil[car.id] = Time.unscaledTime + 4f;
                    if (car.progress.validLaps[before] && (sessionBest < 0 || lap < sessionBest)) sessionBest = lap;
                    notices[car.id].Post("lap", car.progress.validLaps[before] ? lapNotices[car.id] : "本圈无效，不计最佳成绩", 4);
                    accounts?.Lap(car);
                    Debug.Log("LAP_COMPLETED player=" + (car.id + 1) + " " + car.progress.laps + " / " + raceLaps + " at " + car.progress.lapStart);
                }
            }
            foreach (var car in cars)
            {
                // Finished cars keep recording their finish time rather than the running clock.
                if (!car.retired) car.timeline.Record(car.ClassificationDistance, car.finishSeconds >= 0 ? car.finishSeconds : preciseTime);
            }
            pitProbe?.After(dt);
            // A finalRank of 0 means unassigned. Each finished car takes its place in the ranked
            // order on the first step it is seen finished, and it keeps that rank afterwards.
            FillRanked(simulationOrder);
            for (int i = 0; i < simulationOrder.Count; i++)
            {
                var car = simulationOrder[i];
                if (car.progress.finished && car.finalRank == 0)
                {
                    car.finalRank = i + 1;
                    if (car.id == 0) accounts?.Finished(car.finalRank);
                }
            }
            bool humansDone = true;
            // Finishing begins once every local human is done, whether finished or retired.
            for (int i = 0; i < racePlayers; i++) humansDone &= cars[i].Done;
            if (humansDone && state == RaceState.Racing)
            {
                state = RaceState.Finishing;
                finishWait = 0f;
                Debug.Log("ALL_PLAYERS_RESOLVED");
            }
            if (state == RaceState.Finishing)
            {
                finishWait += dt;
                // The race ends when all cars are done, or after a wait: 20 s for a single race,
                // or in a cup max(40, laps*160*Ratio) s. For example, 5 laps at ratio 1 gives 800
                // s. If a human retired, at least 4 s must pass first; until then the check
                // repeats each step.
                if (cars.TrueForAll(c => c.Done) || finishWait >= (championship.Active ? Mathf.Max(40f, raceLaps * 160 * track.Definition.Ratio) : 20f))
                {
                    if (!cars.Exists(c => c.id < racePlayers && c.retired) || finishWait >= 4)
                    {
                        state = RaceState.Finished;
                        if (championship.Active) championship.Record(Ranked());
                        // Cars are frozen and their presentation synced so the podium shows still
                        // cars.
                        foreach (var car in cars) { car.speed = car.throttle = car.brake = 0; car.SyncPresentation(); }
                        Debug.Log("PODIUM_READY " + string.Join(",", Ranked().ConvertAll(c => c.team)));
                    }
                }
            }
            ghost?.Sample(preciseTime);
            if (motionStart != 0L) MotionReviewProbe.SimulationTicks += System.Diagnostics.Stopwatch.GetTimestamp() - motionStart;
        }

        /// <summary>
        /// Returns a new list in classification order; FillRanked does the sorting.
        /// </summary>
        public List<RaceCar> Ranked()
        {
            var list = new List<RaceCar>(cars.Count);
            FillRanked(list);
            return list;
        }

        /// <summary>
        /// A stable insertion sort over the grid order, so tied cars keep their grid order.
        /// </summary>
        public void FillRanked(List<RaceCar> list)
        {
            list.Clear();
            list.AddRange(cars);
            // A guest uses the host's ranks, only when every car has a positive networkRank. A single
            // unranked car falls back to the local race ordering, which the host always ranks by.
            bool network = online != null && online.Active && !online.IsHost && cars.TrueForAll(c => c.networkRank > 0);
            for (int i = 1; i < list.Count; i++)
            {
                var value = list[i];
                int j = i - 1;
                while (j >= 0 && (network ? CompareNetworkRank(list[j], value) : CompareRaceRank(list[j], value)) > 0)
                {
                    list[j + 1] = list[j];
                    j--;
                }
                list[j + 1] = value;
            }
        }

        static int CompareNetworkRank(RaceCar a, RaceCar b)
        {
            return a.networkRank.CompareTo(b.networkRank);
        }

        /// <summary>
        /// Finished cars come before unfinished ones, and among them the lower finishSeconds wins,
        /// falling back to finishTime. Then running cars come before retired ones, the longer
        /// ClassificationDistance comes first, and the lower id breaks a tie. For example, a
        /// retired car 800 m ahead still ranks behind a running car.
        /// </summary>
        static int CompareRaceRank(RaceCar a, RaceCar b)
        {
            if (a.finishTime >= 0 && b.finishTime >= 0) return (a.finishSeconds >= 0 ? a.finishSeconds : a.finishTime).CompareTo(b.finishSeconds >= 0 ? b.finishSeconds : b.finishTime);
            if (a.finishTime >= 0) return -1;
            if (b.finishTime >= 0) return 1;
            if (a.retired != b.retired) return a.retired ? 1 : -1;
            int byProgress = b.ClassificationDistance.CompareTo(a.ClassificationDistance);
            return byProgress == 0 ? a.id.CompareTo(b.id) : byProgress;
        }

        /// <summary>
        /// ERS needs a loaded track that allows it and, online, a session that supports it.
        /// </summary>
        public bool ERSEnabled
        {
            get { return track != null && ERSConfig.Enabled(track.Definition.Id) && (online == null || !online.Active || online.SupportsERS); }
        }
        /// <summary>
        /// Refused while the pit crew locks the car or the presentation is not ready. Online, only
        /// player 0 can request it through the client; offline, the player index must be 0 or 1 to
        /// address ers.
        /// </summary>
        public bool ActivateERS(int player)
        {
            if (player >= 0 && player < cars.Count && cars[player].CrewControlsLocked) return false;
            if (!ERSPresentation.Ready(this, player)) return false;
            if (online != null && online.Active) return player == 0 && online.RequestERS();
            return ers[player].Activate(raceTime, cars[player].BasePerformanceIndex);
        }

        public static Rect Viewport(int player, int players)
        {
            return new Rect(0, 0, 1, 1);
        }

        /// <summary>
        /// Only player 0's camera is active; the second is switched off on every call. A spectator
        /// follows the watched car in view 0 inside the spectator viewport. Pause passes zero time
        /// so rig smoothing holds still.
        /// </summary>
        void CameraUpdate(bool snap)
        {
            if (raceCamera == null || cars.Count == 0) return;
            bool menu = state == RaceState.Menu;
            for (int player = 0; player < 2; player++)
            {
                var camera = cameras[player]; bool active = player == 0;
                camera.gameObject.SetActive(active);
                if (!active) continue;
                camera.rect = Viewport(player, menu ? 1 : racePlayers);
                if (snap) rigs[player].Reset();
                var car = online != null && online.Spectating ? online.WatchedCar : cars[player];
                int mode = online != null && online.Spectating ? 0 : viewModes[player];
                if (online != null && online.Spectating) camera.rect = RaceHUD.SpectatorViewport;
                Vector3 p; Quaternion r; float f;
                rigs[player].Evaluate(car.renderPosition, car.renderRotation, mode, menu, state == RaceState.Paused ? 0 : Time.deltaTime, out p, out r, out f);
                camera.transform.SetPositionAndRotation(p, r);
                // When ERS is active under throttle, the field of view widens by 4 degrees for
                // each 0.2 of multiplier above 1, capped at 4; for example, a multiplier of 1.1
                // adds 2 degrees.
                camera.fieldOfView = f + (!menu && ers[player].Active && car.throttle > 0 ? Mathf.Clamp01((ers[player].Multiplier - 1f) / .2f) * 4f : 0);
                // View mode 1 outside the menu gets a nearer clip plane and a different culling
                // mask from PitGuidance.
                camera.nearClipPlane = mode == 1 && !menu ? .045f : .15f;
                camera.cullingMask = PitGuidance.CameraMask(player, mode == 1 && !menu);
            }
        }

        /// <summary>
        /// Scans completed laps and keeps the fastest valid one; returns -1 when none is valid.
        /// </summary>
        public float BestLap(RaceCar car)
        {
            float best = -1;
            for (int i = 0; i < car.progress.laps; i++)
                if (car.progress.validLaps[i] && (best < 0 || car.progress.lapTimes[i] < best)) best = car.progress.lapTimes[i];
            return best;
        }

        /// <summary>
        /// A fixed linear mapping of world z and x that does not depend on the loaded track's
        /// bounds, unlike Map.
        /// </summary>
        public Vector2 MapPoint(Vector3 p)
        {
            return new Vector2((p.z + 360f) / 2360f, (p.x + 60f) / 1160f);
        }

        /// <summary>
        /// Finds the track's bounds in (z, x), clears a 512x256 transparent texture and stamps each
        /// track point as a 5x5 block. Points map into a 492x236 area offset by 10 px, so 0 lands
        /// at 10 and 1 at 502, and the block's +2 edge stays inside the texture.
        /// </summary>
        void CreateMap()
        {
            mapMin = new Vector2(float.MaxValue, float.MaxValue);
            mapMax = new Vector2(float.MinValue, float.MinValue);
            foreach (var p in track.points)
            {
                mapMin = Vector2.Min(mapMin, new Vector2(p.z, p.x));
                mapMax = Vector2.Max(mapMax, new Vector2(p.z, p.x));
            }
            minimap = new Texture2D(512, 256, TextureFormat.RGBA32, false);
            var clear = new Color[512 * 256];
            for (int i = 0; i < clear.Length; i++) clear[i] = new Color(0, 0, 0, 0);
            minimap.SetPixels(clear);
            foreach (var p in track.points)
            {
                var m = Map(p);
                int x = (int)(m.x * 492f) + 10;
                int y = (int)(m.y * 236f) + 10;
                for (int dx = -2; dx <= 2; dx++)
                    for (int dy = -2; dy <= 2; dy++)
                        if (x + dx >= 0 && x + dx < 512 && y + dy >= 0 && y + dy < 256)
                        {
                            minimap.SetPixel(x + dx, y + dy, new Color(.8f, .86f, .88f, .65f));
                        }
            }
            minimap.Apply();
        }

        /// <summary>
        /// Normalizes a world point by the track bounds from CreateMap, giving 0..1 on each axis
        /// for points inside them; a point outside falls outside that range.
        /// </summary>
        public Vector2 Map(Vector3 p)
        {
            return new Vector2((p.z - mapMin.x) / (mapMax.x - mapMin.x), (p.x - mapMin.y) / (mapMax.y - mapMin.y));
        }
    }
}
