/*
 * Keeps static collision geometry as yawed boxes on the ground plane and moves cars against it.
 * SolidBox reduces any rotated box to a footprint with ground-plane right and forward axes plus a
 * vertical half-height. Overlap measures static penetration on four axes, and Sweep finds the
 * earliest time of impact along a move. WorldSolids buckets boxes into a 32-unit grid, and Query
 * gathers the candidates near a move into the shared nearby list. Resolve sweeps the car to its
 * first contact, slides along that contact, and then pushes out of any remaining overlaps.
 * SweepPath answers the same question for a plain box without moving anything.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FentaTra
{
    // Separating-axis test for two convex yawed boxes on the ground plane.
    public struct SolidBox
    {
        public Vector3 center, right, forward;
        public float halfX, halfZ, halfY;

        public static SolidBox Make(Vector3 center, Vector3 size, Quaternion rotation)
        {
            // The box's three world axes are projected onto a yaw-only frame. A box pitched so its
            // forward is nearly vertical takes its heading from its up axis instead.
            Vector3 wr = rotation * Vector3.right, wu = rotation * Vector3.up, wf = rotation * Vector3.forward;
            Vector3 forward = new Vector3(wf.x, 0f, wf.z);
            if (forward.sqrMagnitude < 0.0001f) forward = new Vector3(wu.x, 0f, wu.z);
            forward.Normalize();
            Vector3 right = Vector3.Cross(Vector3.up, forward);
            size *= 0.5f;
            // The half extents are the box's extent along the flattened right, flattened forward
            // and world up axes. For the identity rotation with size (2,1,4), they come out as
            // halfX 1, halfZ 2 and halfY 0.5.
            return new SolidBox
            {
                center = center, right = right, forward = forward,
                halfX = Mathf.Abs(Vector3.Dot(right, wr)) * size.x + Mathf.Abs(Vector3.Dot(right, wu)) * size.y + Mathf.Abs(Vector3.Dot(right, wf)) * size.z,
                halfZ = Mathf.Abs(Vector3.Dot(forward, wr)) * size.x + Mathf.Abs(Vector3.Dot(forward, wu)) * size.y + Mathf.Abs(Vector3.Dot(forward, wf)) * size.z,
                halfY = Mathf.Abs(wr.y) * size.x + Mathf.Abs(wu.y) * size.y + Mathf.Abs(wf.y) * size.z
            };
        }

        /// <summary>
        /// Half-width of the footprint projected onto an axis, ignoring height, as used by the
        /// separating-axis tests.
        /// </summary>
        public float Radius(Vector3 axis) { return halfX * Mathf.Abs(Vector3.Dot(right, axis)) + halfZ * Mathf.Abs(Vector3.Dot(forward, axis)); }

        /// <summary>
        /// Builds the car's collision box from its current steer and crush. At zero steer the
        /// half-width is max(1.2, 1.18) + 0.02 = 1.22, and at 90 degrees it is 1.34. Front crush of
        /// 0.4 shortens the box to 5.12 and moves its centre 0.2 back, so the rear face stays where
        /// it was. The box sits 0.73 up, so its 1.46 height starts at the car position.
        /// </summary>
        public static SolidBox Car(RaceCar c, Vector3 position)
        {
            float steer = c.steer * VehiclePhysics.MaxSteer(c.speed) * Mathf.Deg2Rad;
            float width = Mathf.Max(1.2f, 0.95f + 0.23f * Mathf.Abs(Mathf.Cos(steer)) + 0.37f * Mathf.Abs(Mathf.Sin(steer))) + 0.02f;
            return Make(
                position + c.Forward * (0.085f + (c.crush.Rear - c.crush.Front) * 0.5f) +
                    Vector3.up * 0.73f,
                new Vector3(width * 2f, 1.46f, 5.52f - c.crush.Front - c.crush.Rear),
                Quaternion.Euler(0f, c.yaw, 0f));
        }

        /// <summary>
        /// Returns the smallest penetration over the four ground axes. The normal is signed along
        /// the centre offset and points from a towards b. The first separated axis, or a vertical
        /// gap, rejects the pair, and margin inflates both boxes on every axis.
        /// </summary>
        public static bool Overlap(SolidBox a, SolidBox b, out Vector3 normal, out float depth, float margin = 0f)
        {
            normal = Vector3.zero; depth = float.MaxValue;
            if (Mathf.Abs(a.center.y - b.center.y) >= a.halfY + b.halfY) return false;
            Vector3 delta = b.center - a.center;
            Vector3[] axes = { a.right, a.forward, b.right, b.forward };
            for (int i = 0; i < axes.Length; i++)
            {
                Vector3 axis = axes[i];
                float distance = Vector3.Dot(delta, axis);
                float overlap = a.Radius(axis) + b.Radius(axis) + margin - Mathf.Abs(distance);
                if (overlap <= 0f) return false;
                if (overlap < depth) { depth = overlap; normal = axis * (distance >= 0f ? 1f : -1f); }
            }
            return true;
        }

        // Conservative continuous SAT: a fast car cannot tunnel through a
        // thin fence between two positions.
        public static bool Sweep(SolidBox a, SolidBox b, Vector3 relativeMove, out float fraction, out Vector3 normal)
        {
            fraction = 0f; normal = Vector3.zero;
            if (Mathf.Abs(a.center.y - b.center.y) >= a.halfY + b.halfY) return false;
            float first = 0f, last = 1f;
            Vector3 delta = b.center - a.center;
            Vector3[] axes = { a.right, a.forward, b.right, b.forward };
            for (int i = 0; i < axes.Length; i++)
            {
                Vector3 axis = axes[i];
                float radius = a.Radius(axis) + b.Radius(axis) + 0.015f;
                float distance = Vector3.Dot(delta, axis), speed = Vector3.Dot(relativeMove, axis);
                // No motion along this axis means the gap there never changes, so a gap that
                // already exists rules out contact for the whole move.
                if (Mathf.Abs(speed) < 0.000001f) { if (Mathf.Abs(distance) > radius) return false; continue; }
                float enter = (distance - radius) / speed, leave = (distance + radius) / speed;
                if (enter > leave) { float t = enter; enter = leave; leave = t; }
                if (enter > first) { first = enter; normal = axis * (speed > 0f ? 1f : -1f); }
                last = Mathf.Min(last, leave);
                if (first > last) return false;
            }
            fraction = first;
            // If the boxes already overlap, no axis raises first above zero and the normal stays
            // zero, so the result is false and the caller must handle overlap separately.
            return first >= 0f && first <= 1f && last >= 0f && normal.sqrMagnitude > 0.5f;
        }
    }

    public sealed class WorldSolids
    {
        /// <summary>
        /// Parallel per-box lists are indexed by box id, which is the insertion order. The visited
        /// and nearby lists are scratch output of Query, reused by every public query.
        /// </summary>
        readonly List<SolidBox> boxes = new List<SolidBox>();
        readonly Dictionary<long, List<int>> cells = new Dictionary<long, List<int>>();
        readonly HashSet<int> visited = new HashSet<int>();
        readonly List<int> nearby = new List<int>();
        readonly List<string> names = new List<string>();
        readonly List<bool> roadSlabs = new List<bool>();
        readonly List<Plane> topPlanes = new List<Plane>();
        const float Cell = 32f;

        public int Count { get { return boxes.Count; } }
        public string LastContact { get; private set; }

        public void Clear()
        {
            boxes.Clear(); cells.Clear(); names.Clear(); roadSlabs.Clear(); topPlanes.Clear();
        }

        /// <summary>
        /// Packs x into the high 32 bits and the bit pattern of z into the low 32 bits, so Key(1,
        /// 2) is 0x100000002 and negative z does not collide with positive x.
        /// </summary>
        static long Key(int x, int z) { return ((long)x << 32) ^ (uint)z; }

        public void AddBox(Vector3 p, Vector3 size, Quaternion rotation)
        {
            AddBox(p, size, rotation, "obstacle");
        }

        public void AddBox(Vector3 p, Vector3 size, Quaternion rotation, string name)
        {
            // Boxes lower than 0.1 are never stored.
            if (size.y < 0.1f) return;
            SolidBox box = SolidBox.Make(p, size, rotation);
            int id = boxes.Count;
            boxes.Add(box);
            names.Add(name + " center=" + p + " size=" + size);
            // Wide, low concrete boxes are flagged as road slabs. Together with the plane through
            // their top face, this lets cars drive on them instead of colliding.
            roadSlabs.Add(name == "concrete" && size.x > 10f && size.y <= 1.25f);
            topPlanes.Add(new Plane(rotation * Vector3.up, p + rotation * Vector3.up * size.y * 0.5f));
            // The box is registered in every grid cell its ground footprint touches.
            float radiusX = box.Radius(Vector3.right), radiusZ = box.Radius(Vector3.forward);
            int minX = Mathf.FloorToInt((p.x - radiusX) / Cell), maxX = Mathf.FloorToInt((p.x + radiusX) / Cell);
            int minZ = Mathf.FloorToInt((p.z - radiusZ) / Cell), maxZ = Mathf.FloorToInt((p.z + radiusZ) / Cell);
            for (int x = minX; x <= maxX; x++) for (int z = minZ; z <= maxZ; z++)
            {
                long key = Key(x, z);
                List<int> ids;
                if (!cells.TryGetValue(key, out ids)) { ids = new List<int>(); cells[key] = ids; }
                ids.Add(id);
            }
        }

        void Query(Vector3 from, Vector3 to)
        {
            visited.Clear(); nearby.Clear();
            // The move's bounding rectangle is padded by 5 on each side. From x 30 to 40, the
            // cells span floor(25/32) = 0 to floor(45/32) = 1. Visited stops a box that spans
            // several cells from being listed twice.
            int minX = Mathf.FloorToInt((Mathf.Min(from.x, to.x) - 5f) / Cell), maxX = Mathf.FloorToInt((Mathf.Max(from.x, to.x) + 5f) / Cell);
            int minZ = Mathf.FloorToInt((Mathf.Min(from.z, to.z) - 5f) / Cell), maxZ = Mathf.FloorToInt((Mathf.Max(from.z, to.z) + 5f) / Cell);
            for (int x = minX; x <= maxX; x++) for (int z = minZ; z <= maxZ; z++)
            {
                List<int> ids;
                if (!cells.TryGetValue(Key(x, z), out ids)) continue;
                for (int i = 0; i < ids.Count; i++) if (visited.Add(ids[i])) nearby.Add(ids[i]);
            }
        }

        public bool Occupied(Vector3 p, Vector3 size)
        {
            // The query window of plus or minus size is wider than the box built from size, so
            // every box the test can overlap is gathered.
            Query(p - size, p + size);
            SolidBox full = SolidBox.Make(p, size, Quaternion.identity);
            Vector3 n; float d;
            for (int i = 0; i < nearby.Count; i++) if (SolidBox.Overlap(full, boxes[nearby[i]], out n, out d)) return true;
            return false;
        }

        // Test the whole move, not merely its destination: only geometry
        // near the path is queried, and the swept SAT finds the earliest
        // time of impact.
        public bool SweepPath(Vector3 from, Vector3 to, float halfWidth, float halfLength, out float fraction)
        {
            fraction = 1f;
            Query(from, to);
            Vector3 motion = to - from;
            // A move too short to orient the box reports no hit.
            if (motion.sqrMagnitude < 0.00001f) return false;
            SolidBox box = SolidBox.Make(from + Vector3.up * 0.73f,
                new Vector3(halfWidth * 2f, 1.46f, halfLength * 2f),
                Quaternion.LookRotation(motion));
            bool hit = false;
            for (int i = 0; i < nearby.Count; i++)
            {
                int id = nearby[i];
                float toi; Vector3 ignored;
                if (roadSlabs[id])
                {
                    Plane top = topPlanes[id];
                    // A road slab is skipped when the start point is on its top surface or less
                    // than 3 cm below it.
                    if (top.GetDistanceToPoint(from) >= -0.03f) continue;
                }
                // Already touching at the start blocks the whole move. Otherwise the earliest
                // sweep hit sets the allowed fraction.
                if (SolidBox.Overlap(box, boxes[id], out ignored, out toi))
                {
                    fraction = 0f;
                    return true;
                }
                if (SolidBox.Sweep(box, boxes[id], motion, out toi, out ignored) && toi < fraction)
                {
                    fraction = toi;
                    hit = true;
                }
            }
            return hit;
        }

        /// <summary>
        /// Adjusts car.position in place after the car moved from the given point. It returns true
        /// if the position changed, with contact set to the last normal used and LastContact to
        /// that box's description.
        /// </summary>
        public bool Resolve(RaceCar car, Vector3 from, out Vector3 contact)
        {
            contact = Vector3.zero;
            if (boxes.Count == 0) return false;
            Query(from, car.position);
            bool moved = false;
            Vector3 motion = car.position - from;
            float firstFraction = 1f;
            Vector3 firstNormal = Vector3.zero;
            SolidBox attempted = SolidBox.Car(car, from);
            for (int i = 0; i < nearby.Count; i++)
            {
                if (OnRoadSlab(nearby[i], car)) continue;
                float toi; Vector3 normal;
                if (SolidBox.Sweep(attempted, boxes[nearby[i]], motion, out toi, out normal) && toi < firstFraction)
                {
                    firstFraction = toi; firstNormal = normal; LastContact = names[nearby[i]];
                }
            }
            if (firstNormal.sqrMagnitude > 0f)
            {
                // Land just before the earliest contact, then remove only
                // the inward component: the rest of the travel continues
                // as a tangential slide.
                float land = Mathf.Max(0f, firstFraction - 0.001f);
                Vector3 slide = Vector3.ProjectOnPlane(motion * (1f - firstFraction), firstNormal);
                car.position = from + motion * land + slide;
                contact = firstNormal; moved = true;
            }
            // Up to eight passes push the car out of each overlap by its depth plus 0.02, against
            // the normal that points into the obstacle. Passes stop early once none moves the car.
            for (int pass = 0; pass < 8; pass++)
            {
                bool changed = false;
                for (int i = 0; i < nearby.Count; i++)
                {
                    if (OnRoadSlab(nearby[i], car)) continue;
                    Vector3 normal; float depth;
                    SolidBox present = SolidBox.Car(car, car.position);
                    if (SolidBox.Overlap(present, boxes[nearby[i]], out normal, out depth))
                    {
                        car.position -= normal * (depth + 0.02f);
                        contact = normal; moved = changed = true; LastContact = names[nearby[i]];
                    }
                }
                if (!changed) break;
            }
            return moved;
        }

        /// <summary>
        /// The car counts as on a slab when its position is on the slab's top plane or less than 3
        /// cm below it.
        /// </summary>
        bool OnRoadSlab(int id, RaceCar car)
        {
            return roadSlabs[id] && topPlanes[id].GetDistanceToPoint(car.position) >= -0.03f;
        }
    }
}
