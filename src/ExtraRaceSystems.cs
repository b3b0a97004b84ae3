/*
 * Models rain over a race and builds the per-car list of on-screen notices.
 * WeatherSystem.Configure uses a random source to decide whether it rains, how hard, and over
 * which stretch of race progress. Step then follows progress forward, records when the rain window
 * was crossed, and derives wetness and a grip multiplier that are also published through static
 * properties. The online capture and apply pair moves that state between peers after range checks.
 * RaceNotices.Collect rebuilds a reused message list each call from car state, edge-triggered and
 * timed posts, and the account save status.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FentaTra
{
    public static class WeatherConfig
    {
        public static float AIRainExtraSeconds = 2f;

        /// <summary>
        /// Chance per race that it rains at all; LightChance is the share of rainy races that are
        /// light, since Heavy needs a draw at or above it.
        /// </summary>
        public static float Probability = 0.30f;
        public static float LightChance = 0.5f;
        /// <summary>
        /// Rain length as a fraction of race progress. DryingRatio turns rain seconds into drying
        /// seconds, and RainGrip is the grip multiplier at full wetness.
        /// </summary>
        public static float DurationMin = 0.2f;
        public static float DurationMax = 0.4f;
        public static float DryingRatio = 0.5f;
        public static float RainGrip = 0.90f;
    }

    public sealed class WeatherSystem
    {
        /// <summary>
        /// Static mirrors shared by all WeatherSystem objects; whichever instance last ran Step,
        /// ApplyOnline or Reset sets them.
        /// </summary>
        public static bool IsRaining { get; private set; }
        public static float GripMultiplier { get; private set; } = 1f;
        public bool HasRain { get; private set; }
        public bool Heavy { get; private set; }
        public bool Raining { get; private set; }
        public float Wetness { get; private set; }
        public float RainStartProgress { get; private set; }
        public float RainEndProgress { get; private set; }
        public float RainStartedAt { get; private set; } = -1f;
        public float RainEndedAt { get; private set; } = -1f;
        /// <summary>
        /// Measured from the interpolated start to the end, or to the latest step while the rain
        /// continues.
        /// </summary>
        public float ActualRainSeconds => RainStartedAt < 0f ? 0f :
            Mathf.Max(0f, (RainEndedAt >= 0f ? RainEndedAt : lastTime) - RainStartedAt);
        public float DryingSeconds { get; private set; }

        public string Status
        {
            get
            {
                if (!Raining)
                {
                    return Wetness > 0f ? "赛道正在变干" : "晴朗";
                }
                return Heavy ? "大雨" : "小雨";
            }
        }

        /// <summary>
        /// Estimated total race seconds, at least 30; only the single-argument Step uses it.
        /// </summary>
        private float legacyTotalSeconds;
        private float lastTime;
        private float lastProgress;
        private float rainGrip;
        private float dryingRatio;
        private float wettingRate;
        /// <summary>
        /// Wetness reached when the rain ended; drying falls from this value.
        /// </summary>
        private float wetnessAtEnd;

        public void Configure(int laps, float estimatedLapSeconds, System.Random random)
        {
            Reset();
            legacyTotalSeconds = Mathf.Max(30f, laps * estimatedLapSeconds);
            rainGrip = WeatherConfig.RainGrip;
            dryingRatio = WeatherConfig.DryingRatio;
            HasRain = random.NextDouble() < WeatherConfig.Probability;
            if (!HasRain) return;

            Heavy = random.NextDouble() >= WeatherConfig.LightChance;
            // Heavy rain reaches full wetness after about 2.9 s and light rain after about 5.6 s.
            wettingRate = Heavy ? 0.35f : 0.18f;
            var duration = Mathf.Lerp(WeatherConfig.DurationMin,
                WeatherConfig.DurationMax, (float)random.NextDouble());
            // Places the start so that the window ends by progress 1; a duration of 0.3 puts the
            // start somewhere in [0, 0.7).
            RainStartProgress = (float)random.NextDouble() * Mathf.Max(0f, 1f - duration);
            RainEndProgress = RainStartProgress + duration;
        }

        public void Step(float time)
        {
            // Estimates progress as elapsed time over the estimated race length.
            Step(time, legacyTotalSeconds > 0f ? time / legacyTotalSeconds : 0f,
                Mathf.Max(0f, time - lastTime));
        }

        public void Step(float time, float normalizedProgress, float dt)
        {
            // Rejects non-finite input, a negative dt or time going backward, and leaves all state
            // unchanged.
            if (!Finite(time) || !Finite(normalizedProgress) || !Finite(dt) ||
                dt < 0f || time < lastTime)
            {
                return;
            }
            // Progress never decreases, so a smaller reported value cannot move back across the
            // rain window.
            var progress = Mathf.Max(lastProgress, Mathf.Clamp01(normalizedProgress));
            if (!HasRain)
            {
                IsRaining = Raining = false;
                Wetness = 0f;
                GripMultiplier = 1f;
                lastTime = time;
                lastProgress = progress;
                return;
            }
            if (RainStartedAt < 0f && progress >= RainStartProgress)
            {
                RainStartedAt = CrossingTime(RainStartProgress, progress, time);
            }
            // Tested in the same call as the start, so a single large step can cross both ends and
            // still record both times.
            if (RainStartedAt >= 0f && RainEndedAt < 0f && progress >= RainEndProgress)
            {
                RainEndedAt = CrossingTime(RainEndProgress, progress, time);
                var rainSeconds = Mathf.Max(0f, RainEndedAt - RainStartedAt);
                // For example, 20 s of light rain with DryingRatio 0.5 gives 10 s of drying from
                // wetness min(1, 20 × 0.18) = 1.
                DryingSeconds = rainSeconds * dryingRatio;
                wetnessAtEnd = Mathf.Clamp01(rainSeconds * wettingRate);
            }
            Raining = RainStartedAt >= 0f && RainEndedAt < 0f;
            IsRaining = Raining;
            if (Raining)
            {
                Wetness = Mathf.Clamp01((time - RainStartedAt) * wettingRate);
            }
            else
            {
                // Wetness falls linearly to zero over DryingSeconds, so 5 s into a 10 s drying
                // from 0.8 leaves 0.4; before the rain starts it stays 0.
                Wetness = RainEndedAt >= 0f && DryingSeconds > 0f
                    ? wetnessAtEnd * (1f - Mathf.Clamp01((time - RainEndedAt) / DryingSeconds))
                    : 0f;
            }
            // With RainGrip 0.9, a wetness of 0.5 gives a grip of 0.95.
            GripMultiplier = Mathf.Lerp(1f, rainGrip, Wetness);
            lastTime = time;
            lastProgress = progress;
        }

        private float CrossingTime(float threshold, float progress, float time)
        {
            // Interpolates when the threshold was passed between the previous sample and this one:
            // progress 0.28 at 100 s and 0.32 at 110 s put 0.30 at 105 s. Without forward progress
            // the current time is used.
            return progress <= lastProgress ? time :
                Mathf.Lerp(lastTime, time, Mathf.InverseLerp(lastProgress, progress, threshold));
        }

        private static bool Finite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        public OnlineWeatherState CaptureOnline()
        {
            return new OnlineWeatherState
            {
                hasRain = HasRain,
                heavy = Heavy,
                startProgress = RainStartProgress,
                endProgress = RainEndProgress,
                startedAt = RainStartedAt,
                endedAt = RainEndedAt,
                clock = lastTime,
                progress = lastProgress,
                wetness = Wetness,
                dryingSeconds = DryingSeconds,
                rainGrip = rainGrip,
                dryingRatio = dryingRatio,
                wettingRate = wettingRate,
                wetnessAtEnd = wetnessAtEnd
            };
        }

        public bool ApplyOnline(OnlineWeatherState state)
        {
            if (state == null) return false;
            // Any non-finite field rejects the whole state before anything is copied.
            foreach (var value in new[] {
                state.startProgress, state.endProgress, state.startedAt, state.endedAt,
                state.clock, state.progress, state.wetness, state.dryingSeconds,
                state.rainGrip, state.dryingRatio, state.wettingRate, state.wetnessAtEnd
            })
            {
                if (!Finite(value)) return false;
            }
            // Requires progress values in [0, 1], timestamps of -1 or within [0, clock], and an
            // end only after a start; a false return leaves the current state untouched.
            if (state.startProgress < 0f || state.endProgress < state.startProgress ||
                state.endProgress > 1f || state.clock < 0f ||
                state.progress < 0f || state.progress > 1f ||
                state.wetness < 0f || state.wetness > 1f ||
                state.rainGrip < 0.1f || state.rainGrip > 1f ||
                state.dryingRatio < 0f || state.dryingRatio > 3f ||
                state.dryingSeconds < 0f || state.wettingRate < 0f ||
                state.wettingRate > 1f || state.wetnessAtEnd < 0f || state.wetnessAtEnd > 1f ||
                state.startedAt < -1f || state.startedAt > state.clock ||
                state.endedAt < -1f || state.endedAt > state.clock ||
                (state.endedAt >= 0f && (state.startedAt < 0f || state.endedAt < state.startedAt)))
            {
                return false;
            }

            HasRain = state.hasRain;
            Heavy = state.heavy;
            RainStartProgress = state.startProgress;
            RainEndProgress = state.endProgress;
            RainStartedAt = state.startedAt;
            RainEndedAt = state.endedAt;
            lastTime = state.clock;
            lastProgress = state.progress;
            Wetness = state.wetness;
            DryingSeconds = state.dryingSeconds;
            rainGrip = state.rainGrip;
            dryingRatio = state.dryingRatio;
            wettingRate = state.wettingRate;
            wetnessAtEnd = state.wetnessAtEnd;
            // Raining is rebuilt from the timestamps rather than sent; the estimated race length
            // is not part of the state and stays as it was.
            IsRaining = Raining = HasRain && RainStartedAt >= 0f && RainEndedAt < 0f;
            GripMultiplier = Mathf.Lerp(1f, rainGrip, Wetness);
            return true;
        }

        public void Reset()
        {
            // Also clears the static mirrors and the estimated length, so the single-argument Step
            // reports progress 0 until Configure runs again.
            IsRaining = Raining = HasRain = Heavy = false;
            RainStartProgress = RainEndProgress = DryingSeconds = 0f;
            RainStartedAt = RainEndedAt = -1f;
            lastTime = lastProgress = wetnessAtEnd = wettingRate = dryingRatio = 0f;
            rainGrip = GripMultiplier = 1f;
            Wetness = legacyTotalSeconds = 0f;
        }
    }

    public sealed class RaceNotices
    {
        private sealed class Item
        {
            public string key;
            public string text;
            public float until;
        }

        /// <summary>
        /// Timed messages posted by key, each expiring at an unscaled-time deadline.
        /// </summary>
        private readonly List<Item> temporary = new List<Item>();
        /// <summary>
        /// Keys whose condition held at the last Collect; Edge posts only when a key enters this
        /// set.
        /// </summary>
        private readonly HashSet<string> active = new HashSet<string>();
        /// <summary>
        /// Reused as the return value of Collect, so callers get the same list object each time and
        /// its contents change on the next call.
        /// </summary>
        private readonly List<string> collected = new List<string>(12);

        public void Clear()
        {
            temporary.Clear();
            active.Clear();
        }

        public void Post(string key, string text, float seconds = 4f)
        {
            // Posting an existing key replaces its text and restarts its timer.
            temporary.RemoveAll(x => x.key == key);
            // Time.unscaledTime ignores Time.timeScale, so notices still expire while game time is
            // slowed or stopped.
            temporary.Add(new Item { key = key, text = text, until = Time.unscaledTime + seconds });
        }

        private void Edge(string key, bool on, string text)
        {
            if (on)
            {
                // HashSet.Add returns false while the key is already active, so the notice posts
                // once per rise; a false condition removes the key and re-arms it.
                if (active.Add(key)) Post(key, text);
            }
            else active.Remove(key);
        }

        public List<string> Collect(RacingGame game, RaceCar car)
        {
            collected.Clear();
            // Retired and finished cars get one status line instead of driving warnings; timed
            // posts and the save status are still appended after it.
            if (car.retired)
            {
                collected.Add(car.lostWheels > 0 ? "撞击起火 · 已退赛，等待比赛结束" :
                    "已退赛 · 等待其他玩家完成比赛");
            }
            else if (car.progress.finished)
            {
                collected.Add("已完赛 · 正在结算比赛");
            }
            else
            {
                if (car.progress.MissedCheckpoint(car.distance))
                {
                    // Car 0 resets with R and any other car with T, unless mobile controls are on.
                    collected.Add((MobileDrive.Enabled ? "漏过检查点 · 点击复位，本圈不计最佳" :
                        "漏过检查点 · 按 " + (car.id == 0 ? "R" : "T") + " 复位，本圈不计最佳"));
                }
                if (car.progress.CurrentInvalid)
                {
                    collected.Add("本圈已无效 · 完成当前圈后重新计有效圈");
                }
                if (car.damage.Repairable)
                {
                    collected.Add(car.damage.Grade == DamageGrade.Light ? "轻度损伤" :
                        CrashRules.Label(car.damage.Grade) + " · 性能持续衰减，尽快进站维修");
                }
                if (car.tyres.Index < TyreConfig.WarningIndex) collected.Add("轮胎性能下降，建议进站换胎");
                var forward = Vector3.Dot(car.Forward, game.track.Direction(car.distance));
                // Warns when the car faces against the track direction, with a dot product below
                // -0.2, and its speed magnitude is above 3.
                if (forward < -0.2f && Mathf.Abs(car.speed) > 3f)
                {
                    collected.Add("逆向行驶 · 请沿赛道方向行驶");
                }
                if (PitLane.IsPaved(car.distance, car.lateral) && car.lateral > Circuit.HalfWidth)
                {
                    collected.Add("维修区 · 前往 " + RaceSetup.Teams[car.teamId] + " 配色停车位");
                }
                // Warns when speed exceeds the track's target speed at this distance by more than
                // 16 km/h, which is about 4.44 m/s.
                if (car.speed > game.track.TargetSpeed(car.distance) + 16f / 3.6f)
                {
                    collected.Add("前方转弯 · 请减速");
                }
                if (car.OffRoad)
                {
                    collected.Add("路外减速 · 极速 " +
                        (VehiclePhysics.OffRoadMultiplier * 100f).ToString("0.#") + "% · 抓地 " +
                        (VehiclePhysics.OffRoadGripMultiplier * 100f).ToString("0.#") + "%");
                }
                // Edge-triggered while the signed pit distance lies between -850 and
                // PitLane.Entry, so the notice posts once on entering that zone and then runs its
                // 4 s timer.
                Edge("pit-entry", PitLane.Signed(car.distance) > -850f &&
                    PitLane.Signed(car.distance) < PitLane.Entry, "前方维修区入口 → 靠右驶入");
            }
            // Walks backward so that RemoveAt does not skip items.
            for (var i = temporary.Count - 1; i >= 0; i--)
            {
                if (Time.unscaledTime >= temporary[i].until)
                {
                    temporary.RemoveAt(i);
                }
            }
            foreach (var item in temporary) collected.Add(item.text);
            // Shows the save status to car 0 only, and hides it when it is one of the two saved
            // messages.
            if (car.id == 0 && game.accounts != null &&
                !string.IsNullOrEmpty(game.accounts.SaveStatus) &&
                game.accounts.SaveStatus != "成绩已保存" &&
                game.accounts.SaveStatus != "成绩自动保存")
            {
                collected.Add(game.accounts.SaveStatus);
            }
            return collected;
        }
    }
}
