// Stand-in for the Unity engine (not the engine itself): rendering, audio, animation, UI, events and
// scenes, kept plain. Nothing is drawn or heard: renderers keep what they are given, and a played sound,
// an animator trigger and a scene load each write one console line.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum LineTextureMode
    {
        Stretch
    }

    public enum LineAlignment
    {
        View
    }

    public enum TextureFormat
    {
        RGBA32
    }

    public enum FilterMode
    {
        Bilinear
    }

    public enum TextureWrapMode
    {
        Clamp
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
        public int sortingOrder { get; set; }
    }

    public sealed class LineRenderer : Renderer
    {
        private Vector3[] _positions = new Vector3[0];

        public bool useWorldSpace { get; set; }
        public LineTextureMode textureMode { get; set; }
        public LineAlignment alignment { get; set; }
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public float startWidth { get; set; }
        public float endWidth { get; set; }
        public Color startColor { get; set; }
        public Color endColor { get; set; }

        public int positionCount
        {
            get => _positions.Length;
            set => Array.Resize(ref _positions, value);
        }

        public void SetPosition(int index, Vector3 position) => _positions[index] = position;
        public Vector3 GetPosition(int index) => _positions[index];
    }

    public sealed class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        /// <summary>
        /// This stub ignores rect, pivot and pixelsPerUnit, while Unity uses them to cut and place
        /// the sprite.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            new Sprite { texture = texture };
    }

    public sealed class Texture2D : Object
    {
        private Color[] _pixels;

        /// <summary>
        /// This stub ignores format and mipChain and keeps only width × height pixels.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            _pixels = new Color[width * height];
        }

        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }

        public void SetPixels(Color[] colors) => _pixels = (Color[])colors.Clone();
        public Color[] GetPixels() => (Color[])_pixels.Clone();

        /// <summary>There is no graphics card to upload to: the pixels are kept as set.</summary>
        public void Apply()
        {
        }
    }

    public sealed class Shader : Object
    {
        /// <summary>
        /// This stub always returns a new shader, unlike Unity, which returns null when no shader
        /// of that name is found.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public sealed class Material : Object
    {
        public Material(Shader shader)
        {
            name = shader.name;
        }
    }

    public sealed class AudioClip : Object
    {
    }

    public sealed class AudioSource : Behaviour
    {
        public bool playOnAwake { get; set; } = true;
        public float pitch { get; set; } = 1f;

        public void PlayOneShot(AudioClip clip, float volumeScale = 1f) =>
            Console.WriteLine($"[sound] {name}: {clip.name} (pitch {pitch:F2}, volume {volumeScale:F2})");
    }

    public sealed class Animator : Behaviour
    {
        public void SetTrigger(string name) => Console.WriteLine($"[animator] {this.name}: {name}");
    }
}

namespace UnityEngine.UI
{
    public sealed class Image : Behaviour
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public RectTransform rectTransform => (RectTransform)transform;
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public sealed class UnityEvent
    {
        private readonly List<UnityAction> _listeners = new List<UnityAction>();

        public void AddListener(UnityAction call) => _listeners.Add(call);

        public void Invoke()
        {
            foreach (UnityAction listener in _listeners.ToArray())
            {
                listener();
            }
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public int buildIndex { get; internal set; }
    }

    /// <summary>Scenes are not written: a load only changes the active index and says so.</summary>
    public static class SceneManager
    {
        internal static int LoadedIndex;

        public static Scene GetActiveScene() => new Scene { buildIndex = LoadedIndex };

        public static void LoadScene(int sceneBuildIndex)
        {
            LoadedIndex = sceneBuildIndex;
            Console.WriteLine($"[scene] loaded scene {sceneBuildIndex}");
        }
    }
}
