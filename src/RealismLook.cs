/*
 * Gives a car model a more realistic finish, adds an open cockpit with a live steering wheel, and
 * separately polls an online endpoint for newer releases. RealismLook holds the shared material
 * helpers, the scene lighting setup and two command-line switches. RealismCarDetail.Build first
 * retints the model's existing renderers through FinishMaterials, then bakes chassis, halo, wheel,
 * glove and trim meshes, and stores the wheel, display texts and arm rig on a component it
 * attaches to the car. That component's LateUpdate shows the wheel only when an active camera is
 * near, poses the arms from the car's steering, and rewrites the speed and gear text at a
 * throttled rate. ReleaseVersionClient works independently: while the game sits in the menu it
 * fetches a version string and compares it numerically with the installed build.
 */
using System;
using UnityEngine;

namespace FentaTra
{
    public static class RealismLook
    {
        /// <summary>
        /// Read once when the type initialises, so the flags are fixed for the whole process; both
        /// flags below must match a whole argument exactly.
        /// </summary>
        static readonly string[] Args = Environment.GetCommandLineArgs();

        /// <summary>
        /// True unless the exact argument "-realism-baseline" is present, so the flag is opt-out.
        /// </summary>
        public static readonly bool Enabled = Array.IndexOf(Args, "-realism-baseline") < 0;
        /// <summary>
        /// Opt-in flag: it raises the shadow settings and, in RealismCarDetail, turns off the
        /// display-text throttle and the cached speed strings.
        /// </summary>
        public static readonly bool PreviousRenderCost =
            Array.IndexOf(Args, "-previous-render-cost") >= 0;

        /// <summary>
        /// Keeps the hue and scales saturation by 0.92 and brightness by 0.94 in HSV; for example a
        /// colour at s=1, v=1 comes back at s=0.92, v=0.94. Alpha is not carried through the HSV
        /// round trip.
        /// </summary>
        public static Color Paint(Color c)
        {
            Color.RGBToHSV(c, out float h, out float s, out float v);
            // Mutes the existing signature colours.
            return Color.HSVToRGB(h, s * 0.92f, v * 0.94f);
        }

        /// <summary>
        /// Builds the material through Art.Material and then routes on exact strings: any textured
        /// material gets 1×1 tiling, the "PreviewCarbon" texture takes the weave setup, and two
        /// exact names take the clear-coat setup.
        /// </summary>
        public static Material Surface(string name, Color color, float metal,
            float gloss, string texture = null)
        {
            Material m = Art.Material(name, color, metal, gloss, texture);
            if (texture != null) m.mainTextureScale = Vector2.one;
            if (texture == "PreviewCarbon") Carbon(m);
            else if (name == "Clearcoat body detail" || name == "Team highlights") Coat(m);
            return m;
        }

        public static void Coat(Material m)
        {
            // Looked up by name in Resources. When it is absent the material keeps its shader but
            // still receives the float values below.
            Shader coat = Resources.Load<Shader>("LayeredCarPaint");
            if (coat != null) m.shader = coat;
            // These floats are written unconditionally, so any _Metallic or _Glossiness set before
            // Coat is replaced; the Papaya and Accent cases in FinishMaterials therefore end at 0
            // and 0.56.
            m.SetFloat("_Metallic", 0f);
            m.SetFloat("_Glossiness", .56f);
            m.SetFloat("_CoatSmoothness", .78f);
        }

        public static void Carbon(Material m)
        {
            Shader weave = Resources.Load<Shader>("WovenCarbon");
            if (weave != null) m.shader = weave;
            // As in Coat, the colour is overwritten here. The "Carbon" case in FinishMaterials
            // ends with this near-black tint rather than the grey it sets first, while the texture
            // it assigned stays on the material.
            m.color = new Color(.055f, .06f, .066f);
            m.SetFloat("_Metallic", 0f);
            m.SetFloat("_Glossiness", .34f);
        }

