/*
 * Tests rule logic that runs without a frame loop: race setup normalisation, championship scoring,
 * lap and gate counting, track lookup, packet serialisation and compression, release version
 * comparison and lap time text. Each test builds the objects directly and checks the results. The
 * lap test activates a track in the static TrackCatalog, and the engine world is static too, so
 * the assembly attribute below makes every test class in the assembly run one test at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using FentaTra;
using UnityEngine;
using Xunit;

// The engine stand-in is one static world: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FentaTra.Tests
{
    /// <summary>The game's own rules that need no frame loop.</summary>
    public class RulesTests
    {
        [Fact]
        public void RaceSetupNormalizeFixesModesLapsTracksAndTeams()
        {
            // Twelve laps, championship on and an unknown track in time trial mode are expected to
            // become 5 laps, no championship and the soltero track, with a grid of only the
            // player's team.
            var trial = new RaceSetup { mode = RaceMode.TimeTrial, laps = 12, championship = true, trackId = "nowhere" };
            trial.Normalize();
            Assert.Equal((5, false, "soltero"), (trial.laps, trial.championship, trial.trackId));
            Assert.Equal(new[] { trial.teams[0] }, trial.GridTeams());
            // A seeded Random makes the grid draw repeatable; a time trial must still draw exactly
            // one slot.
            Assert.Single(trial.DrawGridSlots(new System.Random(1)));

            // A local duel with two players and zero laps is expected to become a single-player
            // competitive race of at least one lap.
            var race = new RaceSetup { laps = 0, players = 2, mode = RaceMode.LocalDuel };
            race.teams[0] = 9; race.teams[1] = 7;
            race.Normalize();
            Assert.Equal((RaceMode.Competitive, 1, 1), (race.mode, race.players, race.laps));
            // The out-of-range team 9 in slot 0 and team 7 in slot 1 are expected to come out as 7
            // and 0.
            Assert.Equal(7, race.teams[0]);
            Assert.Equal(0, race.teams[1]);
            // 51 laps is above the limit, so Normalize clamps it to MaxLaps.
            race.laps = 51; race.Normalize();
            Assert.Equal(RaceSetup.MaxLaps, race.laps);
            var grid = race.GridTeams();
            // The player's team leads the grid, and the sorted comparisons check that all eight
            // teams appear exactly once, whatever the order.
            Assert.Equal(7, grid[0]);
            Assert.Equal(new[] { 0, 1, 2, 3, 4, 5, 6, 7 }, Sorted(grid));
            Assert.Equal(new[] { 0, 1, 2, 3, 4, 5, 6, 7 }, Sorted(race.DrawGridSlots(new System.Random(3))));
            // Slot 1 is refused because only one player remains, and team 8 is refused as out of
            // range; a valid choice is written into teams.
            Assert.False(race.ChooseTeam(1, 2));
            Assert.False(race.ChooseTeam(0, 8));
            Assert.True(race.ChooseTeam(0, 2));
            Assert.Equal(2, race.teams[0]);
        }

        /// <summary>
        /// Sorts a clone so the array returned by the code under test is left as it was.
        /// </summary>
        static int[] Sorted(int[] values) { var copy = (int[])values.Clone(); Array.Sort(copy); return copy; }

        /// <summary>
        /// Builds a finished grid in the given team order. Car index i gets finish time 100 + i, so
        /// list order is finishing order.
        /// </summary>
        static List<RaceCar> Grid(Circuit track, params int[] order)
        {
            var cars = new List<RaceCar>();
            foreach (int team in order)
            {
                var car = new RaceCar(track, cars.Count, team);
                car.progress.finished = true; car.finishSeconds = 100 + cars.Count;
                cars.Add(car);
            }
            return cars;
        }

        [Fact]
        public void ChampionshipScoresFinishersAndBreaksTiesByPlaces()
        {
            // The track is only needed to build the cars.
            var track = new Circuit("soltero");
            var cup = new Championship();
            // Asking for 99 laps is expected to give 50. Advance is refused while the current
            // round has no recorded result.
            cup.Start(99, 0);
            Assert.Equal(("soltero", 50), (cup.CurrentTrack, cup.Laps));
            Assert.False(cup.Advance());

            var first = Grid(track, 0, 1, 2, 3, 4, 5, 6, 7);
            // Team 1 finishes second but is retired, so it scores nothing; team 0 wins for 25.
            first[1].retired = true;
            cup.Record(first);
            // A second Record in the same round is expected to leave the points unchanged: team 0
            // would otherwise gain the points for last place.
            cup.Record(Grid(track, 7, 6, 5, 4, 3, 2, 1, 0));
            Assert.Equal(0, cup.Teams[1].Points);
            Assert.Equal(25, cup.Teams[0].Points);
            // Once the round is recorded, Advance moves to the next track.
            Assert.True(cup.Advance());
            Assert.Equal("silverstone", cup.CurrentTrack);

            // Round two: team 2 reaches 25 points with a third and a fifth place, level with team
            // 0's single win, which ranks team 0 first.
            var second = Grid(track, 3, 4, 7, 1, 2, 5, 6, 0);
            // Team 0 retires in round two and stays on its 25.
            second[7].retired = true;
            cup.Record(second);
            var order = cup.Standings();
            Assert.Equal(new[] { 25, 25 }, new[] { cup.Teams[0].Points, cup.Teams[2].Points });
            Assert.True(order.IndexOf(cup.Teams[0]) < order.IndexOf(cup.Teams[2]));
            // Advance succeeds and moves to round three before the grid with team 0 twice is
            // refused, so the championship is in round three for the next lines.
            Assert.Throws<InvalidOperationException>(() => { cup.Advance(); cup.Record(Grid(track, 0, 0, 1, 2, 3, 4, 5, 6)); });
            // A two-car grid is refused as well.
            Assert.Throws<InvalidOperationException>(() => cup.Record(Grid(track, 0, 1)));
            // A valid round three finishes the championship, after which Advance returns false.
            cup.Record(Grid(track, 0, 1, 2, 3, 4, 5, 6, 7));
            Assert.True(cup.Complete);
            Assert.False(cup.Advance());
        }

        [Fact]
        public void LapProgressCountsGatesInOrderAndMarksCutsInvalid()
        {
            // Activate sets the global active track, and Circuit.Length reads from it.
            TrackCatalog.Activate("monaco");
            float length = Circuit.Length;
            var progress = new LapProgress();
            // The car starts 20 m before the line in a two-lap race.
            progress.Reset(length - 20, 2);
            float d = length - 20, t = 0;
            // Drive moves the car 10 m and the clock 0.1 s per step, wraps the distance onto the
            // lap with Mathf.Repeat, and reports whether any update finished the race.
            bool Drive(float to) { bool done = false; for (; d < to; d += 10) { t += .1f; done |= progress.Update(Mathf.Repeat(d, length), 0, t); } return done; }

            // Crossing the line starts the race.
            Drive(length + 15);
            Assert.True(progress.started);
            // An 80 m jump in a single update finishes nothing.
            Assert.False(progress.Update(Mathf.Repeat(d + 80, length), 0, t + .1f));
            // An update with a lateral offset beyond CheckpointHalfWidth does not pass the gate,
            // so nextGate stays at 1 and the checkpoint a third of the way round counts as missed.
            Assert.False(progress.Update(Mathf.Repeat(d + 5, length), LapProgress.CheckpointHalfWidth + 1, t + .2f));
            Assert.Equal(1, progress.nextGate);
            Assert.True(progress.MissedCheckpoint(length * .3f));
            // Driving through every gate in order completes lap one; the earlier jump and the wide
            // pass do not invalidate it.
            Drive(2 * length + 15);
            Assert.Equal(1, progress.laps);
            Assert.True(progress.validLaps[0]);
            // A teleport to the car's current place marks the lap in progress invalid.
            progress.Teleport(Mathf.Repeat(d, length));
            // Stopping 15 m short of the line does not finish; crossing it finishes lap two, which
            // counts as invalid, so AllValid is false.
            Assert.False(Drive(3 * length - 15));
            Assert.True(Drive(3 * length + 15));
            Assert.True(progress.finished);
            Assert.False(progress.validLaps[1]);
            Assert.False(progress.AllValid);
            // With the race finished, the distance is the full two laps, whatever position is
            // passed.
            Assert.Equal(2 * length, progress.RaceDistance(10));
        }

        [Fact]
        public void TrackCatalogFallsBackToTheFirstTrack()
        {
            // An unknown id falls back to soltero at index 0; known ids keep their own index.
            Assert.Equal("soltero", TrackCatalog.Get("atlantis").Id);
            Assert.Equal(0, TrackCatalog.IndexOf("atlantis"));
            Assert.Equal(4, TrackCatalog.IndexOf("spa"));
            Assert.Equal(TrackCatalog.Get("monza").Name, TrackCatalog.Label("monza"));
        }

        [Fact]
        public void OnlineWireWritesShortPacketsAndCompressionRoundTrips()
        {
            // A throttle of 3 with analog input comes back as 1, and down is read back as a full
            // brake of 1.
            var input = JsonUtility.FromJson<OnlinePacket>(OnlineWire.Serialize(new OnlinePacket { type = "input", race = "r1", seq = 7, throttle = 3, analogInput = true, down = true }));
            Assert.Equal(("input", "r1", 7, 1f, 1f), (input.type, input.race, input.seq, input.throttle, input.brake));
            // Non-ASCII chat text has to survive the round trip through JsonUtility.
            string chat = OnlineWire.Serialize(new OnlinePacket { type = "room_chat", text = "你好" });
            Assert.Equal("你好", JsonUtility.FromJson<OnlinePacket>(chat).text);

            byte[] data = Encoding.UTF8.GetBytes(chat);
            byte[] packed = OnlineCompression.Encode(data);
            Assert.Equal(data, OnlineCompression.Decode(packed, packed.Length));
            // 70000 zero bytes compress without trouble, but Decode refuses them with
            // InvalidDataException.
            byte[] huge = OnlineCompression.Encode(new byte[70000]);
            Assert.Throws<InvalidDataException>(() => OnlineCompression.Decode(huge, huge.Length));
        }

        [Theory]
        [InlineData("1.2.0", "1.1.9", true)]
        [InlineData("1.10", "1.9.9.9", true)]
        [InlineData("1.0", "1.0.0", false)]
        [InlineData("1.0.1", "1.0.2", false)]
        [InlineData("2.0.0-beta", "1.0.0", false)]
        [InlineData("+2.0", "1.0", false)]
        [InlineData("2", "1.0", false)]
        [InlineData("2.0.0.0.0", "1.0", false)]
        [InlineData("2.0", "x", false)]
        public void ReleaseVersionIsNewerOnlyForPlainHigherVersions(string latest, string installed, bool newer)
        {
            Assert.Equal(newer, ReleaseVersionClient.IsNewer(latest, installed));
        }

        /// <summary>
        /// A negative time shows the placeholder. Rounding to milliseconds carries into the minutes
        /// (59.9996 s gives 01:00.000), and minutes can grow past two digits.
        /// </summary>
        [Theory]
        [InlineData(-1, "--:--.---")]
        [InlineData(83.4567, "01:23.457")]
        [InlineData(59.9996, "01:00.000")]
        [InlineData(6000.5, "100:00.500")]
        public void TimeTextRoundsToMilliseconds(double seconds, string text)
        {
            Assert.Equal(text, RaceHUD.TimeText(seconds));
        }
    }
}
