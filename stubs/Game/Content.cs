// Stand-in for the game's content: the objects each job looks for, under the names and keys the
// plug-in uses, built in code (no scenes, no art). Green wherever the plug-in recolours.
using System.Collections.Generic;
using System.Linq;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Rendering;
using UnityEngine.Rendering.PostProcessing;

namespace Game;

public static class Content
{
    public const string Stage = "champrush";
    public const string SharedImpact = "RoR2/Base/Common/VFX/OmniImpactVFX.prefab";
    public const string Revivable = "RoR2/DLC4/champrush/UnlockableAcolyteInteractable.prefab";
    public const string ScreamKey = "0f1e2d3c4b5a69788796a5b4c3d2e1f0";
    public const string UrchinGhostKey = "1a2b3c4d5e6f708192a3b4c5d6e7f809";
    public static readonly Color Green = new(0.2f, 0.85f, 0.3f);
    public static readonly Color Red = new(0.9f, 0.15f, 0.1f);

    /// <summary>The game's own title texts.</summary>
    public static readonly Dictionary<string, string> Language = new()
    {
        ["REAPERBOSS_BODY_NAME"] = "Anima Harvester",
        ["REAPERBOSS_BODY_SUBTITLE"] = "Avatar of N'kuhana",
    };

    static Shader standard, fx, skyShader;
    static Texture2D greenRamp;

    static Texture2D Ramp(string name, Color to)
    {
        var t = new Texture2D(32, 4, TextureFormat.RGBA32, false) { name = name };
        t.SetPixels32(Enumerable.Range(0, 128).Select(i => (Color32)new Color(to.r * (i % 32) / 31f, to.g * (i % 32) / 31f, to.b * (i % 32) / 31f)).ToArray());
        return t;
    }

    static Material Standard(string name, Color color) => new Material(standard) { name = name }.With(m =>
    {
        m.SetColor("_Color", color);
        m.SetColor("_EmColor", color);
        m.SetTexture("_MainTex", Ramp(name + "_Diffuse", Color.white));
        m.SetTexture("_FresnelRamp", greenRamp);
    });

    static Material Fx(string name, Color color) => new Material(fx) { name = name }.With(m =>
    {
        m.SetColor("_TintColor", color);
        m.SetTexture("_RemapTex", greenRamp);
    });

    static T With<T>(this T o, System.Action<T> set) { set(o); return o; }

    static GameObject Make(string name, Transform parent, bool asset)
    {
        if (asset) return Host.Asset(name, parent);
        var go = new GameObject(name);
        go.transform.parent = parent;
        return go;
    }

    static T Renderer<T>(GameObject go, params Material[] materials) where T : Renderer
    {
        var r = go.AddComponent<T>();
        r.sharedMaterials = materials;
        return r;
    }

    static GameObject Sparks(string name, Transform parent, bool asset, Color color)
    {
        var go = Make(name, parent, asset);
        Renderer<ParticleSystemRenderer>(go, Fx("mat" + name, color));
        var ps = go.AddComponent<ParticleSystem>();
        var main = ps.main;
        main.startColor = color;
        var lifetime = ps.colorOverLifetime;
        lifetime.enabled = true;
        lifetime.color = new Gradient().With(g => g.SetKeys(new[] { new GradientColorKey(color, 0), new GradientColorKey(Color.white, 1) }, g.alphaKeys));
        if (!asset) ps.Emit(4);
        return go;
    }

    static Light Lamp(string name, Transform parent, bool asset, Color color) =>
        Make(name, parent, asset).AddComponent<Light>().With(l => l.color = color);

    static GameObject Effect(string name, Color color)
    {
        var go = Host.Asset(name);
        go.AddComponent<EffectComponent>();
        Sparks("Sparks", go.transform, true, color);
        return go;
    }

    static void Acolyte(Transform parent, bool asset)
    {
        var mdl = Make("mdlAcolyte", parent, asset).transform;
        var root = Make("ROOT", Make("Armature", mdl, asset).transform, asset).transform;
        var bones = new[] { root, Make("Head", root, asset).transform };
        foreach (var (part, mat) in new[] { ("acolyte_geo", "matAcolyteBody"), ("acolyte_eyes", "matAcolyteEyes"), ("Acolyte_Weapon_geo", "matAcolyteWeapon") })
        {
            var r = Renderer<SkinnedMeshRenderer>(Make(part, mdl, asset), Standard(mat, Green));
            r.bones = bones;
            // The mesh has a name and no geometry, unlike the game's models.
            r.sharedMesh = new Mesh { name = part + "_mesh" };
        }
    }

