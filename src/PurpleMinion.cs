/*
 * Keeps the turrets that BossRuntime counts as the boss's purple, running after ordinary scripts.
 * Start finds the body's CharacterModel, and if there is none the material step is skipped. Each
 * LateUpdate purples the model's default materials, every child renderer and their property
 * blocks. Every 0.5 s it also shifts particles and coloured lights, including inactive ones.
 */
using RoR2;
using UnityEngine;

namespace HatKidSoulbound;

[DefaultExecutionOrder(10000)]
public class PurpleMinion : MonoBehaviour
{
    private CharacterModel model;
    private MaterialPropertyBlock block;
    private float nextScan;

    private void Start()
    {
        var modelTransform = GetComponent<CharacterBody>()?.modelLocator?.modelTransform;
        model = modelTransform ? modelTransform.GetComponent<CharacterModel>() : null;
    }

    private void LateUpdate()
    {
        if (model)
        {
            var infos = model.baseRendererInfos;
            for (var i = 0; i < infos.Length; i++)
                if (infos[i].defaultMaterial)
                    infos[i].defaultMaterial = Purple.Material(infos[i].defaultMaterial, false);
        }

        block = block ?? new MaterialPropertyBlock();
        foreach (var r in GetComponentsInChildren<Renderer>()) {
            Purple.Renderer(r, false);
            if (r.HasPropertyBlock()) Purple.Block(r, block);
        }

        if (Time.time < nextScan) return;
        nextScan = Time.time + 0.5f;
        foreach (var particle in GetComponentsInChildren<ParticleSystem>(true))
            Purple.Particles(particle);
        foreach (var light in GetComponentsInChildren<Light>(true))
            if (Purple.IsColoured(light.color))
                light.color = Purple.Shift(light.color);
    }
}
