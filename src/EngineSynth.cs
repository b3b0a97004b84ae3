/*
 * EngineSynth makes one mono engine sample per call by mixing a resampled recording, a combustion
 * wavetable and filtered noise, then soft-clipping, low-passing and removing DC. EngineSound
 * copies car telemetry into volatile targets in Update, and the audio thread's OnAudioFilterRead
 * pulls samples from the synth with split-screen panning. Until Start has built the synth,
 * OnAudioFilterRead outputs nothing.
 */
using UnityEngine;
using System;

namespace FentaTra {
	public sealed class EngineSynth {
		/// <summary>
		/// combustion holds one cycle of a 16-harmonic waveform, built in the constructor and
		/// scaled so its peak is 1.
		/// </summary>
		readonly float[] core, combustion = new float[2048];
		readonly int rate;
		readonly float sourceRate;
		double coreCursor, firePhase, turboPhase;
		uint noise = 342713u;
		/// <summary>
		/// rpm starts at 4200, the rpm at which the recording plays at its own rate; cut starts at
		/// 1, meaning no shift cut.
		/// </summary>
		float rpm = 4200, load, gain, cut = 1, cabin, lowNoise, windLow, exhaustLow, outputLow, dcInput, dcOutput;
		public EngineSynth(float[] recording, int sampleRate, int recordingRate) {
			core = recording;
			rate = sampleRate;
			sourceRate = recordingRate;
			float peak = 0;
			for (int i = 0; i < combustion.Length; i++) {
				double p = (double)i / combustion.Length, v = 0;
				// Harmonic h has amplitude 1/h^1.18 and a small fixed phase offset of
				// 0.28·sin(0.8h).
				for (int h = 1; h <= 16; h++) v += Math.Cos(Math.PI * 2 * p * h + 0.28 * Math.Sin(h * 0.8)) / Math.Pow(h, 1.18);
				combustion[i] = (float)v;
				peak = Math.Max(peak, Math.Abs((float)v));
			}
			for (int i = 0; i < combustion.Length; i++) combustion[i] /= peak;
		}
		static float Lerp(float a, float b, float t) { return a + (b - a) * t; }
		/// <summary>
		/// 32-bit xorshift; the low 24 bits map to about [-1, 1], so 0 gives -1 and 16777215 gives
		/// 1.
		/// </summary>
		float White() {
			noise ^= noise << 13;
			noise ^= noise >> 17;
			noise ^= noise << 5;
			return (noise & 0x00ffffff) / 8388607.5f - 1;
		}
		public float Sample(float targetRpm, float targetLoad, float speed01, float targetGain, float targetCut, float targetCabin) {
			// One-pole smoothing with a time constant of about 14 ms; at 48000 Hz each sample
			// moves 1/672 of the way to the target.
			float smoothing = 1 / (rate * 0.014f);
			rpm = Lerp(rpm, targetRpm, smoothing);
			load = Lerp(load, targetLoad, smoothing);
			gain = Lerp(gain, targetGain, smoothing);
			cut = Lerp(cut, targetCut, smoothing);
			cabin = Lerp(cabin, targetCabin, smoothing);
			float harmonic = 0;
			if (core != null && core.Length > 1) {
				// The recording is read with linear interpolation, and index+1 wraps so the last
				// sample blends into the first.
				int index = (int)coreCursor;
				float f = (float)(coreCursor - index);
				harmonic = Lerp(core[index], core[(index + 1) % core.Length], f);
				// Step is sourceRate/rate scaled by rpm/4200: a 44100 Hz recording at 48000 Hz
				// output and 8400 rpm advances about 1.84 samples.
				coreCursor += sourceRate / rate * (rpm / 4200f);
				if (coreCursor >= core.Length) coreCursor -= core.Length;
			}
			// The wavetable repeats rpm/20 times a second, so 6000 rpm gives 300 Hz; the floor
			// keeps the phase in [0, 1).
			firePhase += rpm / 20.0 / rate;
			firePhase -= Math.Floor(firePhase);
			double cx = firePhase * combustion.Length;
			int cIndex = (int)cx;
			float fire = Lerp(combustion[cIndex], combustion[(cIndex + 1) % combustion.Length], (float)(cx - cIndex));
			float n = White();
			// Two low-passes of the same noise: windLow is slower, so n - windLow below is
			// high-passed noise used for wind.
			lowNoise += 0.15f * (n - lowNoise);
			windLow += 0.018f * (n - windLow);
			float source = harmonic * 0.83f + fire * (0.32f + 0.45f * load) + lowNoise * (0.1f + 0.22f * load) * (Math.Abs(fire) + 0.25f);
			// One-pole coefficient for a cutoff of 1700 + 0.18·rpm Hz; at 10000 rpm that is 3500
			// Hz.
			float exhaustCoeff = (float)(1 - Math.Exp(-2 * Math.PI * (1700 + rpm * 0.18) / rate));
			exhaustLow += exhaustCoeff * (source - exhaustLow);
			turboPhase += (1700 + rpm * 0.22) / rate;
			turboPhase -= Math.Floor(turboPhase);
			float whistle = (float)Math.Sin(turboPhase * Math.PI * 2) * 0.009f * load * speed01;
			float wind = (n - windLow) * speed01 * speed01 * 0.03f;
			// tanh soft-clips the filtered source before load and shift-cut scaling; whistle and
			// wind are added after clipping.
			float y = (float)Math.Tanh(exhaustLow * 1.65f) * (0.3f + 0.32f * load) * cut + whistle + wind;
			// The cutoff is 5200 Hz outside and falls to 2800 Hz when cabin reaches 1.
			float low = (float)(1 - Math.Exp(-2 * Math.PI * (5200 - cabin * 2400) / rate));
			outputLow += low * (y - outputLow);
			// DC blocker: y[n] = x[n] - x[n-1] + 0.995·y[n-1].
			float dc = outputLow - dcInput + 0.995f * dcOutput;
			dcInput = outputLow;
			dcOutput = dc;
			return dc * gain;
		}
	}

