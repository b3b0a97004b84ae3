/*
 * Runtime self-test for collision and damage-warning audio. Start waits for accounts, starts a
 * guest time trial, forces the racing state, then feeds impacts of rising strength and
 * pause/resume pairs to the player car, calling CrashSound.Refresh and checking its counters.
 * Check appends PASS or FAIL to a report file; the first failure quits with code 1 and stops the
 * coroutine. Passing every check ends with leaving the race and quitting.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace FentaTra {
	public sealed class FeedbackRuntimeProbe : MonoBehaviour {
		public RacingGame game;
		readonly List<String> report = new List<String>();
		string path;
		void Check(bool ok, string text) {
			report.Add((ok ? "PASS " : "FAIL ") + text);
			// The whole report is rewritten on each check, so the file shows every step reached so
			// far.
			File.WriteAllLines(path, report);
			if (!ok) {
				Application.Quit(1);
				// The throw ends the coroutine, so no later steps run after a failure.
				throw new Exception(text);
			}
		}
		IEnumerator Start() {
			path = Path.Combine(Application.persistentDataPath, "feedback-runtime.txt");
			game.muted = true;
			Application.runInBackground = true;
			while (!game.accounts.Ready) yield return null;
			game.accounts.Guest();
			game.SetMode(RaceMode.TimeTrial);
			game.BeginRace();
			// The countdown is skipped by setting Racing and zero countdown directly.
			game.state = RaceState.Racing;
			game.countdown = 0;
			RaceCar car = game.Player;
			car.automatic = false;
			CrashSound sound = game.crashSound;
			yield return null;
			// Two impacts before any Refresh: both must count as triggers while only one impact
			// channel is playing.
			car.ReceiveImpact(3.3333335f, car.Forward, game.raceTime);
			car.ReceiveImpact(11.111112f, car.Forward, game.raceTime);
			sound.Refresh();
			Check(sound.NonDamagingImpacts == 2 && sound.TriggerCount == 2 && sound.PlayingImpacts == 1 && car.damage.Grade == DamageGrade.None && car.damage.Hits == 0, "Every non-damaging collision plays, including two separate impacts in one render frame");
			int countAfterImpact = sound.NonDamagingImpacts;
			sound.Refresh();
			Check(sound.NonDamagingImpacts == countAfterImpact, "Consumed collision events are not replayed each frame");
			// Pause is called in pairs; the checks treat the first call as pausing and the second
			// as resuming.
			game.Pause();
			car.ReceiveImpact(5.555556f, car.Forward, game.raceTime);
			sound.Refresh();
			Check(sound.NonDamagingImpacts == countAfterImpact, "Pending impact does not play during pause");
			game.Pause();
			sound.Refresh();
			Check(sound.NonDamagingImpacts == countAfterImpact + 1, "Pending impact plays exactly once on resume");
			car.ReceiveImpact(48.61111f, car.Forward, game.raceTime);
			// Waits in scaled time so each impact reaches its playing state before Refresh.
			yield return new WaitForSeconds(0.06f);
			sound.Refresh();
			Check(sound.LightImpacts == 1 && sound.PlayingImpacts == 1 && sound.PlayingFires == 0, "Light collision plays its transient without fire");
			car.ReceiveImpact(58.333336f, car.Forward, game.raceTime);
			yield return new WaitForSeconds(0.06f);
			sound.Refresh();
			Check(sound.MediumImpacts == 1 && sound.PlayingImpacts == 1 && sound.AlarmCount == 1 && sound.PlayingAlarms == 1, "Medium collision starts its distinct impact and warning audio");
			int alarmCountBefore = sound.AlarmCount;
			game.Pause();
			sound.Refresh();
			float pausedTime = game.raceTime;
			yield return new WaitForSeconds(0.2f);
			sound.Refresh();
			Check(sound.PlayingAlarms == 0 && game.raceTime == pausedTime && sound.AlarmCount == alarmCountBefore, "Pause suspends warning audio and cadence");
			game.Pause();
			sound.Refresh();
			Check(sound.AlarmCount == alarmCountBefore, "Resume does not double-trigger warning");
			// 4.1 s covers exactly one four-second alarm repeat.
			yield return new WaitForSeconds(4.1f);
			sound.Refresh();
			Check(sound.AlarmCount == alarmCountBefore + 1, "One repeat alarm after four simulation seconds");
			car.damage.Repair();
			// bodyDamage may be null, so Reset is only called when present.
			car.bodyDamage?.Reset();
			sound.Refresh();
			Check(sound.PlayingAlarms == 0 && !DamageWarning.Flash(car.damage, game.raceTime), "Repair immediately clears flash and alarm playback");
			// Strong enough to retire the car; fire and wheel-debris channels are expected.
			car.ReceiveImpact(65.27778f, car.Forward, game.raceTime);
			yield return new WaitForSeconds(0.06f);
			sound.Refresh();
			Check(car.retired && sound.PlayingFires == 1 && sound.PlayingDebris == 1, "Severe damage preserves fire and detached-wheel audio");
			game.ReturnToMenu();
			sound.Refresh();
			Check(sound.PlayingFires == 0 && sound.PlayingImpacts == 0 && sound.PlayingAlarms == 0, "Leaving race clears all collision and warning channels");
			Debug.Log("FEEDBACK_RUNTIME_PASS " + path);
			Application.Quit();
		}
	}
}