        public static void LightScene()
        {
            // Quality settings are global and are only touched off mobile; the ambient and sun
            // values below apply on every platform.
            if (!Application.isMobilePlatform)
            {
                QualitySettings.antiAliasing = 4;
                QualitySettings.shadows = ShadowQuality.All;
                // The previous render cost flag restores the heavier shadow settings.
                QualitySettings.shadowResolution = PreviousRenderCost
                    ? ShadowResolution.VeryHigh : ShadowResolution.High;
                // Without the flag this gives 2 cascades and 85 units of shadow distance; with it,
                // 4 cascades and 115 units.
                QualitySettings.shadowCascades = PreviousRenderCost ? 4 : 2;
                QualitySettings.shadowDistance = PreviousRenderCost ? 115f : 85f;
                QualitySettings.anisotropicFiltering = AnisotropicFiltering.ForceEnable;
            }
            RenderSettings.ambientSkyColor = new Color(.44f, .51f, .60f);
            RenderSettings.ambientEquatorColor = new Color(.27f, .30f, .34f);
            RenderSettings.ambientGroundColor = new Color(.15f, .15f, .14f);
            RenderSettings.reflectionIntensity = .75f;
            // RenderSettings.sun can be unassigned. The ambient values above are still applied in
            // that case.
            if (RenderSettings.sun != null)
            {
                Light sun = RenderSettings.sun;
                sun.color = new Color(1f, .975f, .94f);
                sun.intensity = 1.18f;
                sun.shadowStrength = .88f;
                sun.shadowBias = .015f;
                sun.shadowNormalBias = .12f;
            }
        }

        public static void FinishMaterials(Transform root)
        {
            // The parameterless overload visits only active renderers. The switch matches each
            // renderer's GameObject name, not its material name.
            foreach (MeshRenderer mr in root.GetComponentsInChildren<MeshRenderer>())
            {
                // sharedMaterial is edited in place, so every renderer using the same material
                // asset changes too. Running this twice on the same material would apply Paint
                // twice and mute the colour further.
                Material m = mr.sharedMaterial;
                switch (mr.name)
                {
                    case "Papaya": m.color = Paint(m.color); m.SetFloat("_Metallic", .05f); m.SetFloat("_Glossiness", .42f); Coat(m); break;
                    case "Accent": m.color = Paint(m.color); m.SetFloat("_Metallic", .05f); m.SetFloat("_Glossiness", .35f); Coat(m); break;
                    case "Carbon":
                        m.color = new Color(.58f, .59f, .60f);
                        m.mainTexture = Resources.Load<Texture2D>("PreviewCarbon");
                        m.mainTextureScale = Vector2.one;
                        m.SetFloat("_Metallic", .08f); m.SetFloat("_Glossiness", .23f); Carbon(m); break;
                    case "Rubber":
                        m.color = new Color(.26f, .27f, .28f);
                        m.mainTexture = Resources.Load<Texture2D>("PreviewRubber");
                        // Repeats the rubber texture five times along U and once along V.
                        m.mainTextureScale = new Vector2(5f, 1f);
                        m.SetFloat("_Metallic", 0f); m.SetFloat("_Glossiness", .025f);
                        m.SetFloat("_SpecularHighlights", 0f);
                        m.EnableKeyword("_SPECULARHIGHLIGHTS_OFF");
                        break;
                    case "Chrome": m.color = new Color(.34f, .37f, .40f); m.SetFloat("_Glossiness", .43f); break;
                    case "Rim": m.color = new Color(.10f, .115f, .13f); m.SetFloat("_Metallic", .8f); m.SetFloat("_Glossiness", .38f); break;
                }
                // Runs for every visited renderer, including those whose names match no case.
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            }
        }
    }

    /// <summary>
    /// An order of 450 runs this component's LateUpdate after scripts with a lower order value in
    /// the same frame.
    /// </summary>
    [DefaultExecutionOrder(450)]
    public sealed class RealismCarDetail : MonoBehaviour
    {
        /// <summary>
        /// Precomputes "000" through "500" (501 entries) once. LateUpdate can then index by the
        /// clamped speed instead of formatting a new string on each refresh.
        /// </summary>
        static string[] MakeSpeeds()
        {
            string[] values = new string[501];
            for (int i = 0; i < values.Length; i++) values[i] = i.ToString("000");
            return values;
        }
        static readonly string[] Speeds = MakeSpeeds();
        /// <summary>
        /// Index 0 shows "R", and gears 1 to 8 map to their digits, matching the 0..8 clamp in
        /// LateUpdate.
        /// </summary>
        static readonly string[] Gears = { "R", "1", "2", "3", "4", "5", "6", "7", "8" };
        public RaceCar car;
        Transform wheel;
        CockpitArmRig arms;
        TextMesh speedText, gearText; Material led;
        /// <summary>
        /// -1 never equals a clamped value, so the first refresh always writes both texts.
        /// </summary>
        int speedShown = -1, gearShown = -1;
        /// <summary>
        /// Starts true, so the first distance test uses the wider hide threshold.
        /// </summary>
        bool wheelVisible = true;
        /// <summary>
        /// Unscaled time at which the display text may next be rewritten.
        /// </summary>
        float nextDisplay;
        RacingGame game;

