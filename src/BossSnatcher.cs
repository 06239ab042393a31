/*
 * Puts the Snatcher's look on the boss's model, running after ordinary scripts. Awake looks up the
 * body renderer and the listed part renderers by path, and drops any that are missing. Each
 * LateUpdate then sets the body to the Snatcher mesh, gives the listed parts the empty mesh and
 * points the CharacterModel's body entry at the Snatcher material. With recoloured effects on, it
 * also purples the other non-skinned entries, the body's own materials and property block, and,
 * every 0.2 s, the effects and lights attached under the body. The plugin sets both static fields
 * before any instance is added.
 */
using System.Linq;
using RoR2;
using UnityEngine;

namespace HatKidSoulbound;

// Puts the Snatcher on the Anima Harvester's model: swaps the body mesh and
// material, hides the parts he does not wear and keeps the boss's effects purple.
[DefaultExecutionOrder(10000)]
public class BossSnatcher : MonoBehaviour
{
    // The Snatcher's body material, set up by the plugin.
    internal static Material snatcherMaterial;
    // Empty mesh given to the parts the Snatcher does not wear.
    internal static Mesh emptyMesh;

    /// <summary>
    /// Set by the plugin, when it adds this component to a boss prefab's model, to a mesh read
    /// against the Harvester_Body renderer. If it is null, the body keeps its own mesh.
    /// </summary>
    public Mesh snatcherMesh;

    private CharacterModel characterModel;
    private SkinnedMeshRenderer body;
    private SkinnedMeshRenderer[] hidden;
    private MaterialPropertyBlock block;
    /// <summary>
    /// Starts at 0, so the first LateUpdate runs an effect scan straight away.
    /// </summary>
    private float nextEffectScan;

    /// <summary>
    /// Paths are relative to the model transform. A name with no match there is skipped, and
    /// nothing else happens for it.
    /// </summary>
    private static readonly string[] hiddenParts = {
        "cyrstals", "horns", "inner_cloak",
        "Harvester_Head_Main", "Harvester_Head_Main_Eyes",
        "Harvester_Head_False", "Harvester_Head_False_Eyes",
        "Harvester_Weapon", "Harvester_Weapon_blade", "Symbol", "ring",
    };

    private void Awake()
    {
        characterModel = GetComponent<CharacterModel>();
        body = Find("Harvester_Body");
        hidden = hiddenParts.Select(Find).Where(r => r).ToArray();
    }

    private SkinnedMeshRenderer Find(string path)
    {
        var t = transform.Find(path);
        return t ? t.GetComponent<SkinnedMeshRenderer>() : null;
    }

    private void LateUpdate()
    {
        // Without Harvester_Body the component does nothing at all.
        if (!body)
            return;

        // Comparing first means the mesh is only assigned again if something else has swapped it
        // back.
        if (snatcherMesh && body.sharedMesh != snatcherMesh)
            body.sharedMesh = snatcherMesh;

        foreach (var r in hidden)
            if (r.sharedMesh != emptyMesh)
                r.sharedMesh = emptyMesh;

        // Only the body's entry, and only when it is not already the Snatcher material, gets the
        // swap. Its sharedMaterial is set in the same step so the two agree.
        var infos = characterModel ? characterModel.baseRendererInfos : null;
        if (infos != null)
            for (var i = 0; i < infos.Length; i++)
            {
                var r = infos[i].renderer;
                if (r == body && infos[i].defaultMaterial != snatcherMaterial)
                {
                    infos[i].defaultMaterial = snatcherMaterial;
                    body.sharedMaterial = snatcherMaterial;
                }
                else if (HatKidSoulboundPlugin.RecolouredEffects && r && r != body
                         && r is not SkinnedMeshRenderer && infos[i].defaultMaterial)
                    infos[i].defaultMaterial = Purple.Material(infos[i].defaultMaterial, false);
            }

        if (!HatKidSoulboundPlugin.RecolouredEffects) return;

        KeepPurple(body);

        // Scanning the hierarchy is limited to five times a second. Effects spawned in between are
        // caught by the next scan.
        if (Time.time >= nextEffectScan)
        {
            nextEffectScan = Time.time + 0.2f;
            RecolourAttachedEffects();
        }
    }

    // Particles, trails, lines and effect objects under the boss turn purple once
    // each, and so do its coloured lights.
    private void RecolourAttachedEffects()
    {
        var root = characterModel && characterModel.body
            ? characterModel.body.transform : transform;
        foreach (var r in root.GetComponentsInChildren<Renderer>(true)) {
            // Each renderer is handled once per component, keyed by instance ID. Later scans only
            // look at new children.
            if (!recoloured.Add(r.GetInstanceID())) continue;
            if (r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer
                || r.GetComponentInParent<EffectComponent>()
                || r.GetComponentInParent<VFXAttributes>()) {
                Purple.All(r.gameObject, false);
            }
        }

        // Only lights that Purple.IsColoured accepts are shifted, and each one only once.
        foreach (var l in root.GetComponentsInChildren<Light>(true))
            if (recoloured.Add(l.GetInstanceID()) && Purple.IsColoured(l.color))
                l.color = Purple.Shift(l.color);
    }

    private void KeepPurple(Renderer r)
    {
        // The array is edited as a copy and written back only when some slot really changed.
        var mats = r.sharedMaterials;
        var changed = false;
        for (var i = 0; i < mats.Length; i++)
        {
            var m = mats[i];
            // The Snatcher material is skipped so it keeps its own colours.
            if (!m || m == snatcherMaterial) continue;
            var p = Purple.Material(m, false);
            if (p == m) continue;
            mats[i] = p;
            changed = true;
        }
        if (changed)
            r.sharedMaterials = mats;

        // Only renderers that already carry a property block have it touched.
        if (!r.HasPropertyBlock()) return;
        block = block ?? new MaterialPropertyBlock();
        Purple.Block(r, block);
        // After the purple values are applied, the block is read back. A nonzero _EliteIndex is
        // reset to 0 and written back.
        r.GetPropertyBlock(block);
        if (block.HasFloat("_EliteIndex") && block.GetFloat("_EliteIndex") != 0)
        {
            block.SetFloat("_EliteIndex", 0);
            r.SetPropertyBlock(block);
        }
    }

    /// <summary>
    /// Instance IDs of renderers and lights already recoloured by this component.
    /// </summary>
    private readonly System.Collections.Generic.HashSet<int> recoloured = new();
}
