// Stand-in for the Unity engine (not Unity's code): one stand-in microphone that records a steady 440 Hz tone.
using System;

namespace UnityEngine
{
    /// <summary>A single stand-in device recording a 440 Hz sine into its clip as frames run.</summary>
    public static class Microphone
    {
        private const string DeviceName = "Stand-in Microphone";
        private const double ToneHz = 440.0;
        private const float Amplitude = 0.3f;
        private static AudioClip _clip;
        private static bool _loop;
        private static bool _recording;
        private static int _position;
        private static long _written;
        private static double _carry;

        static Microphone() { EngineHost.EarlyFrame += Tick; }

        /// <summary>The available device names.</summary>
        public static string[] devices => new[] { DeviceName };

        /// <summary>Starts recording into a new mono clip of lengthSec seconds.</summary>
        public static AudioClip Start(string deviceName, bool loop, int lengthSec, int frequency)
        {
            _clip = AudioClip.Create("Microphone", lengthSec * frequency, 1, frequency, false);
            _loop = loop;
            _position = 0;
            _written = 0;
            _carry = 0;
            _recording = true;
            return _clip;
        }

        /// <summary>Stops recording.</summary>
        public static void End(string deviceName) { _recording = false; }

        /// <summary>True while recording.</summary>
        public static bool IsRecording(string deviceName) { return _recording; }

        /// <summary>The write position in the clip, in samples (0 when not recording).</summary>
        public static int GetPosition(string deviceName) { return _recording ? _position : 0; }

        private static void Tick()
        {
            if (!_recording)
                return;
            double frames = _clip.frequency * Time.unscaledDeltaTime + _carry;
            int n = (int)frames;
            _carry = frames - n;
            float[] buffer = _clip.buffer;
            for (int i = 0; i < n; i++)
            {
                buffer[_position] = Amplitude * (float)Math.Sin(2.0 * Math.PI * ToneHz * _written++ / _clip.frequency);
                if (++_position < buffer.Length)
                    continue;
                _position = 0;
                if (!_loop)
                {
                    _recording = false;
                    return;
                }
            }
        }
    }
}
