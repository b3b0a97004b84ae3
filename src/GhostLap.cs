/*
 * Stores ghost laps as timed poses. It also blends neighbouring poses and provides a render clock
 * that eases toward a target time.
 */
using System;
using UnityEngine;

namespace FentaTra {
public static class OnlineRenderClock {
    /// <summary>
    /// Gaps over .5 s snap straight to the target. Otherwise the clock runs up to 10% faster or
    /// slower and never passes target+.15. Example: current 10, target 10.2 runs at 1.1×.
    /// </summary>
    public static double Advance(double current, double target, float dt) {
        if (Math.Abs(target - current) > .5) return target;
        return Math.Min(target + .15, current + dt * (1 + Math.Max(-.1, Math.Min(.1, (target - current) * 2))));
    }
}
[Serializable] public struct GhostPose {
    public float t, yaw;
    public Vector3 position;
    public static GhostPose Mix(GhostPose a, GhostPose b, float t) {
        // Equal or reversed pose times give weight 0, which returns a's pose.
        float value = b.t > a.t ? Mathf.Clamp01((t - a.t) / (b.t - a.t)) : 0;
        return new GhostPose { t = t, position = Vector3.Lerp(a.position, b.position, value), yaw = Mathf.LerpAngle(a.yaw, b.yaw, value) };
    }
}
[Serializable] public sealed class GhostLap {
    public int version = 2, team;
    public string track, owner;
    public float duration;
    public double recordSeconds;
    public string liveryName, bodyColor, accentColor;
    public GhostPose[] poses;
}
}