        static Vector3 V(float x, float y, float z) { return new Vector3(x, y, z); }

        /// <summary>
        /// Keeps the baked object non-static so it can move with the car it is parented under.
        /// </summary>
        static GameObject Bake(MeshBatch b, string name, Material m, Transform parent, bool smooth = false)
        {
            GameObject o = b.Bake(name, m, parent, smooth);
            o.isStatic = false;
            return o;
        }

        static void Box(MeshBatch b, Vector3 pos, Vector3 size) { b.Box(pos, size, Quaternion.identity); }

        /// <summary>
        /// Sweeps a ring of `sides` quads along each segment, so n points yield (n-1)×sides quads
        /// and fewer than two points yield none. Each ring's frame is tangent×up and tangent×that;
        /// when the tangent is vertical the first cross product vanishes and right is used instead.
        /// The V texture coordinate advances 0.15 per segment.
        /// </summary>
        static void Tube(MeshBatch batch, Vector3[] path, float radius, int sides = 12)
        {
            // Cross-sections are built from the local tangent at each end of
            // a segment so neighbouring segments meet without pinching.
            for (int i = 0; i < path.Length - 1; i++)
            {
                // For segment i+1 the start tangent is path[i+2]-path[i], the same vector as this
                // segment's end tangent, so the shared ring is identical on both sides. Index
                // clamping turns the first and last tangents into one-sided differences.
                Vector3 startTangent = (path[Mathf.Min(i + 1, path.Length - 1)] - path[Mathf.Max(0, i - 1)]).normalized;
                Vector3 endTangent = (path[Mathf.Min(i + 2, path.Length - 1)] - path[i]).normalized;
                Vector3 aStart = Vector3.Cross(startTangent, Vector3.up).normalized;
                Vector3 aEnd = Vector3.Cross(endTangent, Vector3.up).normalized;
                if (aStart.sqrMagnitude < .01f) aStart = Vector3.right;
                if (aEnd.sqrMagnitude < .01f) aEnd = Vector3.right;
                Vector3 cStart = Vector3.Cross(startTangent, aStart).normalized;
                Vector3 cEnd = Vector3.Cross(endTangent, aEnd).normalized;
                for (int j = 0; j < sides; j++)
                {
                    float t0 = j * Mathf.PI * 2f / sides, t1 = (j + 1) * Mathf.PI * 2f / sides;
                    batch.Quad(path[i] + radius * (aStart * Mathf.Cos(t0) + cStart * Mathf.Sin(t0)),
                        path[i] + radius * (aStart * Mathf.Cos(t1) + cStart * Mathf.Sin(t1)),
                        path[i + 1] + radius * (aEnd * Mathf.Cos(t1) + cEnd * Mathf.Sin(t1)),
                        path[i + 1] + radius * (aEnd * Mathf.Cos(t0) + cEnd * Mathf.Sin(t0)),
                        new Vector2((float)j / sides, i * .15f), new Vector2((float)(j + 1) / sides, i * .15f),
                        new Vector2((float)(j + 1) / sides, (i + 1) * .15f), new Vector2((float)j / sides, (i + 1) * .15f));
                    // Vertex normals are the unit radial directions, which shades the tube
                    // smoothly around its circumference.
                    batch.SmoothLatest(aStart * Mathf.Cos(t0) + cStart * Mathf.Sin(t0), aStart * Mathf.Cos(t1) + cStart * Mathf.Sin(t1), aEnd * Mathf.Cos(t1) + cEnd * Mathf.Sin(t1), aEnd * Mathf.Cos(t0) + cEnd * Mathf.Sin(t0));
                }
            }
        }

        /// <summary>
        /// Samples a quadratic Bézier from a to c, pulled toward b, at n+1 evenly spaced t values.
        /// The default n=32 gives 33 points, and t=0.5 gives 0.25a+0.5b+0.25c.
        /// </summary>
        static Vector3[] Curve(Vector3 a, Vector3 b, Vector3 c, int n = 32)
        {
            Vector3[] p = new Vector3[n + 1];
            for (int i = 0; i <= n; i++)
            {
                float t = i / (float)n;
                p[i] = (1 - t) * (1 - t) * a + 2 * t * (1 - t) * b + t * t * c;
            }
            return p;
        }

