/*
 * Produces screenshots when launched with -review-ui and an output folder; otherwise removes
 * itself. Start disables the game loop, signs in as guest, checks release defaults and preview
 * textures, then captures setup pages at 1600x900 and at 2000x900 with mobile layout, with and
 * without an update notice. It then stages a race for ERS ready, peak and cooldown frames, writes
 * a notes file and quits.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;

namespace FentaTra {
	public sealed class MenuReviewProbe : MonoBehaviour {
		public RacingGame game;
		string output;
		IEnumerator Start() {
			string[] args = Environment.GetCommandLineArgs();
			int i = Array.IndexOf(args, "-review-ui");
			// Missing flag or missing folder argument: the component destroys itself and does
			// nothing.
			if (i < 0 || i + 1 >= args.Length) { Destroy(this); yield break; }
			output = Path.GetFullPath(args[i + 1]);
			Directory.CreateDirectory(output);
			yield return null;
			// This deliberately builds an ordinary 1600x900 playable menu without
			// submitting anything or altering local/cloud metadata. Captures are real
			// rendered frames in desktop and mobile landscape.
			game.enabled = false;
			game.tuning.enabled = false;
			game.accounts.Guest();
			game.accounts.Message = "";
			while (!SplashScreen.isFinished) yield return null;
			// Each throw aborts the coroutine: five laps, no split screen and six tracks are
			// required.
			if (game.setup.laps != 5 || RaceSetup.AllowsSplit || TrackCatalog.All.Length != 6) throw new Exception("Release menu defaults/track count mismatch");
			string[] expected = { "car-0", "car-1", "car-2", "car-3", "car-4", "car-5", "car-6", "car-7", "tyre-0", "tyre-1", "tyre-2", "track-soltero", "track-silverstone", "track-monaco", "track-monza", "track-spa", "track-interlagos" };
			foreach (string id in expected) if (Resources.Load<Texture2D>("MenuPreviews/" + id) == null) throw new Exception("Missing real preview " + id);
			RaceHUD hud = game.GetComponent<RaceHUD>();
			// Two frames are yielded after each resolution change before pages are shown.
			Screen.SetResolution(1600, 900, false);
			yield return null;
			yield return null;
			hud.ReviewSetupPage(0);
			yield return Capture("01-PC-赛站选择.png");
			hud.ReviewSetupPage(1);
			yield return Capture("02-PC-赛车与轮胎.png");
			MobileDrive.ReviewEnabled = true;
			Screen.SetResolution(2000, 900, false);
			yield return null;
			yield return null;
			hud.ReviewSetupPage(0);
			yield return Capture("03-安卓布局-赛站选择.png");
			hud.ReviewSetupPage(1);
			yield return Capture("04-安卓布局-赛车与轮胎.png");
			// A version above the build must flag an update; the current version below must not.
			if (!game.updates.ApplyResponse("{\"version\":\"9.9.9\"}") || !game.updates.HasUpdate) throw new Exception("Update footer test failed");
			hud.ReviewSetupPage(0);
			yield return Capture("11-update-Android-track.png");
			hud.ReviewSetupPage(1);
			yield return Capture("12-update-Android-car.png");
			MobileDrive.ReviewEnabled = false;
			Screen.SetResolution(1600, 900, false);
			yield return null;
			yield return null;
			hud.ReviewSetupPage(0);
			yield return Capture("13-update-PC-track.png");
			hud.ReviewSetupPage(1);
			yield return Capture("14-update-PC-car.png");
			game.updates.ApplyResponse("{\"version\":\"" + Application.version + "\"}");
			if (game.updates.HasUpdate) throw new Exception("Current version must not show update link");
			// Capture a deterministic live ERS state. The 61.111m/s start is 220km/h;
			// the peak speed below is integrated for 3.0s through the same drive
			// functions the race uses.
			game.BeginRace();
			game.weather.Reset();
			game.state = RaceState.Racing;
			foreach (RaceCar car in game.cars) {
				// Car 0 starts at 380, others at 420 + 28·id, so car 1 at 448; even ids sit at
				// +1.8 lateral, odd at -1.8.
				float reviewStart = 380 + (car.id == 0 ? 0 : 40 + car.id * 28);
				car.position = game.track.Point(reviewStart, car.id % 2 == 0 ? 1.8f : -1.8f);
				car.RefreshProjection();
				Vector3 direction = game.track.Direction(reviewStart);
				// atan2(x, z) turns the track direction into yaw: +z gives 0°, +x gives 90°.
				car.yaw = Mathf.Atan2(direction.x, direction.z) * Mathf.Rad2Deg;
				car.speed = 61.111115f;
				car.throttle = 1;
				car.SyncPresentation();
				car.Render(1);
			}
			game.raceTime = 0;
			// At raceTime 0 the controller is not ready; stepping to 60 makes it ready for the
			// next frame.
			game.ers[0].Configure("soltero", 312, 1);
			game.SetView(0, 0);
			yield return Capture("09-PC-ERS未就绪隐藏.png");
			game.raceTime = 60;
			game.ers[0].Step(60);
			game.SetView(0, 0);
			yield return Capture("05-PC-ERS就绪.png");
			game.ActivateERS(0);
			game.ers[0].Step(63);
			game.raceTime = 63;
			// The game component is disabled, so the multiplier is copied to the car by hand.
			game.Player.ersMultiplier = game.ers[0].Multiplier;
			// Integrate the actual start, power applied at 220km/h and then drag.
			float peakSpeed = 61.111115f;
			// A separate controller, so the live controller's state is left as captured.
			ERSController solteroPeak = new ERSController();
			solteroPeak.Configure("soltero", 312, 1);
			solteroPeak.Step(60);
			solteroPeak.Activate(60, 1);
			// 180 steps of 1/60 s integrate 3 s after activation at t = 60, applying physics then
			// ERS drive each step.
			for (int step = 1; step <= 180; step++) {
				solteroPeak.Step(60 + step / 60f);
				peakSpeed = VehiclePhysics.IntegrateSpeed(peakSpeed, 1, 0, 1 / 60f, false, 1.07f * solteroPeak.Multiplier, 1);
				peakSpeed = ERSDrive.Apply(peakSpeed, 1, 0, 1 / 60f, false, 1.07f, solteroPeak.Multiplier);
			}
			game.Player.speed = peakSpeed;
			game.SetView(0, 0);
			yield return Capture("06-PC-ERS动力峰值.png");
			MobileDrive.ReviewEnabled = true;
			Screen.SetResolution(2000, 900, false);
			yield return null;
			yield return null;
			game.SetView(0, 0);
			yield return Capture("07-安卓布局-ERS动力峰值.png");
			// Reconfigured and stepped to 60 with multiplier 1 to show the ready state again in
			// mobile layout.
			game.ers[0].Configure("soltero", 312, 1);
			game.ers[0].Step(60);
			game.Player.ersMultiplier = 1;
			game.Player.speed = 61.111115f;
			game.raceTime = 60;
			game.SetView(0, 0);
			yield return Capture("08-安卓布局-ERS就绪.png");
			game.ActivateERS(0);
			// Six seconds after activation, with the car multiplier held at 1.
			game.ers[0].Step(66);
			game.Player.ersMultiplier = 1;
			game.raceTime = 66;
			game.SetView(0, 0);
			yield return Capture("10-安卓布局-ERS冷却隐藏.png");
			MobileDrive.ReviewEnabled = false;
			File.WriteAllText(Path.Combine(output, "说明.txt"), "全部图片来自当前构建真实 Unity 渲染。安卓布局以 Windows 运行时模拟横屏安全区域，不等于安卓实机触控验收。ERS 画面固定在就绪/峰值状态供审阅，峰值车速使用当前实际物理函数从220km/h积分3秒。未连接正式账号服务或修改会员数据。\n");
			Debug.Log("MENU_REVIEW_PASS " + output);
			Application.Quit();
		}
		IEnumerator Capture(string file) {
			// While racing, each car's engine state is stepped 20 × 0.1 s, two simulated seconds
			// at its current speed, throttle and brake.
			if (game.state == RaceState.Racing) foreach (RaceCar car in game.cars) for (int i = 0; i < 20; i++) car.engineState.Step(car.speed, car.throttle, car.brake, 0.1f);
			// A real-time wait, then end of frame, so the grab reads a fully rendered frame.
			yield return new WaitForSecondsRealtime(0.65f);
			yield return new WaitForEndOfFrame();
			Texture2D shot = ScreenCapture.CaptureScreenshotAsTexture();
			File.WriteAllBytes(Path.Combine(output, file), shot.EncodeToPNG());
			// The captured texture is destroyed after encoding to free it.
			Destroy(shot);
			Debug.Log("REVIEW_CAPTURE " + file + " " + Screen.width + "x" + Screen.height);
		}
	}
}
