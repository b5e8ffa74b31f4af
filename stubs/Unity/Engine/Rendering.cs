// Stand-in for the Unity engine: Camera, Material, Shader, ComputeShader, Mesh and renderers.
// They keep the values they are given and draw nothing.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Camera : Behaviour
    {
        public RenderTexture targetTexture { get; set; }
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float fieldOfView { get; set; } = 60f;

        // The first enabled camera tagged MainCamera.
        public static Camera main
        {
            get
            {
                foreach (Camera c in FindObjectsOfType<Camera>())
                    if (c.enabled && c.CompareTag("MainCamera")) return c;
                return null;
            }
        }

        public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;
        public float aspect => (float)pixelWidth / pixelHeight;

        public void Render() { }

        // Viewport (0..1, z = distance along the view) to world space.
        public Vector3 ViewportToWorldPoint(Vector3 v)
        {
            float halfHeight = orthographic ? orthographicSize : v.z * MathF.Tan(fieldOfView * Mathf.Deg2Rad / 2f);
            var local = new Vector3((v.x * 2f - 1f) * halfHeight * aspect, (v.y * 2f - 1f) * halfHeight, v.z);
            return transform.position + local;
        }
    }

    public class Shader : Object
    {
        public static Shader Find(string name) => new Shader { name = name };
        public static void SetGlobalFloat(string name, float value) { } // no shader reads it here
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public Shader shader { get; set; }

        public Material(Shader shader) { this.shader = shader; name = shader?.name ?? ""; }
        public Material(Material source) { shader = source.shader; values = new Dictionary<string, object>(source.values); }

        T Get<T>(string key) => values.TryGetValue(key, out object v) ? (T)v : default;
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public void SetFloat(string key, float v) => values[key] = v;
        public void SetVector(string key, Vector4 v) => values[key] = v;
        public void SetTexture(string key, Texture v) => values[key] = v;
        public Texture GetTexture(string key) => Get<Texture>(key);
    }

    public class ComputeShader : Object
    {
        readonly List<string> kernels = new List<string>();
        readonly Dictionary<(int, string), Texture> textures = new Dictionary<(int, string), Texture>();

        public int FindKernel(string name)
        {
            if (!kernels.Contains(name)) kernels.Add(name);
            return kernels.IndexOf(name);
        }
        public void SetTexture(int kernel, string name, Texture texture) => textures[(kernel, name)] = texture;
        // No compute device here (SystemInfo.supportsComputeShaders is false): nothing runs.
        public void Dispatch(int kernel, int x, int y, int z) { }
    }

    public class Mesh : Object
    {
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public int[] triangles { get; set; } = new int[0];

        // Nothing is drawn here, so the normals and tangents a renderer would light with are not worked out.
        public void RecalculateNormals() { }
        public void RecalculateTangents() { }
    }

    public class Renderer : Component
    {
        Material[] mats = new Material[0];
        bool instanced;
        public Material sharedMaterial { get => mats.Length > 0 ? mats[0] : null; set { mats = new[] { value }; instanced = false; } }

        // As in the engine, the first use of material(s) gives this renderer its own copies.
        public Material[] materials
        {
            get
            {
                if (!instanced) mats = Array.ConvertAll(mats, m => m == null ? null : new Material(m));
                instanced = true;
                return mats;
            }
            set => mats = value;
        }
        public Material material { get => materials.Length > 0 ? mats[0] : null; set => sharedMaterial = value; }
    }

    public class MeshRenderer : Renderer { }

    public class MeshFilter : Component { }
}
