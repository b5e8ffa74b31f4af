// Stand-in for the Unity engine: Resources (files in a "Resources" folder beside the program),
// TextAsset and JsonUtility (serialised fields through System.Text.Json).
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace UnityEngine
{
    public class TextAsset : Object
    {
        internal TextAsset(byte[] data) { bytes = data; }
        public byte[] bytes { get; }
        public string text => Encoding.UTF8.GetString(bytes);
    }

    public static class Resources
    {
        // Reads Resources/<path>.* beside the program: a Texture2D from an image, a TextAsset from
        // any file; null when there is none.
        public static T Load<T>(string path) where T : Object
        {
            string dir = Path.Combine(AppContext.BaseDirectory, "Resources", Path.GetDirectoryName(path) ?? "");
            if (!Directory.Exists(dir)) return null;
            foreach (string file in Directory.GetFiles(dir, Path.GetFileName(path) + ".*"))
            {
                byte[] data = File.ReadAllBytes(file);
                Object asset = null;
                if (typeof(T) == typeof(Texture2D))
                {
                    var tex = new Texture2D(2, 2);
                    if (tex.LoadImage(data)) asset = tex;
                }
                else if (typeof(T) == typeof(TextAsset) || typeof(T) == typeof(Object)) asset = new TextAsset(data);
                if (asset != null)
                {
                    asset.name = Path.GetFileName(path);
                    return (T)asset;
                }
            }
            return null;
        }

        // Nothing to free by hand here: the garbage collector takes unreferenced assets.
        public static void UnloadUnusedAssets() { }
    }

    public static class JsonUtility
    {
        static readonly JsonSerializerOptions options = Options(false), indented = Options(true);

        static JsonSerializerOptions Options(bool pretty) => new JsonSerializerOptions
        {
            IncludeFields = true,
            WriteIndented = pretty,
            TypeInfoResolver = new DefaultJsonTypeInfoResolver { Modifiers = { SerializedFieldsOnly } },
        };

        // As the engine serialises: public fields, no properties, no [NonSerialized].
        static void SerializedFieldsOnly(JsonTypeInfo info)
        {
            if (info.Kind != JsonTypeInfoKind.Object) return;
            for (int i = info.Properties.Count - 1; i >= 0; i--)
                if (!(info.Properties[i].AttributeProvider is FieldInfo f) || f.IsDefined(typeof(NonSerializedAttribute)))
                    info.Properties.RemoveAt(i);
        }

        public static string ToJson(object obj, bool prettyPrint = false)
            => obj == null ? "" : JsonSerializer.Serialize(obj, obj.GetType(), prettyPrint ? indented : options);
        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));
        public static object FromJson(string json, Type type) => JsonSerializer.Deserialize(json, type, options);

        // Reads json into an existing object: the fields it names are replaced, the others kept.
        public static void FromJsonOverwrite(string json, object target)
        {
            JsonTypeInfo info = options.GetTypeInfo(target.GetType());
            using JsonDocument doc = JsonDocument.Parse(json);
            foreach (JsonPropertyInfo p in info.Properties)
                if (doc.RootElement.TryGetProperty(p.Name, out JsonElement value))
                    p.Set(target, value.Deserialize(p.PropertyType, options));
        }
    }

    public static class RectTransformUtility
    {
        // Screen point to the rectangle's local space, for an overlay canvas (world units are screen
        // pixels); the camera is not used.
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = rect.InverseTransformPoint(screenPoint);
            return true;
        }
    }
}