        static TextMesh Text(Transform parent, string name, string value, Vector3 p, float size, Color color)
        {
            GameObject o = Art.Label(name, value, p, Quaternion.identity, size, color, parent);
            // Overrides whatever placement Art.Label chose, so p is always read relative to
            // parent, with no extra rotation.
            o.transform.localPosition = p; o.transform.localRotation = Quaternion.identity;
            return o.GetComponent<TextMesh>();
        }

        public static void Build(GameObject root, Color color, Color accent)
        {
            // Runs before anything is added, so it only retints the model's own renderers; the
            // meshes baked below never pass through it.
            RealismLook.FinishMaterials(root.transform);
            RealismCarDetail c = root.AddComponent<RealismCarDetail>();
            Transform body = root.transform.Find("Body");
            // Null when the car has no RacingGame above it. LateUpdate then skips the
            // camera-distance test and keeps the wheel shown.
            c.game = root.GetComponentInParent<RacingGame>();
            Material carbon = RealismLook.Surface("Woven carbon • prototype", new Color(.62f, .63f, .64f), .10f, .23f, "PreviewCarbon");
            Material interior = RealismLook.Surface("Cockpit liner", new Color(.034f, .040f, .046f), 0f, .18f, null);
            RealismLook.Surface("Clearcoat body detail", RealismLook.Paint(color), .05f, .42f, null);
            Material metal = RealismLook.Surface("Fasteners / brushed titanium", new Color(.33f, .37f, .41f), .78f, .42f, null);
            Material glove = RealismLook.Surface("Driver gloves • woven aramid", new Color(.32f, .34f, .36f), 0f, .09f, "PreviewGlove");
            Material gPrint = RealismLook.Surface("Glove padded panels", new Color(.27f, .29f, .31f), 0f, .05f, "PreviewGlove");
            Material gStitch = RealismLook.Surface("Glove seam thread", new Color(.23f, .25f, .27f), 0f, .03f, null);
            Material gAccent = RealismLook.Surface("Team highlights", RealismLook.Paint(accent), .05f, .35f, null);

            // One open carbon chassis.
            MeshBatch open = new MeshBatch();
            Box(open, V(0, .46f, -.60f), V(.78f, .15f, 1.18f));
            foreach (int side in new[] { -1, 1 })
            {
                Box(open, V(side * .352f, .63f, -.34f), V(.11f, .30f, 1.12f));
                Tube(open, Curve(V(side * .31f, .84f, -.75f), V(side * .38f, .84f, -.10f), V(side * .25f, .83f, .23f)), .038f);
            }
            Box(open, V(0, .68f, -.82f), V(.60f, .32f, .16f));
            Box(open, V(0, .76f, .19f), V(.56f, .14f, .12f));
            // Each MeshBatch is filled and then baked once into a single object under the given
            // parent, so everything in a batch shares one material.
            Bake(open, "Open carbon monocoque", carbon, body, true);

            MeshBatch padded = new MeshBatch();
            Box(padded, V(0, .57f, -.45f), V(.49f, .09f, .73f));
            Box(padded, V(0, .72f, -.72f), V(.47f, .29f, .06f));
            Bake(padded, "Seat and cockpit interior", interior, body, false);

            MeshBatch steel = new MeshBatch();
            // 65 points for a from -π/2 to π/2. x = .345 sin a spans ±.345; z = -.42 + .94 cos a
            // runs from -.42 at both ends to .52 at the front; y rises from 1.235 to 1.259 at a=0.
            Vector3[] ring = new Vector3[65];
            for (int i = 0; i <= 64; i++)
            {
                float a = -Mathf.PI * .5f + i * Mathf.PI / 64f;
                ring[i] = V(.345f * Mathf.Sin(a), 1.235f + .024f * Mathf.Cos(a), -.42f + .94f * Mathf.Cos(a));
            }
            Tube(steel, ring, .032f, 16);
            // Each leg starts at (±.345, 1.235, -.42), the same point as one end of the arc, and
            // curves down to the cockpit edge near y .82.
            foreach (int s in new[] { -1, 1 }) Tube(steel, Curve(V(s * .345f, 1.235f, -.42f), V(s * .37f, 1.03f, -.60f), V(s * .33f, .82f, -.64f), 16), .035f);
            Bake(steel, "Continuous halo", carbon, body, true);
            // The original halo pillar pieces are hidden and replaced by one
            // slim central support.
            Transform keepBar = root.transform.Find("HaloPillar");
            // Deactivates only the children, not HaloPillar itself, so the support baked under it
            // below stays visible.
            foreach (Transform t in keepBar) t.gameObject.SetActive(false);
            MeshBatch support = new MeshBatch();
            // Ends at (0, 1.256, .52), just under the arc's front point at (0, 1.259, .52).
            Tube(support, Curve(V(0, .86f, .43f), V(0, 1.06f, .51f), V(0, 1.256f, .52f), 20), .024f);
            Bake(support, "Slim central support", carbon, keepBar, true);

            GameObject helmetRoot = new GameObject("Driver helmet"); helmetRoot.transform.SetParent(root.transform, false);
            // Move the existing helmet models under one root.
            foreach (string move in new[] { "Yellow", "Visor" })
            {
                Transform m = body.Find(move);
                // Parts that are not found are skipped. With worldPositionStays false, each part
                // keeps its local transform, which is now relative to the new root.
                if (m != null) m.SetParent(helmetRoot.transform, false);
            }

            GameObject wheelGo = new GameObject("Live steering wheel");
            Transform wheelTransform = wheelGo.transform; wheelTransform.SetParent(body, false);
            // The wheel and hands are only shown while a camera is close
            // enough to see them.
            wheelTransform.localPosition = V(0, .875f, .015f);
            wheelTransform.localRotation = Quaternion.Euler(18, 0, 0);
            // LateUpdate uses this field both as the visibility toggle and as the readiness check.
            c.wheel = wheelTransform;

            MeshBatch chassis = new MeshBatch();
            Box(chassis, V(0, 0, 0), V(.252f, .126f, .026f));
            Box(chassis, V(0, -.081f, .002f), V(.22f, .050f, .025f));
            foreach (int side in new[] { -1, 1 }) { Tube(chassis, Curve(V(side * .112f, .078f, 0), V(side * .185f, .075f, 0), V(side * .165f, -.022f, 0), 16), .022f); Tube(chassis, Curve(V(side * .165f, -.022f, 0), V(side * .172f, -.100f, 0), V(side * .108f, -.105f, 0), 16), .021f); }
            Bake(chassis, "Carbon steering chassis", carbon, wheelGo.transform, true);

            MeshBatch grip = new MeshBatch();
            foreach (int side in new[] { -1, 1 }) Tube(grip, Curve(V(side * .160f, .055f, -.006f), V(side * .180f, 0, -.006f), V(side * .148f, -.073f, -.006f), 20), .026f);
            Bake(grip, "Suede hand grips", interior, wheelGo.transform, true);

            // A dark cyan pixel-style screen and a readable gear display.
            MeshBatch screen = new MeshBatch(); Box(screen, V(0, .023f, -.018f), V(.132f, .082f, .007f)); Bake(screen, "Recessed telemetry display", interior, wheelGo.transform);
            Material ledMat = RealismLook.Surface("Display pixels", new Color(.22f, .90f, .93f), 0f, .15f, null);
            // The keyword makes shaders that support emission read the _EmissionColor set next.
            ledMat.EnableKeyword("_EMISSION");
            ledMat.SetColor("_EmissionColor", new Color(.10f, .65f, .70f));
            c.gearText = Text(wheelGo.transform, "Live gear", "1", V(-.029f, .030f, -.024f), .0038f, new Color(.40f, 1f, 1f));
            c.speedText = Text(wheelGo.transform, "Live speed", "000", V(.030f, .031f, -.024f), .0019f, Color.white);
            Text(wheelGo.transform, "Telemetry units", "KM/H", V(.030f, .005f, -.024f), .00078f, new Color(.6f, .72f, .74f));
            Text(wheelGo.transform, "Wheel brand", "FORMULA", V(0, -.031f, -.019f), .0011f, Color.white);
            // Twelve lights at x = -.055 + i×.010, from -.055 to .055, all in one batch with the
            // emissive material.
            MeshBatch led = new MeshBatch(); for (int i = 0; i < 12; i++) Box(led, V(-.055f + i * .010f, .082f, -.014f), V(.006f, .004f, .004f));
            c.led = ledMat; Bake(led, "Shift light array", ledMat, wheelGo.transform);

            Material[] colors = { gAccent, glove, metal, ledMat };
            // Four button pairs on a 2×2 grid, with the column taken from k%2 and the row from
            // k/2. For example, k=3 sits at x = ±.117, y = .013, and each pair takes colors[k].
            for (int k = 0; k < 4; k++)
            {
                MeshBatch b = new MeshBatch();
                foreach (int side in new[] { -1, 1 }) b.Sphere(V(side * (.090f + (k % 2) * .027f), .050f - (k / 2) * .037f, -.020f), V(.009f, .009f, .004f), 16, 8);
                Bake(b, "Function buttons " + k, colors[k], wheelGo.transform, true);
            }
            MeshBatch knobs = new MeshBatch();
            foreach (int side in new[] { -1, 1 }) { knobs.Sphere(V(side * .057f, -.069f, -.021f), V(.020f, .020f, .008f), 24, 10); Box(knobs, V(side * .057f, -.069f, -.029f), V(.004f, .027f, .004f)); }
            Bake(knobs, "Rotary strategy selectors", metal, wheelGo.transform, true);

            // Two gloved hands on the wheel grips: palm, fingers, knuckle
            // pads and seam stitching.
            MeshBatch hands = new MeshBatch(), knuckle = new MeshBatch(), gstitch = new MeshBatch();
            foreach (int side in new[] { -1, 1 })
            {
                hands.Sphere(V(side * .177f, -.006f, -.039f), V(.030f, .044f, .022f), 28, 18);
                knuckle.Sphere(V(side * .183f, -.013f, -.057f), V(.014f, .023f, .004f), 24, 14);
                for (int f = 0; f < 4; f++)
                {
                    // z is used as the height coordinate. It runs from .025 for f=0 to -.0275 for
                    // f=3, while the radius shrinks from .0076 to .0064; f=3 also reaches further
                    // out, .139 instead of .131.
                    float z = .025f - f * .0175f, r = .0076f - f * .0004f;
                    float tip = .131f + (f == 3 ? .008f : 0f);
                    Vector3[] finger = Curve(V(side * .163f, z, -.046f), V(side * (tip + .006f), z + .002f, -.059f), V(side * tip, z, -.025f), 12);
                    // The second tube starts at the first tube's end point, so the two segments
                    // join, and it uses 0.89 of the radius.
                    Tube(hands, finger, r, 10); Tube(hands, Curve(V(side * tip, z, -.025f), V(side * (tip - .002f), z, .002f), V(side * (tip + .019f), z, .015f), 10), r * .89f, 10);
                    knuckle.Sphere(V(side * .166f, z, -.056f), V(.009f, r * .76f, .004f), 16, 10);
                    // Five short beams per finger at t = .17 to .63 along the line toward the
                    // fingertip, each .0024 long in x.
                    for (int stitch = 0; stitch < 5; stitch++) { float t = .17f + stitch * .115f; Vector3 a = Vector3.Lerp(V(side * .179f, z + r * .83f, -.052f), V(side * (tip + .006f), z + r * .83f, -.046f), t); gstitch.Beam(a, a + V(side * .0024f, 0, 0), .0009f, .0009f); }
                }
                hands.Sphere(V(side * .164f, .033f, -.047f), V(.019f, .020f, .018f), 24, 14);
                hands.Sphere(V(side * .143f, .038f, -.051f), V(.027f, .010f, .011f), 24, 14);
                knuckle.Sphere(V(side * .139f, .038f, -.059f), V(.011f, .007f, .003f), 20, 12);
                Tube(gstitch, Curve(V(side * .199f, .022f, -.039f), V(side * .211f, -.018f, -.044f), V(side * .182f, -.049f, -.044f), 24), .0009f, 6);
                for (int stitch = 0; stitch < 3; stitch++) Tube(gstitch, Curve(V(side * .147f, -.050f - stitch * .006f, -.048f), V(side * .172f, -.046f - stitch * .006f, -.061f), V(side * .194f, -.051f - stitch * .006f, -.042f), 14), .0007f, 6);
            }
            Bake(hands, "Anatomical wrapped racing gloves", glove, wheelGo.transform, true);
            Bake(knuckle, "Knuckles thumb and palm reinforcement", gPrint, wheelGo.transform, true);
            Bake(gstitch, "Glove stitching and cuff folds", gStitch, wheelGo.transform, true);
            Material sleeve = RealismLook.Surface("Continuous woven driver sleeves", new Color(.14f, .16f, .18f), 0f, .09f, "PreviewGlove");
            // This component keeps the rig and later calls its Pose, SetVisible and Dispose.
            c.arms = new CockpitArmRig(body, wheelGo.transform, sleeve);

            // A row of fasteners along each cockpit edge.
            MeshBatch fasteners = new MeshBatch();
            foreach (int side in new[] { -1, 1 })
                for (int i = 0; i < 6; i++) fasteners.Sphere(V(side * .347f, .853f, -.67f + i * .13f), V(.005f, .003f, .005f), 8, 4);
            Bake(fasteners, "Cockpit fasteners", metal, body, true);

            // Mirror glass in the mirrors group, plus the sidepod accent seams.
            Transform mirrors = root.transform.Find("Mirrors");
            // Creates an empty Mirrors group when the model has none, so the glass always has a
            // parent.
            if (mirrors == null) { mirrors = new GameObject("Mirrors").transform; mirrors.SetParent(root.transform, false); }
            MeshBatch glassM = new MeshBatch();
            foreach (int side in new[] { -1, 1 }) Box(glassM, V(side * .640f, .888f, .372f), V(.128f, .060f, .005f));
            Bake(glassM, "Mirror glass", metal, mirrors, false);
            MeshBatch seams = new MeshBatch();
            foreach (int side in new[] { -1, 1 })
                Tube(seams, Curve(V(side * .600f, .753f, .120f), V(side * .650f, .690f, -.480f), V(side * .400f, .440f, -1.520f), 40), .012f, 8);
            Bake(seams, "Sidepod accent seam", interior, body, true);
        }

