// Stand-in for the Unity engine's renderers, mesh filters, lines, particles, LOD groups and asset bundles.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        Material[] shared = new Material[0];
        bool instanced;

        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public int sortingOrder { get; set; }
        /// <summary>
        /// Only the renderer's own flags and the object's active state decide this here, whereas
        /// Unity reports true only while some camera, the scene view included, actually renders it.
        /// </summary>
        public bool isVisible => enabled && !forceRenderingOff && gameObject.activeInHierarchy;

        public Material sharedMaterial { get => shared.Length > 0 ? shared[0] : null; set => sharedMaterials = new[] { value }; }
        public Material[] sharedMaterials { get => (Material[])shared.Clone(); set { shared = (Material[])(value ?? new Material[0]).Clone(); instanced = false; } }

        /// <summary>The first read gives this renderer its own copies of its materials.</summary>
        public Material material
        {
            get
            {
                if (!instanced) { shared = Array.ConvertAll(shared, m => m == null ? null : new Material(m) { name = m.name + " (Instance)" }); instanced = true; }
                return shared.Length > 0 ? shared[0] : null;
            }
            set => sharedMaterial = value;
        }

        /// <summary>The world box round the mesh's box (a mesh filter's, or the skinned mesh's).</summary>
        public Bounds bounds
        {
            get
            {
                Mesh mesh = this is SkinnedMeshRenderer skin ? skin.sharedMesh : GetComponent<MeshFilter>()?.sharedMesh;
                return mesh == null ? new Bounds(transform.position, Vector3.zero) : World(mesh.bounds, transform.localToWorldMatrix);
            }
        }

        internal static Bounds World(Bounds local, Matrix4x4 at)
        {
            Vector3 c = local.center, e = local.extents;
            var box = new Bounds(at.MultiplyPoint3x4(c), Vector3.zero);
            for (int i = 0; i < 8; i++)
                box.Encapsulate(at.MultiplyPoint3x4(c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
            return box;
        }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public enum LineTextureMode { Stretch = 0, Tile = 1, DistributePerSegment = 2, RepeatPerSegment = 3 }

    public class LineRenderer : Renderer
    {
        Vector3[] points = new Vector3[0];

        public int positionCount { get => points.Length; set => Array.Resize(ref points, value); }
        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public float widthMultiplier { get; set; } = 1f;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public LineTextureMode textureMode { get; set; }
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }

        public void SetPosition(int index, Vector3 position) => points[index] = position;
        public Vector3 GetPosition(int index) => points[index];
        public void SetPositions(Vector3[] positions) => Array.Copy(positions, points, Math.Min(positions.Length, points.Length));
        public int GetPositions(Vector3[] positions) { int n = Math.Min(positions.Length, points.Length); Array.Copy(points, positions, n); return n; }
    }

    public enum ParticleSystemCurveMode { Constant = 0, Curve = 1, TwoCurves = 2, TwoConstants = 3 }
    public enum ParticleSystemScalingMode { Hierarchy = 0, Local = 1, Shape = 2 }

    public sealed class ParticleSystem : Component
    {
        MinMaxCurve size = new MinMaxCurve(1f);
        ParticleSystemScalingMode scaling = ParticleSystemScalingMode.Local;
        bool emitting = true;
        float rate = 10f;

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);

        /// <summary>
        /// Play and Stop have no effect and no particle ever exists in this stub, unlike Unity,
        /// where they start and stop emission.
        /// </summary>
        public void Play(bool withChildren = true) { }
        public void Stop(bool withChildren = true) { }

        public struct MainModule
        {
            readonly ParticleSystem system;
            internal MainModule(ParticleSystem system) => this.system = system;
            public MinMaxCurve startSize { get => system.size; set => system.size = value; }
            public ParticleSystemScalingMode scalingMode { get => system.scaling; set => system.scaling = value; }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem system;
            internal EmissionModule(ParticleSystem system) => this.system = system;
            public bool enabled { get => system.emitting; set => system.emitting = value; }
            public float rateOverTimeMultiplier { get => system.rate; set => system.rate = value; }
        }

        public struct MinMaxCurve
        {
            public MinMaxCurve(float constant) { mode = ParticleSystemCurveMode.Constant; constantMin = constantMax = constant; }
            public MinMaxCurve(float min, float max) { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; }

            public ParticleSystemCurveMode mode { get; set; }
            public float constantMin { get; set; }
            public float constantMax { get; set; }
            public float constant { get => constantMax; set => constantMax = value; }
        }
    }

    public class ParticleSystemRenderer : Renderer
    {
        public float sortingFudge { get; set; }
    }

    public struct LOD
    {
        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
        {
            this.screenRelativeTransitionHeight = screenRelativeTransitionHeight;
            this.renderers = renderers;
        }

        public float screenRelativeTransitionHeight;
        public Renderer[] renderers;
    }

    public class LODGroup : Component
    {
        LOD[] lods = new LOD[0];
        public LOD[] GetLODs() => (LOD[])lods.Clone();
        public void SetLODs(LOD[] value) => lods = (LOD[])value.Clone();
    }

    /// <summary>
    /// The project's own art is not here: a bundle answers every asked name with a blank stand-in of
    /// that name (an empty object, a small blank texture or sprite). A placeholder bundle's bytes are
    /// text lines "asset part x y z", and an asked model gets each of its parts as an empty child at
    /// that place; "#" lines and any other line are no part.
    /// </summary>
    public class AssetBundle : Object
    {
        readonly Dictionary<string, Object> made = new Dictionary<string, Object>();
        readonly List<string[]> parts = new List<string[]>();

        public static AssetBundle LoadFromMemory(byte[] binary)
        {
            var bundle = new AssetBundle();
            foreach (string line in System.Text.Encoding.UTF8.GetString(binary).Split('\n'))
            {
                string[] part = line.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                if (part.Length == 5 && !line.StartsWith("#")) bundle.parts.Add(part);
            }
            return bundle;
        }

        /// <summary>
        /// Never reads the file and never fails: any path gives a bundle named after it, whereas
        /// Unity loads the bundle from disk and returns null when it cannot.
        /// </summary>
        public static AssetBundle LoadFromFile(string path) => new AssetBundle { name = path };

        public Object LoadAsset(string name) => LoadAsset(name, typeof(GameObject));
        public T LoadAsset<T>(string name) where T : Object => LoadAsset(name, typeof(T)) as T;
        public Object LoadAsset(string name, Type type)
        {
            string key = type.Name + "/" + name;
            if (made.TryGetValue(key, out var asset)) return asset;
            if (type == typeof(GameObject))
            {
                var prefab = new GameObject(name);
                GameObject.Roots.Remove(prefab);
                foreach (string[] part in parts.FindAll(p => p[0] == name))
                {
                    Transform child = new GameObject(part[1]).transform;
                    child.SetParent(prefab.transform, false);
                    child.localPosition = new Vector3(Number(part[2]), Number(part[3]), Number(part[4]));
                }
                asset = prefab;
            }
            else if (type == typeof(Texture2D) || type == typeof(Texture)) asset = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = name };
            else if (type == typeof(Sprite)) asset = Sprite.Create(new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = name }, new Rect(0f, 0f, 4f, 4f), new Vector2(0.5f, 0.5f));
            else return null;
            asset.name = name;
            return made[key] = asset;
        }

        public void Unload(bool unloadAllLoadedObjects) => made.Clear();

        static float Number(string text) => float.Parse(text, System.Globalization.CultureInfo.InvariantCulture);
    }
}
