/*
 * Stores each account's best time-trial totals per track and lap count as JSON in PlayerPrefs.
 * Save filters, removes near-duplicates, sorts and trims a board to its ten fastest rows. Merge
 * and ImportGhost feed remote rows and saved ghost laps through Save. Load and Label read the
 * board back.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FentaTra
{
    [Serializable] public sealed class SingleRaceHistory { public List<ScoreRow> rows = new List<ScoreRow>(); }

    // Isolated local/cloud time-trial board per logged-in account.
    public static class SingleRaceScores
    {
        /// <summary>
        /// Owner, track and lap count together make one board per account, track and lap count.
        /// </summary>
        static string Key(string owner, string track, int laps) =>
            "SingleRace.Total.v1." + owner + "." + track + "." + laps;

        public static ScoreRow[] Load(string owner, string track, int laps)
        {
            try
            {
                // A missing key falls back to an empty object, so the result is an empty list.
                List<ScoreRow> rows = JsonUtility.FromJson<SingleRaceHistory>(
                    PlayerPrefs.GetString(Key(owner, track, laps), "{}"))?.rows ?? new List<ScoreRow>();
                // Drops null, non-positive or non-finite times and rows whose lap count or track
                // do not match the key.
                rows.RemoveAll(r => r == null || r.seconds <= 0 || double.IsNaN(r.seconds) ||
                    double.IsInfinity(r.seconds) || r.laps != laps || r.track != track);
                rows.Sort((a, b) => a.seconds.CompareTo(b.seconds));
                return rows.ToArray();
            }
            catch { return new ScoreRow[0]; }
        }

        public static void Save(string owner, string track, int laps, double seconds, string team,
            string date = null)
        {
            // Times that are not positive and finite are ignored.
            if (seconds <= 0 || double.IsNaN(seconds) || double.IsInfinity(seconds)) return;
            List<ScoreRow> rows = new List<ScoreRow>(Load(owner, track, laps));
            // A time within 0.001 s of an existing row counts as a duplicate and is not saved.
            if (rows.Exists(x => Math.Abs(x.seconds - seconds) < .001)) return;
            rows.Add(new ScoreRow { seconds = seconds, laps = laps, track = track, team = team,
                date = date ?? DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ") });
            rows.Sort((a, b) => a.seconds.CompareTo(b.seconds));
            // Only the ten fastest rows are kept, in ascending time order.
            if (rows.Count > 10) rows.RemoveRange(10, rows.Count - 10);
            PlayerPrefs.SetString(Key(owner, track, laps), JsonUtility.ToJson(new SingleRaceHistory { rows = rows }));
            PlayerPrefs.Save();
        }

        public static void Merge(string owner, string track, ScoreRow[] rows)
        {
            if (rows == null) return;
            // Only five-lap rows for the requested track are merged.
            foreach (ScoreRow r in rows)
                if (r != null && r.track == track && r.laps == 5)
                    Save(owner, track, 5, r.seconds, r.team, r.date);
        }

        // Existing time-trials already saved personal bests. Import them per account/track.
        public static void ImportGhost(string owner, string track)
        {
            GhostLap lap = PersonalGhost.Load(PersonalGhost.Key(owner, track), owner, track);
            if (lap != null)
                Save(owner, track, 5, lap.duration,
                    RaceSetup.Teams[Mathf.Clamp(lap.team, 0, 7)]);
        }

        public static string Label(string owner, string track)
        {
            // The label is built from the fastest five-lap total.
            ScoreRow[] rows = Load(owner, track, 5);
            if (rows.Length == 0) return "五圈总成绩 · 暂无记录";
            double v = rows[0].seconds;
            // 83.4567 s gives minutes 1 and seconds 23.4567, formatted as "1:23.457".
            return "总成绩 " + ((int)(v / 60)) + ":" + (v % 60).ToString("00.000");
        }
    }
}