	public sealed class EngineSound : MonoBehaviour {
		public RacingGame game;
		public int playerIndex;
		/// <summary>
		/// Volatile because Update writes these on the main thread while OnAudioFilterRead reads
		/// them on the audio thread.
		/// </summary>
		volatile float targetRpm = 4200, targetLoad, targetSpeed, targetCut = 1, targetGain, targetCabin, targetPan;
		AudioSource source;
		EngineSynth synth;
		public static bool EngineAudible(RaceState state) {
			return state == RaceState.Racing || state == RaceState.Finishing;
		}
		void Start() {
			int rate = AudioSettings.outputSampleRate;
			AudioClip recording = Resources.Load<AudioClip>("EngineCore");
			// A multichannel clip's interleaved samples are passed on as one sequence.
			float[] samples = new float[recording.samples * recording.channels];
			recording.GetData(samples, 0);
			synth = new EngineSynth(samples, rate, recording.frequency);
			source = gameObject.AddComponent<AudioSource>();
			// A one-second mono clip looped only to keep the source playing; OnAudioFilterRead
			// assigns every output value.
			source.clip = AudioClip.Create("Dynamic six-cylinder engine", rate, 1, rate, false);
			source.loop = true;
			source.spatialBlend = 0;
			source.volume = 1;
			source.Play();
		}
		void Update() {
			if (game == null || game.cars.Count <= playerIndex) return;
			RaceCar car = game.cars[playerIndex];
			EngineTelemetry engine = car.engineState;
			targetRpm = engine.Rpm;
			targetLoad = engine.Load;
			targetSpeed = Mathf.Clamp01(Mathf.Abs(car.speed) / VehiclePhysics.MaxSpeed);
			targetCut = engine.ShiftCut;
			targetCabin = game.ViewMode(playerIndex) == 1 ? 1 : 0;
			targetPan = game.PlayerCount == 2 ? (playerIndex == 0 ? -0.7f : 0.7f) : 0;
			// Silent when retired, muted, outside the active player count or outside racing and
			// finishing; two players get lower gain and opposite pan.
			targetGain = car.retired || game.muted || playerIndex >= game.PlayerCount || !EngineAudible(game.state) ? 0 : game.PlayerCount == 2 ? 0.58f : 0.85f;
		}
		void OnAudioFilterRead(float[] data, int channels) {
			EngineSynth engine = synth;
			if (engine == null) return;
			// Targets are read once per buffer, so every sample in the buffer uses the same
			// values.
			float rpm = targetRpm, load = targetLoad, speed = targetSpeed, gain = targetGain, cut = targetCut, cabin = targetCabin, pan = targetPan;
			for (int i = 0; i < data.Length; i += channels) {
				float sample = engine.Sample(rpm, load, speed, gain, cut, cabin);
				// Pan attenuates one side only: pan -0.7 keeps channel 0 at 1 and scales the
				// others by 0.3; channels past the second use the right-side formula.
				for (int channel = 0; channel < channels; channel++)
					data[i + channel] = sample * (channels == 1 ? 1 : channel == 0 ? 1 - Math.Max(0, pan) : 1 + Math.Min(0, pan));
			}
		}
	}
}
