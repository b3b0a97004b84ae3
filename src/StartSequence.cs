/*
 * Drives the five-lamp race start. StartSequence turns the race state and remaining countdown into
 * lamp counts and one-shot cues. StartSignal calls its Step every LateUpdate, pushes the lamp
 * count to the game's StartLightRig, and plays a tick for each new red and a go sound for green.
 * Pause freezes both the sequence and the audio, and an online room in its loading state keeps the
 * sequence reset.
 */
using UnityEngine;

namespace FentaTra
{
    // Five-light start state machine. Each red is derived from the
    // remaining countdown, so a frame hitch cannot merge reds; green is
    // latched on the first racing frame after the countdown.
    public sealed class StartSequence
    {
        public int LitCount { get; private set; }
        public bool Armed { get; private set; }
        public bool Released { get; private set; }

        public void Reset() { LitCount = 0; Armed = Released = false; }

        // Returns the new red cue (1..5) or green (0), otherwise -1.
        public int Step(RaceState state, float remaining, bool loading)
        {
            // Pause returns before anything changes, so the lamps and latches resume as they were.
            if (state == RaceState.Paused) return -1;
            if (loading) { Reset(); return -1; }
            if (state == RaceState.Countdown)
            {
                if (Released) return -1;
                Armed = true;
                // The lamp count follows from the time left. Remaining 4.6 gives 1 + floor(0.4) =
                // 1, 3.2 gives 2, and 0.5 gives 5. Anything above 5 clamps to 1 and anything at or
                // below 1 gives 5. After a long frame, one call may jump from 1 to 3, and since
                // only increases are returned, each count is reported once.
                int red = Mathf.Clamp(1 + Mathf.FloorToInt(5f - Mathf.Max(0f, remaining)), 1, 5);
                if (red <= LitCount) return -1;
                LitCount = red; return red;
            }
            // Green fires once, and only if a countdown was seen first. Racing afterwards returns
            // -1 without resetting.
            if (state == RaceState.Racing && Armed && !Released)
            {
                Released = true; LitCount = 0; return 0;
            }
            // Any other state, such as the menu, clears the sequence so the next countdown starts
            // from zero lamps.
            if (state != RaceState.Racing) Reset();
            return -1;
        }
    }

    public sealed class StartSignal : MonoBehaviour
    {
        public RacingGame game;
        public readonly StartSequence Sequence = new StartSequence();
        AudioSource source; AudioClip tick, go; bool paused; float offUntil;

        public int LitCount { get { return Sequence.LitCount; } }
        public bool ShowLights
        {
            get
            {
                // The lamps stay visible for one second after green. LitCount is already 0 then,
                // so all five show dark.
                return game != null && ((game.state == RaceState.Countdown && !Loading) ||
                    (game.state == RaceState.Racing && Time.unscaledTime < offUntil));
            }
        }

        bool Loading
        {
            get { return game.online != null && game.online.Active && game.online.Room.state == "loading"; }
        }
        public int RedCues { get; private set; }
        public int GoCues { get; private set; }
        public bool Playing { get { return source != null && source.isPlaying; } }

        void Awake()
        {
            source = gameObject.AddComponent<AudioSource>();
            source.playOnAwake = false; source.loop = false;
            source.spatialBlend = 0f; source.volume = 0.68f;
            // A non-spatial source with high priority (low number) so the start cues are heard
            // regardless of camera position and other sounds.
            source.priority = 10;
            tick = Resources.Load<AudioClip>("StartTick");
            go = Resources.Load<AudioClip>("StartGo");
        }

        public void ResetSequence()
        {
            Sequence.Reset(); source.Stop(); paused = false; offUntil = 0f;
            RedCues = GoCues = 0; if (game != null && game.startLights != null) game.startLights.SetLit(0);
        }

        void LateUpdate()
        {
            Refresh();
        }

        public void Refresh()
        {
            if (game == null) return;
            source.mute = game.muted;
            // Pausing the source happens once on entering pause, and the matching UnPause below
            // runs on the first frame after it.
            if (game.state == RaceState.Paused) { if (!paused) { source.Pause(); paused = true; } return; }
            if (paused) { source.UnPause(); paused = false; }
            int cue = Sequence.Step(game.state, game.countdown, Loading);
            if (game.startLights != null) game.startLights.SetLit(LitCount);
            if (cue >= 0)
            {
                // Cue counters rise even when muted, and the go cue also opens the one-second
                // window for ShowLights.
                if (cue == 0) { GoCues++; offUntil = Time.unscaledTime + 1f; }
                else RedCues++;
                if (!game.muted)
                {
                    source.clip = cue == 0 ? go : tick; source.Play();
                }
            }
            // Outside countdown and racing, or while loading, any playing cue is cut off and the
            // post-green window closed.
            if ((game.state != RaceState.Countdown && game.state != RaceState.Racing) || Loading)
            { source.Stop(); offUntil = 0f; }
        }
    }

    public sealed class StartLightRig : MonoBehaviour
    {
        public MeshRenderer[] Lamps { get; private set; }
        /// <summary>
        /// Starting at -1 makes the first SetLit(0) in Create actually write every lamp's colours
        /// instead of returning early.
        /// </summary>
        public int LitCount { get; private set; } = -1;
        MaterialPropertyBlock block;

        public static StartLightRig Create(Transform parent, Vector3 position, Quaternion rotation)
        {
            GameObject go = new GameObject("Five start lights"); go.transform.SetParent(parent, false);
            go.transform.SetPositionAndRotation(position, rotation);
            StartLightRig rig = go.AddComponent<StartLightRig>();
            rig.Lamps = new MeshRenderer[5];
            Material lens = Art.Material("Start lamp lenses", new Color(.045f, .012f, .012f), 0f, .4f);
            // Enabled on the shared lens material so the per-lamp _EmissionColor overrides can
            // make lit lamps glow.
            lens.EnableKeyword("_EMISSION");
            for (int i = 0; i < 5; i++)
            {
                MeshBatch batch = new MeshBatch(); batch.Sphere(Vector3.zero, new Vector3(.26f, .26f, .10f), 16, 10);
                GameObject lamp = batch.Bake("Start lamp " + (i + 1), lens, go.transform); lamp.isStatic = false;
                // Five lamps spaced 0.78 apart, centred on the rig, from -1.56 to 1.56.
                lamp.transform.localPosition = new Vector3((i - 2) * .78f, 0f, 0f);
                rig.Lamps[i] = lamp.GetComponent<MeshRenderer>();
            }
            rig.SetLit(0); return rig;
        }

        /// <summary>
        /// Clamps the count to 0..5 and rewrites the lamps only when it changes, so calling this
        /// every frame costs nothing while the count holds. Colours go through one reused
        /// MaterialPropertyBlock, so all lamps keep sharing one material.
        /// </summary>
        public void SetLit(int count)
        {
            if (block == null) block = new MaterialPropertyBlock();
            count = Mathf.Clamp(count, 0, 5);
            if (count == LitCount) return;
            LitCount = count;
            for (int i = 0; i < Lamps.Length; i++)
            {
                bool on = i < LitCount;
                block.Clear();
                block.SetColor("_Color", on ? new Color(1f, .025f, .006f) : new Color(.040f, .012f, .012f));
                block.SetColor("_EmissionColor", on ? new Color(2.0f, .012f, .002f) : Color.black);
                Lamps[i].SetPropertyBlock(block);
            }
        }
    }
}
