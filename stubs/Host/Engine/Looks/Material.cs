// Stand-in for the Unity engine's shaders and materials: properties and keywords kept by name.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        static readonly Dictionary<int, object> globals = new Dictionary<int, object>();

        /// <summary>
        /// An unknown name gets a new shader here, so this never gives null, whereas Unity returns
        /// null for a shader it cannot find.
        /// </summary>
        public static Shader Find(string name)
        {
            if (!found.TryGetValue(name, out var shader)) found[name] = shader = new Shader { name = name };
            return shader;
        }

        public static int PropertyToID(string name)
        {
            if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1;
            return id;
        }

        public static void SetGlobalColor(string name, Color value) => globals[PropertyToID(name)] = value;
        public static void SetGlobalColor(int id, Color value) => globals[id] = value;
        public static void SetGlobalVector(string name, Vector4 value) => globals[PropertyToID(name)] = value;
        public static void SetGlobalVector(int id, Vector4 value) => globals[id] = value;
        public static void SetGlobalFloat(string name, float value) => globals[PropertyToID(name)] = value;
        public static void SetGlobalFloat(int id, float value) => globals[id] = value;
        public static Color GetGlobalColor(string name) => GetGlobalColor(PropertyToID(name));
        public static Color GetGlobalColor(int id) => globals.TryGetValue(id, out var v) && v is Color c ? c : default;
        public static Vector4 GetGlobalVector(string name) => GetGlobalVector(PropertyToID(name));
        public static Vector4 GetGlobalVector(int id) => globals.TryGetValue(id, out var v) && v is Vector4 c ? c : default;
        public static float GetGlobalFloat(string name) => GetGlobalFloat(PropertyToID(name));
        public static float GetGlobalFloat(int id) => globals.TryGetValue(id, out var v) && v is float c ? c : 0f;
    }

    /// <summary>A material has a property once one is given to it (by its source or a setter).</summary>
    public class Material : Object
    {
        readonly Dictionary<int, object> values = new Dictionary<int, object>();
        readonly List<string> keywords = new List<string>();

        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; }
        public Material(Material source) { shader = source.shader; name = source.name; CopyPropertiesFromMaterial(source); }

        public Shader shader { get; set; }
        /// <summary>
        /// The render queue is fixed at Geometry here until set or copied, whereas Unity reports
        /// the shader's own queue unless the material overrides it.
        /// </summary>
        public int renderQueue { get; set; } = (int)Rendering.RenderQueue.Geometry;

        public Color color { get => Get(Shader.PropertyToID("_Color"), Color.white); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        Vector4 MainST { get => Get(Shader.PropertyToID("_MainTex_ST"), new Vector4(1f, 1f, 0f, 0f)); set => values[Shader.PropertyToID("_MainTex_ST")] = value; }
        public Vector2 mainTextureScale { get => new Vector2(MainST.x, MainST.y); set => MainST = new Vector4(value.x, value.y, MainST.z, MainST.w); }
        public Vector2 mainTextureOffset { get => new Vector2(MainST.z, MainST.w); set => MainST = new Vector4(MainST.x, MainST.y, value.x, value.y); }

        T Get<T>(int id, T otherwise) => values.TryGetValue(id, out var v) && v is T t ? t : otherwise;

        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        public bool HasProperty(int id) => values.ContainsKey(id);

        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int id, Color value) => values[id] = value;
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int id) => Get(id, 0f);
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int id, float value) => values[id] = value;
        public int GetInt(string name) => (int)GetFloat(name);
        public int GetInt(int id) => (int)GetFloat(id);
        public void SetInt(string name, int value) => SetFloat(name, value);
        public void SetInt(int id, int value) => SetFloat(id, value);
        public void SetFloatArray(string name, float[] value) => values[Shader.PropertyToID(name)] = (float[])value.Clone();
        public void SetFloatArray(int id, float[] value) => values[id] = (float[])value.Clone();
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        public Texture GetTexture(int id) => Get<Texture>(id, null);
        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public void SetTexture(int id, Texture value) => values[id] = value;

        public void EnableKeyword(string keyword) { if (!keywords.Contains(keyword)) keywords.Add(keyword); }
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);

        void CopyPropertiesFromMaterial(Material source)
        {
            foreach (var pair in source.values) values[pair.Key] = pair.Value;
            keywords.Clear();
            keywords.AddRange(source.keywords);
            renderQueue = source.renderQueue;
        }
    }
}