    static GameObject Body(string name, string[] parts, bool boss)
    {
        var go = Host.Asset(name);
        var body = go.AddComponent<CharacterBody>();
        go.AddComponent<HealthComponent>();
        body.baseNameToken = name.ToUpperInvariant().Replace("BODY", "_BODY_NAME");
        if (boss) (body.baseNameToken, body.subtitleNameToken) = ("REAPERBOSS_BODY_NAME", "REAPERBOSS_BODY_SUBTITLE");
        var mdl = Host.Asset("mdl" + name.Replace("Body", ""), Host.Asset("ModelBase", go.transform).transform);
        go.AddComponent<ModelLocator>().modelTransform = mdl.transform;
        var model = mdl.AddComponent<CharacterModel>();
        model.body = body;
        var infos = new List<CharacterModel.RendererInfo>();
        foreach (var part in parts)
        {
            var r = Renderer<SkinnedMeshRenderer>(Host.Asset(part, mdl.transform), Standard("mat" + part, Green));
            r.sharedMesh = new Mesh { name = part + "_mesh" };
            infos.Add(new CharacterModel.RendererInfo { renderer = r, defaultMaterial = r.sharedMaterial });
        }
        var aura = Renderer<MeshRenderer>(Host.Asset("Aura", mdl.transform), Fx("mat" + name + "Aura", Green));
        infos.Add(new CharacterModel.RendererInfo { renderer = aura, defaultMaterial = aura.sharedMaterial });
        model.baseRendererInfos = infos.ToArray();
        Sparks("GlowVFX", go.transform, true, Green).AddComponent<ColorParticlesWithBodyColor>();
        Lamp("BodyLight", go.transform, true, Green);
        return go;
    }

    static GameObject Projectile(string name, GameObject ghost, string ghostKey, GameObject impact)
    {
        var go = Host.Asset(name);
        var pc = go.AddComponent<ProjectileController>();
        pc.ghostPrefab = ghost;
        if (ghostKey != null) pc.ghostPrefabReference = new AssetReference(ghostKey);
        go.AddComponent<ProjectileImpactExplosion>().impactEffect = impact;
        Renderer<MeshRenderer>(go, Fx("mat" + name, Green));
        return go;
    }

    static GameObject Ghost(string name)
    {
        var go = Host.Asset(name);
        Renderer<MeshRenderer>(go, Fx("mat" + name, Green));
        return go;
    }

