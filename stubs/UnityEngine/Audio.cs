// Stands in for the engine's audio: clips, sources, the listener and a mixer that runs in game time (no sound card).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        internal float[] pcm = new float[0]; // interleaved, samples * channels
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public int samples { get; private set; }
        AudioClip() { }

        public bool GetData(float[] data, int offsetSamples)
        {
            if (pcm.Length == 0) return false;
            // Reading past the end wraps around to the start, as the engine does.
            for (int i = 0, at = offsetSamples * channels; i < data.Length; i++) data[i] = pcm[(at + i) % pcm.Length];
            return true;
        }
        public bool LoadAudioData() { return true; }
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name, channels = channels, frequency = frequency, samples = lengthSamples, pcm = new float[lengthSamples * channels] };
        }

        /// <summary>A RIFF WAVE file: integer PCM of 8 (unsigned), 16, 24 or 32 bits, or 32-bit float.</summary>
        internal static AudioClip FromWav(byte[] wav)
        {
            if (wav.Length < 12 || Tag(wav, 0) != "RIFF" || Tag(wav, 8) != "WAVE") throw new FormatException("Not a WAV file");
            int format = 0, channels = 0, rate = 0, bits = 0;
            for (int at = 12; at + 8 <= wav.Length;)
            {
                string id = Tag(wav, at); int size = (int)Math.Min(BitConverter.ToUInt32(wav, at + 4), (uint)(wav.Length - at - 8)); at += 8;
                if (id == "fmt " && size >= 16)
                {
                    format = BitConverter.ToUInt16(wav, at); channels = BitConverter.ToUInt16(wav, at + 2);
                    rate = BitConverter.ToInt32(wav, at + 4); bits = BitConverter.ToUInt16(wav, at + 14);
                    if (format == 0xFFFE && size >= 26) format = BitConverter.ToUInt16(wav, at + 24); // extensible: the sub-format's first two bytes
                }
                else if (id == "data")
                {
                    if (channels == 0 || !(format == 1 && bits % 8 == 0 && bits >= 8 && bits <= 32 || format == 3 && bits == 32))
                        throw new FormatException("Unsupported WAV format " + format + ", " + bits + " bits, " + channels + " channels");
                    int width = bits / 8, n = size / width / channels * channels;
                    var pcm = new float[n];
                    for (int i = 0, p = at; i < n; i++, p += width)
                        pcm[i] = format == 3 ? BitConverter.ToSingle(wav, p)
                            : bits == 8 ? (wav[p] - 128) / 128f
                            : bits == 16 ? BitConverter.ToInt16(wav, p) / 32768f
                            : bits == 24 ? ((wav[p] | wav[p + 1] << 8 | wav[p + 2] << 16) << 8 >> 8) / 8388608f
                            : BitConverter.ToInt32(wav, p) / 2147483648f;
                    return new AudioClip { channels = channels, frequency = rate, samples = n / channels, pcm = pcm };
                }
                at += size + (size & 1);
            }
            throw new FormatException("WAV file without data");
        }
        static string Tag(byte[] b, int at) { return System.Text.Encoding.ASCII.GetString(b, at, 4); }
    }

    public sealed class AudioListener : Behaviour
    {
        internal static readonly List<AudioListener> all = new List<AudioListener>();
        internal override void OnCreated() { all.Add(this); }
        internal override void OnDestroyedInternal() { all.Remove(this); }
    }

    public sealed class AudioSettings
    {
        public static int outputSampleRate { get { return 48000; } }
    }

    public sealed class AudioSource : Behaviour
    {
        sealed class Shot { public AudioClip clip; public double position; public float scale; }
        float gain = 1, speed = 1, pan;
        bool playing, paused;
        double position; // in clip samples
        readonly List<Shot> shots = new List<Shot>();
        float[] output; // the last mixed block, stereo interleaved
        internal static readonly List<AudioSource> all = new List<AudioSource>();
        internal override void OnCreated() { all.Add(this); }
        internal override void OnDestroyedInternal() { all.Remove(this); }

        public AudioClip clip { get; set; }
        public bool loop { get; set; }
        public bool mute { get; set; }
        public bool playOnAwake { get; set; } = true;
        public int priority { get; set; } = 128;
        public float spatialBlend { get; set; }
        public float volume { get { return gain; } set { gain = Math.Clamp(value, 0f, 1f); } }
        public float pitch { get { return speed; } set { speed = Math.Clamp(value, -3f, 3f); } }
        public float panStereo { get { return pan; } set { pan = Math.Clamp(value, -1f, 1f); } }
        public bool isPlaying { get { return !paused && (playing || shots.Count > 0); } }

        public void Play() { playing = true; paused = false; position = 0; }
        public void Stop() { playing = paused = false; position = 0; shots.Clear(); }
        public void Pause() { paused = true; }
        public void UnPause() { paused = false; }
        public void PlayOneShot(AudioClip clip) { PlayOneShot(clip, 1f); }
        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null) { Debug.LogError("PlayOneShot was called with a null AudioClip."); return; }
            shots.Add(new Shot { clip = clip, scale = volumeScale });
        }
        /// <summary>The last samples.Length samples of one channel of the last mixed block; zeros before it.</summary>
        public void GetOutputData(float[] samples, int channel)
        {
            int frames = output == null ? 0 : output.Length / 2;
            for (int i = 0, f = frames - samples.Length; i < samples.Length; i++, f++)
                samples[i] = f < 0 || (uint)channel > 1 ? 0 : output[f * 2 + channel];
        }

        /// <summary>Mixes this frame's block into output, runs the object's filters and adds the result to mix; a silent block when not sounding.</summary>
        internal void Render(float[] mix)
        {
            if (output == null || output.Length != mix.Length) output = new float[mix.Length]; else Array.Clear(output);
            if (!isPlaying || !isActiveAndEnabled) return;
            float level = mute ? 0 : gain, left = level * (1 - Math.Max(0, pan)), right = level * (1 + Math.Min(0, pan));
            if (playing && clip != null) playing = Add(clip, ref position, loop, left, right);
            for (int i = shots.Count - 1; i >= 0; i--)
                if (!Add(shots[i].clip, ref shots[i].position, false, left * shots[i].scale, right * shots[i].scale)) shots.RemoveAt(i);
            AudioMixer.Filter(gameObject, output);
            for (int i = 0; i < mix.Length; i++) mix[i] += output[i];
        }
        /// <summary>Adds a clip from position at (resampled, pitch counted); false once a non-looping clip has ended.</summary>
        bool Add(AudioClip clip, ref double at, bool loop, float left, float right)
        {
            int n = clip.samples, ch = clip.channels; float[] pcm = clip.pcm;
            double step = (double)clip.frequency / AudioSettings.outputSampleRate * speed;
            for (int f = 0; f < output.Length; f += 2, at += step)
            {
                if (at >= n || at < 0)
                {
                    if (!loop || n == 0) return false;
                    at -= Math.Floor(at / n) * n; if (at >= n) at = 0;
                }
                int i = (int)at, j = i + 1 < n ? i + 1 : loop ? 0 : i; float t = (float)(at - i);
                float l = pcm[i * ch] + (pcm[j * ch] - pcm[i * ch]) * t;
                float r = ch > 1 ? pcm[i * ch + 1] + (pcm[j * ch + 1] - pcm[i * ch + 1]) * t : l;
                output[f] += l * left; output[f + 1] += r * right;
            }
            return loop || at >= 0 && at < n;
        }
    }

    /// <summary>The mixer: each frame, the samples due at the output rate from every sounding source, through the filters of the sources' and the listener's objects.</summary>
    internal static class AudioMixer
    {
        static double due; // output samples owed, fraction carried to the next frame
        static float[] heard;

        internal static void Mix(float deltaTime)
        {
            int rate = AudioSettings.outputSampleRate;
            due += deltaTime * (double)rate;
            int frames = (int)Math.Min(due, rate / 3); due -= Math.Floor(due);
            if (frames <= 0) return;
            if (heard == null || heard.Length != frames * 2) heard = new float[frames * 2]; else Array.Clear(heard);
            foreach (var source in AudioSource.all.ToArray()) if (source.gameObject.activeInHierarchy) source.Render(heard);
            foreach (var listener in AudioListener.all)
                if (listener.isActiveAndEnabled) { Filter(listener.gameObject, heard); break; }
        }
        internal static void Filter(GameObject go, float[] data)
        {
            var list = go.components;
            for (int i = 0; i < list.Count; i++) list[i].Invoke("OnAudioFilterRead", data, 2);
        }
        internal static void ResetState() { due = 0; heard = null; }
    }
}
