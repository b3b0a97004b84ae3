/*
 * Energy curve for a steel guard rail: Work gives joules absorbed to reach a dent depth, and
 * Travel inverts it to find further dent from impact energy. RailBay holds a segment's placement
 * and dent state.
 */
using UnityEngine;

namespace FentaTra
{
    /// <summary>Common W-beam resistance curve.</summary>
    public static class RailMaterial
    {
        public const float MaxDent = 3f;
        public const float YieldForce = 95000f, Hardening = 50000f, Densification = 3000000f;

        public static float Work(float d)
        {
            d = Mathf.Clamp(d, 0f, MaxDent);
            float overDensity = Mathf.Max(0f, d - 1.5f);
            // The integral of a force rising linearly from YieldForce, plus a steep quadratic term
            // beyond 1.5 m. A 1 m dent absorbs 95000 + 25000 = 120000 J.
            return YieldForce * d + .5f * Hardening * d * d + Densification * overDensity * overDensity * overDensity / 3f;
        }
        public static float Travel(float dent, float joules)
        {
            float lo = dent, hi = MaxDent, base0 = Work(dent);
            // Bisection for the added depth whose extra work equals joules; 22 halvings narrow 3 m
            // to under 1 µm, and the result never exceeds MaxDent.
            for (int i = 0; i < 22; i++) { float mid = (lo + hi) * .5f; if (Work(mid) - base0 > joules) hi = mid; else lo = mid; }
            return Mathf.Max(0f, lo - dent);
        }
    }

    /// <summary>One length segment of solid steel. Indestructible.</summary>
    public sealed class RailBay
    {
        public bool exists = true;
        public float distance, edge, offset, work;
        public int side;
        public bool outer;
        public Vector3 center, normal;
        public Quaternion orientation;

        public bool broken { get { return false; } }
        public void Reset() { offset = work = 0f; }
    }
}
