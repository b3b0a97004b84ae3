/*
 * Builds eight teams of six articulated pit-crew figures, plus per-team flag marshals, stretcher
 * carriers and medical rooms, from procedural meshes, and animates them in LateUpdate. For each
 * team, RenderCrew finds the car sitting in that team's box, walks each member along a
 * PitCrewRoute to a role-specific work point, and poses the limbs with two-bone IK.
 * SimulateContacts, stepped from outside, launches members hit by cars and runs the incident chain
 * from Flying to Waiting to Escorted to OffDuty, with the team's Rescue carriers fetching the
 * patient. On online clients, host snapshots from CaptureOnline arrive through ReceiveOnline and
 * are interpolated instead of simulating locally. EnsureReady rebuilds everything when the track
 * or car list changes. Every mesh and material created is tracked so Clear can destroy it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FentaTra
{
    /// <summary>
    /// LateUpdate on this component runs after components with a lower execution order, including
    /// default-order ones.
    /// </summary>
    [DefaultExecutionOrder(500)]
    public sealed class PitCrew : MonoBehaviour
    {
        /// <summary>
        /// Number of teams: bounds the team loop in Rebuild, the serviceCars slots and the marshal
        /// and medical-post loops.
        /// </summary>
        const int Crew = 8;
        /// <summary>
        /// Members per team; team t owns members[t * Roles] through members[t * Roles + Roles - 1],
        /// which InitializeMedicalPosts relies on.
        /// </summary>
        const int Roles = 6;
        public RacingGame game;
        Circuit circuit;
        readonly List<Member> members = new List<Member>();
        readonly List<Material> materials = new List<Material>();
        readonly List<Mesh> meshes = new List<Mesh>();
        /// <summary>
        /// Mesh cache keyed by part name. The build delegate runs only for the first request of a
        /// key, so every later figure, including carriers and marshals, reuses that first mesh
        /// whatever its own delegate would have built.
        /// </summary>
        readonly Dictionary<string, Mesh> sharedGeometry = new Dictionary<string, Mesh>();
        /// <summary>
        /// One slot per team for the car currently parked in that team's box, refilled every frame.
        /// </summary>
        readonly RaceCar[] serviceCars = new RaceCar[Crew];
        /// <summary>
        /// Host snapshots in increasing time order; ReceiveOnline drops stale ones and keeps at
        /// most the newest eight.
        /// </summary>
        readonly List<CrewFrame> networkFrames = new List<CrewFrame>(8);
        /// <summary>
        /// One Rescue per team, created on first need and reused for every later patient of that
        /// team.
        /// </summary>
        readonly Dictionary<int, Rescue> medicalTeams = new Dictionary<int, Rescue>();
        readonly Dictionary<int, Marshal> marshals = new Dictionary<int, Marshal>();
        /// <summary>
        /// Teams whose medical room has already been built, so each room is built once.
        /// </summary>
        readonly HashSet<int> clinics = new HashSet<int>();
        GameObject root;
        Texture2D fabric;
        /// <summary>
        /// Units per second along the crew route, used for walking out to the car and walking back
        /// to standby.
        /// </summary>
        public const float ApproachSpeed = 6.7f, RetreatSpeed = 8.7f;
        AudioSource cry;
        AudioClip scream;
        /// <summary>
        /// First car of the last built race; a different first car means a new car list and
        /// triggers a rebuild.
        /// </summary>
        RaceCar firstCar;
        bool audioWasPaused;
        /// <summary>
        /// Last strike count received from the host, so a scream plays once per newly reported
        /// strike.
        /// </summary>
        int heardStrikes;
        /// <summary>
        /// Created lazily by MedicalMaterials and nulled by ClearRescue; the objects themselves are
        /// also in materials, so Clear destroys them.
        /// </summary>
        Material medicalSuit, medicalTrim, medicalRubber, medicalSteel, medicalVisor, medicalWhite, flagRed;

        /// <summary>
        /// One figure's transform rig plus its work-route, incident and network state. root carries
        /// the world pose; visual holds the detailed model and proxy the low-detail silhouette, and
        /// only one of the two is shown at a time.
        /// </summary>
        sealed class Member
        {
            public Transform root, visual, proxy, body, head, hips;
            public Transform leftUpper, leftLower, rightUpper, rightLower;
            public Transform leftThigh, leftShin, rightThigh, rightShin;
            public Transform leftHand, rightHand, leftFoot, rightFoot, tool, wheel;
            /// <summary>
            /// Pose inputs recorded each frame so CaptureOnline can send them and clients can
            /// rebuild the same pose.
            /// </summary>
            public float networkWalk, networkProgress;
            public bool networkTyreJob;
            public Incident incident = Incident.Working;
            /// <summary>
            /// Seconds spent in the current incident state; reset to zero on each transition.
            /// </summary>
            public float age;
            /// <summary>
            /// Surface height under the member while flying; landing clamps to it.
            /// </summary>
            public float ground;
            public Vector3 velocity;
            public Quaternion fallRotation;
            public Member helper, patient;
            public Rescue rescue;
            /// <summary>
            /// Target the walk route was planned for; a new target more than .2 away (squared .04)
            /// forces a replan.
            /// </summary>
            public Vector3 walkGoal;
            public bool walkPlanned;
            /// <summary>
            /// walkRetry counts down after a failed plan or blocked step, so planning is retried at
            /// most every .35 seconds.
            /// </summary>
            public float walkProgress, walkRetry;
            public readonly PitWalkRoute walkRoute = new PitWalkRoute();
            public bool routeReady, wasVisible, wasDetailed;
            public readonly PitCrewRoute path = new PitCrewRoute();
            /// <summary>
            /// Distance along path; zero means standing at standby, path.Length means at the work
            /// point.
            /// </summary>
            public float along;
            public int team, role;
            /// <summary>
            /// clock is a stride phase advanced by distance walked; blend is along divided by path
            /// length; crouch eases between 0 and 1.
            /// </summary>
            public float clock, blend, crouch;
            /// <summary>
            /// Car pose captured when path was built; the path is in this yaw-only local frame, so
            /// the route stays put even if the car moves slightly.
            /// </summary>
            public Vector3 carAnchor;
            public Quaternion carRotation;
            public Vector3 standby, working;
            public Quaternion rotation;
            public RaceCar car;
        }

        /// <summary>
        /// Shared per-team rescue: two carriers, a stretcher, and stage 0 to 2 indexing the
        /// waypoints in RescueTarget. pickup and pickupAt cache the chosen carrier formation for
        /// the current patient position.
        /// </summary>
        sealed class Rescue
        {
            public Member front, rear, patient;
            public Transform stretcher;
            public int stage;
            public bool pickupReady;
            public Vector3 pickupAt;
            public Quaternion pickup;
        }

        /// <summary>
        /// Per-team flag marshal; reaction counts seconds a team car has had crew controls locked,
        /// and raise eases from 0 (lowered) to 1 (raised).
        /// </summary>
        sealed class Marshal
        {
            public Member person;
            public Transform flag;
            public float reaction, raise;
        }

        /// <summary>
        /// One host snapshot: send time, one state per member in list order, and the host's strike
        /// count.
        /// </summary>
        struct CrewFrame
        {
            public double time;
            public OnlineCrewState[] members;
            public int strikes;
        }

        /// <summary>
        /// Member lifecycle: Working, then Flying after a hit, Waiting once landed, Escorted on the
        /// stretcher and OffDuty once delivered. Returning walks back to standby and becomes
        /// Working. The values are cast to int for network states, so each number must stay fixed.
        /// </summary>
        enum Incident
        {
            Working = 0,
            Flying = 1,
            Waiting = 2,
            Helping = 3,
            Escorted = 4,
            OffDuty = 5,
            Returning = 6
        }

        public int Count { get { return members.Count; } }
        public int UniqueMeshes { get { return meshes.Count; } }
        /// <summary>
        /// Members that have reached the end of their route, since blend above .99 means along is
        /// at path length.
        /// </summary>
        public int ReadyWorkers
        {
            get
            {
                var n = 0;
                foreach (var m in members) if (m.blend > 0.99f) n++;
                return n;
            }
        }
        /// <summary>
        /// Counts member-car pairs where the member root lies inside the 1.5 by 3.1 box in the
        /// car's render frame, within 2 units of height. Passing the same point as both segment
        /// ends makes Blocked a point test.
        /// </summary>
        public int BodyOverlaps
        {
            get
            {
                var n = 0;
                foreach (var m in members)
                    foreach (var c in game.cars)
                    {
                        if (Mathf.Abs(m.root.position.y - c.renderPosition.y) > 2f) continue;
                        var local = Quaternion.Inverse(c.renderRotation) * (m.root.position - c.renderPosition);
                        if (PitCrewRoute.Blocked(local, local, 1.5f, 3.1f)) n++;
                    }
                return n;
            }
        }

        /// <summary>
        /// Registers the material for disposal in Clear and enables GPU instancing, since many
        /// figures draw with the same material.
        /// </summary>
        Material Mat(string name, Color c, float metal = 0f, float gloss = .3f)
        {
            var m = Art.Material(name, c, metal, gloss);
            m.enableInstancing = true;
            materials.Add(m);
            return m;
        }

        /// <summary>
        /// Returns a transform carrying the cached mesh for this name, or builds, bakes and caches
        /// it on first use. Two part names get a "/leg" or "/arm" suffix from the parent's name,
        /// because their delegates capture a different radius for legs and arms. For example, under
        /// "Left thigh" the key becomes "Fabric joint coverage/leg".
        /// </summary>
        Transform Part(string name, Transform parent, Material material, System.Action<MeshBatch> build)
        {
            var share = name;
            if (name == "Fabric joint coverage" || name == "Sleeve stitched reinforcement")
                share += parent.name.Contains("thigh") || parent.name.Contains("shin") ? "/leg" : "/arm";
            Mesh mesh;
            if (sharedGeometry.TryGetValue(share, out mesh))
            {
                var shared = new GameObject(name);
                shared.transform.SetParent(parent, false);
                shared.AddComponent<MeshFilter>().sharedMesh = mesh;
                shared.AddComponent<MeshRenderer>().sharedMaterial = material;
                return shared.transform;
            }
            var b = new MeshBatch();
            build(b);
            // Baked parts are marked non-static because every figure moves and re-poses each
            // frame.
            var o = b.Bake(name, material, parent, false);
            o.isStatic = false;
            mesh = o.GetComponent<MeshFilter>().sharedMesh;
            meshes.Add(mesh);
            sharedGeometry.Add(share, mesh);
            return o.transform;
        }

        /// <summary>
        /// Ellipsoid part: a 24 by 16 sphere scaled per axis by radius.
        /// </summary>
        Transform Oval(string name, Transform parent, Material m, Vector3 center, Vector3 radius)
        {
            return Part(name, parent, m, b => b.Sphere(center, radius, 24, 16));
        }

        /// <summary>
        /// Empty pivot transform parented without keeping world position, so its local pose starts
        /// at identity.
        /// </summary>
        static Transform Joint(string name, Transform parent)
        {
            var t = new GameObject(name).transform;
            t.SetParent(parent, false);
            return t;
        }

        /// <summary>
        /// Destroy is deferred and only allowed in play mode; DestroyImmediate covers edit-mode
        /// calls. The null test also catches objects that have already been destroyed.
        /// </summary>
        static void DisposeCrew(Object value)
        {
            if (value == null) return;
            if (Application.isPlaying) Object.Destroy(value);
            else Object.DestroyImmediate(value);
        }

        /// <summary>
        /// Root is deactivated first so the crew vanishes this frame even though Destroy is
        /// deferred. Meshes and materials are assets that do not go away with their GameObjects, so
        /// they are destroyed from their own lists. The fabric texture survives and is reused by
        /// the next build.
        /// </summary>
        void Clear()
        {
            if (root != null) { root.SetActive(false); DisposeCrew(root); }
            foreach (var m in meshes) DisposeCrew(m);
            foreach (var m in materials) DisposeCrew(m);
            meshes.Clear(); materials.Clear(); members.Clear(); ResetNetwork(); ClearRescue(); sharedGeometry.Clear();
        }
        void OnDestroy() { Clear(); if (fabric != null) DisposeCrew(fabric); }

        /// <summary>
        /// Builds once and caches a 128 by 128 grey weave: 2 by 2 texel blocks alternate between
        /// .94 and .83, with a sine ripple of up to .035 added. For example texel (0,0) gives block
        /// sum 0 and .94, while texel (2,0) gives block sum 1 and .83.
        /// </summary>
        Texture2D Fabric()
        {
            if (fabric != null) return fabric;
            fabric = new Texture2D(128, 128, TextureFormat.RGB24, false);
            fabric.name = "Fine woven fireproof fabric";
            fabric.wrapMode = TextureWrapMode.Repeat;
            fabric.filterMode = FilterMode.Trilinear;
            var pixels = new Color[128 * 128];
            for (var v = 0; v < 128; v++)
                for (var u = 0; u < 128; u++)
                {
                    var warp = (u / 2 + v / 2) % 2 == 0;
                    var t = warp ? .94f : .83f;
                    var noise = .035f * Mathf.Sin(u * .77f + v * .43f);
                    pixels[v * 128 + u] = new Color(t + noise, t + noise, t + noise);
                }
            fabric.SetPixels(pixels);
            fabric.Apply();
            return fabric;
        }

        /// <summary>
        /// Destroys the old crew, then builds per team one textured suit material and one trim
        /// material, shared by that team's six members. Each member stands at a standby point
        /// beside the team's box.
        /// </summary>
        void Rebuild()
        {
            Clear();
            circuit = game.track;
            root = new GameObject("Articulated pit crews / 8 teams");
            root.transform.SetParent(transform, false);
            var boot = Mat("Crew boots gloves and tyre rubber", new Color(.025f, .032f, .04f), .05f, .24f);
            var steel = Mat("Machined wheel gun and rim", new Color(.52f, .58f, .64f), .88f, .7f);
            var visor = Mat("Reflective smoke helmet visor", new Color(.075f, .14f, .18f), .88f, .96f);
            var piping = Mat("Reflective piping and suit insignia", new Color(.85f, .88f, .9f), .1f, .45f);
            for (var t = 0; t < Crew; t++)
            {
                var suit = Mat(RaceSetup.Teams[t] + " woven race suit", Art.Hex(RaceSetup.Colours[t]), .06f, .25f);
                suit.mainTexture = Fabric();
                suit.mainTextureScale = new Vector2(5, 5);
                var trim = Mat(RaceSetup.Teams[t] + " suit panels", Art.Hex(RaceSetup.Accents[t]), .12f, .4f);
                for (var i = 0; i < Roles; i++)
                {
                    var member = BuildPerson(t, i, suit, trim, boot, steel, visor, piping);
                    var along = PitLane.BoxDistance(t);
                    member.rotation = circuit.Rotation(along);
                    // Signed distance along the track from the box centre. Roles 0, 1 and 4 stand
                    // at +10, +10.9 and +11.8; roles 2, 3 and 5 stand at -10, -10.9 and -11.8.
                    var side = (i == 0 || i == 1 || i == 4 ? 1 : -1) * (10f + (i == 0 || i == 2 ? 0 : i == 1 || i == 3 ? 1 : 2) * .9f);
                    // Standby sits .3 beyond the pit lane's outer limit, raised .09 to rest on the
                    // surface.
                    member.standby = circuit.Point(along + side, PitLane.OuterLimit + .3f) + Vector3.up * .09f;
                    member.root.SetPositionAndRotation(member.standby, member.rotation * Quaternion.Euler(0, -90, 0));
                    // Poses the limbs once so figures look correct before their first update.
                    Pose(member, 0, 0, 0, false);
                    members.Add(member);
                }
            }
            // Must run after the members are added, because it indexes members[team * Roles].
            InitializeMedicalPosts();
        }

        /// <summary>
        /// Builds one figure under the crew root: root, then visual, then body and head pivots and
        /// the part meshes. Limb ovals are one unit tall and are not nested; Pose places each limb
        /// segment directly in visual space with Segment.
        /// </summary>
        Member BuildPerson(int team, int role, Material suit, Material trim, Material rubber, Material silver, Material visor, Material white)
        {
            var m = new Member { team = team, role = role };
            m.root = Joint(RaceSetup.Teams[team] + " technician " + (role + 1), root.transform);
            m.visual = Joint("Detailed articulated model", m.root);
            m.body = Joint("Chest spine", m.visual);
            Part("Tailored torso shoulder and collar", m.body, suit, b =>
            {
                // Lathe profile of the torso: six ring heights with elliptical x and z radii.
                // Consecutive rings are joined by 32 quads around, and the top and bottom are left
                // open.
                var rings = new[] { -.27f, -.2f, -.02f, .16f, .23f, .27f };
                var rx = new[] { .155f, .17f, .205f, .235f, .185f, .095f };
                var rz = new[] { .1f, .115f, .13f, .12f, .105f, .08f };
                for (var r = 0; r < rings.Length - 1; r++)
                    for (var s = 0; s < 32; s++)
                    {
                        // A step of pi/16 over 32 segments covers the full circle.
                        var a0 = s * Mathf.PI / 16f;
                        var a1 = (s + 1) * Mathf.PI / 16f;
                        b.Quad(new Vector3(Mathf.Sin(a0) * rx[r], rings[r], Mathf.Cos(a0) * rz[r]),
                            new Vector3(Mathf.Sin(a1) * rx[r], rings[r], Mathf.Cos(a1) * rz[r]),
                            new Vector3(Mathf.Sin(a1) * rx[r + 1], rings[r + 1], Mathf.Cos(a1) * rz[r + 1]),
                            new Vector3(Mathf.Sin(a0) * rx[r + 1], rings[r + 1], Mathf.Cos(a0) * rz[r + 1]));
                    }
            });
            Part("Shoulder panels and belt", m.body, trim, b =>
            {
                for (var side = -1; side <= 1; side += 2)
                    b.Sphere(new Vector3(side * .2f, .15f, 0), new Vector3(.065f, .11f, .125f), 20, 12);
                b.Box(new Vector3(0, -.21f, 0), new Vector3(.326f, .046f, .23f));
            });
            Part("Zipper seams chest patches", m.body, white, b =>
            {
                b.Box(new Vector3(0, 0, .132f), new Vector3(.008f, .37f, .007f));
                b.Box(new Vector3(-.105f, .095f, .125f), new Vector3(.09f, .05f, .009f));
                b.Box(new Vector3(.102f, .09f, .125f), new Vector3(.07f, .022f, .009f));
                for (var side = -1; side <= 1; side += 2)
                    b.Beam(new Vector3(side * .18f, -.13f, .1f), new Vector3(side * .19f, .12f, .108f), .009f, .009f);
            });
            m.hips = Oval("Tailored pelvis", m.visual, suit, Vector3.zero, new Vector3(.18f, .145f, .12f));
            m.head = Joint("Helmet neck", m.visual);
            Oval("Helmet shell", m.head, suit, new Vector3(0, .04f, 0), new Vector3(.132f, .16f, .142f));
            Oval("Dark visor", m.head, visor, new Vector3(0, .06f, .11f), new Vector3(.117f, .071f, .066f));
            Part("Helmet chin guard and radio", m.head, trim, b =>
            {
                b.Sphere(new Vector3(0, -.035f, .09f), new Vector3(.123f, .055f, .095f), 24, 12);
                b.Sphere(new Vector3(-.135f, .035f, 0), new Vector3(.025f, .06f, .055f), 16, 10);
                b.Beam(new Vector3(-.14f, .02f, .02f), new Vector3(-.065f, -.015f, .15f), .018f, .018f);
            });
            Part("Helmet stripe and visor fasteners", m.head, white, b =>
            {
                b.Sphere(new Vector3(0, .17f, -.015f), new Vector3(.016f, .016f, .088f), 16, 8);
                for (var side = -1; side <= 1; side += 2)
                    b.Sphere(new Vector3(side * .127f, .06f, .065f), Vector3.one * .012f, 12, 8);
            });
            m.leftUpper = Oval("Left upper arm", m.visual, suit, Vector3.zero, new Vector3(.082f, .5f, .085f));
            m.rightUpper = Oval("Right upper arm", m.visual, suit, Vector3.zero, new Vector3(.082f, .5f, .085f));
            m.leftLower = Oval("Left forearm", m.visual, suit, Vector3.zero, new Vector3(.067f, .5f, .07f));
            m.rightLower = Oval("Right forearm", m.visual, suit, Vector3.zero, new Vector3(.067f, .5f, .07f));
            m.leftThigh = Oval("Left thigh", m.visual, suit, Vector3.zero, new Vector3(.095f, .5f, .105f));
            m.rightThigh = Oval("Right thigh", m.visual, suit, Vector3.zero, new Vector3(.095f, .5f, .105f));
            m.leftShin = Oval("Left shin", m.visual, suit, Vector3.zero, new Vector3(.071f, .5f, .077f));
            m.rightShin = Oval("Right shin", m.visual, suit, Vector3.zero, new Vector3(.071f, .5f, .077f));
            foreach (var limb in new[] { m.leftUpper, m.rightUpper, m.leftLower, m.rightLower, m.leftThigh, m.rightThigh, m.leftShin, m.rightShin })
            {
                // Legs get a thicker joint radius than arms. Because of the "/leg" and "/arm"
                // keys, the first leg and first arm built decide those two meshes for every
                // figure.
                var lower = limb == m.leftThigh || limb == m.rightThigh || limb == m.leftShin || limb == m.rightShin;
                var r = lower ? .082f : .065f;
                Part("Fabric joint coverage", limb, suit, b =>
                {
                    b.Sphere(new Vector3(0, .45f, 0), new Vector3(r, .19f, r), 20, 12);
                    b.Sphere(new Vector3(0, -.45f, 0), new Vector3(r * .9f, .19f, r * .9f), 20, 12);
                });
                Part("Sleeve stitched reinforcement", limb, trim, b =>
                {
                    for (var s = 0; s < 3; s++)
                        b.Sphere(new Vector3(0, -.28f + s * .055f, -r * .94f), new Vector3(r * .76f, .008f, .012f), 16, 8);
                });
            }
            m.leftHand = Glove("Left articulated glove", m.visual, rubber);
            m.rightHand = Glove("Right articulated glove", m.visual, rubber);
            m.leftFoot = Boot("Left racing boot", m.visual, rubber, trim);
            m.rightFoot = Boot("Right racing boot", m.visual, rubber, trim);
            // Tool pivot rides on the right hand and is shown only when crouched. Only the object
            // name depends on role, since "Tool housing" and "Steel spindle" resolve to the same
            // cached meshes for everyone.
            m.tool = Joint(role < 4 ? "Pneumatic wheel gun" : "Repair ratchet", m.rightHand);
            Part("Tool housing", m.tool, trim, b =>
            {
                b.Box(new Vector3(0, 0, .07f), new Vector3(.09f, .08f, .18f));
                b.Box(new Vector3(0, -.07f, .02f), new Vector3(.055f, .13f, .05f), Quaternion.Euler(-12, 0, 0));
            });
            Part("Steel spindle", m.tool, silver, b =>
            {
                b.Sphere(new Vector3(0, 0, .175f), new Vector3(.035f, .035f, .072f), 20, 12);
                b.Box(new Vector3(0, -.1f, -.016f), new Vector3(.065f, .04f, .07f));
            });
            // Spare wheel held in the left hand; hidden here and shown only by Pose during the
            // tyre swap window.
            m.wheel = Joint("Replacement racing wheel", m.leftHand);
            Part("Sculpted spare tyre", m.wheel, rubber, b =>
            {
                // Torus tyre: 48 steps around the rim by 12 around the tube, each quad joining
                // neighbouring TyrePoint samples.
                for (var v = 0; v < 12; v++)
                    for (var u = 0; u < 48; u++)
                        b.Quad(TyrePoint(u, v), TyrePoint(u + 1, v), TyrePoint(u + 1, v + 1), TyrePoint(u, v + 1));
            });
            Part("Wheel rim spokes", m.wheel, silver, b =>
            {
                // Ten spokes every 36 degrees, .21 long, around a hub ellipsoid.
                for (var i = 0; i < 10; i++)
                {
                    var a = i * Mathf.PI / 5f;
                    b.Beam(Vector3.zero, new Vector3(Mathf.Cos(a) * .21f, Mathf.Sin(a) * .21f, 0), .016f, .025f);
                }
                b.Sphere(Vector3.zero, new Vector3(.055f, .055f, .04f), 20, 12);
            });
            m.wheel.localPosition = new Vector3(0, -.1f, .18f);
            m.wheel.gameObject.SetActive(false);
            m.proxy = Part("Distant technician silhouette", m.root, suit, b =>
            {
                b.Sphere(new Vector3(0, 1.18f, 0), new Vector3(.23f, .34f, .13f), 8, 6);
                b.Sphere(new Vector3(0, 1.66f, 0), new Vector3(.13f, .16f, .14f), 8, 6);
                for (var side = -1; side <= 1; side += 2)
                {
                    b.Beam(new Vector3(side * .12f, .84f, 0), new Vector3(side * .14f, .12f, 0), .15f, .15f);
                    b.Beam(new Vector3(side * .24f, 1.38f, 0), new Vector3(side * .28f, .92f, 0), .12f, .12f);
                }
            });
            m.proxy.gameObject.SetActive(false);
            return m;
        }

        /// <summary>
        /// Palm ellipsoid, four fingers spaced .022 apart along x, and a thumb on the +x side.
        /// </summary>
        Transform Glove(string name, Transform parent, Material material)
        {
            return Part(name, parent, material, b =>
            {
                b.Sphere(Vector3.zero, new Vector3(.052f, .08f, .027f), 20, 12);
                for (var i = 0; i < 4; i++)
                    b.Sphere(new Vector3(-.033f + i * .022f, -.065f, .007f), new Vector3(.009f, .047f, .012f), 12, 8);
                b.Sphere(new Vector3(.055f, -.01f, .007f), new Vector3(.019f, .04f, .018f), 12, 8);
            });
        }

        /// <summary>
        /// Boot ellipsoid shifted forward so the toe extends ahead of the ankle, plus three lace
        /// bars on top.
        /// </summary>
        Transform Boot(string name, Transform parent, Material rubber, Material trim)
        {
            var foot = Oval(name, parent, rubber, new Vector3(0, .025f, .06f), new Vector3(.083f, .095f, .16f));
            Part("Boot accent laces", foot, trim, b =>
            {
                for (var i = 0; i < 3; i++) b.Box(new Vector3(0, .113f, .03f + i * .025f), new Vector3(.1f, .007f, .008f));
            });
            return foot;
        }

        /// <summary>
        /// Stretches a one-unit-tall, Y-aligned part between a and b: it sits at the midpoint,
        /// turns up onto a-to-b, and scales Y to the length. For a at origin and b at (0,.43,0)
        /// this gives position (0,.215,0) and Y scale .43.
        /// </summary>
        static void Segment(Transform t, Vector3 a, Vector3 b)
        {
            t.localPosition = (a + b) * .5f;
            t.localRotation = Quaternion.FromToRotation(Vector3.up, b - a);
            t.localScale = new Vector3(1, Vector3.Distance(a, b), 1);
        }
        /// <summary>
        /// Two-bone IK by circle intersection. x is how far along a-to-b the middle joint projects,
        /// and the joint is lifted sqrt(upper² - x²) toward bend, flattened perpendicular to the
        /// chain. Distance is clamped so an unreachable target gives an almost straight limb
        /// instead of NaN. For upper = lower = .43 and distance .6: x = .36/1.2 = .3 and height =
        /// sqrt(.1849 - .09) ≈ .308.
        /// </summary>
        static Vector3 Elbow(Vector3 a, Vector3 b, float upper, float lower, Vector3 bend)
        {
            var d = b - a; var dist = Mathf.Clamp(d.magnitude, .001f, upper + lower - .001f);
            var direction = d.normalized;
            var x = (upper * upper - lower * lower + dist * dist) / (2 * dist);
            var normal = Vector3.ProjectOnPlane(bend, direction).normalized;
            return a + direction * x + normal * Mathf.Sqrt(Mathf.Max(0, upper * upper - x * x));
        }

        /// <summary>
        /// Sets every limb from four inputs: crouch 0 to 1, walk as a stride value around -1 to 1,
        /// action as job progress 0 to 1, and whether a tyre is being changed.
        /// </summary>
        static void Pose(Member m, float crouch, float walk, float action, bool tyreJob)
        {
            // Crouch lowers the hips from .91 to .57 at full crouch and pitches the torso 24
            // degrees and the head 12 degrees forward.
            var h = .91f - .34f * crouch;
            var hip = new Vector3(0, h, 0);
            m.hips.localPosition = hip;
            m.body.localPosition = new Vector3(0, h + .3f, .1f * crouch);
            m.body.localRotation = Quaternion.Euler(crouch * 24, 0, 0);
            m.head.localPosition = new Vector3(0, h + .72f, .25f * crouch);
            m.head.localRotation = Quaternion.Euler(crouch * 12, 0, 0);
            for (var side = -1; side <= 1; side += 2)
            {
                var left = side < 0;
                // Feet sit .145 either side; walking moves them .14 in opposite directions, and
                // crouching puts the left foot .19 back and the right .18 forward.
                var foot = new Vector3(side * .145f, .075f, walk * side * .14f + (left ? -.19f : .18f) * crouch);
                var hipJoint = hip + Vector3.right * side * .11f;
                // The chain runs from the hip-side point to the foot, with both segments .43 long
                // and the knee folding forward.
                var knee = Elbow(hipJoint, foot, .43f, .43f, Vector3.forward);
                Segment(left ? m.leftThigh : m.rightThigh, hipJoint, knee);
                Segment(left ? m.leftShin : m.rightShin, knee, foot);
                (left ? m.leftFoot : m.rightFoot).localPosition = foot;
                // Hands blend from hanging at the hips, swinging opposite to the legs, toward a
                // two-handed reach .52 in front at full crouch, with a small sine shake driven by
                // action.
                var shoulder = new Vector3(side * .24f, h + .45f, .02f);
                var reach = Vector3.Lerp(new Vector3(side * .28f, h + .03f, -walk * side * .10f),
                    new Vector3(side * .14f, h - .09f, .52f + Mathf.Sin(action * 68) * .012f), crouch);
                var elbow = Elbow(shoulder, reach, .3f, .29f, new Vector3(side, .05f, -.3f));
                Segment(left ? m.leftUpper : m.rightUpper, shoulder, elbow);
                Segment(left ? m.leftLower : m.rightLower, elbow, reach);
                var hand = left ? m.leftHand : m.rightHand;
                hand.localPosition = reach;
                hand.localRotation = Quaternion.Euler(crouch * 85, 0, 0);
            }
            // Tool appears past .35 crouch. The wheel shows only for tyre roles 0 to 3, when more
            // than half crouched and between 28% and 73% of the job, spinning 280 degrees over the
            // whole action.
            m.tool.gameObject.SetActive(crouch > .35f);
            m.wheel.gameObject.SetActive(tyreJob && m.role < 4 && crouch > .5f && action > .28f && action < .73f);
            m.wheel.localRotation = Quaternion.Euler(0, 0, action * 280);
        }

        /// <summary>
        /// Runs the visual update once per frame with the frame delta.
        /// </summary>
        void LateUpdate()
        {
            try { RenderCrew(Time.deltaTime); }
            finally { }
        }

        /// <summary>
        /// Per-frame order: incident audio, hiding in the menu, rebuild check, pit wheel poses for
        /// all cars, marshals, then either network playback or the local work simulation for
        /// Working members.
        /// </summary>
        void RenderCrew(float dt)
        {
            UpdateIncidentAudio();
            // Audio is updated before this exit so the scream is stopped in the menu as well.
            if (game == null || game.state == RaceState.Menu) { if (root != null) root.SetActive(false); return; }
            if (root != null && !root.activeSelf) root.SetActive(true);
            if (game == null || game.track == null) return; EnsureReady();
            // Pausing zeroes dt, so nothing walks or eases, while visibility and poses are still
            // refreshed.
            if (game.state == RaceState.Paused) dt = 0f;
            System.Array.Clear(serviceCars, 0, serviceCars.Length);
            foreach (var car in game.cars)
            {
                var servicing = car.pit.Phase == PitPhase.Servicing && car.pit.ChangesTyres;
                // Service progress is 1 - Remaining/Duration; for example Duration 3 and Remaining
                // 1.2 give .6. A zero Duration yields 0 rather than dividing.
                var progress = servicing && car.pit.Duration > 0 ? 1f - car.pit.Remaining / car.pit.Duration : 0f;
                car.wheelVisuals?.PitPose(servicing, progress, car.lostWheels);
            }
            RenderMarshals(dt);
            // Online clients draw from host frames and stop here, so the local routing below runs
            // only offline or on the host.
            if (RenderNetworkCrew()) return;
            // A car fills its team's slot only when in the pit lane and inside that team's box; if
            // several match, the last one in the list wins.
            foreach (var car in game.cars)
                if (car.teamId >= 0 && car.teamId < Crew && car.inPitLane && PitLane.InBox(car.teamId, car.distance, car.lateral))
                    serviceCars[car.teamId] = car;
            foreach (var m in members)
            {
                // Members in any incident state are posed from that state and skip the work
                // routing.
                if (m.incident != Incident.Working) { IncidentPose(m); continue; }
                m.visual.localPosition = Vector3.zero; m.visual.localRotation = Quaternion.identity;
                var car = serviceCars[m.team];
                var stationary = car != null && !car.Done && Mathf.Abs(car.speed) < .1f;
                var serving = stationary && (car.pit.Phase == PitPhase.Servicing || car.aiPit.Servicing);
                var selecting = stationary && car.pit.Phase == PitPhase.Selecting;
                var action = serving ? (car.aiPit.Controlled ? car.aiPit.ServiceProgress : car.pit.Duration > 0
                    ? 1f - car.pit.Remaining / car.pit.Duration : 0) : 0f;
                // AI-controlled service engages all six roles; otherwise roles 0 to 3 work only on
                // tyre changes and roles 4 and 5 only on damage repair.
                var tyreJob = serving && (car.aiPit.Controlled || (m.role < 4 ? car.pit.ChangesTyres : car.pit.RepairsDamage));
                // Parsed as selecting || (tyreJob && action < .5): crew walk in while the driver
                // selects and during the first half of service, then head back.
                var useClosestWork = selecting || tyreJob && action < .5f;
                // A route is only rebuilt while the member stands at standby, and only when none
                // exists, the car changed, or the car moved more than .1 (squared .01). A
                // half-walked route is never swapped.
                if (useClosestWork && m.along <= .001f && (!m.routeReady || m.car != car || (m.carAnchor - car.renderPosition).sqrMagnitude > .01f))
                {
                    m.car = car; m.carAnchor = car.renderPosition; m.carRotation = Quaternion.Euler(0, car.renderRotation.eulerAngles.y, 0);
                    // The standby point is taken into the car's yaw-only frame and flattened,
                    // matching the frame the path is later read in.
                    var local = Quaternion.Inverse(m.carRotation) * (m.standby - m.carAnchor); local.y = 0;
                    m.routeReady = m.path.Build(local, PitCrewRoute.Work(m.role), PitCrewRoute.HalfWidth, PitCrewRoute.HalfLength);
                }
                var old = m.root.position;
                if (m.routeReady)
                {
                    // Walking toward the car runs to the path end; retreating runs back to zero at
                    // RetreatSpeed.
                    var next = Mathf.MoveTowards(m.along, useClosestWork ? m.path.Length : 0, dt * (useClosestWork ? ApproachSpeed : RetreatSpeed));
                    // Path point returned to world space, with height pinned to standby so the
                    // route never changes elevation.
                    var p = m.carAnchor + m.carRotation * m.path.At(next); p.y = m.standby.y;
                    var free = true;
                    // The step is refused if its segment enters the box of any car within 2 units
                    // of height and 12 units of distance (squared 144), tested against both the
                    // render and the physics position.
                    foreach (var c in game.cars)
                    {
                        if (Mathf.Abs(c.renderPosition.y - p.y) > 2) continue;
                        if ((c.renderPosition - p).sqrMagnitude > 144) continue;
                        var move = Quaternion.Inverse(Quaternion.Euler(0, c.renderRotation.eulerAngles.y, 0));
                        if (PitCrewRoute.Blocked(move * (old - c.renderPosition), move * (p - c.renderPosition), PitCrewRoute.HalfWidth, PitCrewRoute.HalfLength) ||
                            PitCrewRoute.Blocked(move * (old - c.position), move * (p - c.position), PitCrewRoute.HalfWidth, PitCrewRoute.HalfLength)) { free = false; break; }
                    }
                    if (free && next != m.along)
                        foreach (var other in members)
                            if (other != m)
                            {
                                var d = other.root.position - p; d.y = 0;
                                // Another member within .6 (squared .36) blocks the step only if
                                // it also brings this member closer to them, so members already
                                // too close can still separate.
                                if (d.sqrMagnitude < .36f && (other.root.position - old).sqrMagnitude > d.sqrMagnitude) { free = false; break; }
                            }
                    // A refused step leaves along unchanged and is retried next frame.
                    if (free) { m.along = next; m.root.position = p; }
                    m.blend = m.path.Length > .001f ? m.along / m.path.Length : 0;
                }
                var delta = m.root.position - old; delta.y = 0;
                var moving = delta.sqrMagnitude > 1e-6f;
                // Stride phase advances 8.5 radians per unit walked and drives Sin(clock) in Pose.
                m.clock += delta.magnitude * 8.5f;
                // Faces the walking direction, else the car while out on the route, else the
                // standby orientation. Turning is capped at 660 degrees per second.
                var facing = moving ? delta : m.car != null && m.along > 0 ? m.carAnchor - m.root.position : m.rotation * Vector3.left;
                facing.y = 0; if (facing.sqrMagnitude > .001f) m.root.rotation = Quaternion.RotateTowards(m.root.rotation, Quaternion.LookRotation(facing), dt * 660);
                // Squared distance to the nearest active camera decides visibility and detail.
                var near = float.MaxValue;
                foreach (var camera in game.cameras)
                    if (camera != null && camera.isActiveAndEnabled) near = Mathf.Min(near, (camera.transform.position - m.root.position).sqrMagnitude);
                // Beyond 160 units the whole figure is hidden and its pose is left alone.
                var visible = near < 160 * 160;
                if (m.root.gameObject.activeSelf != visible) m.root.gameObject.SetActive(visible);
                if (!visible) continue;
                // Detail has hysteresis: it switches on under 20 units and off only beyond 26, and
                // members out on a route stay detailed up to 40. A member 23 units away keeps
                // whichever look it had last frame.
                var detailed = near < (m.wasDetailed ? 26 * 26 : 20 * 20) || m.along > 0 && near < 40 * 40;
                if (m.visual.gameObject.activeSelf != detailed) m.visual.gameObject.SetActive(detailed);
                if (m.proxy.gameObject.activeSelf == detailed) m.proxy.gameObject.SetActive(!detailed);
                // Crouch eases at 7 per second toward 1 only once the member is fully at the work
                // point during selection or a job, and toward 0 otherwise.
                var crouch = m.crouch; m.crouch = Mathf.MoveTowards(m.crouch, (selecting || tyreJob) && m.blend > .99f ? 1 : 0, dt * 7);
                // Stored for CaptureOnline so clients can rebuild the same stride and job pose.
                m.networkWalk = moving ? Mathf.Sin(m.clock) : 0;
                m.networkProgress = action;
                m.networkTyreJob = tyreJob && m.role < 4;
                // Idle, unchanged members are not re-posed, saving the IK work each frame.
                if (detailed && (moving || tyreJob || crouch != m.crouch || !m.wasDetailed)) Pose(m, m.crouch, moving ? Mathf.Sin(m.clock) : 0, action, tyreJob && m.role < 4);
                m.wasDetailed = detailed;
            }
        }
        public int StrikeCount { get; private set; }
        public int EscortedCount { get; private set; }
        public int ScreamCount { get; private set; }
        public float HighestFlight { get; private set; }
        public int FlyingCount { get { var count = 0; foreach (var m in members) if (m.incident == Incident.Flying) count++; return count; } }
        public int AssistedCount { get { var count = 0; foreach (var m in members) if (m.incident == Incident.Escorted) count++; return count; } }
        public bool ScreamPlaying { get { return cry != null && cry.isPlaying; } }
        /// <summary>
        /// Index is clamped into the member list, so out-of-range requests return the nearest end.
        /// </summary>
        public Vector3 MemberPosition(int i) { return members[Mathf.Clamp(i, 0, members.Count - 1)].root.position; }
        public string MemberState(int i) { return members[Mathf.Clamp(i, 0, members.Count - 1)].incident.ToString(); }

        /// <summary>
        /// Rebuilds on a track change, a missing root, or a new first car, and then resets the
        /// strike, escort and scream counters and stops any scream.
        /// </summary>
        public void EnsureReady()
        {
            if (game == null) return;
            if (circuit != game.track || root == null || game.cars.Count > 0 && firstCar != game.cars[0])
            {
                Rebuild();
                firstCar = game.cars.Count > 0 ? game.cars[0] : null;
                StrikeCount = EscortedCount = ScreamCount = 0;
                HighestFlight = 0;
                cry?.Stop();
            }
        }
        /// <summary>
        /// Moves member i straight to position and drops its route, so the next work update plans
        /// from there.
        /// </summary>
        public void PlaceForReview(int i, Vector3 position)
        {
            EnsureReady(); var m = members[i];
            m.root.position = position; m.routeReady = false;
        }
        /// <summary>
        /// Hands this component to every car's aiPit.CrewTraffic.
        /// </summary>
        public void PrepareTraffic()
        {
            EnsureReady();
            foreach (var car in game.cars) car.aiPit.CrewTraffic = this;
        }
        /// <summary>
        /// Speed cap for an AI car from members in a corridor ahead: from .2 behind the car centre
        /// to 100 ahead, within the car half-width plus contact radius plus .42 sideways, and
        /// within 2.2 of height. The cap grows with the square root of the clear gap ahead of the
        /// nose, which loses half-length, contact radius and a 1.2 margin, floored at zero. It
        /// returns infinity when nobody qualifies and 0 when someone is inside the margin.
        /// </summary>
        public float SafeAICrewSpeed(RaceCar car)
        {
            var result = float.PositiveInfinity;
            var from = SolidBox.Car(car, car.position);
            foreach (var m in members)
            {
                if (m.incident == Incident.OffDuty || Mathf.Abs(m.root.position.y - car.position.y) > 2.2f) continue;
                var offset = m.root.position - from.center;
                var forward = Vector3.Dot(offset, from.forward);
                if (forward < -.2f || forward > 100f || Mathf.Abs(Vector3.Dot(offset, from.right)) >
                    from.halfX + CrewContactRules.Radius + .42f) continue;
                var gap = Mathf.Max(0, forward - from.halfZ - CrewContactRules.Radius - 1.2f);
                result = Mathf.Min(result, Mathf.Sqrt(37.699997f * gap));
            }
            return result;
        }
        /// <summary>
        /// Clips an AI car's intended move against every on-duty member, using a car box enlarged
        /// by .22 sideways and .18 lengthwise.
        /// </summary>
        public Vector3 ClearAIMove(RaceCar car, Vector3 move)
        {
            var from = SolidBox.Car(car, car.position);
            from.halfX += .22f; from.halfZ += .18f;
            foreach (var m in members)
            {
                if (m.incident == Incident.OffDuty) continue;
                var person = CrewContactRules.Person(m.root.position);
                if (SolidBox.Overlap(from, person, out var normal, out _))
                {
                    // Already overlapping: only the part of the move pushing further in along the
                    // contact normal is removed.
                    var inward = Vector3.Dot(move, normal);
                    if (inward > 0) move -= normal * inward;
                    continue;
                }
                if (SolidBox.Sweep(from, person, move, out var hit, out var hitNormal))
                {
                    // Sweep hit at fraction hit: the inward part past the contact is removed, plus
                    // .001. For example, inward 2 at hit .25 removes 1.501 along the normal.
                    var inward = Mathf.Max(0, Vector3.Dot(move, hitNormal));
                    move -= hitNormal * (inward * (1f - hit) + .001f);
                }
            }
            return move;
        }
        /// <summary>
        /// Creates a non-spatial AudioSource on first use. Volume is the loudest distance gain from
        /// any race player's car, times .85 and capped at .9, and zero when muted.
        /// </summary>
        void Cry(Vector3 at)
        {
            if (cry == null)
            {
                cry = gameObject.AddComponent<AudioSource>(); cry.playOnAwake = false; cry.loop = false; cry.spatialBlend = 0;
                cry.priority = 10; scream = Resources.Load<AudioClip>("CrewScream");
            }
            var gain = 0f; for (var i = 0; i < game.racePlayers; i++) gain = Mathf.Max(gain, CrashSound.DistanceGain(Vector3.Distance(at, game.cars[i].position)));
            cry.volume = game.muted ? 0 : Mathf.Min(.9f, gain * .85f);
            // Pitch cycles with the strike count: counts 0, 1 and 2 give .945, 1 and 1.055, then
            // repeat.
            if (scream != null) { cry.pitch = 1 + (StrikeCount % 3 - 1) * .055f; cry.PlayOneShot(scream); ScreamCount++; }
        }
        /// <summary>
        /// Applies the car's contact penalty and a recoil opposite its motion (9.5% of speed, at
        /// most 2.4), then launches the member into Flying with every work and route field cleared.
        /// </summary>
        void Hit(Member m, RaceCar car, Vector3 normal, float impact)
        {
            car.PenalizeCrewContact(impact);
            car.contactResponse.Add(-Mathf.Sign(car.speed) * Mathf.Min(Mathf.Abs(car.speed) * .095f, 2.4f));
            m.incident = Incident.Flying; m.age = 0; m.routeReady = false; m.along = m.blend = 0; m.car = null;
            m.ground = m.root.position.y;
            var side = (normal + car.Forward * .4f).normalized; side.y = 0;
            // Launch grows with impact up to 20: horizontal 2.2 to 7 and vertical 3.2 to 5.8.
            // Impact 10 gives about 4.6 sideways and 4.5 up; zeroing y after normalizing leaves
            // the horizontal part slightly shorter.
            m.velocity = side * Mathf.Lerp(2.2f, 7f, Mathf.Clamp01(impact / 20)) + Vector3.up * Mathf.Lerp(3.2f, 5.8f, Mathf.Clamp01(impact / 20));
            // Pushed .18 clear of the car so the next contact test does not strike the same member
            // again.
            m.root.position = CrewContactRules.Separate(car, m.root.position, .18f);
            m.fallRotation = m.root.rotation;
            m.tool.gameObject.SetActive(false); m.wheel.gameObject.SetActive(false);
            StrikeCount++;
            Cry(m.root.position);
            Debug.Log("CREW_CONTACT car=" + car.id + " worker=" + members.IndexOf(m) + " speed=" + impact + " penalty=" + car.LastCrewPenalty);
        }
        /// <summary>
        /// Fixed-step simulation for Racing and Finishing only: detects car strikes, moves flying
        /// members ballistically, and advances the rescue and return walks.
        /// </summary>
        public void SimulateContacts(float dt)
        {
            if (game == null || dt <= 0) return;
            if (game.state != RaceState.Racing && game.state != RaceState.Finishing) return;
            EnsureReady();
            foreach (var m in members)
            {
                if (m.incident == Incident.OffDuty) continue;
                if (m.incident != Incident.Flying)
                    foreach (var car in game.cars)
                    {
                        // Search radius covers the car's travel this step plus 6, so fast cars are
                        // not skipped between steps.
                        var reach = (car.position - car.previousPosition).magnitude + 6;
                        if (car.Done || Mathf.Abs(car.speed) < .12f || (m.root.position - car.position).sqrMagnitude > reach * reach) continue;
                        if (CrewContactRules.Hit(car, m.root.position, out var side))
                        {
                            // Striking a helper sends its patient back to Waiting; striking a
                            // patient sends its helper to Returning. Links are broken before Hit
                            // clears the rest.
                            if (m.incident == Incident.Helping && m.patient != null) { m.patient.helper = null; m.patient.incident = Incident.Waiting; m.patient = null; }
                            if (m.helper != null) { m.helper.patient = null; m.helper.incident = Incident.Returning; m.helper = null; }
                            Hit(m, car, side, Mathf.Abs(car.speed)); break;
                        }
                    }
                if (m.incident == Incident.Working) continue;
                m.age += dt;
                if (m.incident == Incident.Flying)
                {
                    // Position uses last step's velocity before gravity is applied to velocity.
                    var next = m.root.position + m.velocity * dt; m.velocity.y -= 9.81f * dt;
                    foreach (var car in game.cars) next = CrewContactRules.Separate(car, next, .55f);
                    var projection = circuit.Project(next, -1, 60); m.ground = projection.center.y + .09f;
                    // Lateral position is held .72 inside the pit barrier, and velocity loses its
                    // component across the track so the body slides along the barrier.
                    if (projection.lateral > PitLane.Barrier - .72f)
                    {
                        next -= circuit.right[projection.index] * (projection.lateral - (PitLane.Barrier - .72f));
                        m.velocity = Vector3.ProjectOnPlane(m.velocity, circuit.right[projection.index]);
                    }
                    next.y = Mathf.Max(m.ground, next.y); m.root.position = next;
                    HighestFlight = Mathf.Max(HighestFlight, next.y - m.ground);
                    // Landing needs downward velocity, so a member launched from ground height is
                    // not landed on its first step.
                    if (next.y <= m.ground + .001f && m.velocity.y < 0) { m.incident = Incident.Waiting; m.age = 0; m.velocity = Vector3.zero; }
                }
                if (m.incident == Incident.Waiting || m.incident == Incident.Escorted) RescueStep(m, dt);
                if (m.incident == Incident.Returning)
                {
                    MoveSafe(m, m.standby, RetreatSpeed, dt, null, 0f);
                    // Within .05 of standby the member resumes work from a fresh route.
                    if (Vector3.Distance(m.root.position, m.standby) < .05f) { m.incident = Incident.Working; m.routeReady = false; m.along = m.blend = 0; }
                }
            }
        }
        /// <summary>
        /// Point 1.8 along the track's right vector from this member's team clinic door.
        /// </summary>
        Vector3 ExitPoint(Member m)
        {
            var door = ClinicDoor(m);
            return door + circuit.right[circuit.Project(door, -1, 60).index] * 1.8f;
        }
        /// <summary>
        /// Flat unit direction to the exit point, or the standby forward direction when already
        /// within .1 of it.
        /// </summary>
        Vector3 EscortHeading(Member m)
        {
            var direction = ExitPoint(m) - m.root.position; direction.y = 0;
            return direction.sqrMagnitude > .01f ? direction.normalized : m.rotation * Vector3.forward;
        }
        void SeparateAll(Member m, float extra = 0)
        {
            foreach (var car in game.cars) m.root.position = CrewContactRules.Separate(car, m.root.position, extra);
        }
        /// <summary>
        /// Walks m toward target along a planned route around cars and members, then double-checks
        /// the exact next step. It returns true when it moved or is already there, and false when
        /// paused, blocked, waiting on a retry, or unable to plan. A positive extra widens every
        /// clearance, as used when carrying the stretcher.
        /// </summary>
        bool MoveSafe(Member m, Vector3 target, float speed, float dt, Member partner = null, float extra = 0)
        {
            m.networkWalk = 0;
            if (dt <= 0) return false;
            var from = m.root.position;
            var radius = extra > 0 ? 2.15f : .42f;
            target = PitAccess.Waypoint(circuit, from, target, radius); target.y = from.y;
            var direction = target - from;
            if (direction.sqrMagnitude < 1e-4f) return true;
            // Per-call cache so the route builder's repeated Permitted tests do not project the
            // same point twice.
            var projections = new Dictionary<Vector3, TrackProjection>();
            TrackProjection Project(Vector3 point)
            {
                if (!projections.TryGetValue(point, out var projection))
                    projections.Add(point, projection = circuit.Project(point, -1, 60));
                return projection;
            }
            // Rejects steps that end within radius + .12 of the pit barrier, away from an opening,
            // unless they move away from it. It also rejects any step crossing the barrier outside
            // an opening. For a at .5 inside the line and b at 1.5 beyond it, cross is .25, so the
            // opening is tested a quarter of the way along.
            bool Permitted(Vector3 a, Vector3 b)
            {
                var a0 = Project(a); var b0 = Project(b);
                var line = PitLane.Barrier;
                if (Mathf.Abs(b0.lateral - line) < radius + .12f &&
                    !PitAccess.Opening(b0.distance, radius + .15f) &&
                    ((a0.lateral - line) * (b0.lateral - line) <= 0 ||
                    Mathf.Abs(b0.lateral - line) <= Mathf.Abs(a0.lateral - line) + 1e-4f)) return false;
                if ((a0.lateral - line) * (b0.lateral - line) < 0)
                {
                    var cross = (line - a0.lateral) / (b0.lateral - a0.lateral);
                    if (!PitAccess.Opening(a0.distance + Circuit.Delta(a0.distance, b0.distance) * cross,
                        radius + .15f)) return false;
                }
                return true;
            }
            m.walkRetry = Mathf.Max(0, m.walkRetry - dt);
            // Replans only with no plan or after the target moves more than .2; a recent failure
            // blocks replanning until walkRetry expires.
            if (!m.walkPlanned || (m.walkGoal - target).sqrMagnitude > .04f)
            {
                if (m.walkRetry > 0) return false;
                var blockers = new List<SolidBox>();
                // Cars within 30 of start or goal and 2.3 of height become boxes 3.3 by 6.5 grown
                // by extra on every side. Other on-duty members within 20 become 1.26 squares. The
                // partner, such as the patient being fetched, is left out.
                foreach (var car in game.cars) if (Mathf.Abs(car.position.y - from.y) < 2.3f && Mathf.Min((car.position - from).sqrMagnitude, (car.position - target).sqrMagnitude) < 30f * 30f)
                    blockers.Add(SolidBox.Make(car.position, new Vector3(2 * (1.65f + extra), 2f, 2 * (3.25f + extra)), Quaternion.Euler(0, car.yaw, 0)));
                foreach (var other in members) if (other != m && other != partner && other.incident != Incident.OffDuty &&
                    Mathf.Min((other.root.position - from).sqrMagnitude, (other.root.position - target).sqrMagnitude) < 20f * 20f)
                    blockers.Add(SolidBox.Make(other.root.position, new Vector3(1.26f, 2, 1.26f), Quaternion.identity));
                m.walkPlanned = m.walkRoute.Build(from, target, blockers, Permitted);
                m.walkGoal = target;
                m.walkProgress = 0;
                if (!m.walkPlanned)
                {
                    m.walkRetry = .35f;
                    return false;
                }
            }
            var nextProgress = Mathf.Min(m.walkRoute.Length, m.walkProgress + speed * dt);
            var next = m.walkRoute.At(nextProgress);
            next.y = from.y;
            // A route can be free at every sampled waypoint while a straight
            // chord passes through a service box. Test the exact next motion
            // directly before committing to it.
            var free = ClearPeople(m, partner, from, next) && PitAccess.Clear(circuit, from, next, radius);
            foreach (var car in game.cars)
            {
                var inverse = Quaternion.Inverse(Quaternion.Euler(0, car.yaw, 0));
                var l0 = inverse * (from - car.position);
                var l1 = inverse * (next - car.position);
                float contactX = 1.58f + extra, contactZ = 3.15f + extra;
                if (Mathf.Abs(car.position.y - from.y) >= 2.3f ||
                    !PitCrewRoute.Blocked(l0, l1, contactX, contactZ)) continue;
                var depth = Mathf.Min(contactX - Mathf.Abs(l0.x), contactZ - Mathf.Abs(l0.z));
                var nextDepth = Mathf.Min(contactX - Mathf.Abs(l1.x), contactZ - Mathf.Abs(l1.z));
                // A step that starts inside a car box is still allowed when it reduces
                // penetration, so a trapped member can walk out.
                if (depth > 0 && nextDepth < depth - 1e-5f) continue;
                free = false; break;
            }
            if (!free)
            {
                // A blocked step drops the plan and waits .35 seconds before planning again.
                m.walkPlanned = false; m.walkRetry = .35f;
                return false;
            }
            // Height eases toward the projected track surface plus .09 at 1 unit per second rather
            // than snapping.
            m.walkProgress = nextProgress; next.y = Mathf.MoveTowards(from.y, circuit.Project(next, -1, 60).center.y + .09f, dt);
            var move = next - from; m.root.position = next; m.clock += move.magnitude * 8.5f;
            m.networkWalk = move.sqrMagnitude > 1e-6f ? Mathf.Sin(m.clock) : 0;
            if (move.sqrMagnitude > 1e-6f) m.root.rotation = Quaternion.RotateTowards(m.root.rotation, Quaternion.LookRotation(move), dt * 240);
            return true;
        }

        /// <summary>
        /// True unless the step ends within about .58 (squared .34) of an on-duty member while
        /// getting closer to them; partner and m itself are ignored.
        /// </summary>
        bool ClearPeople(Member m, Member partner, Vector3 from, Vector3 next)
        {
            foreach (var other in members)
            {
                if (other == m || other == partner || other.incident == Incident.OffDuty) continue;
                var now = other.root.position - next; now.y = 0;
                var was = other.root.position - from; was.y = 0;
                if (now.sqrMagnitude < .34f && was.sqrMagnitude > now.sqrMagnitude + 1e-6f) return false;
            }
            return true;
        }

        /// <summary>
        /// Poses a member outside Working. OffDuty hides the figure and still runs RescuePose so
        /// the carriers and stretcher are put away.
        /// </summary>
        void IncidentPose(Member m)
        {
            m.root.gameObject.SetActive(m.incident != Incident.OffDuty);
            if (m.incident == Incident.OffDuty) { RescuePose(m); return; }
            m.visual.gameObject.SetActive(true); m.proxy.gameObject.SetActive(false);
            m.visual.localRotation = Quaternion.identity; m.visual.localPosition = Vector3.zero;
            if (m.incident == Incident.Flying)
            {
                Pose(m, .18f, Mathf.Sin(m.age * 14), 0, false);
                // Tumble pitches back up to 64 degrees at 170 degrees per second with a rolling
                // wobble.
                m.visual.localRotation = Quaternion.Euler(-Mathf.Min(64, m.age * 170), 0, 22 * Mathf.Sin(m.age * 5));
                // Rotates about a point .85 above the feet instead of the root, offsetting by the
                // difference between that point and its rotated copy.
                m.visual.localPosition = Vector3.up * .85f - m.visual.localRotation * (Vector3.up * .85f);
            }
            else if (m.incident == Incident.Waiting) { Pose(m, .9f, 0, 0, false); m.visual.localRotation = Quaternion.Euler(0, 0, 18); }
            else if (m.incident == Incident.Escorted)
            {
                // RescuePose runs after this and replaces the Escorted visual rotation and
                // position to lay the patient flat on the stretcher.
                Pose(m, .3f, Mathf.Sin(m.clock) * .35f, 0, false); m.visual.localRotation = Quaternion.Euler(5, 0, -9);
                SupportArm(m, true, new Vector3(.51f, 1.19f, 0));
            }
            else if (m.incident == Incident.Helping && m.patient != null && m.patient.incident == Incident.Escorted)
            {
                Pose(m, .05f, Mathf.Sin(m.clock) * .5f, 0, false); SupportArm(m, false, new Vector3(-.45f, 1.12f, -.08f));
            }
            else Pose(m, 0, Mathf.Sin(m.clock), 0, false);
            RescuePose(m);
            m.tool.gameObject.SetActive(false); m.wheel.gameObject.SetActive(false);
        }

        /// <summary>
        /// Places one arm reaching to hand from a fixed shoulder height of 1.3, ignoring crouch.
        /// </summary>
        static void SupportArm(Member m, bool right, Vector3 hand)
        {
            var s = right ? 1f : -1f;
            var shoulder = new Vector3(s * .24f, 1.3f, .02f); var elbow = Elbow(shoulder, hand, .3f, .29f, new Vector3(s, .05f, -.3f));
            Segment(right ? m.rightUpper : m.leftUpper, shoulder, elbow); Segment(right ? m.rightLower : m.leftLower, elbow, hand);
            (right ? m.rightHand : m.leftHand).localPosition = hand;
        }

        /// <summary>
        /// Pauses on entering Pause, unpauses only on leaving it, and stops any scream in the menu.
        /// </summary>
        void UpdateIncidentAudio()
        {
            if (cry == null || game == null) return;
            cry.mute = game.muted;
            if (game.state == RaceState.Paused) cry.Pause();
            else if (audioWasPaused) cry.UnPause();
            audioWasPaused = game.state == RaceState.Paused;
            if (game.state == RaceState.Menu) cry.Stop();
        }

        /// <summary>
        /// True while any member is in an incident, walking, out on a route or crouched.
        /// </summary>
        public bool NetworkActive
        {
            get
            {
                foreach (var m in members)
                    if (m.incident != Incident.Working || m.networkWalk > .001f || m.blend > .001f || m.crouch > .001f) return true;
                return false;
            }
        }

        /// <summary>
        /// Clears buffered host frames and the heard strike count, so the next strikes value is
        /// stored without a scream.
        /// </summary>
        public void ResetNetwork() { networkFrames.Clear(); heardStrikes = 0; }

        /// <summary>
        /// One state per member in list order; helper and patient are sent as list indices, -1 when
        /// unlinked.
        /// </summary>
        public OnlineCrewState[] CaptureOnline()
        {
            EnsureReady();
            var states = new OnlineCrewState[members.Count];
            for (var i = 0; i < members.Count; i++)
            {
                var m = members[i]; var p = m.root.position;
                states[i] = new OnlineCrewState
                {
                    medics = MedicalSnapshot(m), state = (int)m.incident, helper = members.IndexOf(m.helper), patient = members.IndexOf(m.patient),
                    x = p.x, y = p.y, z = p.z, yaw = m.root.eulerAngles.y, vx = m.velocity.x, vy = m.velocity.y, vz = m.velocity.z,
                    age = m.age, ground = m.ground, clock = m.clock, blend = m.blend, crouch = m.crouch, along = m.along,
                    ax = m.carAnchor.x, ay = m.carAnchor.y, az = m.carAnchor.z, anchorYaw = m.carRotation.eulerAngles.y,
                    route = m.routeReady, walk = m.networkWalk, progress = m.networkProgress, tyreJob = m.networkTyreJob
                };
            }
            return states;
        }

        /// <summary>
        /// Nine floats: front carrier position, rear carrier position, front yaw, rear yaw and
        /// stage; null without a rescue.
        /// </summary>
        float[] MedicalSnapshot(Member m)
        {
            var rescue = m.rescue;
            if (rescue == null) return null;
            var pa = rescue.front.root.position; var pb = rescue.rear.root.position;
            return new[] { pa.x, pa.y, pa.z, pb.x, pb.y, pb.z, rescue.front.root.eulerAngles.y, rescue.rear.root.eulerAngles.y, (float)rescue.stage };
        }

        /// <summary>
        /// OffDuty detaches the member from its rescue and hides the stretcher. Otherwise a
        /// nine-float snapshot claims the team rescue with authoritativeSnapshot, even from another
        /// patient, and copies carrier poses, with stage clamped to 0 to 2.
        /// </summary>
        void RestoreMedics(Member m, float[] values)
        {
            if (m.incident == Incident.OffDuty)
            {
                if (m.rescue != null) { m.rescue.patient = null; m.rescue.stretcher.gameObject.SetActive(false); m.rescue = null; }
                return;
            }
            if (values == null || values.Length != 9) return;
            var rescue = RescueFor(m, true);
            if (rescue == null) return;
            rescue.front.root.SetPositionAndRotation(new Vector3(values[0], values[1], values[2]), Quaternion.Euler(0, values[6], 0));
            rescue.rear.root.SetPositionAndRotation(new Vector3(values[3], values[4], values[5]), Quaternion.Euler(0, values[7], 0));
            rescue.stage = Mathf.Clamp((int)values[8], 0, 2);
        }

        /// <summary>
        /// Blends carrier positions only; their yaw stays as set by the last applied frame.
        /// </summary>
        void InterpolateMedics(Member m, float[] a, float[] b, float t)
        {
            if (a == null || b == null || a.Length != 9 || b.Length != 9) return;
            var rescue = m.rescue;
            if (rescue == null) return;
            rescue.front.root.position = Vector3.Lerp(new Vector3(a[0], a[1], a[2]), new Vector3(b[0], b[1], b[2]), t);
            rescue.rear.root.position = Vector3.Lerp(new Vector3(a[3], a[4], a[5]), new Vector3(b[3], b[4], b[5]), t);
        }

        /// <summary>
        /// Drops snapshots of the wrong size or not newer than the last. A raised strike count
        /// plays one scream at the first Flying member, but not on the first frame after a reset.
        /// </summary>
        public void ReceiveOnline(OnlineCrewState[] states, double time, int strikes)
        {
            EnsureReady();
            if (states == null || states.Length != members.Count) return;
            if (networkFrames.Count > 0 && time <= networkFrames[networkFrames.Count - 1].time) return;
            if (networkFrames.Count > 0 && strikes > heardStrikes)
                for (var i = 0; i < states.Length; i++)
                    if (states[i].state == (int)Incident.Flying) { Cry(new Vector3(states[i].x, states[i].y, states[i].z)); break; }
            heardStrikes = strikes;
            networkFrames.Add(new CrewFrame { time = time, members = states, strikes = strikes });
            if (networkFrames.Count > 8) networkFrames.RemoveAt(0);
        }

        /// <summary>
        /// Copies every field of a frame onto the members, ignoring out-of-range helper and patient
        /// indices.
        /// </summary>
        void ApplyCrew(CrewFrame frame)
        {
            StrikeCount = frame.strikes;
            for (var i = 0; i < members.Count; i++)
            {
                var m = members[i]; var s = frame.members[i];
                m.incident = (Incident)s.state; m.age = s.age; m.ground = s.ground; m.velocity = new Vector3(s.vx, s.vy, s.vz);
                m.clock = s.clock; m.blend = s.blend; m.crouch = s.crouch; m.along = s.along;
                m.carAnchor = new Vector3(s.ax, s.ay, s.az); m.carRotation = Quaternion.Euler(0, s.anchorYaw, 0);
                m.root.SetPositionAndRotation(new Vector3(s.x, s.y, s.z), Quaternion.Euler(0, s.yaw, 0));
                m.helper = s.helper >= 0 && s.helper < members.Count ? members[s.helper] : null;
                m.patient = s.patient >= 0 && s.patient < members.Count ? members[s.patient] : null;
                m.networkWalk = s.walk; m.networkProgress = s.progress; m.networkTyreJob = s.tyreJob;
                RestoreMedics(m, s.medics);
            }
        }

        /// <summary>
        /// Applies the newest host frame, links each member to its team's car (null if none),
        /// rebuilds routes the frame marked ready, then empties the buffer.
        /// </summary>
        public void RestoreOnlineAuthority()
        {
            if (networkFrames.Count == 0) return;
            var frame = networkFrames[networkFrames.Count - 1];
            ApplyCrew(frame);
            for (var i = 0; i < members.Count; i++)
            {
                var m = members[i];
                m.car = game.cars.Find(car => car.teamId == m.team);
                var l = Quaternion.Inverse(m.carRotation) * (m.standby - m.carAnchor); l.y = 0;
                m.routeReady = frame.members[i].route && m.path.Build(l, PitCrewRoute.Work(m.role), PitCrewRoute.HalfWidth, PitCrewRoute.HalfLength);
            }
            networkFrames.Clear();
        }

        /// <summary>
        /// On an active non-host session, poses the crew from buffered frames and returns true so
        /// local routing is skipped. An empty buffer also returns true and leaves the crew
        /// unchanged.
        /// </summary>
        bool RenderNetworkCrew()
        {
            if (game.online == null || !game.online.Active || game.online.IsHost) return false;
            if (networkFrames.Count == 0) return true;
            var time = game.online.CrewRenderTime;
            var a = networkFrames[0]; var b = a;
            // a ends as the last frame before render time and b as the first at or after it. For
            // times 1.0 and 1.1 and render time 1.04, t is .4. Past the newest frame a and b are
            // both the newest, and t is 1.
            for (var i = 1; i < networkFrames.Count; i++) { b = networkFrames[i]; if (time <= b.time) break; a = b; }
            var t = b.time > a.time ? Mathf.Clamp01((float)((time - a.time) / (b.time - a.time))) : 1f;
            // Discrete state comes from the older frame until t reaches 1.
            ApplyCrew(t < 1 ? a : b);
            for (var i = 0; i < members.Count; i++)
            {
                var m = members[i]; var sa = a.members[i]; var sb = b.members[i];
                m.root.position = Vector3.Lerp(new Vector3(sa.x, sa.y, sa.z), new Vector3(sb.x, sb.y, sb.z), t);
                m.root.rotation = Quaternion.Euler(0, Mathf.LerpAngle(sa.yaw, sb.yaw, t), 0);
                m.clock = Mathf.Lerp(sa.clock, sb.clock, t);
                // Age is blended only within one state, since a transition resets it to zero.
                if (sa.state == sb.state) m.age = Mathf.Lerp(sa.age, sb.age, t);
                InterpolateMedics(m, sa.medics, sb.medics, t);
                if (m.incident != Incident.Working) { IncidentPose(m); continue; }
                m.visual.localPosition = Vector3.zero; m.visual.localRotation = Quaternion.identity;
                var near = float.MaxValue;
                foreach (var camera in game.cameras)
                    if (camera != null && camera.isActiveAndEnabled) near = Mathf.Min(near, (camera.transform.position - m.root.position).sqrMagnitude);
                m.root.gameObject.SetActive(near < 160 * 160);
                // Clients use a fixed 40-unit detail distance without hysteresis.
                var detailed = near < 40 * 40; m.visual.gameObject.SetActive(detailed); m.proxy.gameObject.SetActive(!detailed);
                if (detailed)
                    Pose(m, Mathf.Lerp(sa.crouch, sb.crouch, t), Mathf.Lerp(sa.walk, sb.walk, t), m.networkProgress, m.networkTyreJob);
            }
            return true;
        }

        /// <summary>
        /// Marshals holding a raised flag this frame.
        /// </summary>
        public int VisibleMarshals { get; private set; }
        public int StretcherCount { get { var count = 0; foreach (var m in members) if (m.rescue != null && m.rescue.stretcher.gameObject.activeSelf) count++; return count; } }

        /// <summary>
        /// Creates the medical and flag materials once per build.
        /// </summary>
        void MedicalMaterials()
        {
            if (medicalSuit != null) return;
            medicalSuit = Mat("Medical orange fabric", new Color(.84f, .23f, .035f), 0, .3f);
            medicalTrim = Mat("Medical reflective vest", new Color(.84f, .9f, .55f), 0, .3f);
            medicalRubber = Mat("Medical boots", new Color(.035f, .04f, .045f), 0, .3f);
            medicalSteel = Mat("Stretcher aluminium", new Color(.55f, .58f, .6f), .8f, .55f);
            medicalVisor = Mat("Medical visor", new Color(.055f, .07f, .075f), 0, .3f);
            medicalWhite = Mat("Medical canvas", new Color(.72f, .76f, .68f), 0, .3f);
            flagRed = Mat("Stop flag fabric", new Color(.82f, .025f, .018f), 0, .3f);
        }
        /// <summary>
        /// Drops all rescue and marshal references; their objects live under root and are destroyed
        /// with it.
        /// </summary>
        void ClearRescue()
        {
            marshals.Clear();
            clinics.Clear();
            medicalTeams.Clear();
            medicalSuit = medicalTrim = medicalRubber = medicalSteel = medicalVisor = medicalWhite = flagRed = null;
            VisibleMarshals = 0;
        }
        Vector3 ClinicDoor(Member m) { return PitAccess.Point(circuit, m.team, 1.8f); }

        /// <summary>
        /// Builds one medical room per team at the clinic door, facing along the track 13.4 past
        /// the box, with a labelled gate.
        /// </summary>
        void Clinic(Member m)
        {
            if (!clinics.Add(m.team)) return;
            MedicalMaterials();
            var clinic = Joint("Medical room / team " + m.team, root.transform);
            clinic.SetPositionAndRotation(ClinicDoor(m), circuit.Rotation(PitLane.BoxDistance(m.team) + 13.4f));
            Part("Medical room walls and roof", clinic, medicalWhite, b =>
            {
                b.Box(new Vector3(5.5f, 1.4f, 0), new Vector3(.16f, 2.8f, 3.4f));
                foreach (var side in new[] { -1, 1 }) b.Box(new Vector3(2.75f, 1.4f, side * 1.65f), new Vector3(5.6f, 2.8f, .15f));
                b.Box(new Vector3(2.75f, 2.85f, 0), new Vector3(5.8f, .15f, 3.6f));
            });
            Part("Medical room interior", clinic, medicalRubber, b => b.Box(new Vector3(2.75f, .02f, 0), new Vector3(5.5f, .05f, 3.2f)));
            Part("Medical gate posts", clinic, medicalSteel, b =>
            {
                foreach (var side in new[] { -1, 1 }) b.Box(new Vector3(-1.8f, 1.6f, side * 4.35f), new Vector3(.12f, 3.2f, .12f));
                b.Box(new Vector3(-1.8f, 3.2f, 0), new Vector3(.12f, .14f, 8.8f));
            });
            Art.Label("Medical exit sign", "MEDICAL ACCESS", PitAccess.Point(circuit, m.team, 0) + Vector3.up * 3.45f,
                circuit.Rotation(PitAccess.Gate(m.team)) * Quaternion.Euler(0, 90, 0), .09f, Color.white, root.transform);
            Part("Medical cross", clinic, medicalTrim, b =>
            {
                b.Box(new Vector3(-.02f, 2.45f, 0), new Vector3(.05f, .48f, .13f));
                b.Box(new Vector3(-.02f, 2.45f, 0), new Vector3(.05f, .13f, .48f));
            });
        }
        /// <summary>
        /// Returns m's rescue, or claims the team's. The team rescue goes to the first Waiting or
        /// Escorted member of that team in list order, and others get null until it is free.
        /// authoritativeSnapshot takes it from any current patient. With no team rescue yet,
        /// carriers, stretcher and clinic are built.
        /// </summary>
        Rescue RescueFor(Member m, bool authoritativeSnapshot = false)
        {
            if (m.rescue != null) return m.rescue;
            Rescue team;
            if (medicalTeams.TryGetValue(m.team, out team))
            {
                if (team.patient != null && team.patient != m)
                {
                    if (!authoritativeSnapshot) return null;
                    team.patient.rescue = null;
                    team.patient = null;
                }
                if (team.patient == null && !authoritativeSnapshot)
                    foreach (var member in members)
                        if (member.team == m.team && (member.incident == Incident.Waiting || member.incident == Incident.Escorted))
                        {
                            if (member != m) return null;
                            break;
                        }
                // Each new patient starts at stage 0 with a fresh pickup formation.
                team.patient = m; team.stage = 0; team.pickupReady = false; return m.rescue = team;
            }
            MedicalMaterials(); Clinic(m);
            var o = new Rescue { patient = m };
            medicalTeams.Add(m.team, o);
            // Carriers are kept only in the Rescue, not in members, so loops over members do not
            // include them.
            o.front = BuildPerson(m.team, 0, medicalSuit, medicalTrim, medicalRubber, medicalSteel, medicalVisor, medicalWhite);
            o.rear = BuildPerson(m.team, 1, medicalSuit, medicalTrim, medicalRubber, medicalSteel, medicalVisor, medicalWhite);
            o.front.root.name = "Medical carrier front"; o.rear.root.name = "Medical carrier rear";
            o.front.root.position = PitAccess.Point(circuit, m.team, 6.2f);
            o.rear.root.position = PitAccess.Point(circuit, m.team, 3.4f);
            o.stretcher = Joint("Two-person rescue stretcher", root.transform);
            Part("Stretcher frame", o.stretcher, medicalSteel, b =>
            {
                foreach (var side in new[] { -1, 1 }) b.Beam(new Vector3(side * .37f, .82f, -1.25f), new Vector3(side * .37f, .82f, 1.25f), .045f, .045f);
            });
            Part("Stretcher canvas", o.stretcher, medicalWhite, b => b.Box(new Vector3(0, .82f, 0), new Vector3(.7f, .055f, 1.95f)));
            Part("Stretcher safety straps", o.stretcher, medicalTrim, b =>
            {
                foreach (var z in new[] { -.4f, .35f }) b.Box(new Vector3(0, .9f, z), new Vector3(.72f, .035f, .085f));
            });
            o.stretcher.gameObject.SetActive(false);
            return m.rescue = o;
        }
        /// <summary>
        /// Escort waypoints along the team's access path, at offsets -2.8, 2.8 and 4.8 for stages
        /// 0, 1 and 2.
        /// </summary>
        Vector3 RescueTarget(Member m, Rescue r)
        {
            if (r.stage == 0) return PitAccess.Point(circuit, m.team, -2.8f);
            if (r.stage == 1) return PitAccess.Point(circuit, m.team, 2.8f);
            return PitAccess.Point(circuit, m.team, 4.8f);
        }
        /// <summary>
        /// Picks a stretcher heading for the carriers, 1.4 ahead and behind the patient, trying
        /// preferred first and then alternating turns: 0, -15, +15, -30, +30 and so on to -180.
        /// Both spots must clear the barrier, car boxes and other members (.67 square). The score
        /// adds .003 per degree turned and .01 per unit each carrier must walk. The choice is
        /// reused while the patient stays within .2.
        /// </summary>
        bool PickupFormation(Member m, Rescue rescue, Quaternion preferred)
        {
            if (rescue.pickupReady && (rescue.pickupAt - m.root.position).sqrMagnitude < .04f) return true;
            var best = float.PositiveInfinity; var selected = preferred;
            for (var step = 0; step < 24; step++)
            {
                // Integer division pairs the steps: step 1 gives -15, step 2 gives +15, step 23
                // gives -180.
                var angle = ((step + 1) / 2) * 15; var side = step % 2 == 0 ? 1 : -1;
                var turn = preferred * Quaternion.Euler(0, side * angle, 0); var free = true;
                var score = Mathf.Abs(angle) * .003f;
                foreach (var sign in new[] { -1, 1 })
                {
                    var p = m.root.position + turn * Vector3.forward * (sign * 1.4f);
                    if (!PitAccess.Clear(circuit, p, p, .42f)) { free = false; break; }
                    foreach (var car in game.cars)
                    {
                        var local = Quaternion.Inverse(Quaternion.Euler(0, car.yaw, 0)) * (p - car.position);
                        if (Mathf.Abs(local.y) < 2.3f && PitCrewRoute.Blocked(local, local, 1.65f, 3.25f)) { free = false; break; }
                    }
                    if (!free) break;
                    foreach (var other in members)
                    {
                        if (other == m || other.incident == Incident.OffDuty) continue;
                        var d = p - other.root.position; d.y = 0;
                        if (Mathf.Abs(d.x) < .67f && Mathf.Abs(d.z) < .67f) { free = false; break; }
                    }
                    if (!free) break;
                    score += Vector3.Distance(p, sign > 0 ? rescue.front.root.position : rescue.rear.root.position) * .01f;
                }
                if (free && score < best) { best = score; selected = turn; }
            }
            if (float.IsInfinity(best)) return false;
            rescue.pickup = selected; rescue.pickupAt = m.root.position; rescue.pickupReady = true;
            return true;
        }
        /// <summary>
        /// Waiting: the patient is held clear of cars, and the carriers walk at 3.6 to the
        /// formation, switching to Escorted after at least one second with both within about .35.
        /// Escorted: the patient root walks to each stage waypoint with stretcher clearance, and
        /// RescuePose hangs the carriers and stretcher on it.
        /// </summary>
        void RescueStep(Member m, float dt)
        {
            var rescue = RescueFor(m);
            if (rescue == null) return;
            var target = RescueTarget(m, rescue); var delta = target - m.root.position; delta.y = 0;
            var doorHeading = delta.sqrMagnitude > .002f ? Quaternion.LookRotation(delta) : m.root.rotation;
            if (m.incident == Incident.Waiting)
            {
                SeparateAll(m, .2f);
                if (!PickupFormation(m, rescue, doorHeading)) return;
                var heading = rescue.pickup;
                var frontTarget = m.root.position + heading * Vector3.forward * 1.4f;
                var rearTarget = m.root.position - heading * Vector3.forward * 1.4f;
                MoveSafe(rescue.front, frontTarget, 3.6f, dt, m, 0);
                MoveSafe(rescue.rear, rearTarget, 3.6f, dt, m, 0);
                if (m.age > 1f && (rescue.front.root.position - frontTarget).sqrMagnitude < .12f && (rescue.rear.root.position - rearTarget).sqrMagnitude < .12f)
                { m.incident = Incident.Escorted; m.age = 0; m.root.rotation = heading; }
            }
            else
            {
                MoveSafe(m, target, 2.4f, dt, null, .42f);
                m.root.rotation = Quaternion.RotateTowards(m.root.rotation, doorHeading, dt * 100);
                var remaining = target - m.root.position; remaining.y = 0;
                if (remaining.magnitude < .12f)
                {
                    // Each arrival within .12 advances the stage; arriving at the last one
                    // delivers the patient, hides it and frees the rescue for the next team
                    // patient.
                    if (rescue.stage < 2) { rescue.stage++; return; }
                    m.incident = Incident.OffDuty; m.root.gameObject.SetActive(false); rescue.stretcher.gameObject.SetActive(false); EscortedCount++; rescue.patient = null; m.rescue = null;
                    Debug.Log("CREW_STRETCHER_DELIVERED_VIA_GATE worker=" + members.IndexOf(m));
                }
            }
        }
        /// <summary>
        /// Shows carriers while a patient is Waiting or Escorted and the stretcher only while
        /// Escorted. While Escorted, it places stretcher and carriers 1.4 ahead and behind the
        /// patient root and lays the patient flat on the stretcher.
        /// </summary>
        void RescuePose(Member m)
        {
            // Members never involved in a rescue leave here without creating one.
            if (m.incident != Incident.Waiting && m.incident != Incident.Escorted && m.rescue == null) return;
            var rescue = RescueFor(m);
            if (rescue == null) return;
            var formed = m.incident == Incident.Waiting || m.incident == Incident.Escorted;
            rescue.front.root.gameObject.SetActive(formed); rescue.rear.root.gameObject.SetActive(formed);
            rescue.stretcher.gameObject.SetActive(m.incident == Incident.Escorted);
            if (!formed) return;
            if (m.incident == Incident.Escorted)
            {
                var r = m.root.rotation; rescue.stretcher.SetPositionAndRotation(m.root.position, r);
                rescue.front.root.SetPositionAndRotation(m.root.position + r * Vector3.forward * 1.4f, r);
                rescue.rear.root.SetPositionAndRotation(m.root.position - r * Vector3.forward * 1.4f, r);
                Pose(m, 0, 0, 0, false); m.visual.localRotation = Quaternion.Euler(90, 0, 0);
                m.visual.localPosition = new Vector3(0, .94f, -.86f);
            }
            foreach (var helper in new[] { rescue.front, rescue.rear })
            {
                helper.visual.gameObject.SetActive(true); helper.proxy.gameObject.SetActive(false);
                // Carriers stride with the patient's clock while carrying, and with the stride
                // MoveSafe recorded while walking into formation.
                Pose(helper, 0, m.incident == Incident.Escorted ? Mathf.Sin(m.clock) : helper.networkWalk, 0, false);
                helper.tool.gameObject.SetActive(false); helper.wheel.gameObject.SetActive(false);
                if (m.incident == Incident.Escorted) { var side = helper == rescue.front ? -.24f : .24f; SupportArm(helper, true, new Vector3(.33f, .85f, side)); SupportArm(helper, false, new Vector3(-.33f, .85f, side)); }
            }
        }

        /// <summary>
        /// Pre-builds each team's rescue and clinic through its role-0 member and releases it, then
        /// places one permanent flag marshal per team 8 ahead of the box, .65 inside the outer
        /// limit.
        /// </summary>
        void InitializeMedicalPosts()
        {
            MedicalMaterials();
            for (var team = 0; team < Crew; team++)
            {
                var director = members[team * Roles]; RescueFor(director).patient = null; director.rescue = null;
                var m = BuildPerson(team, 0, medicalSuit, medicalTrim, medicalRubber, medicalSteel, medicalVisor, medicalWhite);
                m.root.name = "Permanent pit marshal / team " + team;
                m.standby = circuit.Point(PitLane.BoxDistance(team) + 8, PitLane.OuterLimit - .65f) + Vector3.up * .09f;
                m.root.SetPositionAndRotation(m.standby, circuit.Rotation(PitLane.BoxDistance(team)));
                var marshal = new Marshal { person = m, flag = Joint("Red stop flag", m.visual) };
                Part("Stop flag pole", marshal.flag, medicalSteel, b => b.Beam(Vector3.zero, new Vector3(0, 1.2f, 0), .025f, .025f));
                Part("Double-sided red flag cloth", marshal.flag, flagRed, b => b.Box(new Vector3(-.42f, .95f, 0), new Vector3(.85f, .48f, .012f)));
                marshals.Add(team, marshal);
            }
        }

        /// <summary>
        /// Each marshal reacts once a team car has had crew controls locked for more than .4
        /// seconds. It walks to a point 6 past that car, clamped 8 inside the pit lane ends, and
        /// raises its flag. A target inside a car footprint is moved to 4.2 from the car centre
        /// along its length.
        /// </summary>
        void RenderMarshals(float dt)
        {
            VisibleMarshals = 0;
            foreach (var pair in marshals)
            {
                var marshal = pair.Value; var m = marshal.person;
                RaceCar owner = null;
                foreach (var car in game.cars) if (car.teamId == pair.Key && car.CrewControlsLocked) { owner = car; break; }
                marshal.reaction = owner != null ? marshal.reaction + dt : 0;
                var raiseFlag = marshal.reaction > .4f;
                var target = m.standby;
                if (raiseFlag)
                {
                    var lane = Mathf.Clamp(PitLane.Signed(owner.distance) + 6, PitLane.EntryEnd + 8, PitLane.ExitStart - 8);
                    target = circuit.Point(lane, PitLane.OuterLimit - .65f) + Vector3.up * .09f;
                    VisibleMarshals++;
                }
                foreach (var car in game.cars)
                {
                    var q = Quaternion.Euler(0, car.yaw, 0);
                    var l = Quaternion.Inverse(q) * (target - car.position);
                    if (Mathf.Abs(l.y) >= 2.3f || !PitCrewRoute.Blocked(l, l, 1.75f, 3.45f)) continue;
                    // Only the lengthwise offset changes, so the marshal waits ahead of or behind
                    // the car on its current side.
                    l.z = l.z < 0 ? -4.2f : 4.2f; target = car.position + q * l;
                }
                var before = m.root.position; MoveSafe(m, target, 2.6f, dt);
                var moving = (m.root.position - before).sqrMagnitude > 1e-6f;
                if (raiseFlag && !moving)
                {
                    var delta = owner.renderPosition - m.root.position; delta.y = 0;
                    // Turns at 180 degrees per second to face the car once standing still.
                    if (delta.sqrMagnitude > .01f) m.root.rotation = Quaternion.RotateTowards(m.root.rotation, Quaternion.LookRotation(delta), dt * 180);
                }
                // Flag rises or lowers fully in .4 seconds.
                marshal.raise = Mathf.MoveTowards(marshal.raise, raiseFlag ? 1 : 0, dt * 2.5f);
                m.visual.gameObject.SetActive(true); m.proxy.gameObject.SetActive(false);
                Pose(m, 0, moving ? Mathf.Sin(m.clock) : 0, 0, false);
                m.tool.gameObject.SetActive(false); m.wheel.gameObject.SetActive(false);
                var flagHand = Vector3.Lerp(new Vector3(.32f, 1.02f, .1f), new Vector3(.32f, 1.68f, .1f), marshal.raise);
                SupportArm(m, true, flagHand);
                marshal.flag.localPosition = flagHand;
                // Flag tilts from 155 degrees down to -14 degrees up as it rises, waving up to 12
                // degrees while raised.
                marshal.flag.localRotation = Quaternion.Euler(0, Mathf.Sin(Time.time * 8) * 12 * marshal.raise, Mathf.Lerp(155, -14, marshal.raise));
            }
            // Carriers of teams with no patient stand in a neutral pose wherever they last
            // stopped.
            foreach (var r in medicalTeams.Values)
                if (r.patient == null)
                    foreach (var m in new[] { r.front, r.rear })
                    {
                        m.root.gameObject.SetActive(true); m.visual.gameObject.SetActive(true); m.proxy.gameObject.SetActive(false);
                        Pose(m, 0, 0, 0, false); m.tool.gameObject.SetActive(false); m.wheel.gameObject.SetActive(false);
                    }
        }

        /// <summary>
        /// Point on the tyre torus: theta steps 7.5 degrees, so 48 steps make the rim, and phi
        /// steps 30 degrees, so 12 make the tube. The ring radius .26 swells by .1 across the
        /// tread, and depth reaches .12. For u = 0, v = 0 this gives (.36,0,0), and for v = 6 it
        /// gives (.16,0,0).
        /// </summary>
        internal static Vector3 TyrePoint(int u, int v)
        {
            var theta = u * Mathf.PI / 24f; var phi = v * Mathf.PI / 6f;
            var r = .26f + .1f * Mathf.Cos(phi);
            return new Vector3(r * Mathf.Cos(theta), r * Mathf.Sin(theta), .12f * Mathf.Sin(phi));
        }
    }
}
