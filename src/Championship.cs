/*
 * Tracks an eight-team championship over three rounds. Start creates one standing per team. After
 * each race, Record converts the finishing order into points and per-place counts, and Advance
 * moves to the next round only once the current one is recorded. Standings sorts a copy of the
 * teams, and Round selects the track from the catalog.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FentaTra
{
    public sealed class ChampionshipTeam
    {
        public int TeamId, Points;
        public string Name;
        public double TotalTime;
        /// <summary>
        /// Positions[p] counts scoring finishes in place p + 1. RoundPoints and RoundRanks hold
        /// per-round results, with rank 0 for a non-scoring result.
        /// </summary>
        public readonly int[] Positions = new int[8];
        public readonly int[] RoundPoints = new int[3], RoundRanks = new int[3];
    }

    public sealed class Championship
    {
        /// <summary>
        /// Points for places 1 to 8, indexed by zero-based finishing position.
        /// </summary>
        public static readonly int[] Awards = { 25, 18, 15, 12, 10, 8, 6, 4 };
        public readonly List<ChampionshipTeam> Teams = new List<ChampionshipTeam>();
        public bool Active { get; private set; }
        public bool Recorded { get; private set; }
        public int Round { get; private set; }
        public int Laps { get; private set; }
        public string CurrentTrack => TrackCatalog.All[Mathf.Clamp(Round, 0, 2)].Id;
        public bool Complete => Active && Round == 2 && Recorded;

        public void Start(int laps, int playerTeam)
        {
            Clear();
            Active = true;
            Laps = Mathf.Clamp(laps, 1, RaceSetup.MaxLaps);
            for (int team = 0; team < 8; team++)
                Teams.Add(new ChampionshipTeam { TeamId = team, Name = RaceSetup.Teams[team] });
        }

        public void Clear()
        {
            Active = Recorded = false;
            Round = 0;
            Teams.Clear();
        }

        /// <summary>
        /// ordered must list all eight cars in finishing order with distinct team ids, and a second
        /// call in the same round does nothing. Only a finished, non-retired car with
        /// progress.AllValid scores; others get zero points and rank 0.
        /// </summary>
        public void Record(List<RaceCar> ordered)
        {
            if (!Active || Recorded) return;
            if (ordered.Count != 8) throw new InvalidOperationException("Championship requires eight teams");
            var seen = new HashSet<int>();
            for (int position = 0; position < ordered.Count; position++)
            {
                RaceCar car = ordered[position];
                if (!seen.Add(car.teamId)) throw new InvalidOperationException("Duplicate championship team");
                ChampionshipTeam row = Teams.Find(t => t.TeamId == car.teamId);
                // Names are taken from the race cars in the first round.
                if (Round == 0) row.Name = car.team;
                bool scores = car.progress.finished && !car.retired && car.progress.AllValid;
                int award = scores ? Awards[position] : 0;
                row.Points += award;
                row.RoundPoints[Round] = award;
                row.RoundRanks[Round] = scores ? position + 1 : 0;
                if (scores)
                {
                    row.Positions[position]++;
                    row.TotalTime += car.finishSeconds;
                }
            }
            Recorded = true;
        }

        /// <summary>
        /// Points ties go to more wins, then more second places and so on, then lower total time,
        /// then lower team id, so every pair has a decided order.
        /// </summary>
        public List<ChampionshipTeam> Standings()
        {
            var standings = new List<ChampionshipTeam>(Teams);
            standings.Sort((a, b) =>
            {
                int value = b.Points.CompareTo(a.Points);
                if (value != 0) return value;
                for (int place = 0; place < 8; place++)
                {
                    value = b.Positions[place].CompareTo(a.Positions[place]);
                    if (value != 0) return value;
                }
                value = a.TotalTime.CompareTo(b.TotalTime);
                return value != 0 ? value : a.TeamId.CompareTo(b.TeamId);
            });
            return standings;
        }

        /// <summary>
        /// Allows at most two advances, so Round stays within 0 to 2, and clears Recorded so the
        /// next race can be recorded.
        /// </summary>
        public bool Advance()
        {
            if (!Active || !Recorded || Round >= 2) return false;
            Round++;
            Recorded = false;
            return true;
        }
    }
}
