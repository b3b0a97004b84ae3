/*
 * Decides whether a player's ERS control is shown: Ready needs a racing game, an in-range index, a
 * running unlocked car and an enabled, available, inactive controller; TouchRect returns the
 * mobile ERS area only then, else an empty Rect.
 */
using UnityEngine;

namespace FentaTra {
	public static class ERSPresentation {
		public static bool Ready(RacingGame game, int player) {
			if (game == null || game.state != RaceState.Racing || player < 0 || player >= game.racePlayers || player >= game.cars.Count || player >= game.ers.Length || !game.ERSEnabled) return false;
			RaceCar car = game.cars[player];
			ERSController ers = game.ers[player];
			if (car == null || car.Done || car.pit.Locked || ers == null || !ers.Enabled || !ers.Available || ers.Active) return false;
			OnlineClient client = game.online;
			// Offline play passes here; online play needs no overlay and no spectating, and an
			// active session must also support ERS.
			return client == null || (!client.Overlay && !client.Spectating && (!client.Active || client.SupportsERS));
		}
		public static Rect TouchRect(RacingGame game, int player, float width, float height) {
			return Ready(game, player) ? MobileDrive.ERSRect(width, height) : new Rect();
		}
	}
}
