/*
 * Syncs a member's personal ghost laps with the server. Update resets the schedule when the user
 * or selected track changes, and while racing or finished starts Sync, one at a time, at most
 * every 15 unscaled seconds. Sync downloads the cloud ghost, keeps the faster of cloud and local,
 * uploads the local ghost when it is faster, and drops results if the session changed meanwhile.
 */
using System;
using System.Collections;
using UnityEngine;

namespace FentaTra {
	[Serializable]
	public sealed class GhostUpload { public string track; public GhostLap ghost; }

	public sealed class GhostCloud : MonoBehaviour {
		public RacingGame game;
		public string Status = "";
		bool busy;
		float next;
		string identity = "";
		string selected = "";
		int trackIndex;
		/// <summary>
		/// Zeroing next and trackIndex makes the next eligible Update sync the selected track at
		/// once.
		/// </summary>
		public void RecordReady() { next = 0; trackIndex = 0; Status = "\u5e7d\u7075\u5df2\u5b58\u672c\u673a\uff0c\u7b49\u5f85\u4e0a\u4f20"; }
		void Update() {
			AccountClient accounts = game.accounts;
			// Never enrol, save or overwrite a personal ghost while a review or
			// verification mode is active.
			if (ControlReview.Enabled || game.verificationMode || accounts == null || !accounts.Member) return;
			if (identity != accounts.User.id || selected != game.setup.trackId) {
				identity = accounts.User.id;
				selected = game.setup.trackId;
				next = 0;
				trackIndex = 0;
			}
			if (game.state != RaceState.Racing && game.state != RaceState.Finished) return;
			if (!busy && Time.unscaledTime >= next) StartCoroutine(Sync());
		}
		IEnumerator Sync() {
			busy = true;
			// next is set at the start, so the 15 s interval counts from when a sync begins.
			next = Time.unscaledTime + 15;
			AccountClient accounts = game.accounts;
			string owner = accounts.User.id;
			string token = accounts.SessionToken;
			// Even calls sync the selected track; odd calls walk the catalog: old index 1 gives
			// All[1], 3 gives All[2], wrapping to All[0].
			string track = trackIndex++ % 2 == 0 ? game.setup.trackId : TrackCatalog.All[(trackIndex / 2) % TrackCatalog.All.Length].Id;
			string key = PersonalGhost.Key(owner, track);
			ApiReply reply = null;
			yield return accounts.Request("/ghost5?track=" + track, null, r => reply = r);
			// Owner and token were captured before the request; a changed user or session discards
			// the reply.
			if (!Current(accounts, owner, token)) { busy = false; yield break; }
			if (reply == null || !reply.ok) Status = "\u5e7d\u7075\u4e91\u540c\u6b65\u5931\u8d25\uff1a" + (reply?.error ?? "\u8fde\u63a5\u5931\u8d25") + "\uff1b\u5c06\u91cd\u8bd5";
			if (reply != null && reply.ok) {
				GhostLap local = PersonalGhost.Load(key, owner, track);
				GhostLap cloud = reply.ghost;
				// The cloud ghost replaces the local one only when valid and faster, or when no
				// local ghost exists.
				if (PersonalGhost.Valid(cloud, owner, track) && (local == null || cloud.duration < local.duration)) { PersonalGhost.Save(key, cloud); local = cloud; }
				// Uploads when the local ghost is faster or the server returned none.
				if (local != null && (cloud == null || local.duration < cloud.duration)) {
					yield return accounts.Request("/best-run", JsonUtility.ToJson(new GhostUpload { track = track, ghost = local }), r => reply = r);
					if (reply == null || !reply.ok) Status = "\u5e7d\u7075\u4e0a\u4f20\u5931\u8d25\uff1a" + (reply?.error ?? "\u8fde\u63a5\u5931\u8d25") + "\uff1b\u5c06\u91cd\u8bd5";
					if (Current(accounts, owner, token) && reply != null && reply.ok && PersonalGhost.Valid(reply.ghost, owner, track)) {
						Status = "\u6700\u4f73\u603b\u6210\u7ee9\u4e0e\u5e7d\u7075\u5df2\u4e00\u5e76\u540c\u6b65 · " + TrackCatalog.Label(track);
						// Compares with what is stored now, so a slower reply never replaces a
						// faster stored ghost.
						GhostLap saved = PersonalGhost.Load(key, owner, track);
						if (saved == null || reply.ghost.duration < saved.duration) PersonalGhost.Save(key, reply.ghost);
					}
				}
			}
			busy = false;
		}
		bool Current(AccountClient accounts, string owner, string token) { return accounts.Member && accounts.User.id == owner && accounts.SessionToken == token; }
	}
}
