// Stand-in for the Unity engine (not Unity's code): AudioSource and AudioClip hold state; a playing streamed clip is pulled each frame.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Plays a clip: advances its position each frame and pulls a streamed clip's reader; makes no sound.</summary>
    public class AudioSource : Behaviour
    {
        private static readonly List<AudioSource> Active = new List<AudioSource>();
        private bool _playing;
        private bool _paused;
        private int _position;
        private double _carry;

        static AudioSource() { EngineHost.EarlyFrame += Tick; }

        /// <summary>The clip to play.</summary>
        public AudioClip clip { get; set; }
        /// <summary>Volume 0..1.</summary>
        public float volume { get; set; } = 1f;
        /// <summary>Playback speed factor.</summary>
        public float pitch { get; set; } = 1f;
        /// <summary>Restart at the end of the clip.</summary>
        public bool loop { get; set; }
        /// <summary>Unity plays on scene load when set; held only.</summary>
        public bool playOnAwake { get; set; } = true;
        /// <summary>0 = 2D, 1 = 3D.</summary>
        public float spatialBlend { get; set; }
        /// <summary>Silences the source.</summary>
        public bool mute { get; set; }
        /// <summary>True while playing (not paused, stopped or disabled).</summary>
        public bool isPlaying => _playing && clip != null && isActiveAndEnabled;
        /// <summary>Playback position in seconds.</summary>
        public float time
        {
            get { return clip == null ? 0f : (float)_position / clip.frequency; }
            set { if (clip != null) _position = (int)(value * clip.frequency); }
        }

        /// <summary>Starts the clip from the beginning.</summary>
        public void Play()
        {
            if (clip == null)
                return;
            _position = 0;
            _carry = 0;
            _paused = false;
            _playing = true;
            clip.setPositionCallback?.Invoke(0);
            if (!Active.Contains(this))
                Active.Add(this);
        }

        /// <summary>Stops and rewinds.</summary>
        public void Stop()
        {
            _playing = false;
            _paused = false;
            _position = 0;
        }

        /// <summary>Pauses at the current position.</summary>
        public void Pause()
        {
            if (!_playing)
                return;
            _playing = false;
            _paused = true;
        }

        /// <summary>Resumes after Pause.</summary>
        public void UnPause()
        {
            if (!_paused)
                return;
            _paused = false;
            _playing = true;
            if (!Active.Contains(this))
                Active.Add(this);
        }

        private static void Tick()
        {
            float dt = Time.unscaledDeltaTime;
            for (int i = Active.Count - 1; i >= 0; i--)
            {
                AudioSource s = Active[i];
                if (s == null || !s._playing || s.clip == null)
                {
                    Active.RemoveAt(i);
                    continue;
                }
                if (s.isActiveAndEnabled)
                    s.Advance(dt);
            }
        }

        private void Advance(float dt)
        {
            AudioClip c = clip;
            double frames = c.frequency * dt * Math.Abs(pitch) + _carry;
            int n = (int)frames;
            _carry = frames - n;
            if (n <= 0)
                return;
            if (c.stream && c.readerCallback != null)
                c.readerCallback(new float[n * c.channels]);
            _position += n;
            if (_position < c.samples)
                return;
            if (loop)
            {
                _position %= c.samples;
                c.setPositionCallback?.Invoke(_position);
            }
            else
            {
                Stop();
            }
        }
    }

    /// <summary>Audio samples held in memory, or a stream filled by a reader callback.</summary>
    public sealed class AudioClip : Object
    {
        /// <summary>Fills data with the next samples of a procedural clip.</summary>
        public delegate void PCMReaderCallback(float[] data);
        /// <summary>Told the new read position of a procedural clip.</summary>
        public delegate void PCMSetPositionCallback(int position);

        internal float[] buffer;
        internal bool stream;
        internal PCMReaderCallback readerCallback;
        internal PCMSetPositionCallback setPositionCallback;

        private AudioClip() { }

        /// <summary>Length in sample frames.</summary>
        public int samples { get; private set; }
        /// <summary>Channel count.</summary>
        public int channels { get; private set; }
        /// <summary>Sample rate in Hz.</summary>
        public int frequency { get; private set; }
        /// <summary>Length in seconds.</summary>
        public float length => (float)samples / frequency;

        /// <summary>Creates a clip; a non-streamed clip with a reader is filled at once.</summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream,
            PCMReaderCallback pcmreadercallback = null, PCMSetPositionCallback pcmsetpositioncallback = null)
        {
            var clip = new AudioClip
            {
                name = name,
                samples = lengthSamples,
                channels = channels,
                frequency = frequency,
                stream = stream,
                readerCallback = pcmreadercallback,
                setPositionCallback = pcmsetpositioncallback,
                buffer = new float[lengthSamples * channels]
            };
            if (!stream && pcmreadercallback != null)
                pcmreadercallback(clip.buffer);
            return clip;
        }

        /// <summary>Copies samples from offsetSamples (frames) into data, wrapping at the end.</summary>
        public bool GetData(float[] data, int offsetSamples)
        {
            if (buffer.Length == 0)
                return false;
            for (int i = 0; i < data.Length; i++)
                data[i] = buffer[(offsetSamples * channels + i) % buffer.Length];
            return true;
        }

        /// <summary>Writes samples at offsetSamples (frames), wrapping at the end.</summary>
        public bool SetData(float[] data, int offsetSamples)
        {
            if (buffer.Length == 0)
                return false;
            for (int i = 0; i < data.Length; i++)
                buffer[(offsetSamples * channels + i) % buffer.Length] = data[i];
            return true;
        }
    }
}
