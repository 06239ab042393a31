using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;
using UnityEngine.SceneManagement;

namespace HatKidSoulbound
{
    /// <summary>
    /// Runs late in the frame order so the tinting in LateUpdate lands after the game's own scripts
    /// have set colours for the frame.
    /// </summary>
    [DefaultExecutionOrder(10000)]
    public class StagePurple : MonoBehaviour
    {
        /// <summary>
        /// Each holder carries whether it is a wisp; wisp renderers are never treated as solid
        /// surfaces when tinted.
        /// </summary>
        private readonly List<(Transform t, bool wisp)> roots = new List<(Transform, bool)>();
        private readonly List<Transform> skyRoots = new List<Transform>();
        /// <summary>
        /// Instance ids of renderers and lights already handled, so the repeated scans tint each
        /// object only once.
        /// </summary>
        private readonly HashSet<int> done = new HashSet<int>();
        private readonly List<Renderer> renderers = new List<Renderer>();
        private readonly List<Light> lights = new List<Light>();

        private static readonly string[] SkyTargets =
        {
            "HOLDER: Cloud Floor", "HOLDER: VFX/CloudPortalVortex",
            "HOLDER: VFX/mdlRush_VFXCylinder*", // the portal ring around the vortex
            "HOLDER: VFX/Disabled on switch/EnvRushFogVFX*",
            "HOLDER: VFX/Disabled on switch/EnvSad1FogVFX*"
        };

        /// <summary>
        /// Each entry is a path, whether it is a wisp and whether only the copy near the pit
        /// counts. A segment ending in "*" matches any child whose name starts with the rest.
        /// </summary>
        private static readonly (string, bool, bool)[] Targets =
        {
            ("HOLDER: VFX/RUSH_LavaStreamA*", true, true),
            ("HOLDER: MissionObjects", false, false),                // switch, trigger, telepad
            ("Holder: Quadrant System", false, false),
            ("HOLDER: VFX/ChamprushOrb", false, false),
            ("HOLDER: VFX/ReaperBossReviveVFX", false, false),
            ("HOLDER: VFX/FirePit VFX", false, false), // fire burning in the pit
            ("HOLDER: VFX/RUSH_LavaPlane", true, false),
            ("HOLDER: VFX/Disabled on switch/EnvChamprushPitFogVFX", false, false),
            ("HOLDER: VFX/CR_*", false, false),
            ("HOLDER: Column Base", false, false), ("HOLDER: Column Left", false, false), ("HOLDER: Column Right", false, false),
            ("HOLDER: Terrain/HOLDER_ Sky Crystals", true, false)
        };

        private static readonly string[] Lights = { "Point Light (3)", "Point Light (22)", "Point Light (23)", "Point Light (6)", "Point Light (5)", "Point Light (18)" };