        /// <summary>
        /// Does nothing until both wheel and car are set; otherwise it passes car.RenderSteer to
        /// the rig.
        /// </summary>
        public void ApplySteeringPose() { if (wheel != null && car != null) arms?.Pose(car.RenderSteer); }
        /// <summary>
        /// The arm rig is released together with this component.
        /// </summary>
        void OnDestroy() { arms?.Dispose(); }
        void LateUpdate()
        {
            // car is a public field that Build does not set, so nothing runs until it is assigned
            // elsewhere.
            if (car == null || wheel == null) return;
            if (game != null)
            {
                // Only cameras whose own GameObject is active count (activeSelf, not
                // activeInHierarchy). With none, nearest stays at MaxValue and the wheel is
                // hidden.
                float nearest = float.MaxValue;
                foreach (Camera cam in game.cameras)
                    if (cam != null && cam.gameObject.activeSelf)
                        nearest = Mathf.Min(nearest, (cam.transform.position - car.renderPosition).sqrMagnitude);
                // Hysteresis on squared distance: a shown wheel hides beyond 45 units and a hidden
                // one shows within 35. A camera hovering at 40 therefore keeps whichever state it
                // already had instead of toggling every frame.
                bool near = nearest < (wheelVisible ? 45f * 45f : 35f * 35f);
                if (near != wheelVisible)
                {
                    wheelVisible = near;
                    // Activation changes only on a state change, not every frame.
                    wheel.gameObject.SetActive(near); arms?.SetVisible(near);
                }
                // While hidden, steering and text updates are skipped as well.
                if (!near) return;
            }
            ApplySteeringPose();
            // Display text is refreshed at most ten times a second unless the
            // previous render cost flag is set.
            if (!RealismLook.PreviousRenderCost && Time.unscaledTime < nextDisplay) return;
            // Uses unscaled time, so pausing or time scaling does not change the refresh rate.
            nextDisplay = Time.unscaledTime + .1f;
            // Scaled by 3.6, rounded, then clamped to 0..500, the range of Speeds. For example,
            // 50.2 becomes 180.72 and is shown as 181, and any negative result shows as 000.
            int speed = Mathf.Clamp(Mathf.RoundToInt(car.GroundSpeed * 3.6f), 0, 500);
            // Clamped to 0..8 so it always indexes Gears; zero or below shows "R".
            int gear = Mathf.Clamp(car.engineState.Gear, 0, 8);
            // Both branches produce the same three-digit text, but the flagged branch formats a
            // new string each time. The text is only written when the value changes.
            if (speed != speedShown) { speedShown = speed; speedText.text = RealismLook.PreviousRenderCost ? speed.ToString("000") : Speeds[speed]; }
            if (gear != gearShown) { gearShown = gear; gearText.text = Gears[gear]; }
        }
    }

