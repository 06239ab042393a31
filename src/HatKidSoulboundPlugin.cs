/*
 * Sets up the mod in BepInEx. Awake binds the config and adds a settings page only if that
 * optional plugin is loaded. It builds the Hat Kid and Snatcher materials and dresses the
 * revivable Acolyte prefab. It loads the three voice clips and lets BossRuntime and BossFight
 * install their Harmony patches. Once the game has loaded, it puts a BossSnatcher on the boss body
 * prefabs. Each stage has its own try, so one failure is logged and the rest still run. Whenever
 * the Soulbound Threshold scene loads, its chained Acolytes are dressed and the stage is purpled
 * if that option is on. Update drives Voice cleanup and both boss timers every frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.SceneManagement;

namespace HatKidSoulbound;

[BepInPlugin(PluginGUID, PluginName, PluginVersion)]
[BepInDependency("com.bepis.r2api.prefab", BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency("com.bepis.r2api.language", BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency("com.bepis.r2api.content_management", BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency(ModSettings.RiskOfOptionsGUID, BepInDependency.DependencyFlags.SoftDependency)]
public class HatKidSoulboundPlugin : BaseUnityPlugin
{
    public const string PluginGUID = "com.example.hatkidsoulbound";
    public const string PluginName = "Snatcher over Anima Harvester (boss)";
    public const string PluginVersion = "1.0.1";

    /// <summary>
    /// The same scene name that BossRuntime.InSoulbound checks.
    /// </summary>
    private const string StageScene = "champrush";
    /// <summary>
    /// Uniform scales for the dressed models, for example 0.9 gives a localScale of (0.9, 0.9,
    /// 0.9).
    /// </summary>
    private const float HatKidScale = 0.9f;
    private const float ChainedScale = 1f;

    internal static ManualLogSource Log;

    internal static ConfigEntry<bool> replaceMusic;
    internal static ConfigEntry<bool> replaceBossTitle;
    internal static ConfigEntry<bool> recolouredEffects;
    internal static ConfigEntry<bool> snatcherVoice;
    internal static ConfigEntry<float> musicVolume;
    internal static ConfigEntry<float> voiceVolume;

    /// <summary>
    /// Bindposes read from embedded files in LoadHatKid. The Acolyte set is used for the Hat Kid
    /// meshes and the Harvester set for the Snatcher mesh.
    /// </summary>
    private static Dictionary<string, Matrix4x4> acolyteBindposes;
    private static Dictionary<string, Matrix4x4> harvesterBindposes;
    private static Material bodyMat;
    private static Material faceMat;
    private static Material umbrellaMat;

    /// <summary>
    /// These read the config entry on every access, so changes apply at once, unlike
    /// RecolouredEffects.
    /// </summary>
    internal static bool ReplaceMusic => replaceMusic.Value;
    internal static bool ReplaceBossTitle => replaceBossTitle.Value;
    internal static bool SnatcherVoice => snatcherVoice.Value;
    internal static float MusicVolume => musicVolume.Value;
    internal static float VoiceVolume => voiceVolume.Value;

    // Read once at start; changing it needs a restart.
    internal static bool RecolouredEffects { get; private set; }

    private void Awake()
    {
        Log = Logger;

        replaceMusic = Config.Bind("General", "Replace music", true,
            "Play A Hat in Time's \"Your Contract Has Expired\" during the boss fight instead of the normal boss music, the boss-death riff on the killing blow, and the Time Piece's calm music after the fight.");
        replaceBossTitle = Config.Bind("General", "Replace boss title", true,
            "Show the boss as \"The Snatcher\" with the subtitle \"The Soulbound Contractor\" instead of \"Anima Harvester\" / \"Avatar of N'kuhana\".");
        recolouredEffects = Config.Bind("General", "Recoloured effects", true,
            "The boss's attacks and the stage's ritual, cutscene, pit and door effects in Hat Kid's purple. Off: the usual green. Takes effect after restarting the game.");
        // Captured right after binding. Setup steps branch on this copy, so toggling the entry
        // later has no effect until a restart.
        RecolouredEffects = recolouredEffects.Value;
        snatcherVoice = Config.Bind("Audio", "Snatcher voice lines", true,
            "\"Ahahaa, FOOOOOL\" when the Snatcher appears, and \"FOOOOOOOOL\" instead of the Anima Harvester's scream when his second phase starts.");
        voiceVolume = Config.Bind("Audio", "Voice volume", 1f, new ConfigDescription(
            "Volume of the Snatcher's lines (0-1), multiplied by the game's Master and SFX volume.",
            new AcceptableValueRange<float>(0f, 1f)));
        musicVolume = Config.Bind("Audio", "Music volume", 1f, new ConfigDescription(
            "Volume of the music (0-1), multiplied by the game's Master and Music volume.",
            new AcceptableValueRange<float>(0f, 1f)));

        if (Chainloader.PluginInfos.ContainsKey(ModSettings.RiskOfOptionsGUID))
        {
            try { ModSettings.Register(); }
            catch (Exception e) { Logger.LogWarning($"Couldn't add the mod settings page: {e.Message}"); }
        }

        // LoadHatKid has to come first: HatKidify needs its materials and bindposes. The scene
        // hook is only added if both succeed.
        try
        {
            LoadHatKid();
            HatKidify(Load<GameObject>("RoR2/DLC4/champrush/UnlockableAcolyteInteractable.prefab").transform,
                "revivable Acolyte", HatKidScale);
            SceneManager.sceneLoaded += OnSceneLoaded;
        }
        catch (Exception e) { Logger.LogError($"Hat Kid NPC setup failed: {e}"); }

        if (RecolouredEffects)
        {
            try { BossEffects.Setup(); }
            catch (Exception e) { Logger.LogError($"Boss effects setup failed: {e}"); }
        }

        try
        {
            // The clips are stored in static fields so the patched code can play them later.
            using (var stream = typeof(Assets).Assembly.GetManifestResourceStream("snatcher_fool.wav"))
                BossRuntime.foolVoice = Voice.Load(stream);
            using (var stream = typeof(Assets).Assembly.GetManifestResourceStream("snatcher_ahahaa_fool.wav"))
                BossFight.spawnVoice = Voice.Load(stream);
            using (var stream = typeof(Assets).Assembly.GetManifestResourceStream("boss_death_riff.wav"))
                BossFight.deathRiff = Voice.Load(stream);

            // The Harmony instance uses the plugin GUID as its id and is shared by both patch
            // setups.
            var harmony = new Harmony(PluginGUID);
            BossRuntime.Setup(harmony);
            BossFight.Setup(harmony);
        }
        catch (Exception e) { Logger.LogError($"Boss runtime setup failed: {e}"); }

        // BodyCatalog.allBodyPrefabs is only filled once the game finishes loading, so the boss
        // setup waits for onLoad.
        RoR2Application.onLoad += () =>
        {
            try { SetUpBosses(); }
            catch (Exception e) { Logger.LogError($"Snatcher boss setup failed: {e}"); }
        };
    }

    /// <summary>
    /// Finished voices are cleaned up before the timers that may start new ones.
    /// </summary>
    private void Update()
    {
        Voice.Cleanup();
        BossRuntime.Update();
        BossFight.Update();
    }

    /// <summary>
    /// Stops any playing voice and lets BossFight release its state when the plugin object goes
    /// away.
    /// </summary>
    private void OnDestroy()
    {
        Voice.StopAll();
        BossFight.Shutdown();
    }

    private void LoadHatKid()
    {
        acolyteBindposes = Assets.ReadBindposes("bindposes.bin");
        harvesterBindposes = Assets.ReadBindposes("harvester_bindposes.bin");

        var acolyteMat = Load<Material>("RoR2/DLC4/Acolyte/matAcolyteBody.mat");
        bodyMat = Assets.MakeMaterial(acolyteMat, "matHatKidBody", Assets.ReadTexture("hatkid_body.png"), false);
        faceMat = Assets.MakeMaterial(acolyteMat, "matHatKidFace", Assets.ReadTexture("hatkid_face.png"), true);
        umbrellaMat = Assets.MakeMaterial(acolyteMat, "matHatKidUmbrella", Assets.ReadTexture("umbrella.png"), false);

        // The Snatcher material starts from the Acolyte material. It adds a white-tinted glow
        // texture at power 2 and a purpled copy of the fresnel ramp when the base has one.
        var snatcher = Assets.MakeMaterial(acolyteMat, "matSnatcher", Assets.ReadTexture("snatcher_albedo.png"), false);
        snatcher.SetTexture("_EmTex", Assets.ReadTexture("snatcher_glow.png"));
        snatcher.SetColor("_EmColor", Color.white);
        snatcher.SetFloat("_EmPower", 2f);
        var ramp = snatcher.GetTexture("_FresnelRamp");
        if (ramp)
            snatcher.SetTexture("_FresnelRamp", Purple.Texture(ramp));

        BossSnatcher.snatcherMaterial = snatcher;
        // A mesh with no vertices; BossSnatcher assigns it to parts that should not show.
        BossSnatcher.emptyMesh = new Mesh { name = "HatKidSoulboundEmpty" };
    }

    private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        if (scene.name != StageScene)
            return;

        var found = 0;
        // Inactive objects are searched too. Models under a CharacterModel or CharacterBody belong
        // to live characters and are left alone, so only scene-placed Acolytes are dressed.
        foreach (var root in scene.GetRootGameObjects())
            foreach (var t in root.GetComponentsInChildren<Transform>(true))
                if (t.name == "mdlAcolyte" && !t.GetComponentInParent<CharacterModel>()
                    && !t.GetComponentInParent<CharacterBody>())
                {
                    HatKidify(t, "chained Acolyte (" + t.parent?.name + ")", ChainedScale);
                    found++;
                }

        if (found == 0)
            Logger.LogWarning("No Acolyte found in Soulbound Threshold");

        // The Acolytes are dressed even when recolouring is off; only the stage purple depends on
        // it.
        if (!RecolouredEffects)
            return;

        try { StagePurple.Apply(scene); }
        catch (Exception e) { Logger.LogError($"Stage purple failed: {e}"); }
    }

    /// <summary>
    /// Accepts either the model itself or an object above it and searches the descendants for
    /// mdlAcolyte. It throws if none is found and returns early if the model already has a
    /// HatKidNpc, so calling it twice is harmless.
    /// </summary>
    internal static void HatKidify(Transform mdlAcolyte, string what, float scale)
    {
        if (mdlAcolyte.name != "mdlAcolyte")
            mdlAcolyte = mdlAcolyte.GetComponentsInChildren<Transform>(true)
                .FirstOrDefault(t => t.name == "mdlAcolyte");
        if (!mdlAcolyte)
            throw new Exception("No mdlAcolyte in " + what);
        if (mdlAcolyte.GetComponent<HatKidNpc>())
            return;

        var npc = mdlAcolyte.gameObject.AddComponent<HatKidNpc>();
        npc.scale = scale;
        // Parts are matched by renderer name: the body, any eyes renderer by prefix, and the
        // weapon. The umbrella gets a material only if the weapon renderer had one.
        foreach (var r in mdlAcolyte.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            if (r.name == "acolyte_geo")
                npc.Add(r, Assets.ReadSkinnedMesh("hatkid_body.hkm", r, acolyteBindposes), bodyMat, false);
            else if (r.name.StartsWith("acolyte_eyes"))
                npc.Add(r, Assets.ReadSkinnedMesh("hatkid_face.hkm", r, acolyteBindposes), faceMat, true);
            else if (r.name == "Acolyte_Weapon_geo")
                npc.Add(r, Assets.ReadSkinnedMesh("umbrella.hkm", r, acolyteBindposes),
                    r.sharedMaterial ? umbrellaMat : null, false);
        }
        npc.Apply();
        mdlAcolyte.localScale = Vector3.one * scale;
        Log.LogInfo($"Hat Kid: {what} ({npc.Count} parts)");
    }

    private void SetUpBosses()
    {
        var found = 0;
        foreach (var prefab in BodyCatalog.allBodyPrefabs)
        {
            // The same name filter as BossRuntime.IsBoss: ReaperBoss bodies count, ReaperBossSoul
            // ones do not.
            if (!prefab || !prefab.name.StartsWith("ReaperBoss") || prefab.name.StartsWith("ReaperBossSoul"))
                continue;
            var model = prefab.GetComponent<ModelLocator>()?.modelTransform;
            var body = model ? model.Find("Harvester_Body")?.GetComponent<SkinnedMeshRenderer>() : null;
            if (!body)
                continue;

            // The component is added to each model only once. Its mesh is read against that
            // model's own body renderer.
            if (!model.GetComponent<BossSnatcher>())
                model.gameObject.AddComponent<BossSnatcher>().snatcherMesh =
                    Assets.ReadSkinnedMesh("snatcher.hkm", body, harvesterBindposes);
            found++;
            Logger.LogInfo($"Snatcher boss: {prefab.name} (model scale {model.localScale.x})");
        }

        if (found == 0)
            Logger.LogWarning("Soulbound Threshold boss body not found");
    }

    /// <summary>
    /// Blocks until the addressable has loaded. A missing asset throws, so the caller's try logs it
    /// and skips that setup step.
    /// </summary>
    internal static T Load<T>(string key) where T : UnityEngine.Object
    {
        var asset = Addressables.LoadAssetAsync<T>(key).WaitForCompletion();
        if (!asset)
            throw new Exception("Missing addressable " + key);
        return asset;
    }
}
