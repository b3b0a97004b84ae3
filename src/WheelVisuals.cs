/*
 * Drives the look of up to four wheels on a car root: spin and front-wheel steering, a pit-stop
 * sideways pull, a tint that darkens with spin and a swap from striped markings to a solid blur
 * band, plus brake sparks. The constructor finds wheels by name, builds generated meshes under
 * each wheel and a paused world-space particle system per wheel, and warms the spark shader once
 * per play session. Each frame Render and PitPose pose the wheels, Step advances live spark
 * systems and emits new sparks at a fractional rate, and Reset and Dispose clear or destroy what
 * the instance created. Any wheel that is missing, no longer parented to the car, or flagged in
 * the lost bitmask is skipped. A separate Windows-only component turns vsync off while the
 * windowed game is unfocused.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using Debug = UnityEngine.Debug;
namespace FentaTra
{
/// <summary>
/// Owns all visual strips in one wheel-locked frame. Rotation is applied once per wheel transform.
/// Sparks emit from the rear lower edge and travel backward.
/// </summary>
public sealed class WheelVisuals
{
    readonly Transform car;
    /// <summary>
    /// Indexed 0 to 3; indices below 2 get steering, the narrower 0.31 width and the higher spark
    /// rate, and even indices get the negative x offsets.
    /// </summary>
    readonly Transform[] wheels = new Transform[4];
    readonly MeshRenderer[] markings = new MeshRenderer[4];
    readonly MeshRenderer[] blur = new MeshRenderer[4];
    readonly ParticleSystem[] sparks = new ParticleSystem[4];
    readonly Material markingMaterial, blurMaterial, sparkMaterial;
    readonly List<Mesh> meshes = new List<Mesh>();
    /// <summary>
    /// Carries the fractional part of each wheel's spark count between Step calls, so low rates
    /// still emit over several frames.
    /// </summary>
    readonly float[] emissionRemainder = new float[4];
    /// <summary>
    /// True while a wheel's spark system may still hold particles, so Step only simulates systems
    /// that have something to move.
    /// </summary>
    readonly bool[] liveSparks = new bool[4];
    readonly MaterialPropertyBlock properties = new MaterialPropertyBlock();
    /// <summary>
    /// NaN and -1 are sentinels: NaN never equals a computed pull, so the first PitPose always
    /// applies, and a negative lastTint forces the first Render to push tint and visibility.
    /// </summary>
    float blurAmount, lastPitPull = float.NaN, lastTint = -1f;
    bool lastBlur;
    static ShaderVariantCollection sparkShaderVariants;
    public static bool SparkShaderWarmupAttempted { get; private set; }
    public static bool SparkShaderWarmed { get; private set; }

    public void PitPose (bool changing, float phase, int lost)
    {
        // Pull rises from 0 to 1 as phase goes 0.24 to 0.42 and falls back between 0.55 and 0.72;
        // phase 0.33 gives InverseLerp 0.5, SmoothStep 0.5, so pull 0.5.
        float pull = changing ? Mathf.SmoothStep (0, 1, Mathf.InverseLerp (0.24f, 0.42f, phase)) *
            (1 - Mathf.SmoothStep (0, 1, Mathf.InverseLerp (0.55f, 0.72f, phase))) : 0;
        // Outside the window pull is exactly 0, so exact equality lets repeated calls skip the
        // loop.
        if (pull == lastPitPull) return;
        lastPitPull = pull;
        for (int i = 0; i < 4; i++)
            if (wheels[i] != null && wheels[i].parent == car && (lost & (1 << i)) == 0)
                wheels[i].localPosition = FormulaModel.WheelCenter (i) + new Vector3 (i % 2 == 0 ? -0.3f : 0.3f, 0.04f, 0) * pull;
    }
    public float BlurAmount => blurAmount;
    public long SparkSimulationCalls { get; private set; }
    public int ParticleCount
    {
        get { int count = 0; foreach (ParticleSystem system in sparks) if (system != null) count += system.particleCount; return count; }
    }

    public WheelVisuals (Transform root)
    {
        car = root;
        // Each material is a new copy of the loaded asset, so recolouring here leaves the shared
        // resource untouched.
        markingMaterial = new Material (Resources.Load<Material> ("WheelOverlay"));
        markingMaterial.color = new Color (0.54f, 0.55f, 0.52f, 0.64f);
        blurMaterial = new Material (Resources.Load<Material> ("WheelOverlay"));
        blurMaterial.color = new Color (0.08f, 0.085f, 0.08f, 1f);
        sparkMaterial = new Material (Resources.Load<Material> ("CrashParticle"));
        // A destination blend of One makes the sparks additive.
        sparkMaterial.SetFloat ("_DstBlend", (float)UnityEngine.Rendering.BlendMode.One);
        WarmSparkShader (sparkMaterial.shader);
        for (int i = 0; i < 4; i++)
        {
            // A wheel not found keeps null entries in every array, and all later loops skip that
            // index.
            wheels[i] = car.Find (FormulaModel.WheelNames[i]);
            if (wheels[i] == null) continue;
            float width = i < 2 ? 0.31f : 0.40f;
            markings[i] = MakeSurface ("Rotating tyre markings", wheels[i], width, false, markingMaterial);
            blur[i] = MakeSurface ("High speed circumferential blur", wheels[i], width, true, blurMaterial);

            GameObject particleObject = new GameObject ("Brake sparks " + i);
            // Sparks are parented to the car, not the wheel, so the emitters do not spin; world
            // simulation space leaves emitted sparks behind as the car moves.
            particleObject.transform.SetParent (car, false);
            ParticleSystem system = particleObject.AddComponent<ParticleSystem> ();
            // Create inactive with automatic playback disabled. The first controlled play
            // forces the particle shader to compile before a visible emit.
            system.Stop (true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main = system.main;
            main.playOnAwake = false;
            main.loop = false;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 90;
            main.startLifetime = new ParticleSystem.MinMaxCurve (0.12f, 0.32f);
            main.startSize = new ParticleSystem.MinMaxCurve (0.022f, 0.06f);
            main.gravityModifier = 0.6f;
            // Emission and shape stay off because sparks come only from explicit Emit calls in
            // Step.
            ParticleSystem.EmissionModule emission = system.emission; emission.enabled = false;
            ParticleSystem.ShapeModule shape = system.shape; shape.enabled = false;
            ParticleSystem.ColorOverLifetimeModule colour = system.colorOverLifetime; colour.enabled = true;
            Gradient gradient = new Gradient ();
            gradient.SetKeys (new[] { new GradientColorKey (new Color (1, 0.94f, 0.55f), 0), new GradientColorKey (new Color (1, 0.24f, 0.01f), 1) },
                new[] { new GradientAlphaKey (1, 0), new GradientAlphaKey (0, 1) });
            colour.color = gradient;
            ParticleSystemRenderer renderer = particleObject.GetComponent<ParticleSystemRenderer> ();
            renderer.sharedMaterial = sparkMaterial;
            renderer.renderMode = ParticleSystemRenderMode.Stretch;
            renderer.lengthScale = 3.0f; renderer.velocityScale = 0.008f;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            system.Play (); system.Pause ();
            sparks[i] = system;
        }
    }

    // Runtime-only state: a new play session must never reuse a destroyed
    // ShaderVariantCollection or suppress a fresh player-load warmup attempt.
    [RuntimeInitializeOnLoadMethod (RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetSparkShaderWarmup ()
    {
        if (sparkShaderVariants != null) Remove (sparkShaderVariants);
        sparkShaderVariants = null;
        SparkShaderWarmed = SparkShaderWarmupAttempted = false;
    }

    /// <summary>
    /// Runs at most once per play session, because the attempted flag is set before any work and is
    /// only cleared by the load-time reset.
    /// </summary>
    static void WarmSparkShader (Shader shader)
    {
        // Null graphics devices such as `-nographics` skip warmup: ShaderVariantCollection.WarmUp
        // aborts there, and it is irrelevant to a headless simulator.
        if (!Application.isPlaying || SparkShaderWarmupAttempted || shader == null || SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return;
        // Set before the try so a warmup that throws is not retried on the next instance.
        SparkShaderWarmupAttempted = true;
        Stopwatch stopwatch = Stopwatch.StartNew ();
        try
        {
            sparkShaderVariants = new ShaderVariantCollection
            {
                name = "Brake sparks: one shader variant",
                hideFlags = HideFlags.HideAndDontSave
            };
            sparkShaderVariants.Add (new ShaderVariantCollection.ShaderVariant (shader, UnityEngine.Rendering.PassType.Normal));
            sparkShaderVariants.WarmUp ();
            SparkShaderWarmed = sparkShaderVariants.isWarmedUp;
            Debug.Log ("BRAKE_SHADER_WARMUP variants=" + sparkShaderVariants.variantCount
                + " api=" + SystemInfo.graphicsDeviceType
                + " warmed=" + SparkShaderWarmed
                + " elapsed_ms=" + stopwatch.Elapsed.TotalMilliseconds.ToString ("F2", CultureInfo.InvariantCulture));
        }
        catch (Exception exception)
        {
            Debug.LogWarning ("BRAKE_SHADER_WARMUP skipped: " + exception.Message);
        }
    }

    MeshRenderer MakeSurface (string name, Transform parent, float width, bool continuous, Material material)
    {
        List<Vector3> vertices = new List<Vector3> ();
        List<int> triangles = new List<int> ();
        Action<Vector3, Vector3, Vector3, Vector3> quad = (a, b, c, d) => {
            int start = vertices.Count;
            vertices.AddRange (new[] { a, b, c, d });
            triangles.AddRange (new[] { start, start + 1, start + 2, start, start + 2, start + 3 });
        };
        // Two side faces, 96 segments each of pi/48 (3.75 degrees); a continuous surface gets 2 ×
        // 96 × 2 quads, which is 1536 vertices.
        for (int side = -1; side <= 1; side += 2)
        for (int i = 0; i < 96; i++)
        {
            float a0 = i * Mathf.PI / 48, a1 = (i + 1) * Mathf.PI / 48;
            // Without continuous, only segments 3–8, 39–42 and 73–77 are built, 15 of 96 per side,
            // giving the visible tyre stripes.
            bool lowerStripe = 3 <= i && i <= 8;
            bool sideStripe = 39 <= i && i <= 42;
            bool brakeStripe = 73 <= i && i <= 77;
            if (!continuous && !(lowerStripe || sideStripe || brakeStripe)) continue;
            const float rubberRadius = 0.257f;
            const float outer = 0.296f;
            // Sits 0.006 outside the tyre face; width 0.31 gives x = ±0.161.
            float x = side * (width * 0.5f + 0.006f);
            // Angles map to y by sine and z by cosine, so the ring lies in the plane that the
            // x-axis spin in Render turns.
            quad (new Vector3 (x, Mathf.Sin (a0) * rubberRadius, Mathf.Cos (a0) * rubberRadius),
                  new Vector3 (x, Mathf.Sin (a1) * rubberRadius, Mathf.Cos (a1) * rubberRadius),
                  new Vector3 (x, Mathf.Sin (a1) * outer, Mathf.Cos (a1) * outer),
                  new Vector3 (x, Mathf.Sin (a0) * outer, Mathf.Cos (a0) * outer));
            // The band spans 18% to 27% of the width at radius 0.3665; width 0.40 gives x from
            // 0.072 to 0.108 per side.
            float innerX = side * width * 0.18f, outerX = side * width * 0.27f;
            const float bandRadius = 0.3665f;
            quad (new Vector3 (innerX, Mathf.Sin (a0) * bandRadius, Mathf.Cos (a0) * bandRadius),
                  new Vector3 (innerX, Mathf.Sin (a1) * bandRadius, Mathf.Cos (a1) * bandRadius),
                  new Vector3 (outerX, Mathf.Sin (a1) * bandRadius, Mathf.Cos (a1) * bandRadius),
                  new Vector3 (outerX, Mathf.Sin (a0) * bandRadius, Mathf.Cos (a0) * bandRadius));
        }
        Mesh mesh = new Mesh { name = name };
        // Kept so Dispose can destroy every generated mesh.
        meshes.Add (mesh);
        mesh.SetVertices (vertices); mesh.SetTriangles (triangles, 0);
        mesh.RecalculateNormals (); mesh.RecalculateBounds ();
        GameObject surface = new GameObject (name);
        surface.transform.SetParent (parent, false);
        surface.AddComponent<MeshFilter> ().sharedMesh = mesh;
        MeshRenderer renderer = surface.AddComponent<MeshRenderer> ();
        renderer.sharedMaterial = material;
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        return renderer;
    }

    public void Render (WheelMotion motion, float fraction, float steerDegrees, int lost)
    {
        // Blur ramps with spin speed: |Rps| 3 gives 0, 16 gives 1, and 9.5 gives 0.5.
        blurAmount = Mathf.SmoothStep (0f, 1f, Mathf.InverseLerp (3f, 16f, Mathf.Abs (motion.Rps)));
        // The tint block is re-sent only when blur has moved more than 0.01 since the last push,
        // which avoids per-frame property updates.
        bool tintChanged = lastTint < 0f || Mathf.Abs (blurAmount - lastTint) > 0.01f;
        // Visibility changes only when blur crosses the 0.7 threshold between markings and the
        // solid blur ring.
        bool visibilityChanged = lastTint < 0f || ((blurAmount >= 0.7f) != lastBlur);
        if (tintChanged)
            properties.SetColor ("_Color", Color.Lerp (RealismLook.Enabled
                ? new Color (0.11f, 0.115f, 0.11f, 1f) : new Color (0.30f, 0.31f, 0.29f, 1f),
                new Color (0.08f, 0.085f, 0.08f, 1f), blurAmount));
        for (int i = 0; i < 4; i++)
            if (wheels[i] != null && wheels[i].parent == car && (lost & (1 << i)) == 0)
            {
                // Steering yaw is applied outside the spin, so the wheel spins about its steered
                // axle; only indices 0 and 1 steer.
                wheels[i].localRotation = Quaternion.Euler (0, i < 2 ? steerDegrees : 0, 0) *
                    Quaternion.AngleAxis (motion.Angle (fraction), Vector3.right);
                if (tintChanged) markings[i].SetPropertyBlock (properties);
                if (visibilityChanged)
                { markings[i].enabled = blurAmount < 0.7f; blur[i].enabled = blurAmount >= 0.7f; }
            }
        if (tintChanged) lastTint = blurAmount;
        // Updated every call, unlike lastTint, so the next threshold crossing is detected against
        // this frame.
        lastBlur = blurAmount >= 0.7f;
    }

    public void Step (WheelMotion motion, Vector3 position, Quaternion rotation, float speed, float dt, int lost)
    {
        // A non-positive step neither simulates nor emits, so paused frames leave sparks frozen.
        if (dt <= 0f) return;
        for (int i = 0; i < 4; i++)
        {
            ParticleSystem system = sparks[i];
            if (system == null) continue;
            // Inactive pools avoid simulating idle particle systems every frame. Simulate
            // until zero particles remain, including the final burst's last spark.
            if (liveSparks[i])
            {
                // Advances only by dt without restarting; once no particles remain the wheel is
                // marked idle.
                system.Simulate (dt, false, false, true); SparkSimulationCalls++;
                liveSparks[i] = system.particleCount > 0;
            }
            // An ineligible wheel or zero spark input drops the carried fraction, so a stale
            // remainder cannot add a spark later.
            if (wheels[i] == null || wheels[i].parent != car || (lost & (1 << i)) != 0 ||
                motion.Sparks <= 0f) { emissionRemainder[i] = 0; continue; }
            // Rate is Sparks × 90 per second on indices 0–1, 38 otherwise; Sparks 0.5 at dt 0.02
            // adds 0.9, giving 0 sparks, then 1.8 next frame gives 1 with 0.8 carried.
            emissionRemainder[i] += motion.Sparks * (i < 2 ? 90 : 38) * dt;
            int count = (int)emissionRemainder[i];
            emissionRemainder[i] -= count;
            for (int k = 0; k < count; k++)
            {
                // Trail from the bottom rear edge, not at the hub.
                Vector3 origin = FormulaModel.WheelCenter (i) + new Vector3 (i % 2 == 0 ? 0.12f : -0.12f, -0.32f, -0.13f);
                // The car pose converts the local origin and velocity to world space; forward
                // velocity is 0.88 × speed minus an integer 2 to 6, since the int Random.Range
                // excludes its maximum.
                ParticleSystem.EmitParams emit = new ParticleSystem.EmitParams {
                    position = position + rotation * origin,
                    velocity = rotation * new Vector3 (UnityEngine.Random.Range (-1.8f, 1.8f), UnityEngine.Random.Range (0.3f, 2f),
                        speed * 0.88f - UnityEngine.Random.Range (2, 7)), startColor = new Color (1, .82f, .3f)
                };
                system.Emit (emit, 1);
                // Marks the system live so the next Step simulates it until it empties.
                liveSparks[i] = true;
            }
        }
    }

    public void Reset ()
    {
        // Clears particles and carried fractions so nothing from before the reset is simulated or
        // emitted later.
        for (int i = 0; i < 4; i++) { emissionRemainder[i] = 0; liveSparks[i] = false; if (sparks[i] != null) sparks[i].Clear (); }
        blurAmount = 0;
    }
    static void Remove (UnityEngine.Object value)
    {
        if (value == null) return;
        // Destroy is deferred and only valid in play mode; outside it DestroyImmediate is used.
        if (Application.isPlaying) UnityEngine.Object.Destroy (value); else UnityEngine.Object.DestroyImmediate (value);
    }

    public void Dispose ()
    {
        // Removes the particle objects, generated meshes and the three material copies this
        // instance created.
        foreach (ParticleSystem system in sparks) if (system != null) Remove (system.gameObject);
        foreach (Mesh mesh in meshes) Remove (mesh);
        Remove (markingMaterial); Remove (blurMaterial); Remove (sparkMaterial);
    }
}

/// <summary>
/// Keeps vertical sync on while running, and turns it off for an unfocused window so the
/// 60 fps frame cap alone paces it.
/// </summary>
public sealed class WindowsFramePacing : MonoBehaviour
{
    /// <summary>
    /// Last applied screen mode and focus; ready stays false until the first Update applies
    /// settings.
    /// </summary>
    FullScreenMode mode; bool focus, ready;
    [RuntimeInitializeOnLoadMethod (RuntimeInitializeLoadType.AfterSceneLoad)]
    static void Boot ()
    {
        // Created only in the Windows player, so no other platform gets the component.
        if (Application.platform == RuntimePlatform.WindowsPlayer)
            new GameObject ("Windows frame pacing").AddComponent<WindowsFramePacing> ();
    }

    void Update ()
    {
        // Settings are rewritten only when mode or focus changes, or on the first frame.
        if (ready && mode == Screen.fullScreenMode && focus == Application.isFocused) return;
        ready = true; mode = Screen.fullScreenMode; focus = Application.isFocused;
        // Only a windowed, unfocused game drops vsync; fullscreen keeps vsync 1 even when
        // unfocused.
        QualitySettings.vSyncCount = mode == FullScreenMode.Windowed && !focus ? 0 : 1;
        Application.targetFrameRate = 60;
    }
}
}
