// Stand-in for the Unity engine (UnityEngine, UnityEngine.Rendering): only the members that src/, the example and the
// tests call. Nothing is drawn, but the colour maths, pixel copies, object copies and component life cycle are real.
// A `new GameObject` is a prefab; Object.Instantiate puts a copy in the scene, where each MonoBehaviour gets Awake and
// OnEnable at once, Start before its first frame and LateUpdate every frame while enabled. Time.RunFrames runs frames.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum TextureDimension { Tex2D }
    public enum ShaderPropertyType { Color, Texture }
}

namespace UnityEngine
{
    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }

        public static void RGBToHSV(Color c, out float h, out float s, out float v)
        {
            v = Math.Max(c.r, Math.Max(c.g, c.b));
            var range = v - Math.Min(c.r, Math.Min(c.g, c.b));
            s = v > 0 ? range / v : 0;
            h = range <= 0 ? 0 : v == c.r ? (c.g - c.b) / range : v == c.g ? 2 + (c.b - c.r) / range : 4 + (c.r - c.g) / range;
            h = (h / 6 + 1) % 1;
        }

        /// <summary>With hdr the value may pass 1; without it, it is clamped.</summary>
        public static Color HSVToRGB(float h, float s, float v, bool hdr)
        {
            if (!hdr) v = Math.Clamp(v, 0, 1);
            float Channel(float n) { var k = (n + h * 6) % 6; return v - v * s * Math.Clamp(Math.Min(k, 4 - k), 0, 1); }
            return new Color(Channel(5), Channel(3), Channel(1));
        }

        public static implicit operator Color(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
        public static implicit operator Color32(Color c) => new Color32(Byte(c.r), Byte(c.g), Byte(c.b), Byte(c.a));
        private static byte Byte(float f) => (byte)Math.Round(Math.Clamp(f, 0, 1) * 255);
        public override string ToString() => FormattableString.Invariant($"RGBA({r:F3}, {g:F3}, {b:F3}, {a:F3})");
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public float sqrMagnitude => x * x + y * y + z * z;
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public static class Mathf
    {
        public static float Abs(float f) => Math.Abs(f);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static int Min(int a, int b) => Math.Min(a, b);
    }

    public static class Time
    {
        public static float time { get; private set; }

        /// <summary>Stand-in: runs frames of the scene, deltaTime seconds apart.</summary>
        public static void RunFrames(int frames, float deltaTime = 0.1f)
        {
            for (var i = 0; i < frames; i++) { time += deltaTime; MonoBehaviour.Frame(); }
        }
    }

    public enum GradientMode { Blend }
    public struct GradientColorKey { public Color color; public float time; public GradientColorKey(Color color, float time) { this.color = color; this.time = time; } }
    public struct GradientAlphaKey { public float alpha, time; public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; } }

    public class Gradient
    {
        private GradientColorKey[] colors = new GradientColorKey[0];
        private GradientAlphaKey[] alphas = new GradientAlphaKey[0];
        public GradientMode mode;
        // The keys are handed out as copies, so changing them changes nothing until SetKeys.
        public GradientColorKey[] colorKeys => (GradientColorKey[])colors.Clone();
        public GradientAlphaKey[] alphaKeys => (GradientAlphaKey[])alphas.Clone();
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { colors = (GradientColorKey[])colorKeys.Clone(); alphas = (GradientAlphaKey[])alphaKeys.Clone(); }
        internal Gradient Clone() { var c = new Gradient { mode = mode }; c.SetKeys(colors, alphas); return c; }
    }

    public class Object
    {
        public string name;
        internal bool destroyed;
        internal virtual bool Alive => !destroyed;
        public static implicit operator bool(Object o) => o is not null && o.Alive;
        /// <summary>
        /// Here the object is marked dead at once; Unity destroys it only at the end of the current
        /// frame.
        /// </summary>
        public static void Destroy(Object o) => o.destroyed = true;

        /// <summary>A copy of the prefab and its children, put in the scene.</summary>
        public static GameObject Instantiate(GameObject original)
        {
            var copy = original.Copy(null, true);
            copy.name += "(Clone)";
            foreach (var b in copy.GetComponentsInChildren<MonoBehaviour>(true)) b.Awaken();
            return copy;
        }
    }

    public class GameObject : Object
    {
        private readonly List<Component> components = new List<Component>();
        private readonly List<GameObject> children = new List<GameObject>();
        private readonly GameObject parent;
        private bool inScene;

        /// <summary>
        /// Here a new object stays out of the scene and the second argument is its parent; in
        /// Unity, new GameObject places the object in the active scene at once, and the extra
        /// arguments are component types to add.
        /// </summary>
        public GameObject(string name = null, GameObject parent = null)
        {
            this.name = name;
            this.parent = parent;
            if (parent == null) return;
            parent.children.Add(this);
            inScene = parent.inScene;
        }

        internal override bool Alive => base.Alive && (parent == null || parent.Alive);

        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T { gameObject = this };
            components.Add(c);
            if (inScene) (c as MonoBehaviour)?.Awaken();
            return c;
        }

        public T GetComponent<T>() where T : class => components.OfType<T>().FirstOrDefault();
        public T GetComponentInChildren<T>() where T : class => GetComponentsInChildren<T>(true).FirstOrDefault();
        public T GetComponentInParent<T>() where T : class => GetComponent<T>() ?? parent?.GetComponentInParent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : class
            => components.OfType<T>().Concat(children.SelectMany(c => c.GetComponentsInChildren<T>(includeInactive))).ToArray();

        internal GameObject Copy(GameObject parent, bool inScene)
        {
            var copy = new GameObject(name, parent) { inScene = inScene };
            foreach (var c in components) copy.components.Add(c.CopyTo(copy));
            foreach (var child in children) child.Copy(copy, inScene);
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        internal override bool Alive => base.Alive && gameObject;
        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() where T : class => gameObject.GetComponentInChildren<T>();

        internal Component CopyTo(GameObject owner)
        {
            // MemberwiseClone keeps every field value as it was, so a reference to another object
            // in the copied hierarchy still points into the original; Unity's Instantiate points
            // such references at the copies.
            var c = (Component)MemberwiseClone();
            c.gameObject = owner;
            return c;
        }
    }

    public class Behaviour : Component { public bool enabled = true; }

    public class MonoBehaviour : Behaviour
    {
        private static readonly List<MonoBehaviour> scene = new List<MonoBehaviour>();
        private bool started;

        private void Call(string method) => GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);

        internal void Awaken()
        {
            scene.Add(this);
            started = false;
            Call("Awake");
            if (enabled) Call("OnEnable");
        }

        internal static void Frame()
        {
            scene.RemoveAll(b => !b);
            // Only Start and LateUpdate are called here; Unity also calls Update, and FixedUpdate,
            // each frame.
            foreach (var b in scene.ToArray()) if (b && b.enabled && !b.started) { b.started = true; b.Call("Start"); }
            foreach (var b in scene.ToArray()) if (b && b.enabled && b.started) b.Call("LateUpdate");
        }
    }

    public class Light : Behaviour { public Color color; }

    public class Renderer : Component
    {
        private Material[] materials = new Material[0];
        // Handed out and taken in as copies of the array.
        public Material[] sharedMaterials { get => (Material[])materials.Clone(); set => materials = (Material[])value.Clone(); }
    }

    public class ParticleSystemRenderer : Renderer { public Material trailMaterial; }
    // The gradient is handed out and taken in as a copy.
    public class TrailRenderer : Renderer { private Gradient g; public Gradient colorGradient { get => g?.Clone(); set => g = value?.Clone(); } }
    public class LineRenderer : Renderer { private Gradient g; public Gradient colorGradient { get => g?.Clone(); set => g = value?.Clone(); } }

    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }

    public class ParticleSystem : Component
    {
        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            public Color color, colorMin, colorMax;
            public Gradient gradient, gradientMin, gradientMax;
            public MinMaxGradient(Color color) : this() { mode = ParticleSystemGradientMode.Color; this.color = color; }
            public MinMaxGradient(Color min, Color max) : this() { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; }
            public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; this.gradient = gradient; }
            public MinMaxGradient(Gradient min, Gradient max) : this() { mode = ParticleSystemGradientMode.TwoGradients; gradientMin = min; gradientMax = max; }
        }

        // The modules are structs that read and write through to their system. Nothing here turns the optional ones on.
        public struct MainModule
        {
            internal ParticleSystem s;
            public MinMaxGradient startColor { get => s.startColor; set => s.startColor = value; }
        }

        public struct ColorOverLifetimeModule
        {
            internal ParticleSystem s;
            /// <summary>
            /// Fixed at false and read-only here; in Unity the module's enabled can be both read
            /// and set.
            /// </summary>
            public bool enabled => false;
            public MinMaxGradient color { get => s.lifetimeColor; set => s.lifetimeColor = value; }
        }

        public struct ColorBySpeedModule
        {
            internal ParticleSystem s;
            public bool enabled => false;
            public MinMaxGradient color { get => s.speedColor; set => s.speedColor = value; }
        }

        public struct TrailModule
        {
            internal ParticleSystem s;
            public bool enabled => false;
            public MinMaxGradient colorOverLifetime { get => s.trailLifetimeColor; set => s.trailLifetimeColor = value; }
            public MinMaxGradient colorOverTrail { get => s.trailColor; set => s.trailColor = value; }
        }

        private MinMaxGradient startColor, lifetimeColor, speedColor, trailLifetimeColor, trailColor;
        public MainModule main => new MainModule { s = this };
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule { s = this };
        public ColorBySpeedModule colorBySpeed => new ColorBySpeedModule { s = this };
        public TrailModule trails => new TrailModule { s = this };
    }

    public class Shader : Object
    {
        private readonly (string name, ShaderPropertyType type)[] properties;
        public Shader(params (string name, ShaderPropertyType type)[] properties) => this.properties = properties;
        public int GetPropertyCount() => properties.Length;
        public string GetPropertyName(int i) => properties[i].name;
        public ShaderPropertyType GetPropertyType(int i) => properties[i].type;
    }

    public class Material : Object
    {
        private readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        private readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
        public Shader shader { get; }
        public Material(Shader shader) => this.shader = shader;
        public Material(Material source) : this(source.shader)
        {
            name = source.name;
            colors = new Dictionary<string, Color>(source.colors);
            textures = new Dictionary<string, Texture>(source.textures);
        }
        public Color GetColor(string name) => colors.GetValueOrDefault(name);
        public void SetColor(string name, Color value) => colors[name] = value;
        public Texture GetTexture(string name) => textures.GetValueOrDefault(name);
        public void SetTexture(string name, Texture value) => textures[name] = value;
    }

    public enum TextureFormat { RGBA32 }
    public enum TextureWrapMode { Repeat }
    public enum FilterMode { Point }
    public enum RenderTextureFormat { ARGB32 }
    public enum RenderTextureReadWrite { sRGB }

    public class Texture : Object
    {
        internal Color32[] pixels;
        public int width { get; }
        public int height { get; }
        public int mipmapCount { get; protected set; } = 1;
        public TextureDimension dimension => TextureDimension.Tex2D;
        public TextureWrapMode wrapMode;
        public FilterMode filterMode;
        public int anisoLevel;
        protected Texture(int width, int height) { this.width = width; this.height = height; pixels = new Color32[width * height]; }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : base(width, height)
        {
            if (mipChain) mipmapCount = 1 + (int)Math.Log2(Math.Max(width, height));
        }
        public void SetPixels32(Color32[] colors) => pixels = (Color32[])colors.Clone();
        public Color32[] GetPixels32() => (Color32[])pixels.Clone();
        /// <summary>
        /// Does nothing here; in Unity it uploads the changed pixels to the GPU.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }

        /// <summary>Copies the source rectangle of the active render texture to (destX, destY).</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            var from = RenderTexture.active;
            for (var y = 0; y < (int)source.height; y++)
                for (var x = 0; x < (int)source.width; x++)
                    pixels[(destY + y) * width + destX + x] = from.pixels[((int)source.y + y) * from.width + (int)source.x + x];
        }
    }

    public class RenderTexture : Texture
    {
        private RenderTexture(int width, int height) : base(width, height) { }
        public static RenderTexture active;
        /// <summary>
        /// Here each call returns a new texture and ignores the depth, format and colour-space
        /// arguments; Unity hands out pooled textures that ReleaseTemporary returns to the pool.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite) => new RenderTexture(width, height);
        public static void ReleaseTemporary(RenderTexture temp) => Destroy(temp);
    }

    public static class Graphics
    {
        /// <summary>Makes the target active and samples the source at its size, nearest pixel.</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            RenderTexture.active = dest;
            for (var y = 0; y < dest.height; y++)
                for (var x = 0; x < dest.width; x++)
                    dest.pixels[y * dest.width + x] = source.pixels[y * source.height / dest.height * source.width + x * source.width / dest.width];
        }
    }
}
