// Stand-in for the game engine's sound (the engine cannot be had here): sources keep their play state and clock, nothing is heard.
using System;
using System.IO;

namespace UnityEngine
{
    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1f, pitch = 1f, spatialBlend;
        public bool loop, playOnAwake = true;
        [NonSerialized] private bool playing, paused;
        [NonSerialized] private float clock;

        public bool isPlaying => playing && !paused;

        public void Play()
        {
            if (clip == null) return;
            playing = true; paused = false; clock = 0f;
        }
        public void Stop() { playing = paused = false; clock = 0f; }
        public void Pause() => paused = playing;
        public void UnPause() => paused = false;

        private void OnEnable() { if (playOnAwake) Play(); }
        private void OnDisable() => Stop();

        // Sound runs on real time; a clip that is not looping stops at its end.
        private void Update()
        {
            if (!isPlaying || clip == null) return;
            clock += Time.unscaledDeltaTime * Mathf.Abs(pitch);
            if (clock < clip.length) return;
            if (loop && clip.length > 0f) clock %= clip.length; else Stop();
        }
    }

    public sealed class AudioClip : Object, IResourceFile
    {
        private int sampleFrames, rate = 44100;
        public float length => rate > 0 ? (float)sampleFrames / rate : 0f;

        /// <summary>
        /// The channels and stream arguments are ignored in this stub, unlike Unity, where the clip
        /// keeps its channel count.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, sampleFrames = lengthSamples, rate = frequency };

        // Reads a .wav file's header: rate and frame size from "fmt ", the sample count from "data".
        bool IResourceFile.LoadFile(string path)
        {
            if (!string.Equals(Path.GetExtension(path), ".wav", StringComparison.OrdinalIgnoreCase)) return false;
            byte[] b = File.ReadAllBytes(path);
            if (b.Length < 12 || BitConverter.ToUInt32(b, 0) != 0x46464952 || BitConverter.ToUInt32(b, 8) != 0x45564157) return false;
            int blockAlign = 0;
            for (int at = 12; at + 8 <= b.Length;)
            {
                string id = System.Text.Encoding.ASCII.GetString(b, at, 4);
                int size = BitConverter.ToInt32(b, at + 4);
                if (id == "fmt " && size >= 16 && at + 24 <= b.Length)
                {
                    rate = BitConverter.ToInt32(b, at + 12);
                    blockAlign = BitConverter.ToUInt16(b, at + 20);
                }
                else if (id == "data" && blockAlign > 0)
                {
                    sampleFrames = Math.Min(size, b.Length - at - 8) / blockAlign;
                    name = Path.GetFileNameWithoutExtension(path);
                    return true;
                }
                at += 8 + size + (size & 1);
            }
            return false;
        }
    }
}
