/*
 * Recolours one stage towards purple from a component that Apply attaches to a new object in the
 * given scene. Apply resolves named holder paths into holder roots, sky roots and a fixed set of
 * holder lights, then runs Scan, PurpleSky and WholeStage in that order. A shared set of instance
 * IDs means each renderer or light is handled by the first pass that reaches it. Afterwards
 * LateUpdate keeps the skybox swapped, rescans holders each second and shifts tracked lights and
 * property blocks each frame, while the recoloured sky is cached per original material and put
 * back on destroy.
 */
using RoR2;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace HatKidSoulbound
{
	/// <summary>
	/// Execution order 10000 runs this LateUpdate after scripts with lower order values, so its
	/// colour changes are the last written each frame.
	/// </summary>
	[DefaultExecutionOrder(10000)]
	public class StagePurple : MonoBehaviour
	{
		/// <summary>
		/// Every renderer under these paths gets Purple.SkyRenderer in Scan, with no Skip check; a
		/// trailing '*' matches children whose names start with the text before it.
		/// </summary>
		static readonly string[] SkyTargets =
		{
			"HOLDER: Cloud Floor",
			"HOLDER: VFX/CloudPortalVortex",
			"HOLDER: VFX/mdlRush_VFXCylinder*",
			"HOLDER: VFX/Disabled on switch/EnvRushFogVFX*",
			"HOLDER: VFX/Disabled on switch/EnvSad1FogVFX*",
			"HOLDER: Weather",
			"HOLDER: VFX/mdlLavaLake*",
		};

		/// <summary>
		/// Holder roots with their allColours flag; when it is set, Scan passes false as the second
		/// argument to Purple.Renderer even for non-effect renderers.
		/// </summary>
		readonly List<(Transform t, bool allColours)> roots = new List<(Transform, bool)>();
		readonly List<Transform> skyRoots = new List<Transform>();
		/// <summary>
		/// Instance IDs of every renderer and light already handled, shared by Scan, WholeStage and
		/// the holder-light lookup; a failed Add is what stops a later pass from handling the same
		/// object again.
		/// </summary>
		readonly HashSet<int> done = new HashSet<int>();
		readonly List<Renderer> renderers = new List<Renderer>();
		readonly List<Light> lights = new List<Light>();
		MaterialPropertyBlock block;
		/// <summary>
		/// Time.time at which LateUpdate next calls Scan; it starts at 0, so the first LateUpdate
		/// rescans at once.
		/// </summary>
		float nextScan;

		/// <summary>
		/// Path substrings that make WholeStage count a non-effect renderer as glowing.
		/// </summary>
		static readonly string[] GlowingScenery = { "Lava", "Waterfall", "River", "Geyser", "Jumppad", "Jumpad", "Billboard" };

		/// <summary>
		/// When atPit is set, only matches that pass AtPit are kept.
		/// </summary>
		static readonly (string path, bool allColours, bool atPit)[] Targets =
		{
			("HOLDER: VFX/RUSH_LavaStreamA*", true, true),
			("HOLDER: MissionObjects", false, false),
			("Holder: Quadrant System", false, false),
			("HOLDER: VFX/ChamprushOrb", false, false),
			("HOLDER: VFX/ReaperBossReviveVFX", false, false),
			("HOLDER: VFX/FirePit VFX", false, false),
			("HOLDER: VFX/RUSH_LavaPlane", true, false),
			("HOLDER: VFX/Disabled on switch/EnvChamprushPitFogVFX", false, false),
			("HOLDER: VFX/CR_*", false, false),
			("HOLDER: Column Base", false, false),
			("HOLDER: Column Left", false, false),
			("HOLDER: Column Right", false, false),
			("HOLDER: Terrain/HOLDER_ Sky Crystals", true, false),
		};

		// Matched by name within the lights holder.
		static readonly string[] Lights =
		{
			"Point Light (3)", "Point Light (22)", "Point Light (23)", "Point Light (6)", "Point Light (5)", "Point Light (18)",
		};

		public static void Apply(Scene scene)
		{
			var go = new GameObject("HatKidSoulboundStagePurple");
			SceneManager.MoveGameObjectToScene(go, scene);
			var stagePurple = go.AddComponent<StagePurple>();

			var sceneRoots = scene.GetRootGameObjects();
			foreach (var (path, allColours, atPit) in Targets)
			{
				var parts = path.Split('/');
				var root = sceneRoots.FirstOrDefault(r => r.name == parts[0]);
				if (!root)
				{
					HatKidSoulboundPlugin.Log.LogWarning($"Stage purple: no {parts[0]}");
					continue;
				}
				IEnumerable<Transform> found = new[] { root.transform };
				for (int i = 1; i < parts.Length; i++)
				{
					string part = parts[i];
					// Each step replaces the set with matching direct children, so a path matches
					// only at exactly its depth; ToList evaluates each level immediately.
					found = found.SelectMany(t => t.Cast<Transform>())
						.Where(c => part.EndsWith("*") ? c.name.StartsWith(part.TrimEnd('*')) : c.name == part)
						.ToList();
				}
				if (atPit) found = found.Where(AtPit).ToList();
				foreach (var t in found) stagePurple.roots.Add((t, allColours));
				if (!found.Any()) HatKidSoulboundPlugin.Log.LogWarning($"Stage purple: no {path}");
			}

			foreach (string path in SkyTargets)
			{
				var found = Find(sceneRoots, path);
				stagePurple.skyRoots.AddRange(found);
				if (found.Count == 0) HatKidSoulboundPlugin.Log.LogWarning($"Stage purple: no {path}");
			}

			// Holder lights go into done before WholeStage runs, so the whole-stage pass leaves
			// them to the per-frame shift in LateUpdate.
			var lightsHolder = sceneRoots.FirstOrDefault(r => r.name == "HOLDER: Lights");
			if (lightsHolder)
				foreach (var light in lightsHolder.GetComponentsInChildren<Light>(true))
					if (Lights.Contains(light.name) && stagePurple.done.Add(light.GetInstanceID())) stagePurple.lights.Add(light);

			// Scan runs before WholeStage so that holder renderers are claimed in done first;
			// otherwise they would get the whole-stage treatment instead.
			stagePurple.Scan();
			stagePurple.PurpleSky();

			// The rest of the stage
			var sw = System.Diagnostics.Stopwatch.StartNew();
			int rest = stagePurple.WholeStage(sceneRoots, out int lightCount);

			HatKidSoulboundPlugin.Log.LogInfo(
				$"Stage purple: {stagePurple.roots.Count} holders, {stagePurple.renderers.Count} renderers, {stagePurple.lights.Count} lights; " +
				$"rest of the stage: {rest} renderers, {lightCount} lights ({sw.ElapsedMilliseconds} ms)");
		}

		const bool PurpleSkyEnabled = true;
		Material originalSky;
		static readonly Dictionary<Material, Material> purpleSkies = new Dictionary<Material, Material>();
		static bool capturing;

		void KeepSky()
		{
			// RenderToCubemap in MakePurpleSky fires Camera.onPreCull, and this flag keeps KeepSky
			// from swapping out the sky being captured.
			if (capturing) return;

			// A material that is one of the recoloured ones is already in place
			var current = RenderSettings.skybox;
			if (!current || purpleSkies.ContainsValue(current)) return;

			if (!purpleSkies.TryGetValue(current, out var purple))
			{
				try { purple = MakePurpleSky(current); }
				catch (System.Exception e)
				{
					HatKidSoulboundPlugin.Log.LogWarning($"Couldn't recolour the sky: {e.Message}");
					// A failure caches the sky as its own purple version, so it is not retried
					// every frame and the check below leaves the sky unchanged.
					purple = current;
				}
				purpleSkies[current] = purple;
			}
			if (purple == current) return;

			originalSky = current;
			RenderSettings.skybox = purple;
		}

		static Material MakePurpleSky(Material sky)
		{
			var tex = sky.GetTexture("_Tex");
			if (!sky.HasProperty("_Tex") || !tex) return sky;
			// A 2048 px texture gives a 1024 px cubemap and a 64 px one gives 128.
			int size = Mathf.Clamp(tex.width, 128, 1024);

			var flatSky = new Material(sky)
			{
				name = sky.name + "_Capture",
			};
			// The capture uses a copy with tint, exposure and rotation reset, so the cubemap holds
			// the texture without the stage's own adjustments.
			flatSky.SetColor("_Tint", new Color(.5f, .5f, .5f, .5f));
			flatSky.SetFloat("_Exposure", 1f);
			flatSky.SetFloat("_Rotation", 0f);

			var previous = RenderSettings.skybox;
			var cubemap = new RenderTexture(size, size, 16, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB) { dimension = UnityEngine.Rendering.TextureDimension.Cube };
			var camObj = new GameObject("HatKidSoulboundSkyCapture");
			capturing = true;
			try
			{
				RenderSettings.skybox = flatSky;
				var cam = camObj.AddComponent<Camera>();
				cam.enabled = false;              // rendered by hand below
				cam.cullingMask = 0;              // the skybox doesn't need the scene
				cam.clearFlags = CameraClearFlags.Skybox;
				cam.RenderToCubemap(cubemap);
			}
			finally
			{
				// Runs even if the capture throws, so the scene's sky and the capturing flag are
				// always put back.
				RenderSettings.skybox = previous;
				capturing = false;
				Object.Destroy(camObj);
			}

			// And pushed towards purple
			var face = RenderTexture.GetTemporary(size, size, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
			var faceTexture = new Texture2D(size, size, TextureFormat.RGBA32, false);
			var purpleCubemap = new Cubemap(size, TextureFormat.RGBA32, false)
			{
				name = tex.name + "_Purple",
			};
			var saved = RenderTexture.active;
			for (int i = 0; i < 6; i++)
			{
				// Each cube face is copied into a temporary 2D target and read back to the CPU
				// through the active render texture before recolouring.
				Graphics.CopyTexture(cubemap, i, 0, face, 0, 0);
				RenderTexture.active = face;
				faceTexture.ReadPixels(new Rect(0, 0, size, size), 0, 0);
				var pixels = faceTexture.GetPixels();
				for (int j = 0; j < pixels.Length; j++)
					pixels[j] = Purple.Force(pixels[j], minSaturation: 0f, minSaturationToShift: .06f);
				purpleCubemap.SetPixels(pixels, (CubemapFace)i);
			}
			RenderTexture.active = saved;
			RenderTexture.ReleaseTemporary(face);
			Object.Destroy(faceTexture);
			cubemap.Release();
			Object.Destroy(cubemap);

			// Uploads the six faces and drops the CPU copy.
			purpleCubemap.Apply(updateMipmaps: false, makeNoLongerReadable: true);
			Object.Destroy(flatSky);

			var mat = new Material(sky)
			{
				name = sky.name + "_Purple",
			};
			mat.SetTexture("_Tex", purpleCubemap);
			// White at the same overall brightness
			var t = sky.GetColor("_Tint");
			// Rec. 601 luma weights: a tint of (.5, .5, .5) stays .5 grey, and a pure red (1, 0,
			// 0) becomes .299 grey.
			float bright = t.r * .299f + t.g * .587f + t.b * .114f;
			mat.SetColor("_Tint", new Color(bright, bright, bright, t.a));

			HatKidSoulboundPlugin.Log.LogInfo($"Stage purple: sky {sky.name} recoloured ({size} px cubemap)");
			return mat;
		}

		void PurpleSky()
		{
			KeepSky();

			int fogProfiles = 0;
			// Passing true also finds volumes on inactive objects.
			foreach (var volume in Object.FindObjectsOfType<UnityEngine.Rendering.PostProcessing.PostProcessVolume>(true))
			{
				if (!volume.sharedProfile || !volume.sharedProfile.name.StartsWith("ppSceneChamprush")) continue;
				if (!volume.profile.TryGetSettings<RampFog>(out var ramp)) continue;
				ramp.fogColorStart.value = Purple.Force(ramp.fogColorStart.value, minSaturation: .30f, minSaturationToShift: 0f);
				ramp.fogColorMid.value = Purple.Force(ramp.fogColorMid.value, minSaturation: .40f, minSaturationToShift: 0f);
				ramp.fogColorEnd.value = Purple.Force(ramp.fogColorEnd.value, minSaturation: .50f, minSaturationToShift: 0f);
				fogProfiles++;
			}

			HatKidSoulboundPlugin.Log.LogInfo(
				$"Stage purple: sky {(RenderSettings.skybox ? RenderSettings.skybox.name : "none")}, " +
				$"{fogProfiles} fog profiles");
		}

		// Once before every camera draws, so each render sees the recoloured sky.
		void OnEnable() => Camera.onPreCull += PreCull;
		void OnDisable() => Camera.onPreCull -= PreCull;
		void PreCull(Camera cam) => KeepSky();

		// Return the sky to what was found on the way in.
		void OnDestroy()
		{
			// The sky is restored only if it is still the purple version made from originalSky, so
			// a sky set by something else afterwards is left alone.
			if (originalSky && RenderSettings.skybox && purpleSkies.TryGetValue(originalSky, out var purple)
				&& RenderSettings.skybox == purple)
				RenderSettings.skybox = originalSky;
		}

		int WholeStage(GameObject[] sceneRoots, out int lightCount)
		{
			int count = 0;
			lightCount = 0;
			// The scope opened by Purple.GreenFamily is disposed when the whole pass ends.
			using (Purple.GreenFamily())
			{
				foreach (var root in sceneRoots)
				{
					foreach (var r in root.GetComponentsInChildren<Renderer>(true))
					{
						if (!done.Add(r.GetInstanceID()) || Skip(r.transform)) continue;
						string path = PathOf(r.transform);
						// Geyser effects get the sky treatment rather than the glowing or plain
						// renderer path.
						if (path.Contains("RUSH_Geyser") && IsEffect(r))
						{
							Purple.SkyRenderer(r);
							count++;
							continue;
						}
						bool glowing = IsEffect(r) || GlowingScenery.Any(path.Contains);
						Purple.Renderer(r, !glowing);
						var ps = r.GetComponent<ParticleSystem>();
						if (ps) Purple.Particles(ps);
						count++;
					}

					foreach (var light in root.GetComponentsInChildren<Light>(true))
					{
						if (!done.Add(light.GetInstanceID()) || Skip(light.transform)) continue;
						Color.RGBToHSV(light.color, out _, out float saturation, out _);
						bool geyser = PathHas(light.transform, t => t.name.StartsWith("RUSH_Geyser"));
						// A light below .08 saturation is left alone, even under a geyser; geyser
						// lights are forced to at least .5 saturation.
						if ((Purple.IsGreenFamily(light.color) || geyser) && saturation > .08f)
						{
							light.color = Purple.Force(light.color, minSaturation: geyser ? .5f : 0f, minSaturationToShift: 0f);
							lightCount++;
						}
					}
				}
			}
			return count;
		}

		static string PathOf(Transform t)
		{
			var names = new List<string>();
			// Walks up to the scene root, giving a path such as "HOLDER: VFX/RUSH_Geyser/child"
			// once reversed.
			for (var c = t; c; c = c.parent) names.Add(c.name);
			names.Reverse();
			return string.Join("/", names);
		}

		/// <summary>
		/// Same path walk as in Apply, returning an empty list when the top-level root is absent.
		/// </summary>
		static List<Transform> Find(GameObject[] sceneRoots, string path)
		{
			var parts = path.Split('/');
			var root = sceneRoots.FirstOrDefault(r => r.name == parts[0]);
			if (!root) return new List<Transform>();
			IEnumerable<Transform> found = new[] { root.transform };
			for (int i = 1; i < parts.Length; i++)
			{
				string part = parts[i];
				found = found.SelectMany(t => t.Cast<Transform>())
					.Where(c => part.EndsWith("*") ? c.name.StartsWith(part.TrimEnd('*')) : c.name == part)
					.ToList();
			}
			return found.ToList();
		}

		void Scan()
		{
			foreach (var root in skyRoots)
			{
				if (!root) continue;
				foreach (var r in root.GetComponentsInChildren<Renderer>(true))
					if (done.Add(r.GetInstanceID()))
					{
						Purple.SkyRenderer(r);
						renderers.Add(r);
					}
			}

			foreach (var (root, allColours) in roots)
			{
				if (!root) continue;
				foreach (var r in root.GetComponentsInChildren<Renderer>(true))
				{
					// The ID is recorded before Skip is tested, so a skipped renderer is never
					// tested again on later scans.
					if (!done.Add(r.GetInstanceID()) || Skip(r.transform)) continue;
					Purple.Renderer(r, !allColours && !IsEffect(r));
					// r.materials gives this renderer its own material copies, so the pit fog tint
					// does not reach other renderers sharing those materials.
					if (PathHas(r.transform, "EnvChamprushPitFogVFX"))
						foreach (var m in r.materials)
							if (m.HasProperty("_TintColor"))
								m.SetColor("_TintColor", Purple.Force(m.GetColor("_TintColor"), minSaturation: .45f, minSaturationToShift: 0f));
					var ps = r.GetComponent<ParticleSystem>();
					if (ps) Purple.Particles(ps);
					renderers.Add(r);
				}
				// Holder lights are only tracked here; LateUpdate shifts their colour each frame.
				foreach (var light in root.GetComponentsInChildren<Light>(true))
					if (done.Add(light.GetInstanceID()) && !Skip(light.transform))
						lights.Add(light);
			}
		}

		static bool PathHas(Transform t, string name) => PathHas(t, c => c.name == name);

		static bool PathHas(Transform t, System.Func<Transform, bool> match)
		{
			for (; t; t = t.parent)
				if (match(t)) return true;
			return false;
		}

		/// <summary>
		/// Uses the first renderer's bounds centre if any, else the transform position; a centre at
		/// (10, -60, 20) gives a horizontal distance of about 19.7, under 60, and a height between
		/// -110 and -40, so it counts.
		/// </summary>
		static bool AtPit(Transform t)
		{
			var r = t.GetComponentInChildren<Renderer>(true);
			var p = r ? r.bounds.center : t.position;
			return new Vector2(p.x, p.z - 3f).magnitude < 60f && p.y < -40f && p.y > -110f;
		}

		/// <summary>
		/// Anything under an NPC, a character body or a character model is left alone.
		/// </summary>
		static bool Skip(Transform t) =>
			t.GetComponentInParent<HatKidNpc>() || t.GetComponentInParent<CharacterBody>() || t.GetComponentInParent<CharacterModel>();

		/// <summary>
		/// Particle, trail and line renderers count as effects, as does any renderer with a shader
		/// whose name contains "/FX/".
		/// </summary>
		static bool IsEffect(Renderer r) =>
			r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer
			|| r.sharedMaterials.Any(m => m && m.shader && m.shader.name.Contains("/FX/"));

		// Renderers once a second; lights and property blocks every frame
		void LateUpdate()
		{
			KeepSky();

			if (Time.time >= nextScan)
			{
				nextScan = Time.time + 1f;
				Scan();
			}

			foreach (var light in lights)
				if (light && Purple.IsColoured(light.color))
					light.color = Purple.Shift(light.color);

			// Created on first use and reused for every renderer each frame.
			block ??= new MaterialPropertyBlock();
			// Only renderers that already carry a property block and are visible are updated.
			foreach (var r in renderers)
				if (r && r.HasPropertyBlock() && r.isVisible)
					Purple.Block(r, block);
		}
	}
}
