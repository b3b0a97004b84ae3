/*
 * Holds the choices made before a race and turns them into a legal setup and a grid order.
 * Normalize runs on every team change and before GridTeams. It forces a single player, a catalog
 * track id and a legal lap count, and keeps two different team indexes within the eight teams.
 */
namespace FentaTra
{
    public sealed class RaceSetup
    {
        public RaceMode mode = RaceMode.Competitive;
        public string trackId = "soltero";
        public int players = 1;
        public int laps = 5;
        public bool championship;
        public readonly TyreKind[] tyres = { TyreKind.Medium, TyreKind.Medium };
        public readonly int[] teams = { 0, 1 };

        public const int MaxLaps = 50;

        /// <summary>
        /// Teams, Labels, Colours and Accents each have eight entries, one per team index.
        /// </summary>
        public static readonly string[] Teams =
        {
            "McLaren", "Ferrari", "Red Bull", "Mercedes", "Aston Martin",
            "Alpine", "Williams", "Haas"
        };

        public static readonly string[] Labels =
        {
            "迈凯伦 McLaren", "法拉利 Ferrari", "红牛 Red Bull", "梅赛德斯 Mercedes",
            "阿斯顿马丁", "Alpine", "威廉姆斯 Williams", "哈斯 Haas"
        };

        public static readonly string[] Colours =
        {
            "#FF8000", "#C91525", "#17264B", "#B4BDC0",
            "#006F62", "#2274DD", "#0843BC", "#EEEEEE"
        };

        public static readonly string[] Accents =
        {
            "#49C1E3", "#FFDE18", "#E92733", "#18D8BB",
            "#CEEB30", "#F090C2", "#39CDEA", "#D12630"
        };

        public const int MaxHistoryLaps = 9999;

        public static bool AllowsSplit => false;

        public void Normalize()
        {
            // Split-screen duels fall back to Competitive because AllowsSplit is false.
            if (!AllowsSplit && mode == RaceMode.LocalDuel)
            {
                mode = RaceMode.Competitive;
            }
            trackId = TrackCatalog.Get(trackId).Id;
            if (mode != RaceMode.Competitive) championship = false;
            players = 1;
            // Time trials always run 5 laps; other modes are clamped to 1 through MaxLaps.
            laps = mode == RaceMode.TimeTrial ? 5 : UnityEngine.Mathf.Clamp(laps, 1, MaxLaps);
            teams[0] = UnityEngine.Mathf.Clamp(teams[0], 0, Teams.Length - 1);
            teams[1] = UnityEngine.Mathf.Clamp(teams[1], 0, Teams.Length - 1);
            // Keeps the two teams distinct; if both are 7, the second wraps to 0.
            if (teams[1] == teams[0])
            {
                teams[1] = (teams[0] + 1) % Teams.Length;
            }
        }

        public bool ChooseTeam(int player, int team)
        {
            // Accepts only player index 0 and a team inside the list.
            if (player < 0 || player > 0 || team < 0 || team >= Teams.Length)
            {
                return false;
            }
            if (players == 2 && teams[1 - player] == team) return false;
            teams[player] = team;
            Normalize();
            return true;
        }

        public int[] GridTeams()
        {
            Normalize();
            if (mode == RaceMode.TimeTrial) return new[] { teams[0] };
            var grid = new int[Teams.Length];
            grid[0] = teams[0];
            var next = 1;
            if (players == 2) grid[next++] = teams[1];
            // The chosen team leads and the rest follow in index order, so team 2 gives 2, 0, 1,
            // 3, 4, 5, 6, 7.
            for (var i = 0; i < Teams.Length; i++)
            {
                if (i != teams[0] && (players == 1 || i != teams[1])) grid[next++] = i;
            }
            return grid;
        }

        public int[] DrawGridSlots(System.Random random)
        {
            var slots = new int[Teams.Length];
            for (var i = 0; i < slots.Length; i++) slots[i] = i;
            // Fisher–Yates shuffle of slot numbers 0 to 7; a time trial keeps only the first.
            for (var i = slots.Length - 1; i > 0; i--)
            {
                var other = random.Next(i + 1);
                var held = slots[i];
                slots[i] = slots[other];
                slots[other] = held;
            }
            if (mode == RaceMode.TimeTrial) System.Array.Resize(ref slots, 1);
            return slots;
        }
    }
}
