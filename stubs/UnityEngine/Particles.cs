// Stands in for the engine's particle systems: settings are kept and the particles emitted and still alive are counted; nothing is drawn.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1 }
    public enum ParticleSystemShapeType { Box = 5 }
    public enum ParticleSystemSimulationSpace { World = 1 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0 }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        /// <summary>The module settings, shared by the module views the game edits.</summary>
        internal sealed class Settings
        {
            internal float duration = 5, gravityModifier;
            internal bool loop = true, playOnAwake = true;
            internal int maxParticles = 1000;
            internal ParticleSystemSimulationSpace simulationSpace;
            internal MinMaxCurve startLifetime = 5, startSpeed = 5, startSize = 1, startRotation = 0;
            internal bool emission = true;
            internal MinMaxCurve rateOverTime = 10;
            internal bool shape = true;
            internal ParticleSystemShapeType shapeType;
            internal Vector3 shapeScale = Vector3.one;
            internal bool colorOverLifetime;
            internal MinMaxGradient color;
            internal bool sizeOverLifetime;
            internal MinMaxCurve size = 1;
        }

        static readonly List<ParticleSystem> systems = new List<ParticleSystem>();
        static System.Random random = new System.Random(1);
        readonly Settings settings = new Settings();
        /// <summary>The remaining lifetime of each live particle.</summary>
        readonly List<float> particles = new List<float>();
        bool playing, paused;
        float time, due;

        public MainModule main => new MainModule(settings);
        public EmissionModule emission => new EmissionModule(settings);
        public ShapeModule shape => new ShapeModule(settings);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(settings);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(settings);
        public int particleCount => particles.Count;

        internal override void OnCreated()
        {
            systems.Add(this);
            if (settings.playOnAwake) Play();
        }
        internal override void OnDestroyedInternal() { systems.Remove(this); }

        /// <summary>Resumes a paused system; a stopped one starts again from its beginning.</summary>
        public void Play()
        {
            if (!playing) time = due = 0;
            playing = true; paused = false;
        }
        public void Pause() { if (playing) paused = true; }
        /// <summary>
        /// withChildren is ignored, so child systems are not stopped, unlike Unity, which stops
        /// them when it is true. Only one stop behaviour exists here, and particles are always
        /// cleared.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) { playing = paused = false; particles.Clear(); }
        public void Clear() { particles.Clear(); }

        /// <summary>Advances the system by t seconds and leaves it paused, as the engine does.</summary>
        public void Simulate(float t, bool withChildren, bool restart, bool fixedTimeStep)
        {
            if (restart) { particles.Clear(); time = due = 0; }
            playing = true;
            Advance(t);
            paused = true;
        }

        /// <summary>
        /// emitParams is ignored, unlike Unity, which applies its position, velocity and start
        /// colour. Each particle is only a lifetime drawn from startLifetime at the cycle's
        /// progress. The loop ends once maxParticles are alive, so a count of 0 or less adds
        /// nothing.
        /// </summary>
        public void Emit(EmitParams emitParams, int count)
        {
            for (int i = 0; i < count && particles.Count < settings.maxParticles; i++) particles.Add(settings.startLifetime.Evaluate(Progress, random));
        }

        float Progress => settings.duration > 0 ? time / settings.duration : 0;

        /// <summary>Ages the particles, drops the dead ones and emits at the rate over time while the cycle runs.</summary>
        void Advance(float dt)
        {
            for (int i = particles.Count - 1; i >= 0; i--)
                if ((particles[i] -= dt) <= 0) particles.RemoveAt(i);
            if (settings.emission && (settings.loop || time < settings.duration))
            {
                due += settings.rateOverTime.Evaluate(Progress, random) * dt;
                int count = (int)due;
                due -= count;
                Emit(default, count);
            }
            time += dt;
            if (settings.loop && settings.duration > 0) time %= settings.duration;
        }

        internal static void TickAll(float dt)
        {
            foreach (var system in systems)
                if (system.playing && !system.paused && system.gameObject.activeInHierarchy) system.Advance(dt);
        }

        internal static void ResetAll()
        {
            systems.Clear();
            random = new System.Random(1);
        }

        public struct MinMaxCurve
        {
            readonly float min, max;
            readonly AnimationCurve curve;
            public MinMaxCurve(float multiplier, AnimationCurve curve) { min = max = multiplier; this.curve = curve; }
            public MinMaxCurve(float min, float max) { this.min = min; this.max = max; curve = null; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant, constant);

            /// <summary>The curve (times its multiplier) at t, or a random value between the two constants.</summary>
            internal float Evaluate(float t, System.Random random) =>
                curve != null ? min * curve.Evaluate(t) : min + (float)random.NextDouble() * (max - min);
        }

        public struct MinMaxGradient
        {
            internal readonly Gradient gradient;
            MinMaxGradient(Gradient gradient) { this.gradient = gradient; }
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        public struct EmitParams
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public Color32 startColor { get; set; }
        }

        public struct MainModule
        {
            readonly Settings s;
            internal MainModule(Settings settings) { s = settings; }
            public float duration { get => s.duration; set => s.duration = value; }
            public bool loop { get => s.loop; set => s.loop = value; }
            public bool playOnAwake { get => s.playOnAwake; set => s.playOnAwake = value; }
            public int maxParticles { get => s.maxParticles; set => s.maxParticles = value; }
            public float gravityModifier { get => s.gravityModifier; set => s.gravityModifier = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => s.simulationSpace; set => s.simulationSpace = value; }
            public MinMaxCurve startLifetime { get => s.startLifetime; set => s.startLifetime = value; }
            public MinMaxCurve startSpeed { get => s.startSpeed; set => s.startSpeed = value; }
            public MinMaxCurve startSize { get => s.startSize; set => s.startSize = value; }
            public MinMaxCurve startRotation { get => s.startRotation; set => s.startRotation = value; }
        }

        public struct EmissionModule
        {
            readonly Settings s;
            internal EmissionModule(Settings settings) { s = settings; }
            public bool enabled { get => s.emission; set => s.emission = value; }
            public MinMaxCurve rateOverTime { get => s.rateOverTime; set => s.rateOverTime = value; }
        }

        public struct ShapeModule
        {
            readonly Settings s;
            internal ShapeModule(Settings settings) { s = settings; }
            public bool enabled { get => s.shape; set => s.shape = value; }
            public ParticleSystemShapeType shapeType { get => s.shapeType; set => s.shapeType = value; }
            public Vector3 scale { get => s.shapeScale; set => s.shapeScale = value; }
        }

        public struct ColorOverLifetimeModule
        {
            readonly Settings s;
            internal ColorOverLifetimeModule(Settings settings) { s = settings; }
            public bool enabled { get => s.colorOverLifetime; set => s.colorOverLifetime = value; }
            public MinMaxGradient color { get => s.color; set => s.color = value; }
        }

        public struct SizeOverLifetimeModule
        {
            readonly Settings s;
            internal SizeOverLifetimeModule(Settings settings) { s = settings; }
            public bool enabled { get => s.sizeOverLifetime; set => s.sizeOverLifetime = value; }
            public MinMaxCurve size { get => s.size; set => s.size = value; }
        }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public float lengthScale { get; set; } = 2;
        public float velocityScale { get; set; }
    }
}
