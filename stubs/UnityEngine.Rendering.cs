// Stand-in for the Unity engine's rendering side: meshes (as bounds), renderers, materials and
// shaders (as property sets), lights and cameras. Nothing is drawn.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Only Point is defined here, while Unity's LightType also has Spot, Directional and other
    /// kinds.
    /// </summary>
    public enum LightType { Point }

    /// <summary>
    /// Only None is defined here, while Unity's LightShadows also has Hard and Soft.
    /// </summary>
    public enum LightShadows { None }

    public sealed class Mesh : Object
    {
        internal static readonly Mesh Cube = new Mesh { name = "Cube", bounds = new Bounds(Vector3.zero, Vector3.one) };

        public Bounds bounds { get; set; }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }

        /// <summary>The world box around the mesh drawn.</summary>
        public Bounds bounds
        {
            get
            {
                Mesh mesh = DrawnMesh;
                Bounds local = mesh == null ? new Bounds(Vector3.zero, Vector3.zero) : mesh.bounds;
                Matrix4x4 toWorld = transform.localToWorldMatrix;
                var world = new Bounds(toWorld.MultiplyPoint3x4(local.min), Vector3.zero);
                for (int corner = 0; corner < 8; corner++)
                    world.Encapsulate(toWorld.MultiplyPoint3x4(new Vector3(
                        (corner & 1) == 0 ? local.min.x : local.max.x,
                        (corner & 2) == 0 ? local.min.y : local.max.y,
                        (corner & 4) == 0 ? local.min.z : local.max.z)));
                return world;
            }
        }

        internal virtual Mesh DrawnMesh => null;
    }

    public class MeshRenderer : Renderer
    {
        internal override Mesh DrawnMesh => GetComponent<MeshFilter>()?.sharedMesh;
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        internal override Mesh DrawnMesh => sharedMesh;
    }

    public class Texture : Object { }

    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> Shaders = new Dictionary<string, Shader>
        {
            ["Standard"] = new Shader("Standard", 2000, "_Color", "_MainTex", "_BumpMap", "_MetallicGlossMap",
                "_OcclusionMap", "_EmissionMap", "_ParallaxMap", "_DetailMask", "_DetailAlbedoMap",
                "_DetailNormalMap", "_Metallic", "_Glossiness")
        };

        internal readonly HashSet<string> properties;
        internal readonly int renderQueue;

        Shader(string name, int renderQueue, params string[] properties)
        {
            this.name = name;
            this.renderQueue = renderQueue;
            this.properties = new HashSet<string>(properties);
        }

        /// <summary>
        /// Only "Standard" is registered, so any other name gives null in this stub, unlike Unity,
        /// which also finds the other shaders included in a build.
        /// </summary>
        public static Shader Find(string name) => Shaders.TryGetValue(name, out Shader shader) ? shader : null;
    }

    public class Material : Object
    {
        internal static readonly Material Default = new Material(Shader.Find("Standard")) { name = "Default-Material" };

        readonly Dictionary<string, object> _values;
        readonly HashSet<string> _keywords;
        int? _renderQueue;

        public Material(Shader shader)
        {
            this.shader = shader;
            _values = new Dictionary<string, object>();
            _keywords = new HashSet<string>();
        }

        public Material(Material source)
        {
            name = source.name;
            shader = source.shader;
            _renderQueue = source._renderQueue;
            _values = new Dictionary<string, object>(source._values);
            _keywords = new HashSet<string>(source._keywords);
        }

        public Shader shader { get; }

        public int renderQueue
        {
            get => _renderQueue ?? shader.renderQueue;
            set => _renderQueue = value;
        }

        public Color color
        {
            get => _values.TryGetValue("_Color", out object value) ? (Color)value : Color.white;
            set => _values["_Color"] = value;
        }

        public bool HasProperty(string name) => shader.properties.Contains(name);
        public void SetTexture(string name, Texture value) => _values[name] = value;
        public void SetFloat(string name, float value) => _values[name] = value;
        public void DisableKeyword(string keyword) => _keywords.Remove(keyword);
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public float range { get; set; } = 10f;
        public float intensity { get; set; } = 1f;
        public Color color { get; set; } = Color.white;
        public LightShadows shadows { get; set; }
    }

    /// <summary>
    /// main in this stub takes the first enabled camera whatever its tag, while Unity's Camera.main
    /// only returns a camera tagged MainCamera.
    /// </summary>
    public class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;

        /// <summary>The first enabled camera of the scene.</summary>
        public static Camera main => Object.FindObjectsOfType<Camera>().FirstOrDefault(camera => camera.enabled);
    }
}
