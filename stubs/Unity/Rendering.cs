// Stand-in for the Unity engine: shaders, materials, renderers, meshes, lights, cameras and gradients.
// Nothing is drawn: each keeps the state that is set on it.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShaderPropertyType { Color, Float, Texture }
    public enum IndexFormat { UInt16, UInt32 }
}

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        readonly (string name, ShaderPropertyType type)[] properties;

        /// <summary>Host call: a shader that declares these properties.</summary>
        public Shader(string name, params (string name, ShaderPropertyType type)[] properties)
        {
            this.name = name;
            this.properties = properties;
        }

        public int GetPropertyCount() => properties.Length;
        public string GetPropertyName(int i) => properties[i].name;
        public ShaderPropertyType GetPropertyType(int i) => properties[i].type;
        internal bool Has(string property) => properties.Any(p => p.name == property);
    }

    /// <summary>Colours, textures and floats by property name; what Material and MaterialPropertyBlock both hold.</summary>
    public class PropertyValues
    {
        internal readonly Dictionary<string, Color> colors = new();
        internal readonly Dictionary<string, Texture> textures = new();
        internal readonly Dictionary<string, float> floats = new();

        public Color GetColor(string name) => colors.GetValueOrDefault(name);
        public void SetColor(string name, Color value) => colors[name] = value;
        public Texture GetTexture(string name) => textures.GetValueOrDefault(name);
        public void SetTexture(string name, Texture value) => textures[name] = value;
        public float GetFloat(string name) => floats.GetValueOrDefault(name);
        public void SetFloat(string name, float value) => floats[name] = value;

        internal void CopyFrom(PropertyValues other)
        {
            foreach (var p in other.colors) colors[p.Key] = p.Value;
            foreach (var p in other.textures) textures[p.Key] = p.Value;
            foreach (var p in other.floats) floats[p.Key] = p.Value;
        }
    }

    public sealed class MaterialPropertyBlock : PropertyValues
    {
        public bool HasColor(string name) => colors.ContainsKey(name);
        public bool HasTexture(string name) => textures.ContainsKey(name);
        public bool HasFloat(string name) => floats.ContainsKey(name);

        internal void Clear()
        {
            colors.Clear();
            textures.Clear();
            floats.Clear();
        }
    }

    public sealed class Material : Object
    {
        readonly PropertyValues values = new();
        readonly HashSet<string> keywords = new();

        public Material(Shader shader) => this.shader = shader;

        public Material(Material source)
        {
            name = source.name;
            shader = source.shader;
            values.CopyFrom(source.values);
            keywords.UnionWith(source.keywords);
        }

        public Shader shader { get; set; }
        public bool HasProperty(string name) => shader && shader.Has(name);
        /// <summary>
        /// A property that was never set reads as the type's default here (clear black, null or 0),
        /// where Unity returns the default the shader declares.
        /// </summary>
        public Color GetColor(string name) => values.GetColor(name);
        public void SetColor(string name, Color value) => values.SetColor(name, value);
        public Texture GetTexture(string name) => values.GetTexture(name);
        public void SetTexture(string name, Texture value) => values.SetTexture(name, value);
        public float GetFloat(string name) => values.GetFloat(name);
        public void SetFloat(string name, float value) => values.SetFloat(name, value);
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
    }

    public class Renderer : Component
    {
        [SerializeField] Material[] materialSlots = Array.Empty<Material>();
        // Property blocks and instance materials belong to this renderer alone; a copy starts without them.
        [NonSerialized] MaterialPropertyBlock block;
        [NonSerialized] readonly HashSet<Material> instances = new();

        public Material[] sharedMaterials
        {
            get => (Material[])materialSlots.Clone();
            set => materialSlots = (Material[])value.Clone();
        }

        public Material sharedMaterial
        {
            get => materialSlots.FirstOrDefault();
            set
            {
                var slots = materialSlots.Length == 0 ? new Material[1] : (Material[])materialSlots.Clone();
                slots[0] = value;
                materialSlots = slots;
            }
        }

        /// <summary>The renderer's own copies of its materials, made on first use.</summary>
        public Material[] materials
        {
            get
            {
                var slots = (Material[])materialSlots.Clone();
                for (var i = 0; i < slots.Length; i++)
                    if (slots[i] && !instances.Contains(slots[i]))
                        instances.Add(slots[i] = new Material(slots[i]) { name = slots[i].name + " (Instance)" });
                materialSlots = slots;
                return (Material[])slots.Clone();
            }
        }

        public bool HasPropertyBlock() => block != null;

        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            properties.Clear();
            if (block != null) properties.CopyFrom(block);
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            block = null;
            if (properties == null) return;
            block = new MaterialPropertyBlock();
            block.CopyFrom(properties);
        }

        /// <summary>
        /// This box depends only on the transform's position, where Unity's covers what the
        /// renderer draws.
        /// </summary>
        public Bounds bounds => new(transform.position);
        /// <summary>
        /// Only being active in the hierarchy is checked, where Unity reports whether any camera
        /// sees the renderer.
        /// </summary>
        public bool isVisible => gameObject.activeInHierarchy;
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        [SerializeField] Transform[] boneArray = Array.Empty<Transform>();
        public Transform[] bones { get => (Transform[])boneArray.Clone(); set => boneArray = (Transform[])value.Clone(); }
        public Mesh sharedMesh;
        public bool updateWhenOffscreen;
    }

    public class ParticleSystemRenderer : Renderer
    {
        public Material trailMaterial;
    }

    public class TrailRenderer : Renderer
    {
        public Gradient colorGradient = new();
    }

    public class LineRenderer : Renderer
    {
        public Gradient colorGradient = new();
    }

    public enum MeshTopology { Triangles }

    public struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    public sealed class Mesh : Object
    {
        Vector3[] vertexArray = Array.Empty<Vector3>();
        int[] indices = Array.Empty<int>();

        public IndexFormat indexFormat { get; set; }
        public Vector3[] vertices { get => (Vector3[])vertexArray.Clone(); set => vertexArray = (Vector3[])value.Clone(); }
        /// <summary>
        /// Unlike vertices, these hand back and keep the very array given, where Unity copies it,
        /// and their length is not checked against the vertex count.
        /// </summary>
        public Vector3[] normals { get; set; } = Array.Empty<Vector3>();
        public Vector2[] uv { get; set; } = Array.Empty<Vector2>();
        public BoneWeight[] boneWeights { get; set; } = Array.Empty<BoneWeight>();
        public Matrix4x4[] bindposes { get; set; } = Array.Empty<Matrix4x4>();

        /// <summary>Refuses an index past the vertex count, or past what a 16-bit index format holds.</summary>
        public void SetIndices(int[] values, MeshTopology topology, int submesh)
        {
            // Topology and submesh are ignored, and one index list is kept for the whole mesh,
            // where Unity keeps one per submesh.
            var limit = indexFormat == IndexFormat.UInt16 ? Math.Min(vertexArray.Length, 65536) : vertexArray.Length;
            if (values.Any(i => i < 0 || i >= limit))
                throw new ArgumentException($"Mesh {name}: an index is out of bounds of the {vertexArray.Length} vertices");
            indices = (int[])values.Clone();
        }

        // Tangents and bounds serve drawing only, which the stand-in doesn't do.
        public void RecalculateTangents() { }
        public void RecalculateBounds() { }
    }

    public class Light : Behaviour
    {
        public Color color = Color.white;
    }

    public enum CameraClearFlags { Skybox = 1 }

    public class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);
        public static CameraCallback onPreCull;

        public int cullingMask = -1;
        public CameraClearFlags clearFlags = CameraClearFlags.Skybox;

        internal void PreCull() => onPreCull?.Invoke(this);

        /// <summary>Fills the six faces of a cube render texture with the skybox's cubemap, as the sky shader shows it.</summary>
        public bool RenderToCubemap(RenderTexture cubemap)
        {
            if (cubemap.dimension != TextureDimension.Cube) return false;
            PreCull();
            // Scene objects, cullingMask and clearFlags play no part here, unlike a Unity render.
            // With no skybox or no _Tex, each face is left as default pixels.
            var sky = RenderSettings.skybox;
            var source = sky ? sky.GetTexture("_Tex") : null;
            for (var face = 0; face < 6; face++)
            {
                var pixels = source ? source.Sample(face, cubemap.width, cubemap.height) : new Color32[cubemap.width * cubemap.height];
                if (source)
                {
                    // The cubemap sky shader shows texture x tint x 2 x exposure.
                    Color tint = sky.GetColor("_Tint");
                    var gain = 2f * sky.GetFloat("_Exposure");
                    for (var i = 0; i < pixels.Length; i++)
                    {
                        Color c = pixels[i];
                        pixels[i] = new Color(c.r * tint.r * gain, c.g * tint.g * gain, c.b * tint.b * gain, c.a);
                    }
                }
                cubemap.Face(face) = pixels;
            }
            return true;
        }
    }

    public static class RenderSettings
    {
        public static Material skybox { get; set; }
    }

    public enum GradientMode { Blend }

    [Serializable]
    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color color, float time) { this.color = color; this.time = time; }
    }

    [Serializable]
    public struct GradientAlphaKey
    {
        public float alpha, time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    [Serializable]
    public class Gradient
    {
        [SerializeField] GradientColorKey[] colors = { new(Color.white, 0), new(Color.white, 1) };
        [SerializeField] GradientAlphaKey[] alphas = { new(1, 0), new(1, 1) };
        public GradientMode mode;

        public GradientColorKey[] colorKeys { get => (GradientColorKey[])colors.Clone(); set => colors = (GradientColorKey[])value.Clone(); }
        public GradientAlphaKey[] alphaKeys { get => (GradientAlphaKey[])alphas.Clone(); set => alphas = (GradientAlphaKey[])value.Clone(); }

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }
    }
}