        /// <summary>
        /// Builds the recolouring object inside the given scene, so it goes away when that scene
        /// unloads, then resolves every target path against the scene's root objects.
        /// </summary>
        public static void Apply(Scene scene)
        {
            var go = new GameObject("HatKidSoulboundStagePurple");
            SceneManager.MoveGameObjectToScene(go, scene);
            var p = go.AddComponent<StagePurple>();

            var roots = scene.GetRootGameObjects();
            foreach (var (path, wisp, atPit) in Targets)
            {
                var parts = path.Split('/');
                // Only the first segment is matched against root objects; later segments walk one
                // level of children at a time.
                var root = roots.FirstOrDefault(r => r.name == parts[0]);
                if (!root)
                {
                    HatKidSoulboundPlugin.Log.LogWarning($"Stage purple: no {parts[0]}");
                    continue;
                }

                IEnumerable<Transform> found = new[] { root.transform };
                for (var i = 1; i < parts.Length; i++)
                {
                    var part = parts[i];
                    // The list is materialised on each level because the lambda captures part;
                    // left lazy, the query would be evaluated later with the wrong segment.
                    found = found.SelectMany(t => t.Cast<Transform>())
                        .Where(c => part.EndsWith("*") ? c.name.StartsWith(part.TrimEnd('*')) : c.name == part).ToList();
                }
                if (atPit) found = found.Where(AtPit).ToList(); // only the one beside the stage

                foreach (var t in found) p.roots.Add((t, wisp));
                if (!found.Any()) HatKidSoulboundPlugin.Log.LogWarning($"Stage purple: no {path}");
            }

            // With the sky switch off this loop never runs and the sky holders stay untouched.
            foreach (var path in PurpleSkyEnabled ? SkyTargets : new string[0])
            {
                var found = Find(roots, path);
                p.skyRoots.AddRange(found);
                if (found.Count == 0) HatKidSoulboundPlugin.Log.LogWarning($"Stage purple: no {path}");
            }

            var lightsRoot = roots.FirstOrDefault(r => r.name == "HOLDER: Lights");
            if (lightsRoot)
                foreach (var l in lightsRoot.GetComponentsInChildren<Light>(true))
                    if (Lights.Contains(l.name)) p.lights.Add(l);

            // The first scan runs at once so the stage is purple on its first rendered frame, not
            // a second later.
            p.Scan();
            HatKidSoulboundPlugin.Log.LogInfo($"Stage purple: {p.roots.Count} holders, {p.renderers.Count} renderers, {p.lights.Count} lights");
        }

        private const bool PurpleSkyEnabled = false;

        private MaterialPropertyBlock block;
        private float nextScan;

        private void KeepSky()
        {
            var sky = RenderSettings.skybox;
            // Skips while a capture is being rendered and when the skybox is already one of the
            // purple results, so a purple sky is never recoloured again.
            if (capturing || !sky || purpleSkies.ContainsValue(sky)) return;

            Material purple;
            if (!purpleSkies.TryGetValue(sky, out purple))
            {
                try { purple = MakePurpleSky(sky); }
                catch (System.Exception e)
                {
                    HatKidSoulboundPlugin.Log.LogWarning($"Couldn't recolour the sky: {e.Message}");
                    // Caching the original against itself marks this sky as failed, so the costly
                    // capture is not retried every call.
                    purple = sky; // better than plain white
                }
                purpleSkies[sky] = purple;
            }
            // A sky that could not be recoloured keeps its own material and leaves originalSky
            // unchanged.
            if (purple == sky) return;

            originalSky = sky;
            RenderSettings.skybox = purple;
        }

        private static bool capturing; // the capture camera's cull must see the world's sky

        private Material originalSky;

