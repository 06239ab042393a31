using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace HatKidSoulbound;

// What runs during the Soulbound Threshold boss fight:
//  - "FOOOOOOOOL" instead of the Anima Harvester's scream at phase 2,
//  - the boss's shared projectiles and his Urchin turrets turn purple.
internal static class BossRuntime
{
    // The Anima Harvester's phase 2 scream. The call is swallowed (false from the
    // prefix) and the voice line plays in its place a few seconds later.
    private const string ScreamEvent = "Play_Champ_Reaper_Phase2Transistion";
    private const float ScreamDelay = 5f; // before the line plays

    // Gain applied on top of the configured voice volume.
    internal const float VoiceGain = 1.035f;

    internal static byte[] foolVoice;

    public static void Setup(Harmony harmony)
    {
        if (HatKidSoulboundPlugin.RecolouredEffects)
            harmony.PatchAll(typeof(ProjectilePatches));

        // Resolved once and reused for every PostEvent overload found below.
        var prefix = new HarmonyMethod(typeof(BossRuntime).GetMethod(
            nameof(PostEventPrefix), BindingFlags.Static | BindingFlags.NonPublic));
        var hooked = 0;
        foreach (var method in typeof(AkSoundEngine).GetMethods(BindingFlags.Static | BindingFlags.Public))
        {
            // Only the overloads that return a playing id and take the event name as a string
            // first are hooked; the prefix reads that name from __args[0].
            if (method.Name != "PostEvent" || method.ReturnType != typeof(uint))
                continue;
            var parameters = method.GetParameters();
            if (parameters.Length < 2 || parameters[0].ParameterType != typeof(string))
                continue;
            // One prefix covers every matching overload, so the scream is caught whichever one the
            // game calls.
            harmony.Patch(method, prefix: prefix);
            hooked++;
        }
        HatKidSoulboundPlugin.Log.LogInfo($"Scream replacement: hooked {hooked} sound calls");

        if (HatKidSoulboundPlugin.RecolouredEffects)
            CharacterBody.onBodyStartGlobal += OnBodyStart;
    }

    // ---- the boss's shared projectiles ----
    [HarmonyPatch(typeof(ProjectileController), "Start")]
    private static class ProjectilePatches
    {
        /// <summary>
        /// __state carries to the postfix whether this projectile was recoloured, so AfterStart
        /// only runs for the ones BeforeStart touched.
        /// </summary>
        private static void Prefix(ProjectileController __instance, out bool __state)
        {
            __state = false;
            // An exception here is logged as a warning and the projectile starts normally in
            // green.
            try
            {
                if (!__instance || !Shared(__instance)) return;
                // Logged once per distinct text, so a repeated projectile with the same owner adds
                // no new lines.
                Once($"shared projectile {__instance.name} owner={(__instance.owner ? __instance.owner.name : "none")} bossSide={BossSide(__instance.owner)}");
                if (!BossSide(__instance.owner)) return;
                __state = true;
                BossEffects.BeforeStart(__instance);
            }
            catch (Exception e) { HatKidSoulboundPlugin.Log.LogWarning($"Purple projectile: {e.Message}"); }
        }

        private static void Postfix(ProjectileController __instance, bool __state)
        {
            if (__state && __instance)
                BossEffects.AfterStart(__instance);
        }
    }

    // ---- the scream ----
    // The scream is swallowed here and the voice is queued for a few seconds later.
    private static bool PostEventPrefix(object[] __args, ref uint __result)
    {
        // Any other event, or the scream with the voice setting off, goes through untouched.
        if (!(__args[0] is string name) || !string.Equals(name, ScreamEvent, StringComparison.OrdinalIgnoreCase)
            || !HatKidSoulboundPlugin.SnatcherVoice)
            return true;

        // A second scream inside the delay pushes the line back rather than queueing a second one.
        foolAt = Time.time + ScreamDelay;
        __result = 0; // no playing id
        return false;
    }

    public static void Update()
    {
        // foolAt below zero means nothing is queued; it is reset before playing so the line plays
        // once per scream.
        if (foolAt < 0 || Time.time < foolAt)
            return;
        foolAt = -1f;

        HatKidSoulboundPlugin.Log.LogInfo("Phase 2: FOOOOOOOOL instead of the scream");
        Voice.Play(foolVoice, HatKidSoulboundPlugin.VoiceVolume * VoiceGain);
    }

    internal static bool InSoulbound
        => SceneManager.GetActiveScene().name == "champrush";

    private static bool BossAlive()
        => CharacterBody.readOnlyInstancesList.Any(b =>
            b && IsBoss(b) && b.healthComponent && b.healthComponent.alive);

    /// <summary>
    /// ReaperBossSoul bodies share the prefix but are not taken as the boss.
    /// </summary>
    private static bool IsBoss(CharacterBody b)
        => b.name.StartsWith("ReaperBoss") && !b.name.StartsWith("ReaperBossSoul");

    private static bool BossSide(GameObject owner)
    {
        var body = owner ? owner.GetComponent<CharacterBody>() : null;
        // Urchin turrets tagged as his minions count as the boss's side too.
        return body && (IsBoss(body) || body.GetComponent<PurpleMinion>());
    }

    // Urchin turrets made in the Soulbound Threshold while the boss is alive are
    // taken as his and turned purple.
    private static void OnBodyStart(CharacterBody body)
    {
        if (!body.name.StartsWith("UrchinTurretBody"))
            return;

        // Turrets that already carry the component are skipped so it is never added twice.
        var minion = InSoulbound && BossAlive() && !body.GetComponent<PurpleMinion>();
        Once($"urchin {minion} scene={SceneManager.GetActiveScene().name} boss={BossAlive()}");
        if (minion)
            body.gameObject.AddComponent<PurpleMinion>();
    }

    private static float foolAt = -1f;

    private static readonly HashSet<string> logged = new HashSet<string>();

    private static void Once(string what)
    {
        if (logged.Add(what))
            HatKidSoulboundPlugin.Log.LogInfo($"Purple: {what}");
    }

    /// <summary>
    /// Only prefabs listed as shared are recoloured; the catalog prefab name is used because
    /// instance names carry a clone suffix.
    /// </summary>
    private static bool Shared(ProjectileController pc)
    {
        var prefab = ProjectileCatalog.GetProjectilePrefab(pc.catalogIndex);
        return prefab && BossEffects.sharedProjectileNames.Contains(prefab.name);
    }
}