    /// <summary>What the game has loaded before the plug-ins start: its addressable assets and its console.</summary>
    public static void Load()
    {
        // These shaders have only the properties listed here, a small part of what the game's own
        // Hopoo Games shaders carry.
        standard = new Shader("Hopoo Games/Deferred/Standard", ("_Color", ShaderPropertyType.Color), ("_MainTex", ShaderPropertyType.Texture),
            ("_NormalTex", ShaderPropertyType.Texture), ("_NormalStrength", ShaderPropertyType.Float), ("_EmColor", ShaderPropertyType.Color),
            ("_EmTex", ShaderPropertyType.Texture), ("_EmPower", ShaderPropertyType.Float), ("_FresnelRamp", ShaderPropertyType.Texture),
            ("_LimbRemovalOn", ShaderPropertyType.Float), ("_EnableCutout", ShaderPropertyType.Float));
        fx = new Shader("Hopoo Games/FX/Cloud Remap", ("_TintColor", ShaderPropertyType.Color), ("_RemapTex", ShaderPropertyType.Texture));
        skyShader = new Shader("Skybox/Cubemap", ("_Tint", ShaderPropertyType.Color), ("_Exposure", ShaderPropertyType.Float),
            ("_Rotation", ShaderPropertyType.Float), ("_Tex", ShaderPropertyType.Texture));
        greenRamp = Ramp("texRampGreen", Green);

        Addressables.Register("RoR2/DLC4/Acolyte/matAcolyteBody.mat", Standard("matAcolyteBody", Color.white));
        var revivable = Host.Asset("UnlockableAcolyteInteractable");
        Acolyte(revivable.transform, true);
        Addressables.Register(Revivable, revivable);

        Addressables.Register("RoR2/DLC4/ReaperBoss/ReaperBossSpawnEffect.prefab", Effect("ReaperBossSpawnEffect", Green));
        // The fight's effects and projectiles outside the boss folder: an effect each.
        foreach (var key in new[] { "champrush/ReaperRevivalFX", "champrush/ChampRushReaperSpawnVFX", "MalachiteSpikeEffect", "MalachiteSpikeGroundEffect",
                     "MalachiteSpikeGrower", "MalachiteSpikeGrowerProjectileInitialGhost", "MalachiteSpikePredictionEffect",
                     "ReaperBossAssailSlashMalachiteProjectile", "ReaperBossAssailSlashMalachiteProjectileRightVariant" })
            Addressables.Register("RoR2/DLC4/" + key + ".prefab", Effect(key.Split('/').Last(), Green));
        Addressables.Register("RoR2/DLC4/ReaperBoss/ReaperBossSoulBody.prefab", Body("ReaperBossSoulBody", new[] { "Soul_Body" }, true));
        Addressables.Register(ScreamKey, Effect("ReaperScreamEffect", Green));
        var config = new EntityStateConfiguration { name = "EntityStates.ReaperBoss.SlashAttack" };
        config.serializedFieldsCollection.serializedFields = new[]
        {
            new SerializedField { fieldName = "slashEffectPrefab", fieldValue = new SerializedValue { objectValue = Effect("ReaperSlashEffect", Green) } },
            new SerializedField { fieldName = "screamEffectKey", fieldValue = new SerializedValue { stringValue = ScreamKey } },
        };
        Addressables.Register("RoR2/DLC4/ReaperBoss/EntityStates.ReaperBoss.SlashAttack.asset", config);
        Addressables.Register(SharedImpact, Effect("OmniImpactVFX", Green));
        Addressables.Register("RoR2/Junk_DLC4/WightProjectile/WightProjectileReaper.prefab",
            Projectile("WightProjectileReaper", Ghost("WightProjectileGhost"), null, Addressables.LoadAssetAsync<GameObject>(SharedImpact).WaitForCompletion()));
        Addressables.Register("RoR2/Base/ElitePoison/PoisonStakeProjectile.prefab",
            Projectile("PoisonStakeProjectile", Ghost("PoisonStakeGhost"), null, Effect("PoisonStakeImpact", Green)));
        Addressables.Register(UrchinGhostKey, Ghost("UrchinSeekingGhost"));
        Addressables.Register("RoR2/Base/ElitePoison/UrchinSeekingProjectile.prefab",
            Projectile("UrchinSeekingProjectile", null, UrchinGhostKey, Effect("UrchinSeekingImpact", Green)));
        foreach (var name in new[] { "ChampRushRitualCircle", "ChamprushDecoration" })
        {
            var stagePrefab = Host.Asset(name);
            Renderer<MeshRenderer>(stagePrefab, Standard("mat" + name, Green));
            Lamp("Glow", stagePrefab.transform, true, Green);
            Addressables.Register("RoR2/DLC4/champrush/" + name + ".prefab", stagePrefab);
        }

        var console = new GameObject("Console");
        Object.DontDestroyOnLoad(console);
        console.AddComponent<Console>();
    }

    /// <summary>What the game registers while it finishes loading, after the plug-ins' Awake.</summary>
    public static void Catalogs()
    {
        var harvester = new[] { "Harvester_Body", "cyrstals", "horns", "Harvester_Head_Main", "Harvester_Weapon", "ring" };
        BodyCatalog.Register(Body("ReaperBossBody", harvester, true));
        BodyCatalog.Register(Body("ReaperBossMalachiteBody", harvester, true));
        BodyCatalog.Register(Addressables.LoadAssetAsync<GameObject>("RoR2/DLC4/ReaperBoss/ReaperBossSoulBody.prefab").WaitForCompletion());
        BodyCatalog.Register(Body("UrchinTurretBody", new[] { "UrchinMesh" }, false));
        BodyCatalog.Register(Body("CommandoBody", new[] { "CommandoMesh" }, false));
        foreach (var key in new[] { "RoR2/Base/ElitePoison/PoisonStakeProjectile.prefab", "RoR2/Base/ElitePoison/UrchinSeekingProjectile.prefab",
                     "RoR2/Junk_DLC4/WightProjectile/WightProjectileReaper.prefab" })
            ProjectileCatalog.Register(Addressables.LoadAssetAsync<GameObject>(key).WaitForCompletion());
    }

