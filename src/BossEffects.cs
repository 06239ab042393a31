/*
 * Recolours the boss fight's prefabs purple when Setup runs once, and lets spawned projectiles
 * pick up purple copies afterwards. Setup collects every DLC4 address key, then gathers the boss
 * folder's prefabs, the extra prefabs and the GameObjects named in the fight's entity state
 * configurations, and recolours them in place through Purple. Effects and ghosts that the fight's
 * projectiles share with other content are cloned by Copy, and the projectile prefabs are
 * repointed at those clones. For the shared projectiles, the copies are only cached in the copies
 * map. BeforeStart swaps them into a spawned object's fields, so Setup must run before it for any
 * swap to happen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Diagnostics;
using HarmonyLib;
using UnityEngine;
using RoR2;
using RoR2.Projectile;
using UnityEngine.AddressableAssets;
using UnityEngine.AddressableAssets.ResourceLocators;
using UnityEngine.ResourceManagement.AsyncOperations;
using R2API;

namespace HatKidSoulbound
{
    // Recolours the boss fight's effects purple: prefabs loaded by address are tinted in place, and effects
    // shared with other content are replaced by purple copies.
    internal static class BossEffects
    {
        // Fight prefabs outside the boss folder.
        private static readonly string[] ExtraPrefabs =
        {
            "RoR2/DLC4/champrush/ReaperRevivalFX.prefab",
            "RoR2/DLC4/champrush/ChampRushReaperSpawnVFX.prefab",
            "RoR2/DLC4/MalachiteSpikeEffect.prefab",
            "RoR2/DLC4/MalachiteSpikeGroundEffect.prefab",
            "RoR2/DLC4/MalachiteSpikeGrower.prefab",
            "RoR2/DLC4/MalachiteSpikeGrowerProjectileInitialGhost.prefab",
            "RoR2/DLC4/MalachiteSpikePredictionEffect.prefab",
            "RoR2/DLC4/ReaperBossAssailSlashMalachiteProjectile.prefab",
            "RoR2/DLC4/ReaperBossAssailSlashMalachiteProjectileRightVariant.prefab"
        };

        // Bodies and projectiles recoloured as a whole, including their models' materials.
        private static readonly string[] BossBodies =
        {
            "RoR2/Junk_DLC4/WightProjectile/WightProjectileReaper.prefab",
            "RoR2/DLC4/ReaperBoss/ReaperBossSoulBody.prefab"
        };

        // Projectiles shared with other content: their effects and ghosts are copied, not recoloured in place.
        private static readonly string[] SharedProjectiles =
        {
            "RoR2/Base/ElitePoison/PoisonStakeProjectile.prefab",
            "RoR2/Base/ElitePoison/UrchinSeekingProjectile.prefab"
        };

        // Stage pieces recoloured by the start of their prefab name.
        private static readonly string[] StagePrefixes =
        {
            "CR_", "ChampRushOrb", "ChamprushOrb", "ChampRushReaper", "ChampRushRitual", "ChampRushPurgatory",
            "ChamprushFireNado", "ChamprushPitFire", "ReaperRevivalFX", "TeleportOutBoom", "AcoWightSkullCS_VFX",
            "Champrush_DoorPortal", "PortalToUltima", "Holder_ Quadrant"
        };

        private const string BossFolder = "RoR2/DLC4/ReaperBoss/";
        private const string StageFolder = "RoR2/DLC4/champrush/";
        /// <summary>
        /// Matches exactly 32 lowercase hex characters; a serialized string of that form is treated
        /// as an address key and loaded.
        /// </summary>
        private static readonly Regex Guid = new Regex("^[0-9a-f]{32}$");

        /// <summary>
        /// Every prefab Setup loads and keeps is recorded here.
        /// </summary>
        private static readonly List<GameObject> held = new List<GameObject>();
        /// <summary>
        /// Maps an original prefab to its purple copy, or to itself when no usable copy could be
        /// made; values include the copies themselves.
        /// </summary>
        private static readonly Dictionary<GameObject, GameObject> copies = new Dictionary<GameObject, GameObject>();
        internal static readonly HashSet<string> sharedProjectileNames = new HashSet<string>();

        public static void Setup()
        {
            // Timed only for the summary log line at the end.
            var run = Stopwatch.StartNew();

            // Every DLC4 key the resource locators know.
            var keys = new HashSet<string>();
            foreach (var locator in Addressables.ResourceLocators)
                foreach (object key in locator.Keys)
                {
                    string k = key as string;
                    if (k != null && k.StartsWith("RoR2/DLC4/")) keys.Add(k);
                }

            var effects = new HashSet<GameObject>();

            // Sorted keys give a fixed load order; an extra prefab that also sits in the boss
            // folder is only kept once, because the set rejects duplicates.
            foreach (string key in keys.Where(k => k.EndsWith(".prefab") && k.StartsWith(BossFolder)).Concat(ExtraPrefabs).OrderBy(k => k))
                Add(effects, TryLoad(key));

            // Effects referenced by the fight's entity state configurations.
            foreach (string key in keys.Where(k => k.EndsWith(".asset") && (k.StartsWith("RoR2/DLC4/ReaperBoss/EntityStates.") || k.Contains("/EntityStates.ChampRushReaper."))))
            {
                EntityStateConfiguration config = null;
                // WaitForCompletion blocks until the asset is loaded; a key that throws is
                // skipped.
                try { config = Addressables.LoadAssetAsync<EntityStateConfiguration>(key).WaitForCompletion(); }
                catch { continue; }
                if (!config) continue;

                foreach (var field in config.serializedFieldsCollection.serializedFields)
                {
                    // A serialized field holds either an object reference or a string, and only
                    // GameObject references or GUID-shaped strings are followed.
                    var asset = field.fieldValue.objectValue as GameObject;
                    if (asset != null) Add(effects, asset);
                    else if (field.fieldValue.stringValue != null && Guid.IsMatch(field.fieldValue.stringValue))
                        Add(effects, TryLoad(field.fieldValue.stringValue));
                }
            }

            int recoloured = 0;
            // Counted only when Purple.All returns true for that prefab.
            foreach (var go in effects)
                if (Purple.All(go, false)) recoloured++;

            // Bodies and projectiles recoloured whole.
            foreach (string key in BossBodies)
            {
                var body = TryLoad(key);
                if (!body) continue;
                held.Add(body);
                PurpleBody(body);
                recoloured++;
                // Bodies are kept out of effects unless they are projectiles; adding those lets
                // the projectile pass below handle them and the stage pass skip them.
                if (body.GetComponent<ProjectileController>()) effects.Add(body);
            }

            // Stage pieces.
            int stage = 0;
            // The prefix is tested against the file name after the stage folder, so a key ending
            // in "champrush/CR_Rock.prefab" matches "CR_".
            foreach (string key in keys.Where(k => k.StartsWith(StageFolder) && k.EndsWith(".prefab") && StagePrefixes.Any(p => k.Substring(StageFolder.Length).StartsWith(p))))
            {
                var stageGo = TryLoad(key);
                // Prefabs already recoloured as fight effects are not tinted a second time.
                if (!stageGo || effects.Contains(stageGo)) continue;
                held.Add(stageGo);
                foreach (var renderer in stageGo.GetComponentsInChildren<Renderer>(true))
                    Purple.Renderer(renderer, !IsEffect(renderer));
                foreach (var ps in stageGo.GetComponentsInChildren<ParticleSystem>(true))
                    Purple.Particles(ps);
                foreach (var light in stageGo.GetComponentsInChildren<Light>(true))
                    if (Purple.IsColoured(light.color)) light.color = Purple.Shift(light.color);
                stage++;
            }

            // Effects and ghosts the fight's projectiles share with other content are swapped for purple copies.
            int effectSwaps = 0;
            foreach (var effect in effects.Where(g => g.GetComponent<ProjectileController>()).ToList())
            {
                var pc = effect.GetComponent<ProjectileController>();
                foreach (var c in EffectFields(effect).ToList())
                {
                    var holder = c.Item1; var field = c.Item2; var go = c.Item3;
                    // Prefabs already purple in place, other projectiles and bodies are left as
                    // they are.
                    if (effects.Contains(go) || go.GetComponent<ProjectileController>() || go.GetComponent<CharacterBody>()) continue;
                    var effectCopy = Copy(go);
                    // Copy hands back the original when cloning failed or the prefab is already a
                    // copy, and then there is nothing to swap.
                    if (effectCopy == go) continue;
                    // Written into the prefab's own component, so every later spawn of it uses the
                    // copy.
                    field.SetValue(holder, effectCopy);
                    effectSwaps++;
                }

                // Handled after the field swaps; a ghost already in effects was recoloured in
                // place.
                var ghost = Ghost(pc);
                if (!ghost || effects.Contains(ghost)) continue;
                var ghostCopy = Copy(ghost);
                if (ghostCopy != ghost) { SetGhost(pc, ghostCopy); effectSwaps++; }
            }

            // Shared projectiles keep their plain look; purple copies of their effects and ghosts are made
            // here and swapped in when one is spawned.
            foreach (string key in SharedProjectiles)
            {
                // These prefabs are not changed here; their copies only go into the map for
                // BeforeStart to use.
                var go = TryLoad(key);
                var pc = go ? go.GetComponent<ProjectileController>() : null;
                if (!pc) continue;
                held.Add(go);
                sharedProjectileNames.Add(go.name);
                foreach (var c in EffectFields(go).ToList())
                {
                    var referenced = c.Item3;
                    if (referenced.GetComponent<ProjectileController>() || referenced.GetComponent<CharacterBody>()) continue;
                    Copy(referenced);
                }
                var ghost = Ghost(pc);
                if (ghost) Copy(ghost);
            }

            HatKidSoulboundPlugin.Log.LogInfo($"Purple boss effects: {effects.Count} boss prefabs ({recoloured} recoloured), {effectSwaps} shared effects copied, {stage} stage effects, {sharedProjectileNames.Count} shared projectiles ({run.ElapsedMilliseconds} ms)");
        }

        // Particles, trails, lines and renderers with an FX shader count as effects.
        internal static bool IsEffect(Renderer r) =>
            r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer ||
            r.sharedMaterials.Any(m => m && m.shader && m.shader.name.Contains("/FX/"));
        /// <summary>
        /// Yields each GameObject-typed instance field, public or private, on RoR2 components
        /// anywhere in go's hierarchy, including inactive objects, together with the component and
        /// field it sits in.
        /// </summary>
        private static IEnumerable<(Component, FieldInfo, GameObject)> EffectFields(GameObject go)
        {
            foreach (var c in go.GetComponentsInChildren<Component>(true))
            {
                if (!c || c is Transform) continue;
                var ns = c.GetType().Namespace; if (ns == null || !ns.StartsWith("RoR2")) continue;
                foreach (var f in c.GetType().GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                {
                    if (f.FieldType != typeof(GameObject)) continue;
                    var v = f.GetValue(c) as GameObject;
                    // A valid scene marks a live object rather than a prefab asset; objects inside
                    // go itself are skipped because they are recoloured along with it.
                    if (!v || v.scene.IsValid() || v.transform.IsChildOf(go.transform)) continue;
                    yield return (c, f, v);
                }
            }
        }

        /// <summary>
        /// Changes only the fields of the object it is given, replacing each reference that has a
        /// distinct cached copy; references with no copy are left untouched.
        /// </summary>
        internal static void BeforeStart(ProjectileController pc)
        {
            foreach (var c in EffectFields(pc.gameObject).ToList())
            {
                if (!copies.TryGetValue(c.Item3, out var copy) || copy == c.Item3) continue;
                c.Item2.SetValue(c.Item1, copy);
            }
            var ghost = Ghost(pc);
            // Logging is turned off here, since this runs for every spawn.
            if (ghost && copies.TryGetValue(ghost, out var gcopy) && gcopy != ghost)
                SetGhost(pc, gcopy, log: false);
        }

        /// <summary>
        /// Recolours the spawned object as a whole.
        /// </summary>
        internal static void AfterStart(ProjectileController pc) { Purple.All(pc.gameObject, false); }

        // Recolours a body, stops it tinting particles with its body colour, and tints its model's materials.
        internal static void PurpleBody(GameObject body)
        {
            // Disabling ColorParticlesWithBodyColor stops it from overwriting the particle colours
            // that Purple.All has just set.
            Purple.All(body, false);
            foreach (var c in body.GetComponentsInChildren<ColorParticlesWithBodyColor>(true)) c.enabled = false;
            var modelTransform = body.GetComponent<ModelLocator>()?.modelTransform;
            var model = modelTransform ? modelTransform.GetComponent<CharacterModel>() : null;
            if (model)
                for (int i = 0; i < model.baseRendererInfos.Length; i++)
                    if (model.baseRendererInfos[i].defaultMaterial)
                        model.baseRendererInfos[i].defaultMaterial = Purple.Material(model.baseRendererInfos[i].defaultMaterial, false);
        }

        /// <summary>
        /// Null or destroyed objects are ignored too; only objects newly added to the set are
        /// recorded in held.
        /// </summary>
        private static void Add(HashSet<GameObject> set, GameObject go)
        {
            // Bodies and masters are not effects.
            if (!go || go.GetComponent<CharacterBody>() || go.GetComponent<CharacterMaster>()) return;
            if (set.Add(go)) held.Add(go);
        }

        /// <summary>
        /// Loads synchronously and returns null when any exception is thrown.
        /// </summary>
        private static GameObject TryLoad(string key)
        {
            try { return Addressables.LoadAssetAsync<GameObject>(key).WaitForCompletion(); }
            catch { return null; }
        }

        // One purple copy per prefab, whoever arrives later finds it here.
        private static GameObject Copy(GameObject original)
        {
            // A cached result is returned, including an original that was cached against itself
            // after a failed copy, so a failure is never retried.
            if (copies.TryGetValue(original, out var existing)) return existing;
            // A prefab that is itself a copy is never copied again; this is a linear scan of the
            // map's values.
            if (copies.ContainsValue(original)) return original;
            GameObject result = original;
            var clone = PrefabAPI.InstantiateClone(original, original.name + "HatKidPurple", false);
            // The clone is kept only if Purple.All returns true and, when it has an
            // EffectComponent, ContentAddition.AddEffect accepts it; otherwise it is destroyed.
            if (Purple.All(clone, false) && (!clone.GetComponent<EffectComponent>() || ContentAddition.AddEffect(clone)))
                result = clone;
            else
                UnityEngine.Object.Destroy(clone);
            copies[original] = result;
            return result;
        }

        private static void SetGhost(ProjectileController pc, GameObject ghost, bool log = true)
        {
            // The prefab is set first, and the ghost asset references are then cleared.
            pc.ghostPrefab = ghost;
            // Ghost asset references are emptied so the prefab set above is the one used.
            foreach (var f in typeof(ProjectileController).GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                if (f.Name.IndexOf("ghost", StringComparison.OrdinalIgnoreCase) >= 0 && typeof(AssetReference).IsAssignableFrom(f.FieldType))
                    f.SetValue(pc, Activator.CreateInstance(f.FieldType, ""));
            if (log) HatKidSoulboundPlugin.Log.LogInfo($"Boss projectile {pc.name}: purple copy of its shared ghost ({ghost.name})");
        }

        private static GameObject Ghost(ProjectileController pc)
        {
            // A directly set ghost prefab wins; otherwise the first valid ghost AssetReference
            // field is loaded by its runtime key.
            if (pc.ghostPrefab) return pc.ghostPrefab;
            foreach (var f in typeof(ProjectileController).GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                if (f.Name.IndexOf("ghost", StringComparison.OrdinalIgnoreCase) >= 0 && f.GetValue(pc) is AssetReference r && r.RuntimeKeyIsValid())
                    return TryLoad(r.RuntimeKey.ToString());
            return null;
        }
    }
}
