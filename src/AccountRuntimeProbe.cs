/*
 * Runs an end-to-end check of accounts and races during play. Start waits for the account service
 * to go idle, registers a fresh random account and saves a profile. It then drives a time-trial
 * lap and a competitive race, with Update keeping the player car on automatic, and checks the
 * saved records after each step. Finally it logs out, logs back in, restores the earlier session
 * token and quits. Each Check appends to a report file, and Update fails the run once 180 seconds
 * have passed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace FentaTra
{
    public sealed class AccountRuntimeProbe : MonoBehaviour
    {
        public static bool Active;
        public RacingGame game;
        private readonly List<string> report = new List<string>();
        private string directory;
        private float started;

        void Check(bool ok, string message)
        {
            // The report is rewritten after every check, so a failed run leaves all results up to
            // the failure on disk.
            report.Add((ok ? "PASS " : "FAIL ") + message);
            File.WriteAllLines(Path.Combine(directory, "account-runtime.txt"), report);
            // A failure requests exit code 1 and throws, which ends the Start coroutine at that
            // step.
            if (!ok) { Application.Quit(1); throw new Exception(message); }
        }

        [Serializable] class Credentials { public string id; public string password; }

        IEnumerator Start()
        {
            Active = true;
            started = Time.realtimeSinceStartup;
            directory = Path.Combine(Application.persistentDataPath, "account-acceptance");
            Directory.CreateDirectory(directory);
            var accounts = game.accounts;
            while (!accounts.Ready || accounts.Busy) yield return null;
            // The stored session token is kept so it can be restored at the end, unless the
            // current login is itself a qa_ account, in which case an empty token is restored.
            string oldToken = accounts.LoggedIn && accounts.User.id.StartsWith("qa_") ? "" : PlayerPrefs.GetString("SolteroSessionToken", "");
            // The id is qa_ plus 14 hex characters of a new GUID; the password is 32 hex
            // characters followed by '!'.
            var creds = new Credentials { id = "qa_" + Guid.NewGuid().ToString("N").Substring(0, 14), password = Guid.NewGuid().ToString("N") + "!" };
            // The credentials are written beside the report, so the account can be identified
            // after the run.
            File.WriteAllText(Path.Combine(directory, "test-account.json"), JsonUtility.ToJson(creds));

            // The final argument is true for this first sign-in of the new account and false for
            // the later relogin.
            accounts.Authenticate(creds.id, creds.password, true);
            while (accounts.Busy) yield return null;
            Check(accounts.LoggedIn, "Native registers against the real HTTPS API");
            accounts.SaveProfile("验证原名", 4);
            while (accounts.Busy) yield return null;
            Check(accounts.User.team == "验证原名" && accounts.User.skin == 4, "Custom Chinese team name and livery saved");
            accounts.Page = PortalPage.Settings;

            game.SetMode(RaceMode.TimeTrial);
            game.ChooseLaps(2);
            game.BeginRace();
            while (accounts.Busy) yield return null;
            Check(game.cars.Count == 1, "Native time trial creates exactly one car");
            while (game.Player.progress.laps < 1 && !game.Player.Done) yield return null;
            Check(game.Player.progress.laps == 1 && game.Player.progress.validLaps[0], "Vehicle completes a valid ordered checkpoint lap");
            game.ReturnToMenu();
            while (accounts.HasPending) yield return null;
            accounts.OpenProfile();
            while (accounts.Busy) yield return null;
            Check(accounts.Trials.Length == 1, "Valid lap survives abandoning the unfinished two-lap race");

            accounts.SaveProfile("验证新名", 6);
            while (accounts.Busy) yield return null;
            accounts.LoadBoards();
            while (accounts.Busy) yield return null;
            // The stored trial must keep the team name it was set with, not the renamed one.
            Check(accounts.Trials[0].team == "验证原名", "Historical team snapshot survives renaming");

            accounts.Page = PortalPage.Settings;
            game.SetMode(RaceMode.Competitive);
            game.ChooseLaps(1);
            game.BeginRace();
            while (accounts.Busy) yield return null;
            Check(game.cars.Count == 8, "Native competition creates exactly eight cars");
            while (!game.Player.Done) yield return null;
            Check(game.Player.progress.finished && !game.Player.retired, "Player normally completes competitive race");
            while (accounts.HasPending) yield return null;
            // Rank and time are read once pending uploads finish, to compare against the record
            // saved on the server.
            int expectedRank = game.Player.finalRank;
            double expectedTime = game.Player.finishSeconds;
            game.ReturnToMenu();
            accounts.FilterLaps = 1;
            accounts.OpenProfile();
            accounts.FilterLaps = 1;
            while (accounts.Busy) yield return null;
            accounts.LoadBoards();
            while (accounts.Busy) yield return null;
            Check(accounts.Races.Length == 1 && accounts.Races[0].rank == expectedRank && Math.Abs(accounts.Races[0].seconds - expectedTime) < 0.000001,
                "Competitive total time and final rank saved");

            accounts.Logout();
            while (accounts.Busy) yield return null;
            Check(!accounts.LoggedIn, "Logout invalidates native session");
            accounts.Authenticate(creds.id, creds.password, false);
            while (accounts.Busy) yield return null;
            Check(accounts.LoggedIn && accounts.User.team == "验证新名", "Relogin restores custom team");
            accounts.Logout();
            while (accounts.Busy) yield return null;
            // Puts back the earlier session token before quitting.
            PlayerPrefs.SetString("SolteroSessionToken", oldToken); PlayerPrefs.Save();
            report.Add("TEST_ACCOUNT=" + creds.id);
            File.WriteAllLines(Path.Combine(directory, "account-runtime.txt"), report);
            Debug.Log("ACCOUNT_RUNTIME_PASS " + directory);
            Application.Quit();
        }

        void Update()
        {
            if (game.cars.Count > 0) game.Player.automatic = true;
            // The timeout message includes the account service's message and save status, to show
            // where the run stalled.
            if (Time.realtimeSinceStartup - started > 180) Check(false, "Account runtime acceptance timed out: " + game.accounts.Message + " / " + game.accounts.SaveStatus);
        }
    }
}
