/*
 * Models crash barriers along a circuit as bays of nearly equal length in three rows, and resolves
 * car contacts against them, turning absorbed impact energy into lasting dents. BreakableBarriers
 * builds the bays once from the circuit and answers edge, point and normal queries that include
 * the dents. Its Resolve picks which walls a car can touch, then Contact computes penetration,
 * speed loss, friction and deformation. Deform writes bay offsets and asks BreakableRailVisuals to
 * rebuild the vertices of the affected bays, and those edits stay in memory until Step calls
 * Flush, which uploads the changed chunk meshes. GuardrailMeshLifetime destroys the generated
 * meshes when the root object goes away.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FentaTra
{
    public sealed class BreakableBarriers
    {
        /// <summary>
        /// Target bay length; the constructor rounds the bay count up, so the actual spacing, step,
        /// is at most this long.
        /// </summary>
        public const float BayLength = 8f;
        private readonly Circuit track;
        public readonly RailContour contour;
        public readonly RailBay[] bays;
        /// <summary>
        /// Bays per row; the array holds three rows of this many, indexed row * count + i.
        /// </summary>
        private readonly int count;
        public readonly float step;
        public BreakableRailVisuals visuals;
        public bool Destructible = true;
        /// <summary>
        /// Energy and impulse figures from the latest destructible contact; each such contact
        /// overwrites them and Reset zeroes them.
        /// </summary>
        public float LastAbsorbedEnergy, LastLiftEnergy, LastNormalImpulse;

        public BreakableBarriers(Circuit track)
        {
            this.track = track;
            contour = new RailContour(track);
            // Example: a 100 m track gives count = ceil(12.5) = 13 and step = 100 / 13 ≈ 7.69, so
            // the bays tile the lap exactly.
            count = Mathf.CeilToInt(track.Definition.Length / BayLength);
            step = track.Definition.Length / count;
            bays = new RailBay[count * 3];
            // Row 0 is the left wall, row 1 the right wall and row 2 the outer pit-lane barrier,
            // which is also on the right side.
            for (int row = 0; row < 3; row++)
            {
                for (int i = 0; i < count; i++)
                {
                    // Each bay sits at the middle of its segment, so bay 0 is centered half a step
                    // from the start.
                    float s = (i + 0.5f) * step;
                    int side = row == 0 ? -1 : 1;
                    bool outer = row == 2;
                    int index = track.Wrap((int)(s / track.Step));
                    float edge = outer ? PitLane.Barrier : contour.Edge(s, side);
                    // Outer bays exist only within the pit lane range, and inner right bays are
                    // left out at the pit lane opening, so cars can cross there.
                    bool exists = outer ? PitLane.InRange(s) : !(side == 1 && PitLane.Opening(s));
                    bays[row * count + i] = new RailBay
                    {
                        distance = s,
                        edge = edge,
                        side = side,
                        outer = outer,
                        exists = exists,
                        center = track.Point(s, side * edge),
                        normal = track.right[index] * side,
                        orientation = track.Rotation(s)
                    };
                }
            }
        }

        /// <summary>
        /// Returns the array offset of the row, not the row number.
        /// </summary>
        private int Row(int side, bool outer)
        {
            return (outer ? 2 : side < 0 ? 0 : 1) * count;
        }

        /// <summary>
        /// True modulo, so -1 maps to count - 1 and neighbor lookups wrap across the lap seam.
        /// </summary>
        private int Wrap(int n)
        {
            return (n % count + count) % count;
        }

        /// <summary>
        /// The clamp to count - 1 stops a distance that rounds up to the track length from indexing
        /// one past the row.
        /// </summary>
        public int Id(float s, int side, bool outer = false)
        {
            return Row(side, outer) + Mathf.Min(count - 1,
                (int)(Mathf.Repeat(s, track.Definition.Length) / step));
        }

        public RailBay At(float s, int side, bool outer = false)
        {
            return bays[Id(s, side, outer)];
        }

        /// <summary>
        /// Blends the offsets of the two bays whose centers bracket s, eased by smoothstep.
        /// Example: s = step gives a = 0.5, first = 0 and u = 0.5, an even mix of bays 0 and 1.
        /// Below half a step, first is -1 and wraps to the last bay.
        /// </summary>
        public float Dent(float s, int side, bool outer = false)
        {
            float a = Mathf.Repeat(s, track.Definition.Length) / step - 0.5f;
            int first = Mathf.FloorToInt(a);
            float u = Mathf.SmoothStep(0f, 1f, a - first);
            int row = Row(side, outer);
            return Mathf.Lerp(bays[row + Wrap(first)].offset,
                bays[row + Wrap(first + 1)].offset, u);
        }

        /// <summary>
        /// The dent is added to the edge distance before side is applied, so a positive dent
        /// increases the offset from the centerline on either side.
        /// </summary>
        public Vector3 Point(float s, int side, bool outer = false)
        {
            float edge = outer ? PitLane.Barrier : contour.Edge(s, side);
            return track.Point(s, side * (edge + Dent(s, side, outer)));
        }

        public float Edge(float s, int side, bool outer = false)
        {
            return (outer ? PitLane.Barrier : contour.Edge(s, side)) + Dent(s, side, outer);
        }

        /// <summary>
        /// Same sampling as the constructor's bay normals, but for any distance: the track's right
        /// vector at the wrapped sample index, flipped for the left side.
        /// </summary>
        public Vector3 Normal(float s, int side)
        {
            int index = track.Wrap((int)(Mathf.Repeat(s, track.Definition.Length) / track.Step));
            return track.right[index] * side;
        }

        /// <summary>
        /// Raised-cosine falloff: 1 at the bay center, 0.5 at 0.775 steps and 0 from 1.55 steps
        /// away, so only bays centered within 1.55 steps of the hit get any share.
        /// </summary>
        private float Weight(float s, float center)
        {
            float x = Mathf.Abs(Circuit.Delta(s, center)) / (step * 1.55f);
            return x < 1f ? 0.5f + 0.5f * Mathf.Cos(Mathf.PI * x) : 0f;
        }

        /// <summary>
        /// Spreads a dent over the six bays from two before to three after the bracketing pair.
        /// Weights are divided by the interpolated weight at s, floored at 0.1, so when both
        /// bracketing bays exist and nothing clamps, the Dent read back at s grows by exactly
        /// amount. Work is split by each bay's share of the weight sum, so the shares add up to
        /// work.
        /// </summary>
        private void Deform(float s, int side, bool outer, float amount, float work)
        {
            int row = Row(side, outer);
            float a = Mathf.Repeat(s, track.Definition.Length) / step - 0.5f;
            int first = Mathf.FloorToInt(a);
            float u = Mathf.SmoothStep(0f, 1f, a - first);
            float localWeight = Mathf.Lerp(Weight(s, bays[row + Wrap(first)].distance),
                Weight(s, bays[row + Wrap(first + 1)].distance), u);
            float sum = 0f;
            for (int i = -2; i <= 3; i++)
            {
                RailBay b = bays[row + Wrap(first + i)];
                if (b.exists) sum += Weight(s, b.distance) / Mathf.Max(0.1f, localWeight);
            }
            for (int i = -2; i <= 3; i++)
            {
                int id = row + Wrap(first + i);
                RailBay b = bays[id];
                if (!b.exists) continue;
                float w = Weight(s, b.distance) / Mathf.Max(0.1f, localWeight);
                if (w <= 0f) continue;
                // Offsets are clamped to ±RailMaterial.MaxDent, so repeated hits cannot push a bay
                // past that limit.
                b.offset = Mathf.Clamp(b.offset + amount * w, -RailMaterial.MaxDent, RailMaterial.MaxDent);
                b.work += work * w / Mathf.Max(0.001f, sum);
                // Neighbors are refreshed as well, because Dent blends adjacent bays and their
                // vertices move when this offset changes.
                for (int h = -1; h <= 1; h++) visuals?.UpdateBay(row + Wrap(first + i + h));
            }
        }

        /// <summary>
        /// Restores every bay and the meshes to the undamaged state and clears the last-contact
        /// figures.
        /// </summary>
        public void Reset()
        {
            foreach (RailBay bay in bays) bay.Reset();
            LastAbsorbedEnergy = LastLiftEnergy = LastNormalImpulse = 0f;
            visuals?.Reset();
        }

        /// <summary>
        /// Uploads the vertex edits gathered since the last call, so many Deform calls in a frame
        /// cost one mesh update per changed chunk.
        /// </summary>
        public void Step(float dt)
        {
            visuals?.Flush();
        }

        /// <summary>
        /// Tests the car against two walls. In the pit lane range, with the car in the pit lane and
        /// away from the opening, it is held between the outside face of the inner right wall
        /// (towards -1) and the outer barrier. Otherwise it meets the left wall and the right wall,
        /// which becomes the outer barrier where the pit opening lets the car through. Returns true
        /// if either contact applied.
        /// </summary>
        public bool Resolve(RaceCar car, float time, float dt = 1f / 60f)
        {
            bool pit = PitLane.InRange(car.distance), open = PitLane.Opening(car.distance);
            bool any = false;
            if (pit && car.inPitLane && !open)
            {
                any |= Contact(car, 1, false, -1, time, dt);
                any |= Contact(car, 1, true, 1, time, dt);
            }
            else
            {
                any |= Contact(car, -1, false, -1, time, dt);
                any |= Contact(car, 1, pit && open, 1, time, dt);
            }
            return any;
        }

        /// <summary>
        /// towards is the lateral direction from the car into the wall, and normal points the same
        /// way, so a positive closing speed means the car moves into the barrier and any push-out
        /// moves it along -towards.
        /// </summary>
        private bool Contact(RaceCar car, int side, bool outer, int towards, float time,
            float dt)
        {
            if (!At(car.distance, side, outer).exists)
                return false;
            // No outer barrier contact inside the pit access opening, checked with the 1.6
            // argument.
            if (outer && PitAccess.Opening(car.distance, 1.6f))
                return false;
            float dent = Dent(car.distance, side, outer);
            // Central difference of the dented edge over ±0.25 along the track. The normal tilts
            // by this slope, so a car sliding into a dent is pushed back along the wall's actual
            // face.
            float slope = (Edge(car.distance + 0.25f, side, outer) -
                Edge(car.distance - 0.25f, side, outer)) / 0.5f;
            Vector3 across = track.right[car.index];
            Vector3 along = track.Direction(car.distance);
            along.y = 0f;
            along.Normalize();
            Vector3 normal = (across * towards - along * slope * towards * side).normalized;
            // The car's extent along the normal, plus a 0.10 margin.
            float radius = SolidBox.Car(car, car.position).Radius(normal) + 0.10f;
            float nominal = side * Edge(car.distance, side, outer);
            // support is the cosine between the tilted normal and the lateral axis, floored at
            // 0.7. Dividing the radius by it widens the clearance needed against a sloped face, by
            // at most about 1.43 times.
            float support = Mathf.Max(0.7f, Vector3.Dot(normal, across * towards));
            // Positive when the car's extent reaches past the dented edge; the contact is dropped
            // once the car is more than 0.012 clear or moving away faster than 0.05 along the
            // normal.
            float penetration = (car.lateral - nominal) * towards + radius / support;
            float closing = Vector3.Dot(car.Velocity, normal);
            if (penetration < -0.012f || closing < -0.05f)
                return false;
            // Rigid wall: the car gets a wall impulse and is moved straight back out of any
            // overlap.
            if (!Destructible)
            {
                car.WallImpulse(normal, time, true);
                car.position -= across * towards * Mathf.Max(0f, penetration);
                car.RefreshProjection();
                return true;
            }
            float normalSpeed = Mathf.Max(0f, closing);
            car.TouchRail(normal, normalSpeed, time);
            // crush is the existing dent measured into the barrier from this car's side, so an
            // already dented section starts further along the material curve.
            float crush = Mathf.Max(0f, dent * towards * side);
            float travel = 0f, kinetic = 0f, normalSpeedDrop = 0f;
            // travel is limited both by the overlap and by how far the material crushes with this
            // energy. kinetic is the material work between the old and new crush depths, capped by
            // the available energy, and from the 2.9999 crush threshold all normal energy is
            // taken.
            if (normalSpeed > 0.001f)
            {
                float energy = 0.5f * car.Mass * normalSpeed * normalSpeed;
                travel = Mathf.Min(Mathf.Max(0f, penetration), RailMaterial.Travel(crush, energy));
                kinetic = Mathf.Min(energy, RailMaterial.Work(crush + travel) - RailMaterial.Work(crush));
                if (crush + travel >= 2.9999f) kinetic = energy;
                // Example: mass 1000, normal speed 10 and kinetic 30000 take v² from 100 to 40, so
                // the new speed is about 6.32 and the drop about 3.68.
                normalSpeedDrop = normalSpeed - Mathf.Sqrt(Mathf.Max(0f, normalSpeed * normalSpeed
                    - 2f * kinetic / car.Mass));
            }
            Vector3 tangentialOld = car.Velocity - normal * Vector3.Dot(car.Velocity, normal);
            float tangentialSpeed = tangentialOld.magnitude;
            const float grip = 0.45f;
            // Friction ramps in with overlap, from 0 at -0.012 penetration to grip * dt at 0.038
            // and beyond. It is added to 0.22 of the normal speed drop and capped at the
            // tangential speed, so it cannot reverse the car along the wall.
            float easeIn = grip * Mathf.Clamp01((penetration + 0.012f) / 0.05f) * dt;
            float frictionDelta = Mathf.Min(tangentialSpeed, 0.22f * normalSpeedDrop + easeIn);
            // Kinetic energy lost to that tangential slowdown.
            float frictionLoss = 0.5f * car.Mass * (tangentialSpeed * tangentialSpeed -
                (tangentialSpeed - frictionDelta) * (tangentialSpeed - frictionDelta));
            car.SetVelocity(car.Velocity - normal * normalSpeedDrop - (tangentialSpeed > 0.0001f
                ? tangentialOld / tangentialSpeed * frictionDelta : Vector3.zero));
            float lift = car.AddRailLift(normal, normalSpeedDrop, kinetic, normalSpeed, crush, time);
            LastNormalImpulse = car.Mass * normalSpeedDrop;
            LastLiftEnergy = lift;
            // Absorbed energy is the crushing work plus the friction loss, minus what went into
            // lifting the car.
            LastAbsorbedEnergy = kinetic + frictionLoss - lift;
            // The offset sign travel * towards * side matches crush, so the dent grows into the
            // barrier; 0.72 of the absorbed energy is booked as bay work.
            if (travel > 0f) Deform(car.distance, side, outer, travel * towards * side,
                LastAbsorbedEnergy * 0.72f);
            car.SetRailScrape(tangentialSpeed, frictionLoss, dt);
            // Edge is read again because Deform just moved it, and only the overlap still left
            // after the dent is removed by moving the car.
            float nominalNow = side * Edge(car.distance, side, outer);
            float remaining = (car.lateral - nominalNow) * towards + radius / support;
            if (remaining > 0f)
            {
                car.position -= across * towards * remaining;
                car.RefreshProjection();
            }
            return true;
        }
    }

    /// <summary>
    /// Builds one editable mesh per group of 16 bay slots and moves its vertices to follow the
    /// bays' dents.
    /// </summary>
    public sealed class BreakableRailVisuals
    {
        /// <summary>
        /// original holds the baked vertices, current the dented copy, and dirty marks a chunk
        /// waiting for Flush.
        /// </summary>
        private sealed class Chunk
        {
            public Mesh mesh;
            public Vector3[] original;
            public Vector3[] current;
            public bool dirty;
        }

        private readonly BreakableBarriers world;
        /// <summary>
        /// Per bay slot: the owning chunk, the first vertex and vertex count in that chunk, and the
        /// track distance each vertex was built at. Slots of missing bays keep a null owner.
        /// </summary>
        private readonly Chunk[] owners;
        private readonly int[] starts, counts;
        private readonly float[][] distances;
        private readonly List<Chunk> chunks = new List<Chunk>();

        public BreakableRailVisuals(BreakableBarriers world, Transform root, Material material)
        {
            this.world = world;
            owners = new Chunk[world.bays.Length];
            starts = new int[owners.Length];
            counts = new int[owners.Length];
            distances = new float[owners.Length][];
            var lifetime = root.gameObject.AddComponent<GuardrailMeshLifetime>();
            // Groups go by slot index, so a group can span rows and contain missing bays; a group
            // with no vertices is skipped and gets no mesh.
            for (int first = 0; first < owners.Length; first += 16)
            {
                var batch = new MeshBatch();
                var chunk = new Chunk();
                chunks.Add(chunk);
                for (int b = first; b < Mathf.Min(first + 16, owners.Length); b++)
                {
                    RailBay bay = world.bays[b];
                    if (!bay.exists) continue;
                    starts[b] = batch.VertexCount;
                    owners[b] = chunk;
                    // samples receives one track distance per added vertex, in the same order, so
                    // UpdateBay can evaluate the dent per vertex.
                    var samples = new List<float>();
                    float start = bay.distance - world.step * 0.5f;
                    int sub = 8;
                    // Three horizontal beams at heights 0.35, 0.59 and 0.83, each built in eight
                    // pieces so the dent can bend them.
                    for (int plane = 0; plane < 3; plane++)
                    {
                        for (int p = 0; p < sub; p++)
                            Beam(batch, samples, bay, start + p * world.step / sub,
                                start + (p + 1) * world.step / sub, 0.35f + plane * 0.24f,
                                0.12f, 0.18f);
                    }
                    // Four thinner bars from 1.4 to 2.9 high, set back 0.30 along the normal, in
                    // four pieces each.
                    for (int p = 0; p < 4; p++)
                        for (int o = 0; o < 4; o++)
                            Beam(batch, samples, bay, start + o * world.step / 4f,
                                start + (o + 1) * world.step / 4f, 1.4f + p * 0.5f,
                                0.022f, 0.022f, 0.30f);
                    // Posts at the bay start and middle. Each post vertex moves with the dent at
                    // the post's distance, so a post shifts without bending.
                    foreach (float post in new float[] { start, start + world.step * 0.5f })
                    {
                        if (bay.outer && PitAccess.Opening(post)) continue;
                        int begin = batch.VertexCount;
                        batch.Box(world.Point(post, bay.side, bay.outer) + Vector3.up * 0.58f,
                            new Vector3(0.12f, 1.16f, 0.14f), bay.orientation);
                        for (int n = begin; n < batch.VertexCount; n++) samples.Add(post);
                    }
                    // A tall upright at the bay start. When the box is skipped the vertex count
                    // does not change, so the loop below adds no samples.
                    int upright = batch.VertexCount;
                    if (!bay.outer || !PitAccess.Opening(start))
                        batch.Box(world.Point(start, bay.side, bay.outer) + bay.normal * 0.30f +
                            Vector3.up * 1.80f, new Vector3(0.045f, 2.8f, 0.045f), bay.orientation);
                    for (int n = upright; n < batch.VertexCount; n++) samples.Add(start);
                    counts[b] = batch.VertexCount - starts[b];
                    distances[b] = samples.ToArray();
                }
                if (batch.VertexCount == 0) continue;
                // After baking, the vertex array is read back as the undented reference, and the
                // lifetime component takes the mesh so it can destroy it later.
                GameObject go = batch.Bake("Continuous deformable guardrail " + first,
                    material, root, false);
                go.isStatic = false;
                chunk.mesh = go.GetComponent<MeshFilter>().sharedMesh;
                chunk.mesh.MarkDynamic();
                chunk.original = chunk.mesh.vertices;
                chunk.current = (Vector3[])chunk.original.Clone();
                lifetime.meshes.Add(chunk.mesh);
            }
        }

        /// <summary>
        /// Adds one straight beam piece from s0 to s1 as four side quads, centered h above the
        /// dented wall line, with width along the normal and thickness vertical. For outer bays it
        /// is skipped over the pit access opening.
        /// </summary>
        private void Beam(MeshBatch batch, List<float> samples, RailBay bay, float s0,
            float s1, float h, float width, float thickness, float setback = 0f)
        {
            if (bay.outer && PitAccess.Opening((s0 + s1) * 0.5f)) return;
            Vector3 n0 = world.Normal(s0, bay.side), n1 = world.Normal(s1, bay.side);
            Vector3 c0 = world.Point(s0, bay.side, bay.outer) + Vector3.up * h +
                n0 * setback;
            Vector3 c1 = world.Point(s1, bay.side, bay.outer) + Vector3.up * h +
                n1 * setback;
            Vector3 half0 = n0 * width * 0.5f, half1 = n1 * width * 0.5f;
            Vector3 t = Vector3.up * thickness * 0.5f;
            batch.Quad(c0 - half0 - t, c1 - half1 - t, c1 - half1 + t, c0 - half0 + t);
            batch.Quad(c0 + half0 + t, c1 + half1 + t, c1 + half1 - t, c0 + half0 - t);
            batch.Quad(c0 - half0 + t, c1 - half1 + t, c1 + half1 + t, c0 + half0 + t);
            batch.Quad(c0 + half0 - t, c1 + half1 - t, c1 - half1 - t, c0 - half0 - t);
            // Four distances per quad, in the s0, s1, s1, s0 order of the corners passed above.
            for (int i = 0; i < 4; i++) samples.AddRange(new[] { s0, s1, s1, s0 });
        }

        /// <summary>
        /// Rewrites only this bay's vertex range from the original positions, so repeated calls
        /// never accumulate offsets.
        /// </summary>
        public void UpdateBay(int id)
        {
            Chunk chunk = owners[id];
            if (chunk == null || chunk.mesh == null) return;
            RailBay bay = world.bays[id];
            for (int j = 0; j < counts[id]; j++)
            {
                int i = starts[id] + j;
                float s = distances[id][j];
                float dent = world.Dent(s, bay.side, bay.outer);
                // Upper parts bend more: the boost rises from 0 at 0.8 above the wall line to 0.12
                // at 3.2. Example: a vertex 2.0 above gets (1.2 / 2.4) * 0.12 = 0.06 and moves
                // 1.06 times the dent.
                float heightBoost = Mathf.Clamp01((chunk.original[i].y -
                    world.Point(s, bay.side, bay.outer).y - 0.8f) / 2.4f) * 0.12f;
                chunk.current[i] = chunk.original[i] + world.Normal(s, bay.side) * dent *
                    (1f + heightBoost);
            }
            chunk.dirty = true;
        }

        /// <summary>
        /// Uploads each changed chunk and recomputes its normals and bounds, so lighting and
        /// culling follow the dent.
        /// </summary>
        public void Flush()
        {
            foreach (Chunk chunk in chunks)
            {
                if (!chunk.dirty) continue;
                chunk.mesh.vertices = chunk.current;
                chunk.mesh.RecalculateNormals();
                chunk.mesh.RecalculateBounds();
                chunk.dirty = false;
            }
        }

        /// <summary>
        /// Copies original back into current for every baked chunk, then uploads them all at once.
        /// </summary>
        public void Reset()
        {
            foreach (Chunk chunk in chunks)
            {
                if (chunk.mesh == null) continue;
                Array.Copy(chunk.original, chunk.current, chunk.original.Length);
                chunk.dirty = true;
            }
            Flush();
        }
    }

    /// <summary>
    /// Holds the baked guardrail meshes and destroys each one still alive when this component is
    /// destroyed.
    /// </summary>
    public sealed class GuardrailMeshLifetime : MonoBehaviour
    {
        public readonly List<Mesh> meshes = new List<Mesh>();
        private void OnDestroy()
        {
            foreach (Mesh mesh in meshes)
            {
                if (mesh != null) Destroy(mesh);
            }
        }
    }
}
