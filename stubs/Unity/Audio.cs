// Stand-in for Unity's audio (UnityEngine, UnityEngine.Audio), scenes (UnityEngine.SceneManagement)
// and web requests (UnityEngine.Networking): an AudioSource remembers what it was told to play, a
// clip read from a file knows its length when it is a WAV; LoadScene drops what DontDestroyOnLoad
// did not keep, makes the scene active and raises sceneLoaded.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public enum AudioType { UNKNOWN = 0, MPEG = 13, OGGVORBIS = 14, WAV = 20 }
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }
    public enum AudioDataLoadState { Unloaded, Loading, Loaded, Failed }

    public sealed class AudioClip : Object
    {
        public float length { get; internal set; }
        public int frequency { get; internal set; } = 44100;
        public int channels { get; internal set; } = 2;
        public int samples => (int)(length * frequency);
        public AudioDataLoadState loadState { get; private set; } = AudioDataLoadState.Unloaded;
        public bool LoadAudioData() { loadState = AudioDataLoadState.Loaded; return true; }
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, length = (float)lengthSamples / Math.Max(1, frequency), channels = channels, frequency = frequency };
        /// <summary>
        /// Discards the samples and reports success, while Unity writes them into the clip.
        /// </summary>
        public bool SetData(float[] data, int offsetSamples) => true;
    }

    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool mute { get; set; }
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float dopplerLevel { get; set; } = 1f;
        public float spread { get; set; }
        public int priority { get; set; } = 128;
        public AudioRolloffMode rolloffMode { get; set; }
        public bool ignoreListenerPause { get; set; }
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }
        public float time { get; set; }
        public bool isPlaying { get; private set; }
        /// <summary>Stand-in's own record: every clip this source was told to play.</summary>
        public readonly List<AudioClip> Played = new List<AudioClip>();
        /// <summary>
        /// Nothing is heard, and isPlaying stays true until Stop or Pause, even after a clip that
        /// does not loop would have ended.
        /// </summary>
        public void Play() { isPlaying = clip != null; if (clip != null) Played.Add(clip); }
        /// <summary>
        /// The delay is ignored and the clip starts at once.
        /// </summary>
        public void PlayDelayed(float delay) => Play();
        public void Stop() => isPlaying = false;
        public void Pause() => isPlaying = false;
        public void UnPause() => isPlaying = clip != null;
        public void PlayOneShot(AudioClip c) => PlayOneShot(c, 1f);
        public void PlayOneShot(AudioClip c, float volumeScale) { if (c != null) Played.Add(c); }
        /// <summary>
        /// Both overloads do nothing and are not recorded in Played, while Unity plays the clip
        /// from a temporary object.
        /// </summary>
        public static void PlayClipAtPoint(AudioClip c, Vector3 position) { }
        public static void PlayClipAtPoint(AudioClip c, Vector3 position, float volume) { }
    }

    public sealed class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
        public static bool pause { get; set; }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixer : Object { }
    public class AudioMixerGroup : Object { public AudioMixer audioMixer; }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene : IEquatable<Scene>
    {
        private static readonly Dictionary<string, int> handles = new Dictionary<string, int>();
        private readonly string sceneName;
        internal Scene(string name) { sceneName = name; }
        public string name => sceneName ?? "";
        public bool IsValid() => sceneName != null;
        public bool isLoaded => sceneName != null;
        public int buildIndex => Array.IndexOf(SceneManager.BuildOrder, sceneName);
        public int handle
        {
            get
            {
                if (sceneName == null) return 0;
                if (!handles.TryGetValue(sceneName, out int h)) handles[sceneName] = h = handles.Count + 1;
                return h;
            }
        }
        public GameObject[] GetRootGameObjects()
        {
            string n = sceneName;
            return Engine.AllObjects().Where(g => g.transform.parent == null && g.sceneName == n).ToArray();
        }
        public bool Equals(Scene o) => o.sceneName == sceneName;
        public override bool Equals(object o) => o is Scene s && Equals(s);
        public override int GetHashCode() => name.GetHashCode();
        public static bool operator ==(Scene a, Scene b) => a.Equals(b);
        public static bool operator !=(Scene a, Scene b) => !a.Equals(b);
    }

    public static class SceneManager
    {
        internal static string[] BuildOrder = { "Title", "Airport", "Level_0", "Level_1" };
        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;
        public static event Action<Scene, Scene> activeSceneChanged;

        /// <summary>Stand-in's own hook: builds a scene's content before sceneLoaded is raised.</summary>
        public static Action<string> Builder;

        public static Scene GetActiveScene() => new Scene(Engine.ActiveScene);
        /// <summary>
        /// Always 1, even after an additive load.
        /// </summary>
        public static int sceneCount => 1;

        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);
        public static void LoadScene(int index) => LoadScene(BuildOrder[index], LoadSceneMode.Single);
        /// <summary>
        /// The scene is built and sceneLoaded is raised before this returns, while Unity finishes a
        /// LoadScene call in the next frame.
        /// </summary>
        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            var old = GetActiveScene();
            if (mode == LoadSceneMode.Single)
            {
                Engine.UnloadScene();
                sceneUnloaded?.Invoke(old);
                Engine.ActiveScene = sceneName;
            }
            Engine.Building = sceneName;
            try { Builder?.Invoke(sceneName); }
            finally { Engine.Building = null; }
            Time.levelLoaded = Time.time;
            var scene = new Scene(sceneName);
            if (mode == LoadSceneMode.Single) activeSceneChanged?.Invoke(old, scene);
            sceneLoaded?.Invoke(scene, mode);
        }

        public static AsyncOperation LoadSceneAsync(string sceneName)
        {
            // Loads at once and returns an operation that is already done, so allowSceneActivation
            // has no effect.
            LoadScene(sceneName);
            return new AsyncOperation();
        }
    }
}

