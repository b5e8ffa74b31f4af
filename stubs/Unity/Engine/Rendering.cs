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
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Vector4[] tangents { get; set; } = new Vector4[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public int[] triangles { get; set; } = new int[0];

        // Each vertex normal is the normalised sum of the normals of the triangles that use it.
        public void RecalculateNormals()
        {
            var n = new Vector3[vertices.Length];
            for (int i = 0; i + 2 < triangles.Length; i += 3)
            {
                int a = triangles[i], b = triangles[i + 1], c = triangles[i + 2];
                Vector3 face = Vector3.Cross(vertices[b] - vertices[a], vertices[c] - vertices[a]);
                n[a] += face; n[b] += face; n[c] += face;
            }
            normals = Array.ConvertAll(n, v => v.normalized);
        }

        // Tangents along the u direction of the texture coordinates, w giving the bitangent's side.
        public void RecalculateTangents()
        {
            var t = new Vector3[vertices.Length];
            var b = new Vector3[vertices.Length];
            for (int i = 0; i + 2 < triangles.Length; i += 3)
            {
                int i0 = triangles[i], i1 = triangles[i + 1], i2 = triangles[i + 2];
                Vector3 e1 = vertices[i1] - vertices[i0], e2 = vertices[i2] - vertices[i0];
                Vector2 d1 = uv[i1] - uv[i0], d2 = uv[i2] - uv[i0];
                float det = d1.x * d2.y - d2.x * d1.y;
                float r = det == 0f ? 0f : 1f / det;
                Vector3 tu = (e1 * d2.y - e2 * d1.y) * r, tv = (e2 * d1.x - e1 * d2.x) * r;
                foreach (int k in new[] { i0, i1, i2 }) { t[k] += tu; b[k] += tv; }
            }
            tangents = new Vector4[vertices.Length];
            for (int k = 0; k < vertices.Length; k++)
            {
                Vector3 n = k < normals.Length ? normals[k] : Vector3.zero;
                Vector3 tan = (t[k] - n * Vector3.Dot(n, t[k])).normalized;
                tangents[k] = new Vector4(tan.x, tan.y, tan.z, Vector3.Dot(Vector3.Cross(n, tan), b[k]) < 0f ? -1f : 1f);
            }
        }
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
