/*
 * Holds the game's display name and swaps in custom team and track names. Apply changes nothing
 * unless Valid accepts every string, then writes the name, RaceSetup.Teams and Labels, and each
 * track's display name.
 */
namespace FentaTra {
	public static class GameIdentity {
		public const string DefaultName = "\u65b9\u7a0b\u5f0f\u5927\u5956\u8d5b";
		public static string Name { get; private set; } = DefaultName;
		public static readonly string[] OriginalTeams = { "McLaren", "Ferrari", "Red Bull", "Mercedes", "Aston Martin", "Alpine", "Williams", "Haas" };
		static readonly string[] originalLabels = {
			"\u8fc8\u51ef\u4f26 McLaren", "\u6cd5\u62c9\u5229 Ferrari", "\u7ea2\u725b Red Bull", "\u6885\u8d5b\u5fb7\u65af Mercedes",
			"\u963f\u65af\u987f\u9a6c\u4e01", "Alpine", "\u5a01\u5ec9\u59c6\u65af Williams", "\u54c8\u65af Haas"
		};

		/// <summary>
		/// Rejects null or blank text, text longer than max, and any control character or angle
		/// bracket.
		/// </summary>
		static bool Valid(string s, int max) {
			if (string.IsNullOrWhiteSpace(s) || s.Length > max) return false;
			foreach (char c in s) if (char.IsControl(c) || c == '<' || c == '>') return false;
			return true;
		}
		public static bool Valid(string name, string[] teams, string[] tracks) {
			// Requires exactly 8 teams and one track name per catalog entry; names may be 64
			// characters, teams and tracks 48.
			if (!Valid(name, 64) || teams == null || teams.Length != 8 || tracks == null || tracks.Length != TrackCatalog.All.Length) return false;
			foreach (string t in teams) if (!Valid(t, 48)) return false;
			foreach (string t in tracks) if (!Valid(t, 48)) return false;
			return true;
		}
		public static bool Apply(string name, string[] teams, string[] tracks) {
			if (!Valid(name, teams, tracks)) return false;
			Name = name;
			for (int i = 0; i < 8; i++) {
				RaceSetup.Teams[i] = teams[i];
				// A team name equal to the original at the same index keeps its stock label; any
				// other name becomes its own label.
				RaceSetup.Labels[i] = teams[i] == OriginalTeams[i] ? originalLabels[i] : teams[i];
			}
			for (int i = 0; i < TrackCatalog.All.Length; i++) TrackCatalog.All[i].DisplayName = tracks[i];
			return true;
		}
	}
}
