// Stand-in for UnityEngine's rendering and physics components: Mesh, MeshFilter, Renderer,
// Material, Shader, Texture2D, Light, Collider, Animator, ParticleSystem and AnimationCurve. They
// hold the settings and data the plug-in gives them; nothing is drawn or simulated.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Mesh : Object
    {
        private Vector3[] _vertices = new Vector3[0];
        /// <summary>
        /// Settable in this stub; in Unity, isReadable is read-only and reports the mesh's import
        /// setting.
        /// </summary>
        public bool isReadable { get; set; } = true;
        /// <summary>
        /// Here only the vertices setter fills this in, whereas Unity's Mesh.bounds also has a
        /// public setter.
        /// </summary>
        public Bounds bounds { get; private set; }

        public Vector3[] vertices
        {
            get => (Vector3[])_vertices.Clone();
            set
            {
                _vertices = (Vector3[])value.Clone();
                var b = new Bounds(_vertices.FirstOrDefault(), Vector3.zero);
                foreach (Vector3 v in _vertices) b.Encapsulate(v);
                bounds = b;
            }
        }

        internal static Mesh Box()
        {
            var v = new List<Vector3>();
            for (int i = 0; i < 8; i++) v.Add(new Vector3((i & 1) - 0.5f, ((i >> 1) & 1) - 0.5f, ((i >> 2) & 1) - 0.5f));
            return new Mesh { name = "Cube", vertices = v.ToArray() };
        }

        internal static Mesh QuadXY() => new Mesh
        {
            name = "Quad",
            vertices = new[] { new Vector3(-0.5f, -0.5f, 0), new Vector3(0.5f, -0.5f, 0), new Vector3(-0.5f, 0.5f, 0), new Vector3(0.5f, 0.5f, 0) }
        };
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        private Material[] _materials = new Material[0];
        /// <summary>
        /// In Unity, reading material or materials from a renderer creates copies of the shared
        /// materials; this stub returns the same Material objects, and materials copies only the
        /// array.
        /// </summary>
        public Material[] materials { get => (Material[])_materials.Clone(); set => _materials = (Material[])value.Clone(); }
        public Material material
        {
            get => _materials.FirstOrDefault();
            set => _materials = new[] { value };
        }

        /// <summary>World bounds of the mesh on the same object, or a point at its position.</summary>
        public Bounds bounds
        {
            get
            {
                Mesh mesh = GetComponent<MeshFilter>()?.sharedMesh;
                var b = new Bounds(transform.position, Vector3.zero);
                if (mesh == null) return b;
                Matrix4x4 m = transform.localToWorldMatrix;
                Vector3[] verts = mesh.vertices;
                if (verts.Length > 0) b = new Bounds(m.MultiplyPoint3x4(verts[0]), Vector3.zero);
                foreach (Vector3 v in verts) b.Encapsulate(m.MultiplyPoint3x4(v));
                return b;
            }
        }

        internal override Component CopyComponent()
        {
            var copy = (Renderer)base.CopyComponent();
            copy._materials = _materials.Select(m => m == null ? null : new Material(m)).ToArray();
            return copy;
        }
    }

    public class MeshRenderer : Renderer { }
    public class ParticleSystemRenderer : Renderer { }

    public class Shader : Object
    {
        /// <summary>
        /// Only these two names resolve in this stub, while Unity's Shader.Find finds any shader in
        /// the build by name.
        /// </summary>
        private static readonly Dictionary<string, string[]> Known = new Dictionary<string, string[]>
        {
            ["Standard"] = new[] { "_Color", "_MainTex", "_EmissionColor", "_Cutoff" },
            ["Sprites/Default"] = new[] { "_Color", "_MainTex" },
        };

        internal string[] Properties;

        /// <summary>Returns null for a shader name that is not known.</summary>
        public static Shader Find(string shaderName) =>
            Known.TryGetValue(shaderName, out string[] props) ? new Shader { name = shaderName, Properties = props } : null;
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();
        public Shader shader { get; }
        public HashSet<string> Keywords { get; } = new HashSet<string>();

        public Material(Shader shader)
        {
            this.shader = shader ?? throw new ArgumentNullException(nameof(shader));
            name = shader.name;
            _values["_Color"] = Color.white;
        }

        public Material(Material source) : this(source.shader)
        {
            foreach (var kv in source._values) _values[kv.Key] = kv.Value;
            Keywords.UnionWith(source.Keywords);
        }

        public bool HasProperty(string property) => shader.Properties.Contains(property);
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => _values.TryGetValue("_MainTex", out object t) ? (Texture)t : null; set => _values["_MainTex"] = value; }
        public void SetFloat(string property, float value) => _values[property] = value;
        public void SetColor(string property, Color value) => _values[property] = value;
        public Color GetColor(string property) => _values.TryGetValue(property, out object v) ? (Color)v : default;
        public void EnableKeyword(string keyword) => Keywords.Add(keyword);
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public enum TextureFormat { RGBA32 }
    public enum TextureWrapMode { Repeat, Clamp }

    public class Texture2D : Texture
    {
        private Color32[] _pixels;
        /// <summary>
        /// The format and mipChain arguments are ignored here.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color32[width * height];
        }

        public void SetPixels32(Color32[] colors) => _pixels = (Color32[])colors.Clone();
        /// <summary>
        /// Empty in this stub, whereas Unity's Apply uploads the changed pixels to the GPU.
        /// </summary>
        public void Apply(bool updateMipmaps) { }
    }

    public enum LightType { Spot, Directional, Point }

    public class Light : Behaviour
    {
        public LightType type { get; set; }
        public Color color { get; set; }
        public float intensity { get; set; }
        public float range { get; set; }
    }

    public class Collider : Component { }

    public class BoxCollider : Collider
    {
        public Vector3 size { get; set; } = Vector3.one;
        public Vector3 center { get; set; }
    }

    public class Animator : Behaviour { }

    /// <summary>An easing curve over [0, 1].</summary>
    public class AnimationCurve
    {
        private readonly Func<float, float> _curve;
        /// <summary>
        /// Built from a delegate here; Unity's AnimationCurve is built from keyframes, and Evaluate
        /// interpolates between them.
        /// </summary>
        public AnimationCurve(Func<float, float> curve) { _curve = curve; }
        public float Evaluate(float time) => _curve(time);
    }

    public enum ParticleSystemShapeType { Sphere, Box }

    /// <summary>Keeps the module settings and whether it plays; no particles are simulated.</summary>
    public class ParticleSystem : Component
    {
        public MainModule main { get; } = new MainModule();
        public EmissionModule emission { get; } = new EmissionModule();
        public ShapeModule shape { get; } = new ShapeModule();
        public bool isPlaying { get; private set; }
        public void Play() => isPlaying = true;

        public struct MinMaxCurve
        {
            public float constantMin, constantMax;
            public MinMaxCurve(float min, float max) { constantMin = min; constantMax = max; }
        }

        public struct MinMaxGradient
        {
            public Color colorMin, colorMax;
            public MinMaxGradient(Color min, Color max) { colorMin = min; colorMax = max; }
        }

        public struct Burst
        {
            public float time;
            public short count;
            public Burst(float time, short count) { this.time = time; this.count = count; }
        }

        public class MainModule
        {
            public float duration { get; set; }
            public bool loop { get; set; }
            public MinMaxCurve startLifetime { get; set; }
            public MinMaxCurve startSpeed { get; set; }
            public MinMaxCurve startSize { get; set; }
            public MinMaxGradient startColor { get; set; }
            public float gravityModifier { get; set; }
            public int maxParticles { get; set; }
        }

        public class EmissionModule
        {
            public bool enabled { get; set; }
            public Burst[] Bursts { get; private set; } = new Burst[0];
            public void SetBursts(Burst[] bursts) => Bursts = (Burst[])bursts.Clone();
        }

        public class ShapeModule
        {
            public bool enabled { get; set; }
            public ParticleSystemShapeType shapeType { get; set; }
            public Vector3 scale { get; set; }
        }
    }
}
