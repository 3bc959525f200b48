// Stand-in for the Unity engine (as Il2CppInterop exposes it to BepInEx plug-ins): only what the plug-in calls.
// It renders no sound: audio sources keep what they play (clip, start on the dsp clock, position, volume),
// and Engine runs the frame loop that Unity would.
using System.Diagnostics;
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public enum KeyCode { None = 0, F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12 }

    public class Object : Il2CppObjectBase
    {
        public Object() { }
        public Object(IntPtr ptr) : base(ptr) { }

        public string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }
        public bool Destroyed { get; private set; }

        /// <summary>
        /// Does nothing here, as nothing unloads scenes; Unity marks the object to survive scene
        /// loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { }

        /// <summary>
        /// Destruction here is immediate, OnDestroy included; Unity delays it until after the
        /// current frame's update loop.
        /// </summary>
        public static void Destroy(Object o)
        {
            if (o == null || o.Destroyed) return;
            o.Destroyed = true;
            if (o is GameObject go) foreach (var c in go.Components) Destroy(c);
            if (o is Component c2) Engine.Remove(c2);
        }
    }

    public class Component : Object
    {
        public Component(IntPtr ptr) : base(ptr) { }
    }

    public class Transform : Component
    {
        public Transform(IntPtr ptr) : base(ptr) { }
        /// <summary>
        /// Ignores the parent here; Unity reparents the transform.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays) { }
    }

    public class MonoBehaviour : Component
    {
        public MonoBehaviour(IntPtr ptr) : base(ptr) { }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new();

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }

        public T AddComponent<T>() where T : Component
        {
            var c = (T)Activator.CreateInstance(typeof(T), IntPtr.Zero)!;
            c.name = name;
            Components.Add(c);
            Engine.Add(c);
            return c;
        }
    }

    public sealed class AudioClip : Object
    {
        public float[] Data { get; private set; } = Array.Empty<float>();
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => (float)samples / frequency;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new() { name = name, samples = lengthSamples, channels = channels, frequency = frequency, Data = new float[lengthSamples * channels] };

        public static bool SetData(AudioClip clip, Il2CppStructArray<float> data, int frames, int offsetFrames)
        {
            Array.Copy(data.Items, 0, clip.Data, offsetFrames * clip.channels, frames * clip.channels);
            return true;
        }
    }

    public sealed class AudioSource : Component
    {
        public AudioSource(IntPtr ptr) : base(ptr) { }

        public AudioClip? clip { get; set; }
        public float volume { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public int priority { get; set; } = 128;
        public bool bypassReverbZones { get; set; }
        public int timeSamples { get; set; }

        /// <summary>Dsp time this source starts sounding at, from file position StartSample; NaN = stopped.</summary>
        public double ScheduledAt { get; private set; } = double.NaN;
        public int StartSample { get; private set; }

        public void Play() => PlayScheduled(AudioSettings.dspTime);
        public void PlayScheduled(double time) { ScheduledAt = time; StartSample = timeSamples; }
        public void Stop() => ScheduledAt = double.NaN;

        /// <summary>Seconds into the clip at <paramref name="dsp"/>, or null when it does not sound then.</summary>
        public double? PositionAt(double dsp)
        {
            if (clip == null || double.IsNaN(ScheduledAt) || dsp < ScheduledAt || Destroyed) return null;
            var pos = StartSample / (double)clip.frequency + dsp - ScheduledAt;
            if (loop) pos %= clip.length;
            return pos < clip.length ? pos : null;
        }

        public bool isPlaying => clip != null && !double.IsNaN(ScheduledAt) && (AudioSettings.dspTime < ScheduledAt || PositionAt(AudioSettings.dspTime) != null);
    }

    public static class AudioSettings
    {
        private static readonly Stopwatch Clock = Stopwatch.StartNew();

        /// <summary>The audio clock: seconds since this process started.</summary>
        public static double dspTime => Clock.Elapsed.TotalSeconds;
    }

    public static class Time
    {
        private static readonly Stopwatch Clock = Stopwatch.StartNew();

        public static float timeScale { get; set; } = 1f;
        public static float realtimeSinceStartup => (float)Clock.Elapsed.TotalSeconds;
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> Down = new();

        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);

        /// <summary>The key goes down for the next frame.</summary>
        public static void Press(KeyCode key) => Down.Add(key);
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new(1f, 1f, 1f);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public sealed class GUIStyleState
    {
        public Color textColor { get; set; }
    }

    public sealed class GUIStyle
    {
        public int fontSize { get; set; }
        public GUIStyleState normal { get; set; } = new();
    }

    public static class GUI
    {
        /// <summary>The labels drawn in the current frame's OnGUI.</summary>
        public static readonly List<string> Drawn = new();

        /// <summary>
        /// Only records the text; Unity draws the label at the position in the style.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style) => Drawn.Add(text);
    }

    public static class Mathf
    {
        public static float Clamp01(float v) => Math.Clamp(v, 0f, 1f);
        public static bool Approximately(float a, float b) => Math.Abs(a - b) < Math.Max(1e-6f * Math.Max(Math.Abs(a), Math.Abs(b)), float.Epsilon * 8);
        public static float Pow(float f, float p) => MathF.Pow(f, p);
    }

    /// <summary>The engine's frame loop: calls the message methods Unity calls on MonoBehaviours.</summary>
    public static class Engine
    {
        private static readonly List<Component> Live = new();
        public static IReadOnlyList<Component> Components => Live;

        /// <summary>Every audio source alive.</summary>
        public static IEnumerable<AudioSource> Sources => Live.OfType<AudioSource>();

        internal static void Add(Component c)
        {
            Live.Add(c);
            // Only Awake is sent; Unity also sends OnEnable and, before a component's first
            // Update, Start.
            if (c is MonoBehaviour) Send(c, "Awake");
        }

        internal static void Remove(Component c)
        {
            if (c is MonoBehaviour) Send(c, "OnDestroy");
            Live.Remove(c);
        }

        /// <summary>One frame: Update, then OnGUI; keys pressed for it are released after.</summary>
        public static void Frame()
        {
            GUI.Drawn.Clear();
            foreach (var c in Live.OfType<MonoBehaviour>().ToList()) Send(c, "Update");
            // OnGUI is sent once a frame here; Unity may call it several times a frame, once per
            // GUI event.
            foreach (var c in Live.OfType<MonoBehaviour>().ToList()) Send(c, "OnGUI");
            Input.Down.Clear();
        }

        public static void Focus(bool focused)
        {
            foreach (var c in Live.OfType<MonoBehaviour>().ToList()) Send(c, "OnApplicationFocus", focused);
        }

        /// <summary>The game closes: every object is destroyed.</summary>
        public static void Quit()
        {
            foreach (var c in Live.ToList()) Object.Destroy(c);
        }

        private static void Send(Component c, string message, params object[] args) =>
            c.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(c, args);
    }
}