    /// <summary>Loads a stage: the Soulbound Threshold with its holders, lights, fog, sky and scenery, or another plain one.</summary>
    public static void LoadStage(string name) => Host.LoadScene(name, () =>
    {
        var cube = new Cubemap(64, TextureFormat.RGBA32, false) { name = "texSkyGreen" };
        for (var face = 0; face < 6; face++)
            cube.SetPixels(Enumerable.Repeat(new Color(0.3f, 0.7f + face * 0.03f, 0.5f), 64 * 64).ToArray(), (CubemapFace)face);
        RenderSettings.skybox = new Material(skyShader) { name = "matSky" + name }.With(m =>
        {
            m.SetTexture("_Tex", cube);
            m.SetColor("_Tint", new Color(0.5f, 0.5f, 0.5f, 0.5f));
            m.SetFloat("_Exposure", 1f);
        });
        new GameObject("Main Camera").AddComponent<Camera>();
        var scenery = new GameObject("HOLDER: Scenery").transform;
        Renderer<MeshRenderer>(Make("Rock", scenery, false), Standard("matRock", Green));
        Renderer<MeshRenderer>(Make("Red Rock", scenery, false), Standard("matRedRock", Red));
        if (name != Stage) return;

        // The game places a copy of the revivable Acolyte, and chained ones belong to the scene.
        Object.Instantiate(Addressables.LoadAssetAsync<GameObject>(Revivable).WaitForCompletion());
        Acolyte(Make("AcolyteChained (1)", new GameObject("HOLDER: Acolytes").transform, false).transform, false);
        var acolyteBody = new GameObject("AcolyteBody");
        acolyteBody.AddComponent<CharacterBody>();
        Acolyte(acolyteBody.transform, false);

        var mission = new GameObject("HOLDER: MissionObjects").transform;
        Renderer<MeshRenderer>(Make("Switch", mission, false), Standard("matSwitch", Green));
        Lamp("SwitchLight", mission, false, Green);
        var vfx = new GameObject("HOLDER: VFX").transform;
        Sparks("ChamprushOrb", vfx, false, Green);
        Renderer<MeshRenderer>(Make("CR_Ritual", vfx, false), Fx("matRitual", Green));
        Renderer<MeshRenderer>(Make("RUSH_LavaStreamA (1)", vfx, false), Standard("matLavaPit", Red)).transform.localPosition = new Vector3(10, -60, 3);
        Renderer<MeshRenderer>(Make("RUSH_LavaStreamA (2)", vfx, false), Standard("matLavaFar", Red)).transform.localPosition = new Vector3(200, 0, 0);
        Renderer<MeshRenderer>(Make("CloudPortalVortex", vfx, false), Fx("matVortex", Green));
        Renderer<MeshRenderer>(Make("EnvChamprushPitFogVFX", Make("Disabled on switch", vfx, false).transform, false), Fx("matPitFog", Green));
        Renderer<MeshRenderer>(new GameObject("HOLDER: Cloud Floor"), Fx("matCloudFloor", Green));
        // The stage's other holders: one green renderer each at its path, a name ending in '*' numbered.
        var holders = new Dictionary<string, Transform> { [vfx.name] = vfx };
        foreach (var path in new[] { "Holder: Quadrant System", "HOLDER: VFX/ReaperBossReviveVFX", "HOLDER: VFX/FirePit VFX", "HOLDER: VFX/RUSH_LavaPlane",
                     "HOLDER: Column Base", "HOLDER: Column Left", "HOLDER: Column Right", "HOLDER: Terrain/HOLDER_ Sky Crystals",
                     "HOLDER: VFX/mdlRush_VFXCylinder*", "HOLDER: VFX/Disabled on switch/EnvRushFogVFX*",
                     "HOLDER: VFX/Disabled on switch/EnvSad1FogVFX*", "HOLDER: Weather", "HOLDER: VFX/mdlLavaLake*" })
        {
            var parts = path.Replace("*", " (1)").Split('/');
            if (!holders.TryGetValue(parts[0], out var at)) holders[parts[0]] = at = new GameObject(parts[0]).transform;
            foreach (var part in parts.Skip(1)) at = at.Find(part) ?? Make(part, at, false).transform;
            Renderer<MeshRenderer>(at.gameObject, Standard("mat" + at.name, Green));
        }
        var lights = new GameObject("HOLDER: Lights").transform;
        Lamp("Point Light (3)", lights, false, Green);
        Lamp("Point Light (7)", lights, false, Green);
        Lamp("Point Light (8)", lights, false, Red);

        var fog = new RampFog { name = "RampFog" };
        fog.fogColorStart.value = Green;
        fog.fogColorMid.value = new Color(0.1f, 0.5f, 0.2f);
        fog.fogColorEnd.value = new Color(0.05f, 0.3f, 0.1f);
        var profile = new PostProcessProfile { name = "ppSceneChamprush" };
        profile.settings.Add(fog);
        new GameObject("PP Volume").AddComponent<PostProcessVolume>().sharedProfile = profile;
    });
}
