using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace HatKidSoulbound;

/// <summary>
/// The Hat Kid models are embedded as small binary blobs.
/// Format `.hkm`:
/// "HKM1", bone count, names, vertex count, positions, normals, uvs, bone ids, weights, index count, triangles
/// </summary>
internal static class Assets
{
    /// <summary>
    /// Throws rather than returning null, so a misnamed resource fails at load with its name.
    /// </summary>
    static Stream Open(string name) =>
        typeof(Assets).Assembly.GetManifestResourceStream(name)
        ?? throw new FileNotFoundException("Embedded resource missing: " + name);

    public static Dictionary<string, Matrix4x4> ReadBindposes(string name)
    {
        using var r = new BinaryReader(Open(name));
        var bindposes = new Dictionary<string, Matrix4x4>();
        int count = r.ReadInt32();
        for (int i = 0; i < count; i++)
        {
            string bone = ReadString(r);
            var m = new Matrix4x4();
            // Sixteen floats fill the matrix row by row: for v = 6 the value goes to m[1, 2].
            for (int v = 0; v < 16; v++) m[v / 4, v % 4] = r.ReadSingle();
            bindposes[bone] = m;
        }
        return bindposes;
    }

    static readonly Dictionary<string, Mesh> meshes = new();

    /// <summary>
    /// A mesh that can be skinned on <paramref name="target"/>: each bone id in the file is remapped
    /// to the index of the bone with the same name in the target's `bones` array, and the bind poses
    /// come from <paramref name="bindposes"/>, identity for bones without one.
    /// </summary>
    public static Mesh ReadSkinnedMesh(string name, SkinnedMeshRenderer target,
        Dictionary<string, Matrix4x4> bindposes)
    {
        var bones = target.bones;
        // The bone remap depends on the target's bone names and order, so both belong in the cache
        // key. A null bone contributes an empty name.
        var key = name + "|" + string.Join(",", bones.Select(b => b ? b.name : ""));
        if (meshes.TryGetValue(key, out var cached)) return cached;

        using var r = new BinaryReader(Open(name));
        if (new string(r.ReadChars(4)) != "HKM1") throw new InvalidDataException(name);

        int boneCount = r.ReadInt32();
        var boneNames = new string[boneCount];
        for (int i = 0; i < boneCount; i++) boneNames[i] = ReadString(r);

        // The mesh's local bone order doesn't matter: bones are matched to the target by name,
        // and the target's order is the one the game pushes matrices in.
        var byName = new Dictionary<string, int>();
        for (int i = 0; i < bones.Length; i++)
            if (bones[i] && !byName.ContainsKey(bones[i].name)) byName[bones[i].name] = i;
        // Every bone named in the file must exist on the target, otherwise loading throws instead
        // of skinning part of the mesh to the wrong bones.
        var map = boneNames.Select(b =>
            byName.TryGetValue(b, out int i) ? i
                : throw new Exception($"{name}: bone {b} not on {target.name}")).ToArray();

        int vertices = r.ReadInt32();
        var verts = new Vector3[vertices];
        var normals = new Vector3[vertices];
        var uvs = new Vector2[vertices];
        for (int i = 0; i < vertices; i++) verts[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        for (int i = 0; i < vertices; i++) normals[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        for (int i = 0; i < vertices; i++) uvs[i] = new Vector2(r.ReadSingle(), r.ReadSingle());
        var ids = new int[vertices * 4];
        // Four ids per vertex. For example, file id 2 becomes the index of the target bone named
        // boneNames[2].
        for (int i = 0; i < ids.Length; i++) ids[i] = map[r.ReadInt32()];
        var weights = new BoneWeight[vertices];
        for (int i = 0; i < vertices; i++)
        {
            float w0 = r.ReadSingle(), w1 = r.ReadSingle(), w2 = r.ReadSingle(), w3 = r.ReadSingle();
            weights[i] = new BoneWeight
            {
                boneIndex0 = ids[i * 4], boneIndex1 = ids[i * 4 + 1],
                boneIndex2 = ids[i * 4 + 2], boneIndex3 = ids[i * 4 + 3],
                weight0 = w0, weight1 = w1, weight2 = w2, weight3 = w3,
            };
        }
        int indexCount = r.ReadInt32();
        var indices = new int[indexCount];
        for (int i = 0; i < indexCount; i++) indices[i] = r.ReadInt32();

        var mesh = new Mesh
        {
            name = Path.GetFileNameWithoutExtension(name),
        };
        // The default 16-bit index format cannot address more than 65535 vertices.
        if (vertices > 65535) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;

        mesh.vertices = verts;
        mesh.normals = normals;
        mesh.uv = uvs;
        // Vertices are assigned before indices and weights, which are validated against the vertex
        // count.
        mesh.SetIndices(indices, MeshTopology.Triangles, 0);
        mesh.boneWeights = weights;
        // One bind pose per target bone, looked up by the bone's name.
        mesh.bindposes = bones.Select(b =>
            b && bindposes.TryGetValue(b.name, out var m) ? m : Matrix4x4.identity).ToArray();
        // Tangents are computed from the normals and uvs, so they must already be set.
        mesh.RecalculateTangents();
        mesh.RecalculateBounds();
        meshes[key] = mesh;
        return mesh;
    }

    public static Texture2D ReadTexture(string name)
    {
        using var src = Open(name);
        using var m = new MemoryStream();
        src.CopyTo(m);
        // The 2x2 size is a placeholder: LoadImage resizes the texture to the image. The true
        // argument requests mipmaps.
        var tex = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = Path.GetFileNameWithoutExtension(name) };
        ImageConversion.LoadImage(tex, m.ToArray());
        tex.wrapMode = TextureWrapMode.Clamp;
        tex.filterMode = FilterMode.Trilinear;
        // Rebuilds the mipmaps and makes the texture non-readable, which drops the CPU-side copy.
        tex.Apply(true, true);
        return tex;
    }

    /// <summary>A copy of <paramref name="template"/> showing <paramref name="tex"/>, with normal map, emission and limb removal turned off.</summary>
    public static Material MakeMaterial(Material template, string name, Texture2D tex, bool cutout)
    {
        var m = new Material(template) { name = name };
        m.SetTexture("_MainTex", tex);
        m.SetTexture("_NormalTex", null);
        m.SetFloat("_NormalStrength", 0f);
        m.SetColor("_EmColor", Color.black);
        m.SetTexture("_EmTex", null);
        // Limb removal is off on this mesh.
        m.SetFloat("_LimbRemovalOn", 0f);
        m.DisableKeyword("LIMBREMOVAL");
        m.SetFloat("_EnableCutout", cutout ? 1f : 0f);
        // The float and the keyword are set together so the shader variant matches the property.
        if (cutout) m.EnableKeyword("CUTOUT"); else m.DisableKeyword("CUTOUT");
        return m;
    }

    /// <summary>
    /// A string is an int32 byte length followed by that many UTF-8 bytes.
    /// </summary>
    static string ReadString(BinaryReader r) => Encoding.UTF8.GetString(r.ReadBytes(r.ReadInt32()));
}
