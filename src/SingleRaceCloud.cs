/*
 * Keeps per-account five-lap time-trial records in step with a remote list. A component created at
 * load polls in Update while the game is on the menu or finished screen and starts at most one
 * Sync coroutine at a time, spaced 15 s apart. Each sync pulls one track's rows and merges them
 * into SingleRaceScores. The sync state starts over when the logged-in user changes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace FentaTra
{
    [Serializable] public sealed class SingleRaceUpload { public string track; public ScoreRow[] rows; }

    // Background sync for 单圈时间赛 personal records. Never affects QM/career or race score.
    public sealed class SingleRaceCloud : MonoBehaviour
    {
        RacingGame game;
        bool busy;
        float next;
        int index;

        [RuntimeInitializeOnLoadMethod]
        static void Install()
        {
            // Runs at load without any scene setup, so the component exists in every session.
            new GameObject("Single race cloud records").AddComponent<SingleRaceCloud>();
        }

        void Update()
        {
            // The game reference is looked up lazily, and nothing else runs on the frame it is
            // first found.
            if (!game) { game = FindFirstObjectByType<RacingGame>(); return; }
            AccountClient a = game.accounts;
            if (ControlReview.Enabled || game.verificationMode || !a || !a.Member) return;
            // A user change restarts the track rotation and allows an immediate sync.
            if (owner != a.User.id)
            {
                owner = a.User.id;
                index = 0;
                next = 0;
            }
            if (game.state != RaceState.Menu && game.state != RaceState.Finished) return;
            if (!busy && Time.unscaledTime >= next) StartCoroutine(Sync());
        }

        IEnumerator Sync()
        {
            busy = true;
            AccountClient a = game.accounts;
            string id = a.User.id;
            string token = a.SessionToken;
            int slot = index++;
            // Even slots use the selected track; odd slots cycle the catalog. For example, slot 1
            // makes index 2 and reads entry 1, and slot 3 reads entry 2.
            string track = slot % 2 == 0 ? game.setup.trackId :
                TrackCatalog.All[(index / 2) % TrackCatalog.All.Length].Id;
            SingleRaceScores.ImportGhost(id, track);
            SingleRaceScores.Load(id, track, 5);
            ApiReply reply = null;
            yield return a.Request("/single-races?track=" + track, null, r => reply = r);
            // Reject stale replies after account switch/log-out.
            if (a.Member && a.User.id == id && a.SessionToken == token &&
                reply != null && reply.ok)
            {
                SingleRaceScores.Merge(id, track, reply.singles);
                // The visible list is refreshed only when the profile page is filtering on this
                // same track.
                if (a.Page == PortalPage.Profile && a.FilterTrack == track)
                    a.Trials = SingleRaceScores.Load(id, track, 5);
            }
            // The 15 s wait applies after failed or rejected replies as well.
            next = Time.unscaledTime + 15f;
            busy = false;
        }
        /// <summary>
        /// Starts empty, so the first member seen triggers a reset of the sync state.
        /// </summary>
        string owner = "";
    }
}
