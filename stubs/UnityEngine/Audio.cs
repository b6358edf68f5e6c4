// Stand-in for the Unity engine (UnityEngine, UnityEngine.Networking): audio clips, sources, the
// listener and its low-pass filter, and the web request that loads a clip from a file URI. Nothing is
// heard: every sound played is kept in AudioSource.Played and printed as one line. A clip's length
// is read from its .ogg file with NVorbis. Not Unity's code.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine
{
    /// <summary>
    /// Nothing is heard: each play call only adds to Played and prints a line, and a clip request
    /// reads the file's length at once.
    /// </summary>
    public enum AudioType { OGGVORBIS }
    public enum AudioRolloffMode { Logarithmic, Linear }

    public class AudioClip : Object
    {
        public float length { get; internal set; }
    }

    /// <summary>One sound the game played: clip, where, how loud, at what pitch.</summary>
    public sealed class PlayedSound
    {
        public float Time; public AudioClip Clip; public Vector3 Position; public float Volume, Pitch;
    }

    public class AudioSource : Behaviour
    {
        public static readonly List<PlayedSound> Played = new List<PlayedSound>();
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }
        public bool loop { get; set; }

        public void Play() { if (clip != null) Record(clip, transform.position, volume, pitch); }
        public void PlayOneShot(AudioClip c, float volumeScale = 1f) { if (c != null) Record(c, transform.position, volume * volumeScale, pitch); }
        public static void PlayClipAtPoint(AudioClip c, Vector3 position, float volume = 1f) { if (c != null) Record(c, position, volume, 1f); }

        static void Record(AudioClip c, Vector3 at, float volume, float pitch)
        {
            Played.Add(new PlayedSound { Time = UnityEngine.Time.time, Clip = c, Position = at, Volume = volume, Pitch = pitch });
            Engine.Print("Sound", string.Format(CultureInfo.InvariantCulture, "'{0}' at {1}, volume {2:F2}, pitch {3:F2}", c.name, at, volume, pitch));
        }
    }

    public class AudioListener : Behaviour { }
    public class AudioLowPassFilter : Behaviour { public float cutoffFrequency { get; set; } = 5000f; }
}

namespace UnityEngine.Networking
{
    public sealed class UnityWebRequestAsyncOperation : AsyncOperation { }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, DataProcessingError }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        internal AudioClip clip;
        readonly string _url;
        internal UnityWebRequest(string url) { _url = url; }

        /// <summary>
        /// Unlike Unity's background request, this one finishes before it returns; an IOException
        /// counts as a connection error, any other failure as a data processing error.
        /// </summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            try
            {
                string path = new Uri(_url).LocalPath;
                using var reader = new NVorbis.VorbisReader(path);
                clip = new AudioClip { name = System.IO.Path.GetFileNameWithoutExtension(path), length = (float)reader.TotalTime.TotalSeconds };
                result = Result.Success;
            }
            catch (Exception e) { result = e is System.IO.IOException ? Result.ConnectionError : Result.DataProcessingError; error = e.Message; }
            return new UnityWebRequestAsyncOperation { isDone = true };
        }
        public void Dispose() { }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new UnityWebRequest(uri);
    }

    public static class DownloadHandlerAudioClip
    {
        public static AudioClip GetContent(UnityWebRequest www) => www.clip;
    }
}
