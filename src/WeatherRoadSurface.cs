/*
 * Wet-weather rendering for the race. WeatherRoadSurface snapshots the colour, _Glossiness and
 * _Metallic of the road materials and blends them toward a darker, glossier look as wetness rises,
 * publishing the latest configured or re-enabled instance as Current. WeatherVisuals runs in
 * LateUpdate after default-order scripts: it binds to Current, applies the weather's wetness,
 * shifts sun, fog and ambient light by a cloud factor, and for each active player camera refills a
 * reused rain mesh and splash mesh drawn only to that camera. Both classes remember the last value
 * they wrote and skip identical writes. Unbinding, disabling or destroying them writes the
 * snapshotted values back.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace FentaTra
{
    /// Runtime adapter for the exact asphalt renderers owned by the current race.
    public sealed class WeatherRoadSurface : MonoBehaviour
    {
        /// <summary>
        /// Set by Configure and by OnEnable once materials exist; OnDisable and OnDestroy clear it
        /// only while it still points at this instance.
        /// </summary>
        public static WeatherRoadSurface Current { get; private set; }
        public Circuit Track { get; private set; }
        public float AppliedWetness { get; private set; }
        public int MaterialCount => materials.Length;
        /// <summary>
        /// Counts only the Apply calls that actually wrote to the materials.
        /// </summary>
        public long MaterialWriteBatches { get; private set; }

        Material[] materials = Array.Empty<Material>();
        Color[] colours = Array.Empty<Color>();
        float[] smoothness = Array.Empty<float>();
        float[] metallic = Array.Empty<float>();
        /// <summary>
        /// NaN compares unequal to every float, so the first Apply after Configure always writes.
        /// </summary>
        float lastWrittenWetness = float.NaN;

        /// <summary>
        /// Restores any previously configured materials to their dry values first, then copies the
        /// array and snapshots each material's dry properties. Entries must be non-null here, while
        /// Apply skips any that are later destroyed.
        /// </summary>
        public void Configure(Circuit track, params Material[] roadMaterials)
        {
            Restore();
            Track = track;
            materials = (Material[])roadMaterials.Clone();
            colours = new Color[materials.Length];
            smoothness = new float[materials.Length];
            metallic = new float[materials.Length];
            for (int i = 0; i < materials.Length; i++)
            {
                var material = materials[i];
                colours[i] = material.color;
                smoothness[i] = material.GetFloat("_Glossiness");
                metallic[i] = material.GetFloat("_Metallic");
            }
            AppliedWetness = 0;
            lastWrittenWetness = float.NaN;
            Current = this;
        }

        public void Apply(float wetness)
        {
            // AppliedWetness always holds the clamped value in [0, 1], even when the write below
            // is skipped.
            wetness = Mathf.Clamp01(wetness);
            AppliedWetness = wetness;
            // Material writes are skipped while wetness is steady;
            // rain visuals remain dynamic.
            if (wetness == lastWrittenWetness) return;
            lastWrittenWetness = wetness;
            MaterialWriteBatches++;
            for (int i = 0; i < materials.Length; i++)
            {
                var material = materials[i];
                if (material == null) continue;
                // Colour is scaled by 1 when dry and 0.72 when fully wet; at wetness 0.5 the
                // factor is 0.86. The original alpha is kept.
                var colour = colours[i] * Mathf.Lerp(1f, 0.72f, wetness);
                colour.a = colours[i].a;
                material.color = colour;
                // The wet target is never below the dry value. A dry glossiness of 0.2 at wetness
                // 0.5 becomes 0.515, and dry metallic rises toward at least 0.13 the same way.
                material.SetFloat("_Glossiness", Mathf.Lerp(smoothness[i], Mathf.Max(smoothness[i], 0.83f), wetness));
                material.SetFloat("_Metallic", Mathf.Lerp(metallic[i], Mathf.Max(metallic[i], 0.13f), wetness));
            }
        }

        /// <summary>
        /// Apply(0) writes exactly the snapshotted values, because each Lerp returns its start
        /// value at 0 and the colour factor is 1.
        /// </summary>
        public void Restore()
        {
            Apply(0f);
        }

        public void OnDisable()
        {
            Restore();
            if (Current == this) Current = null;
        }

        void OnEnable()
        {
            // Re-registers as Current only if Configure has already supplied materials.
            if (materials.Length > 0) Current = this;
        }

        void OnDestroy()
        {
            Restore();
            if (Current == this) Current = null;
        }
    }

    /// Bounded fake-3D rain: one falling-rain volume per active camera plus
    /// splashes on the road around it. Meshes are reused between frames.
    [DefaultExecutionOrder(1200)]
    public sealed class WeatherVisuals : MonoBehaviour
    {
        public RacingGame game;
        /// <summary>
        /// When set, forces the constrained mobile rain and splash budgets on any platform.
        /// </summary>
        public bool ReviewConstrainedBudget;

        /// <summary>
        /// Holds the rain and splash meshes for one camera; the vertex and colour arrays are kept
        /// and rewritten every frame.
        /// </summary>
        sealed class RainMesh
        {
            public Mesh Rain { get; private set; }
            public Mesh Splashes { get; private set; }
            Vector3[] rainVertices, splashVertices;
            Color32[] rainColours, splashColours;
            int rainCount, splashCount;

            /// <summary>
            /// Each quad has 4 vertices and two triangles (0,1,2) and (0,2,3) with corner UVs; 460
            /// quads give 1840 vertices and 2760 indices. The colour array is only handed to the
            /// mesh by Fill.
            /// </summary>
            static Mesh Allocate(string name, int quads, out Vector3[] vertices, out Color32[] colors)
            {
                vertices = new Vector3[quads * 4]; colors = new Color32[quads * 4];
                var uv = new Vector2[quads * 4]; var triangles = new int[quads * 6];
                for (int i = 0; i < quads; i++)
                {
                    int v = i * 4, t = i * 6;
                    uv[v] = Vector2.zero; uv[v+1] = Vector2.right; uv[v+2] = Vector2.one; uv[v+3] = Vector2.up;
                    triangles[t] = v; triangles[t+1] = v+1; triangles[t+2] = v+2;
                    triangles[t+3] = v; triangles[t+4] = v+2; triangles[t+5] = v+3;
                }
                var mesh = new Mesh { name = name }; mesh.MarkDynamic();
                mesh.vertices = vertices; mesh.uv = uv; mesh.triangles = triangles;
                return mesh;
            }

            /// <summary>
            /// Meshes are rebuilt only when a count changes, for example when light rain's 160
            /// drops become heavy rain's 460.
            /// </summary>
            void Ensure(int drops, int splashes)
            {
                if (Rain == null || drops != rainCount)
                {
                    if (Rain != null) UnityEngine.Object.Destroy(Rain);
                    Rain = Allocate("3D falling rain", drops, out rainVertices, out rainColours);
                    rainCount = drops;
                }
                if (Splashes == null || splashes != splashCount)
                {
                    if (Splashes != null) UnityEngine.Object.Destroy(Splashes);
                    // Each splash is a ring made of 8 quads.
                    Splashes = Allocate("Rain hits actual asphalt", splashes * 8, out splashVertices, out splashColours);
                    splashCount = splashes;
                }
            }

            public void Fill(Camera camera, Circuit track, float distance, float time, bool heavy, int drops, int splashes)
            {
                Ensure(drops, splashes);
                Vector3 eye = camera.transform.position;
                // The forward vector is flattened to the ground; a camera looking straight up or
                // down leaves a vector too short to normalize, which becomes zero and puts the
                // anchor at the eye.
                Vector3 forward = camera.transform.forward; forward.y = 0; forward.Normalize();
                // Local cube of rain around a point ahead of the camera.
                Vector3 anchor = eye + forward * 22f;
                Vector3 wind = new Vector3(0.15f, -1f, 0.06f).normalized;
                float streak = heavy ? 1.1f : 0.66f;
                // World size of one pixel at unit distance, using at least 240 pixels of height; a
                // 60° field of view at 900 pixels gives about 0.00128.
                float pixelScale = 2f * Mathf.Tan(camera.fieldOfView * Mathf.Deg2Rad * 0.5f) / Mathf.Max(240, camera.pixelHeight);
                for (int i = 0; i < drops; i++)
                {
                    Vector3 local = WeatherVisuals.RainPosition(anchor, i, time, heavy);
                    Vector3 toEye = eye - local;
                    // The half-width grows with distance so a streak keeps roughly constant screen
                    // width, clamped to 0.009–0.065. It is perpendicular to both wind and the view
                    // ray, so each quad turns about the wind axis to face the camera; at 20 units
                    // in heavy rain it is about 0.0167.
                    Vector3 side = Vector3.Cross(wind, toEye).normalized * Mathf.Clamp(toEye.magnitude * pixelScale * (heavy ? .65f : .45f), .009f, .065f);
                    Vector3 tail = local + wind * streak;
                    int v = i * 4;
                    rainVertices[v] = local - side;
                    rainVertices[v+1] = local + side;
                    rainVertices[v+2] = tail + side;
                    rainVertices[v+3] = tail - side;
                    // Fade drops that pass very close to the camera.
                    float fade = Mathf.InverseLerp(1.2f, 4.0f, toEye.magnitude);
                    byte alpha = (byte)((heavy ? 158 : 112) * fade);
                    var colour = new Color32(201, 224, 241, alpha);
                    for (int j = 0; j < 4; j++) rainColours[v+j] = colour;
                }
                Rain.vertices = rainVertices; Rain.colors32 = rainColours;
                Rain.RecalculateBounds();

                for (int i = 0; i < splashes; i++)
                {
                    // Each splash loops through a 0–1 life phase, offset per splash so they do not
                    // pulse together.
                    float life = Mathf.Repeat(time * (heavy ? 2.2f : 1.6f) + WeatherVisuals.Hash(i + 1201), 1f);
                    float radius = Mathf.Lerp(.035f, heavy ? .35f : .24f, life);
                    // Splashes are spread along the track from 12 behind to 66 ahead of the given
                    // distance.
                    float p = distance + WeatherVisuals.Hash(i + 2109) * 78 - 12;
                    float side = (WeatherVisuals.Hash(i + 7103) * 2 - 1) * (Circuit.HalfWidth - .7f);
                    Vector3 center = track.Point(p, side) + Vector3.up * .105f;
                    // The road's right vector comes from the track sample at or below p, with p
                    // wrapped into one lap first.
                    Vector3 right = track.right[track.Wrap((int)(Mathf.Repeat(p, Circuit.Length) / track.Step))];
                    Vector3 forwardRoad = track.Direction(p);
                    var colour = new Color32(173, 208, 230, (byte)((1f - life) * (heavy ? 111 : 72)));
                    for (int a = 0; a < 8; a++)
                    {
                        // Eight 45° segments form a ring band 0.027 wide whose inner radius stays
                        // at least 0.005.
                        float x1 = a * Mathf.PI * .25f, x2 = (a + 1) * Mathf.PI * .25f;
                        int v = (i * 8 + a) * 4;
                        float inner = Mathf.Max(.005f, radius - .027f);
                        Vector3 u1 = right * Mathf.Cos(x1) + forwardRoad * Mathf.Sin(x1);
                        Vector3 u2 = right * Mathf.Cos(x2) + forwardRoad * Mathf.Sin(x2);
                        splashVertices[v] = center + u1 * inner;
                        splashVertices[v+1] = center + u1 * radius;
                        splashVertices[v+2] = center + u2 * radius;
                        splashVertices[v+3] = center + u2 * inner;
                        for (int j = 0; j < 4; j++) splashColours[v+j] = colour;
                    }
                }
                Splashes.vertices = splashVertices; Splashes.colors32 = splashColours;
                Splashes.RecalculateBounds();
            }
            public void Dispose()
            {
                if (Rain != null) UnityEngine.Object.Destroy(Rain);
                if (Splashes != null) UnityEngine.Object.Destroy(Splashes);
                Rain = Splashes = null;
            }
        }

        /// <summary>
        /// One volume for each camera index 0 and 1.
        /// </summary>
        readonly RainMesh[] volumes = { new RainMesh(), new RainMesh() };
        Material water; WeatherRoadSurface surface;
        Light sun; float sunIntensity, fogDensity;
        Color fogColor, ambientSky, ambientEquator;
        /// <summary>
        /// NaN forces the first ApplyAtmosphere after binding to write.
        /// </summary>
        bool atmosphereBound; float lastWrittenCloud = float.NaN;

        public int LastDropCount { get; private set; }
        public int LastSplashCount { get; private set; }
        public int LastCameraCount { get; private set; }
        public float VisualTime { get; private set; }
        public long AtmosphereWriteBatches { get; private set; }
        public float SurfaceWetness => surface != null ? surface.AppliedWetness : 0;

        public static WeatherVisuals Attach(RacingGame owner)
        {
            var result = owner.GetComponent<WeatherVisuals>();
            if (!result) result = owner.gameObject.AddComponent<WeatherVisuals>();
            result.game = owner; return result;
        }

        /// <summary>
        /// Drops: heavy 460 or 300 when constrained, light 160 or 100. Splashes: heavy 46 or 30,
        /// light 18 or 12.
        /// </summary>
        public static int DropBudget(bool heavy, bool constrained) =>
            heavy ? (constrained ? 300 : 460) : (constrained ? 100 : 160);
        public static int SplashBudget(bool heavy, bool constrained) =>
            heavy ? (constrained ? 30 : 46) : (constrained ? 12 : 18);
        /// <summary>
        /// Drops are placed around the anchor rounded down to a 12×8×12 grid, so they stay fixed in
        /// the world while the camera moves within a cell. Each drop spreads ±42 in x and z, and y
        /// falls at 21 (heavy) or 15 units per second, wrapping over 36 units from −8. A hash of
        /// 0.5 at clock 1 in heavy rain gives Repeat(18 − 21, 36) − 8 = 25.
        /// </summary>
        public static Vector3 RainPosition(Vector3 anchor, int drop, float clock, bool heavy)
        {
            var local = new Vector3(Mathf.Floor(anchor.x / 12) * 12, Mathf.Floor(anchor.y / 8) * 8, Mathf.Floor(anchor.z / 12) * 12);
            float x = Hash(drop * 3 + 17) * 84 - 42, z = Hash(drop * 3 + 43) * 84 - 42;
            float y = Mathf.Repeat(Hash(drop * 3 + 91) * 36 - clock * (heavy ? 21 : 15), 36) - 8;
            return local + new Vector3(x, y, z);
        }

        /// <summary>
        /// Integer bit mixing whose low 24 bits, divided by 2^24, give a repeatable value in [0,
        /// 1).
        /// </summary>
        static float Hash(int n)
        {
            uint x = (uint)n; x = unchecked(x ^ 61u ^ (x >> 16)); unchecked { x *= 9u; x ^= x >> 4; x *= 0x27d4eb2du; x ^= x >> 15; }
            return (x & 0x00ffffffu) / 16777216f;
        }

        /// <summary>
        /// Execution order 1200 runs this after LateUpdate of default-order scripts, so it sees
        /// that frame's cameras and weather.
        /// </summary>
        void LateUpdate() => RenderWeather();

        public void RenderWeather()
        {
            if (game == null) return;
            BindSurface();
            // Paused and Racing count as live, so a paused race keeps its wet road and rain.
            bool live = game.state != RaceState.Menu && game.state != RaceState.Countdown;
            float wetness = live ? game.weather.Wetness : 0;
            surface?.Apply(wetness);
            bool raining = live && game.weather.Raining;
            bool heavy = game.weather.Heavy;
            // Cloud factor is 0.75 for heavy rain, 0.35 for light rain and 0 otherwise.
            ApplyAtmosphere(raining ? (heavy ? .75f : .35f) : 0);
            // Counters are reset every frame, so they read 0 whenever no rain is drawn.
            LastDropCount = LastSplashCount = LastCameraCount = 0;
            VisualTime = game.raceTime;
            if (!raining || game.track == null) return;
            // The material is created the first time rain is drawn. If the shader resource is
            // missing, the error is logged every raining frame and nothing is drawn.
            if (water == null)
            {
                var shader = Resources.Load<Shader>("WeatherWater");
                if (shader == null)
                    { Debug.LogError("Missing WeatherWater shader"); return; }
                water = new Material(shader) { name = "Runtime rain and road splashes" };
            }
            bool constrained = ReviewConstrainedBudget || Application.isMobilePlatform ||
                               Application.platform == RuntimePlatform.WebGLPlayer;
            for (int eye = 0; eye < game.cameras.Length; eye++)
            {
                var camera = game.cameras[eye];
                if (camera == null || !camera.isActiveAndEnabled || eye >= game.PlayerCount) continue;
                int drops = DropBudget(heavy, constrained), splashes = SplashBudget(heavy, constrained);
                // Uses the matching car's track distance, or else projects the camera onto the
                // track.
                float distance = eye < game.cars.Count ? game.cars[eye].distance :
                    game.track.Project(camera.transform.position, -1, 60).distance;
                volumes[eye].Fill(camera, game.track, distance, game.raceTime, heavy, drops, splashes);
                // Vertices are already in world space, hence the identity matrix. Passing the
                // camera limits each draw to that player's view, with shadows and light probes
                // off.
                Graphics.DrawMesh(volumes[eye].Rain, Matrix4x4.identity, water, 0, camera, 0,
                    null, ShadowCastingMode.Off, false, null, LightProbeUsage.Off);
                Graphics.DrawMesh(volumes[eye].Splashes, Matrix4x4.identity, water, 0, camera, 0,
                    null, ShadowCastingMode.Off, false, null, LightProbeUsage.Off);
                // Totals add up over cameras; two heavy desktop views give 920 drops and 92
                // splashes.
                LastDropCount += drops; LastSplashCount += splashes; LastCameraCount++;
            }
        }

        /// <summary>
        /// When Current changes, the old surface is returned to dry and only the sun intensity of
        /// the old binding is restored. The current RenderSettings are then snapshotted as the
        /// baseline for the new surface.
        /// </summary>
        void BindSurface()
        {
            var current = WeatherRoadSurface.Current;
            if (current == surface) return;
            surface?.Restore();
            RestoreAtmosphere(false);
            surface = current;
            if (surface == null) return;
            sun = RenderSettings.sun;
            sunIntensity = sun != null ? sun.intensity : 0;
            fogDensity = RenderSettings.fogDensity; fogColor = RenderSettings.fogColor;
            ambientSky = RenderSettings.ambientSkyColor; ambientEquator = RenderSettings.ambientEquatorColor;
            atmosphereBound = true; lastWrittenCloud = float.NaN;
        }

        void ApplyAtmosphere(float cloud)
        {
            if (!atmosphereBound || cloud == lastWrittenCloud) return;
            lastWrittenCloud = cloud; AtmosphereWriteBatches++;
            // At cloud 0.75 the sun is scaled by 1 − 0.38 × 0.75 = 0.715.
            if (sun != null) sun.intensity = sunIntensity * Mathf.Lerp(1, .62f, cloud);
            // At full cloud the fog density is raised to at least 0.0014 and never lowered.
            RenderSettings.fogDensity = Mathf.Lerp(fogDensity, Mathf.Max(fogDensity, .0014f), cloud);
            RenderSettings.fogColor = Color.Lerp(fogColor, new Color(.53f, .59f, .64f), cloud);
            RenderSettings.ambientSkyColor = Color.Lerp(ambientSky, new Color(.46f, .51f, .57f), cloud * .55f);
            RenderSettings.ambientEquatorColor = Color.Lerp(ambientEquator, new Color(.38f, .42f, .46f), cloud * .4f);
        }

        /// <summary>
        /// Sun intensity is always restored while bound; fog and ambient colours are restored only
        /// when restoreScene is true.
        /// </summary>
        void RestoreAtmosphere(bool restoreScene)
        {
            if (atmosphereBound && sun != null) sun.intensity = sunIntensity;
            if (atmosphereBound && restoreScene)
            {
                RenderSettings.fogDensity = fogDensity; RenderSettings.fogColor = fogColor;
                RenderSettings.ambientSkyColor = ambientSky; RenderSettings.ambientEquatorColor = ambientEquator;
            }
            atmosphereBound = false; sun = null; lastWrittenCloud = float.NaN;
        }

        public void OnDisable()
        {
            // Fog and ambient are written back only if the bound surface is still Current and the
            // scene's sun is the same light, so the snapshotted scene is still the active one.
            bool restoreScene = surface != null && WeatherRoadSurface.Current == surface && RenderSettings.sun == sun;
            surface?.Restore(); RestoreAtmosphere(restoreScene); surface = null;
        }
        /// <summary>
        /// Restores first, then frees both camera volumes' meshes and the runtime material.
        /// </summary>
        void OnDestroy()
        {
            OnDisable();
            foreach (var volume in volumes) volume.Dispose();
            if (water != null) Destroy(water);
        }
    }
}