    // Release checking reads the version endpoint of the online API. Only
    // confirmed, parseable newer builds produce a notice; every network or
    // parsing failure remains silent.
    public sealed class ReleaseVersionClient : MonoBehaviour
    {
        public const string SubscriptionUrl = "https://games-studio.example/games/fentatra/subscribe/";

        /// <summary>
        /// JsonUtility reads only a top-level "version" string into this shape; other fields are
        /// ignored.
        /// </summary>
        [Serializable] sealed class Release { public string version; }

        /// <summary>
        /// Keeps its last value until a response parses successfully.
        /// </summary>
        public string LatestVersion { get; private set; }
        public bool HasUpdate { get; private set; }
        public RacingGame game;
        /// <summary>
        /// True while a Fetch coroutine runs, so Update never starts a second one.
        /// </summary>
        bool busy;
        /// <summary>
        /// Unscaled time before which Update will not fetch; zero means the next frame that passes
        /// the gates.
        /// </summary>
        float next;
        NetworkReachability reachability;

        /// <summary>
        /// Baseline reading, so that Update reacts only to changes.
        /// </summary>
        void Start() { reachability = Application.internetReachability; }
        /// <summary>
        /// Regaining focus clears the wait, so the next eligible frame checks again.
        /// </summary>
        void OnApplicationFocus(bool focused) { if (focused) next = 0; }