namespace UnityEngine
{
    public class AsyncOperation : YieldInstruction
    {
        public bool isDone => true;
        public float progress => 1f;
        public bool allowSceneActivation { get; set; } = true;
    }
}

namespace UnityEngine.Networking
{
    public class DownloadHandler : IDisposable
    {
        internal byte[] bytes;
        public byte[] data => bytes;
        public string text => bytes == null ? "" : System.Text.Encoding.UTF8.GetString(bytes);
        public void Dispose() { }
    }

    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        internal AudioClip clip;
        public static AudioClip GetContent(UnityWebRequest www) => (www.downloadHandler as DownloadHandlerAudioClip)?.clip;
    }

    /// <summary>Reads file:// addresses from disk; the machine has no other network to ask.</summary>
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }
        public string url { get; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public DownloadHandler downloadHandler { get; set; } = new DownloadHandler();
        public bool isDone => result != Result.InProgress;
        internal AudioType audioType = AudioType.UNKNOWN;
        public UnityWebRequest(string url) { this.url = url; }
        public static UnityWebRequest Get(string url) => new UnityWebRequest(url);

        /// <summary>
        /// Reads the file before returning, so the request is done at once. Any address that is not
        /// a file fails with ConnectionError.
        /// </summary>
        public AsyncOperation SendWebRequest()
        {
            try
            {
                var uri = new Uri(url);
                if (!uri.IsFile) throw new IOException("no network here");
                var bytes = File.ReadAllBytes(uri.LocalPath);
                downloadHandler.bytes = bytes;
                if (downloadHandler is DownloadHandlerAudioClip a)
                    a.clip = new AudioClip { name = Path.GetFileNameWithoutExtension(uri.LocalPath), length = WavLength(bytes) };
                result = Result.Success;
            }
            catch (Exception e) { result = Result.ConnectionError; error = e.Message; }
            return new AsyncOperation();
        }

        // A PCM WAV's length from its header; other formats report 0.
        private static float WavLength(byte[] b)
        {
            if (b.Length < 44 || b[0] != 'R' || b[8] != 'W') return 0f;
            int byteRate = BitConverter.ToInt32(b, 28);
            for (int i = 12; i + 8 <= b.Length;)
            {
                int size = BitConverter.ToInt32(b, i + 4);
                if (b[i] == 'd' && b[i + 1] == 'a' && b[i + 2] == 't' && b[i + 3] == 'a') return byteRate > 0 ? (float)size / byteRate : 0f;
                i += 8 + size;
            }
            return 0f;
        }

        public void Dispose() { }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) =>
            new UnityWebRequest(uri) { audioType = audioType, downloadHandler = new DownloadHandlerAudioClip() };
    }
}
