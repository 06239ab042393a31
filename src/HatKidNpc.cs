/*
 * Keeps chosen skinned renderers on one mesh and one material. Awake collects them by mesh name,
 * or Add registers them, and then every LateUpdate calls Apply to put each part's mesh and
 * material back, clear any property block on face parts and hold the object's uniform scale at
 * scale.
 */
using System.Collections.Generic;
using UnityEngine;

namespace HatKidSoulbound;

/// <summary>
/// The high execution order runs this LateUpdate after scripts with the default order, so its mesh,
/// material and scale win over changes they make in the same frame.
/// </summary>
[DefaultExecutionOrder(10000)]
public class HatKidNpc : MonoBehaviour
{
    public float scale = 1f;

    readonly List<(SkinnedMeshRenderer r, Mesh mesh, Material material, bool face)> parts = new();

    public int Count => parts.Count;

    void Awake()
    {
        if (parts.Count > 0) return;
        foreach (var r in GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            if (!r.sharedMesh) continue;
            if (r.sharedMesh.name.StartsWith("hatkid_") || r.sharedMesh.name == "umbrella")
                Add(r, r.sharedMesh, r.sharedMaterial, r.name.StartsWith("acolyte_eyes"));
        }
    }

    public void Add(SkinnedMeshRenderer r, Mesh mesh, Material material, bool face)
    {
        // Keep skinning the mesh while the renderer is offscreen.
        r.updateWhenOffscreen = true;
        parts.Add((r, mesh, material, face));
    }

    public void Apply()
    {
        foreach (var (r, mesh, material, face) in parts)
        {
            if (!r) continue;
            if (r.sharedMesh != mesh) r.sharedMesh = mesh;
            if (material && (r.sharedMaterials.Length != 1 || r.sharedMaterial != material))
                r.sharedMaterials = new[] { material };
            if (face && r.HasPropertyBlock()) r.SetPropertyBlock(null);
        }
    }

    void LateUpdate()
    {
        Apply();
        if (transform.localScale.x != scale) transform.localScale = Vector3.one * scale;
    }
}