        void Update()
        {
            NetworkReachability now = Application.internetReachability;
            // Any change, including losing the connection, clears the wait. This runs before the
            // gates, so the change is recorded even outside the menu.
            if (now != reachability) { reachability = now; next = 0; }
            // Fetches only in the Menu state, outside verification mode, with an accounts object
            // present and no request in flight.
            if (game == null || game.accounts == null || game.verificationMode || game.state != RaceState.Menu ||
                busy || Time.unscaledTime < next) return;
            // Unity reports this before a request can even be sent. Back off
            // while disconnected and retry immediately when routing returns.
            if (now == NetworkReachability.NotReachable)
            {
                // Rechecks reachability every 5 seconds while disconnected.
                next = Time.unscaledTime + 5;
                return;
            }
            StartCoroutine(Fetch());
        }

        System.Collections.IEnumerator Fetch()
        {
            // The 30-second retry is set before sending, so failures, timeouts and unparseable
            // replies retry after 30 seconds; only a reply that parses extends the wait to 300.
            busy = true; next = Time.unscaledTime + 30;
            using (UnityEngine.Networking.UnityWebRequest request =
                UnityEngine.Networking.UnityWebRequest.Get(game.accounts.ApiUrl + "/online/version"))
            {
                // Seconds before the request gives up and reports a non-success result.
                request.timeout = 5;
                request.SetRequestHeader("Cache-Control", "no-cache");
                // Resumes when the request completes or times out; the using block disposes the
                // request afterwards.
                yield return request.SendWebRequest();
                if (request.result == UnityEngine.Networking.UnityWebRequest.Result.Success &&
                    ApplyResponse(request.downloadHandler.text)) next = Time.unscaledTime + 300;
            }
            busy = false;
        }