        /// <summary>
        /// Renders the sky to a cubemap, then remaps each texel onto purple.
        /// </summary>
        private static UnityEngine.Material MakePurpleSky(UnityEngine.Material sky)
        {
            var tex = sky.GetTexture("_Tex");
            if (!sky.HasProperty("_Tex") || !tex) return sky;

            // The cubemap edge follows the texture width but stays between 128 and 1024; a 2048
            // texture gives 1024 px faces.
            var size = Mathf.Clamp(tex.width, 128, 1024);

            var look = new Material(sky) { name = sky.name + "_Capture" };
            // Grey 0.5 tint with exposure 1 and no rotation captures the texture's own colours, so
            // the stored tint can be applied afterwards without doubling it.
            look.SetColor("_Tint", new Color(.5f, .5f, .5f, .5f));
            look.SetFloat("_Exposure", 1f);
            look.SetFloat("_Rotation", 0f);

            var original = RenderSettings.skybox;
            var cube = new RenderTexture(size, size, 16, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB)
            {
                dimension = UnityEngine.Rendering.TextureDimension.Cube
            };

            var gameObject = new GameObject("HatKidSoulboundSkyCapture");
            // The flag holds until the finally block, so KeepSky cannot swap the sky while the
            // capture camera renders it.
            capturing = true;
            try
            {
                RenderSettings.skybox = look;
                var cam = gameObject.AddComponent<UnityEngine.Camera>();
                cam.enabled = false;
                // An empty culling mask and skybox clearing leave only the sky in the six faces.
                cam.cullingMask = 0;
                cam.clearFlags = CameraClearFlags.Skybox;
                cam.RenderToCubemap(cube);
            }
            finally
            {
                RenderSettings.skybox = original;
                capturing = false;
                Object.Destroy(gameObject);
            }

            // Faces are copied one at a time through a small readable buffer.
            var temp = RenderTexture.GetTemporary(size, size, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            var readable = new Texture2D(size, size, TextureFormat.RGBA32, false);
            var purple = new Cubemap(size, TextureFormat.RGBA32, false) { name = tex.name + "_Purple" };

            var previous = RenderTexture.active;
            for (var face = 0; face < 6; face++)
            {
                // A render texture cannot be read straight into a Cubemap, so each face goes
                // through the temporary texture and ReadPixels.
                Graphics.CopyTexture(cube, face, 0, temp, 0, 0);
                RenderTexture.active = temp;
                readable.ReadPixels(new Rect(0, 0, size, size), 0, 0);
                var pixels = readable.GetPixels();
                for (var i = 0; i < pixels.Length; i++) pixels[i] = Purple.Force(pixels[i], 0f, .06f);
                purple.SetPixels(pixels, (CubemapFace)face);
            }
            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(temp);
            Object.Destroy(readable);

            cube.Release();
            Object.Destroy(cube);
            // Mip maps are not rebuilt and the texture is made unreadable, freeing its CPU copy
            // after the pixels are uploaded.
            purple.Apply(false, true);
            Object.Destroy(look);

            var out_ = new Material(sky) { name = sky.name + "_Purple" };
            out_.SetTexture("_Tex", purple);
            var tint = sky.GetColor("_Tint");
            // The old tint becomes grey of equal brightness so it no longer colours the purple
            // texture; a tint of (1, 0.5, 0) gives about 0.59.
            var lum = tint.r * .299f + tint.g * .587f + tint.b * .114f;
            out_.SetColor("_Tint", new Color(lum, lum, lum, tint.a));
            HatKidSoulboundPlugin.Log.LogInfo($"Stage purple: sky {sky.name} recoloured ({size} px cubemap)");
            return out_;
        }

        private void PurpleSky()
        {
            KeepSky();

            var touched = 0;
            foreach (var volume in FindObjectsOfType<PostProcessVolume>(true))
            {
                // Only the stage's own post-processing profiles are changed. Reading
                // volume.profile makes a per-volume copy, so the shared asset is left alone.
                if (!volume.sharedProfile || !volume.sharedProfile.name.StartsWith("ppSceneChamprush")) continue;
                if (!volume.profile.TryGetSettings(out RampFog fog)) continue;
                // Start, middle and end of the fog get rising amounts of 0.3, 0.4 and 0.5.
                fog.fogColorStart.value = Purple.Force(fog.fogColorStart.value, .3f, 0f);
                fog.fogColorMid.value = Purple.Force(fog.fogColorMid.value, .4f, 0f);
                fog.fogColorEnd.value = Purple.Force(fog.fogColorEnd.value, .5f, 0f);
                touched++;
            }
            HatKidSoulboundPlugin.Log.LogInfo($"Stage purple: sky {(RenderSettings.skybox ? RenderSettings.skybox.name : "none")}, {touched} fog profiles");
        }

        private void OnEnable()
        {
            UnityEngine.Camera.onPreCull += PreCull;
        }

        private void OnDisable()
        {
            UnityEngine.Camera.onPreCull -= PreCull;
        }

        private void PreCull(UnityEngine.Camera cam)
        {
        }

        private void OnDestroy()
        {
            // Switching off should not leave the purple sky behind.
            Material purple;
            // The sky is put back only if the current sky is still this stage's purple one; a sky
            // set by anything else since is kept.
            if (!originalSky || !RenderSettings.skybox || !purpleSkies.TryGetValue(originalSky, out purple)) return;
            if (RenderSettings.skybox == purple) RenderSettings.skybox = originalSky;
        }

        private static readonly Dictionary<Material, Material> purpleSkies = new Dictionary<Material, Material>();

        private static List<Transform> Find(GameObject[] sceneRoots, string path)
        {
            var parts = path.Split('/');
            var root = sceneRoots.FirstOrDefault(r => r.name == parts[0]);
            if (!root) return new List<Transform>();
            IEnumerable<Transform> found = new[] { root.transform };
            for (var i = 1; i < parts.Length; i++)
            {
                var part = parts[i];
                found = found.SelectMany(t => t.Cast<Transform>())
                    .Where(c => part.EndsWith("*") ? c.name.StartsWith(part.TrimEnd('*')) : c.name == part).ToList();
            }
            return found.ToList();
        }

        private void Scan()
        {
            foreach (var holder in skyRoots)
            {
                if (!holder) continue;
                foreach (var r in holder.GetComponentsInChildren<Renderer>(true))
                {
                    // Recording the id comes before any other test, so a skipped renderer is also
                    // never checked again.
                    if (!done.Add(r.GetInstanceID())) continue;
                    Purple.SkyRenderer(r);
                    renderers.Add(r);
                }
            }

            foreach (var (root, wisp) in roots)
            {
                if (!root) continue;
                foreach (var r in root.GetComponentsInChildren<Renderer>(true))
                {
                    // Renderers under characters or NPCs are marked done but left untinted; solid
                    // surfaces are tinted as such unless the holder is a wisp or the renderer is
                    // an effect.
                    if (!done.Add(r.GetInstanceID()) || Skip(r.transform)) continue;
                    Purple.Renderer(r, !wisp && !IsEffect(r));
                    // Pit fog also gets a stronger 0.45 tint on the _TintColor of each of its
                    // material instances.
                    if (PathHas(r.transform, "EnvChamprushPitFogVFX"))
                        foreach (var m in r.materials)
                            if (m.HasProperty("_TintColor")) m.SetColor("_TintColor", Purple.Force(m.GetColor("_TintColor"), .45f, 0f));
                    var particles = r.GetComponent<ParticleSystem>();
                    if (particles) Purple.Particles(particles);
                    renderers.Add(r);
                }
                foreach (var l in root.GetComponentsInChildren<Light>(true))
                {
                    if (!done.Add(l.GetInstanceID()) || Skip(l.transform)) continue;
                    lights.Add(l);
                }
            }
        }

        private static bool PathHas(Transform t, string name)
        {
            for (; t; t = t.parent) if (t.name == name) return true;
            return false;
        }

        private static bool AtPit(Transform t)
        {
            var r = t.GetComponentInChildren<Renderer>(true);
            var centre = r ? r.bounds.center : t.position;
            // Horizontal distance from (0, 3) in x and z; the pit counts as within 60 units and
            // between heights -40 and -110.
            var o = new Vector2(centre.x, centre.z - 3f);
            return o.magnitude < 60f && centre.y < -40f && centre.y > -110f;
        }

        private static bool IsEffect(Renderer r)
        {
            if (r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer) return true;
            // Particle, trail and line renderers, and any material whose shader name contains
            // "/FX/", count as effects.
            return r.sharedMaterials.Any(m => m && m.shader && m.shader.name.Contains("/FX/"));
        }

        private static bool Skip(Transform t)
        {
            // NPCs, players and their characters carry their own identity
            return t.GetComponentInParent<HatKidNpc>() || t.GetComponentInParent<CharacterBody>() || t.GetComponentInParent<CharacterModel>();
        }

        private void LateUpdate()
        {
            if (Time.time >= nextScan)
            {
                // A rescan once a second catches objects spawned after load; the done set keeps it
                // to new ones.
                nextScan = Time.time + 1f;
                Scan();
            }

            foreach (var l in lights)
                if (l && Purple.IsColoured(l.color)) l.color = Purple.Shift(l.color);

            block = block ?? new MaterialPropertyBlock();
            foreach (var r in renderers)
                if (r && r.HasPropertyBlock() && r.isVisible) Purple.Block(r, block);
        }
    }
}
