/*
 * Supplies per-track AI lap-time tuning from JSON resources named "ai_time_" plus the track id.
 * Each lookup is cached, a missing asset included, until Clear is called. Pace and Performance
 * interpolate between table rows by the reciprocal of lap time, which is speed, not by time
 * itself. Minimum returns the fastest row's time, or a value derived from the track's PaceRatio
 * when no table exists.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FentaTra {
/// <summary>
/// The lookups read seconds[0] as the fastest time and search upward, so seconds must rise row by
/// row, with pace and performance holding one entry per row.
/// </summary>
[Serializable] public sealed class TimePaceTable {
    public float[] seconds, pace, performance;
    public float power, mechanicalGrip, aeroGrip;
}
public static class TimedAIPace {
    static readonly Dictionary<string, TimePaceTable> cache = new Dictionary<string, TimePaceTable>();
    public static void Clear(){ cache.Clear(); }
    public static TimePaceTable Table(string id){
        TimePaceTable table;
        if(!cache.TryGetValue(id, out table)){
            TextAsset asset = Resources.Load<TextAsset>("ai_time_" + id);
            table = asset == null ? null : JsonUtility.FromJson<TimePaceTable>(asset.text);
            // A null is cached too, so a missing asset is not looked up again until Clear.
            cache[id] = table;
        }
        return table;
    }
    public static float Minimum(string id){
        TimePaceTable table = Table(id);
        // Without a table the minimum is 95 s scaled by PaceRatio, e.g. monaco gives 95 × 0.8015 ≈
        // 76.1 s.
        return table != null ? table.seconds[0] : 95f * TrackCatalog.Get(id).PaceRatio;
    }
    public static float Performance(string id, float seconds){
        TimePaceTable table = Table(id);
        if(table == null || table.performance == null || table.performance.Length != table.seconds.Length) return 1f;
        if(seconds <= table.seconds[0]) return table.performance[0];
        for(int index = 1; index < table.seconds.Length; index++) if(seconds <= table.seconds[index]) {
            // Blending by 1/time: with rows at 80 s and 100 s, a 90 s lap gives 1/90 ≈ 0.01111
            // between 0.0125 and 0.01, a blend of about 0.556 instead of 0.5.
            float blend = Mathf.InverseLerp(1f / table.seconds[index - 1], 1f / table.seconds[index], 1f / seconds);
            return Mathf.Lerp(table.performance[index - 1], table.performance[index], blend);
        }
        // Slower than the table covers: the last row's performance holds, as the first row's does
        // at the fast end.
        return table.performance[table.performance.Length - 1];
    }
    public static float Pace(string id, float seconds){
        TimePaceTable table = Table(id);
        // Without a table pace is 90 s × PaceRatio over the lap time, clamped to 0.15–1; e.g.
        // ratio 1 at 120 s gives 0.75. Max(1, seconds) keeps a zero time from dividing by zero.
        if(table == null) return Mathf.Clamp(90f * TrackCatalog.Get(id).PaceRatio / Mathf.Max(1f, seconds), .15f, 1f);
        if(seconds <= table.seconds[0]) return table.pace[0];
        for(int index = 1; index < table.seconds.Length; index++) if(seconds <= table.seconds[index]) {
            float blend = Mathf.InverseLerp(1f / table.seconds[index - 1], 1f / table.seconds[index], 1f / seconds);
            return Mathf.Lerp(table.pace[index - 1], table.pace[index], blend);
        }
        int slow = table.pace.Length - 1;
        // Past the slowest row, pace scales with speed from that row: half the speed gives half
        // the pace, with a floor of 0.08.
        return Mathf.Max(.08f, table.pace[slow] * table.seconds[slow] / seconds);
    }
}
}
