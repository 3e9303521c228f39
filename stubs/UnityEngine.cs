// Stand-in for the Unity engine: it draws nothing and holds only what the plug-in calls, plus
// Engine.Frame, the engine's frame, which the host makes once a frame.
using System;
using System.Buffers.Binary;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Engine
    {
        internal static KeyCode[] keysDown = { };
        private static readonly List<IEnumerator> coroutines = new List<IEnumerator>();

        // One frame: the keys that go down in it, each video player one frame on, each coroutine resumed once.
        public static void Frame(params KeyCode[] keys)
        {
            keysDown = keys;
            foreach (var player in Resources.FindObjectsOfTypeAll<Video.VideoPlayer>())
                player.NextFrame();
            foreach (var routine in coroutines.ToArray())
                if (!routine.MoveNext()) coroutines.Remove(routine);
        }

        internal static void Start(IEnumerator routine)
        {
            if (routine.MoveNext()) coroutines.Add(routine);
        }
    }

    public class Object
    {
        public virtual string name { get; set; }

        // There are no scene loads here, so every object already lives until it is destroyed.
        public static void DontDestroyOnLoad(Object target) { }

        public static void Destroy(Object obj)
        {
            if (!(obj is GameObject gameObject)) return;
            GameObject.live.Remove(gameObject);
            foreach (var child in GameObject.live.Where(g => g.parent == gameObject).ToArray())
                Destroy(child);
        }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> live = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        internal GameObject parent;

        public Transform transform { get; private set; }

        public GameObject(string name)
        {
            this.name = name;
            transform = Attach(new Transform());
            live.Add(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            // A UI component is laid out by a RectTransform, which takes the plain Transform's place.
            if (type == typeof(UI.RawImage) && !(transform is RectTransform))
            {
                components.Remove(transform);
                transform = Attach(new RectTransform());
            }
            var component = Attach((Component)Activator.CreateInstance(type));
            type.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(component, null);
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        private T Attach<T>(T component) where T : Component
        {
            component.gameObject = this;
            components.Add(component);
            return component;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public override string name { get => gameObject.name; set => gameObject.name = value; }
    }

    public class Transform : Component
    {
        public void SetParent(Transform parent, bool worldPositionStays) => gameObject.parent = parent.gameObject;
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin, anchorMax, sizeDelta;
    }

    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour
    {
        public void StartCoroutine(IEnumerator routine) => Engine.Start(routine);
    }

    public enum RenderMode { ScreenSpaceOverlay }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public int sortingOrder;
    }

    public class Texture : Object { }

    public struct Color
    {
        public float r, g, b, a;
        public static Color black => new Color { a = 1 };
    }

    public struct Vector2
    {
        public float x, y;
        public static Vector2 zero => new Vector2();
        public static Vector2 one => new Vector2 { x = 1, y = 1 };
    }

    public static class Resources
    {
        // Every live object of that type: GameObjects and their components.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object =>
            GameObject.live.SelectMany(g => g.components.Prepend<Object>(g)).OfType<T>().ToArray();
    }

    public enum KeyCode { Space }

    public static class Input
    {
        public static bool GetKeyDown(KeyCode key) => Engine.keysDown.Contains(key);
    }
}

namespace UnityEngine.UI
{
    public class RawImage : Behaviour
    {
        public Texture texture;
        public Color color;
    }
}

namespace UnityEngine.Video
{
    public enum VideoSource { Url }

    public enum VideoRenderMode { APIOnly }

    // Decodes no picture: it reads the clip's length from the mp4 movie header (the mvhd box) and plays
    // that many frames at 30 a second, one frame on at each engine frame.
    public class VideoPlayer : Behaviour
    {
        private const int FramesPerSecond = 30;
        private bool preparing;
        private long frame, frameCount;

        public bool playOnAwake, isLooping, skipOnDrop;
        public VideoSource source;
        public VideoRenderMode renderMode;
        public string url;
        public bool isPrepared { get; private set; }
        public bool isPlaying { get; private set; }
        public Texture texture { get; private set; }

        public delegate void ErrorEventHandler(VideoPlayer source, string message);
        public event ErrorEventHandler errorReceived;

        // Asynchronous: at the next frame the player becomes prepared, or without a movie header reports an error.
        public void Prepare() => preparing = true;

        public void Play()
        {
            frame = 0;
            isPlaying = true;
        }

        public void Stop() => isPlaying = false;

        internal void NextFrame()
        {
            if (preparing)
            {
                preparing = false;
                ReadMovieHeader();
            }
            else if (isPlaying && ++frame >= frameCount)
            {
                isPlaying = false;
            }
        }

        private void ReadMovieHeader()
        {
            byte[] data = File.Exists(url) ? File.ReadAllBytes(url) : new byte[0];
            int at = data.AsSpan().IndexOf("mvhd"u8);
            if (at < 0)
            {
                errorReceived?.Invoke(this, "No movie header in " + url);
                return;
            }
            // After the box type: version and flags, then creation and modification times, 64-bit in version 1.
            var header = data.AsSpan(at + 4);
            bool version1 = header[0] == 1;
            uint timescale = BinaryPrimitives.ReadUInt32BigEndian(header.Slice(version1 ? 20 : 12));
            ulong duration = version1 ? BinaryPrimitives.ReadUInt64BigEndian(header.Slice(24)) : BinaryPrimitives.ReadUInt32BigEndian(header.Slice(16));
            frameCount = (long)Math.Ceiling(duration * (double)FramesPerSecond / timescale);
            texture = new Texture();
            isPrepared = true;
        }
    }
}