        /// <summary>
        /// Returns true whenever the server version parses, even when the installed version does
        /// not; in that case HasUpdate becomes false.
        /// </summary>
        internal bool ApplyResponse(string json)
        {
            Release release;
            // Malformed JSON is caught and treated the same as a failed request.
            try { release = JsonUtility.FromJson<Release>(json); } catch { return false; }
            if (release == null || !Parse(release.version, out _)) return false;
            LatestVersion = release.version;
            // Drops everything from the first '-', so an installed "1.4.2-beta" is compared as
            // "1.4.2".
            HasUpdate = IsNewer(LatestVersion, Application.version.Split('-')[0]);
            return true;
        }

        // The server value is a release version, not arbitrary content.
        // System.Version parsing would also accept surrounding whitespace and
        // some non-release forms.
        static bool Parse(string value, out Version version)
        {
            version = null;
            // Null, empty and values longer than 40 characters are rejected before splitting.
            if (string.IsNullOrEmpty(value) || value.Length > 40) return false;
            string[] parts = value.Split('.');
            // Requires 2 to 4 dot-separated parts, so "1" and "1.2.3.4.5" both fail.
            if (parts.Length < 2 || parts.Length > 4) return false;
            int[] numbers = new int[4];
            for (int i = 0; i < parts.Length; i++)
            {
                if (parts[i].Length == 0) return false;
                // Only ASCII digits pass, so signs, spaces and empty parts such as in "1..2" fail;
                // int.TryParse then rejects numbers above int.MaxValue.
                foreach (char c in parts[i]) if (c < '0' || c > '9') return false;
                if (!int.TryParse(parts[i], out numbers[i])) return false;
            }
            version = new Version(numbers[0], numbers[1], numbers[2], numbers[3]);
            return true;
        }

        public static bool IsNewer(string latest, string installed)
        {
            // Either side failing to parse means no update. Parts compare numerically, so "1.10"
            // is newer than "1.9".
            if (!Parse(latest, out Version l) || !Parse(installed, out Version i)) return false;
            return l.CompareTo(i) > 0; // Only strictly higher version is an update.
        }

        public void OpenUpdate()
        {
            // Does nothing unless a newer version was confirmed.
            if (HasUpdate) Application.OpenURL(SubscriptionUrl);
        }
    }
}
