// The stand-in game: loads the plug-ins from BepInEx/plugins, then does what each line on standard
// input says, the way the game would (see README for the commands).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using BepInEx;
using R2API;
using RiskOfOptions;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Rendering.PostProcessing;

namespace Game;

public static class Program
{
    public static void Main()
    {
        // Only DLLs lying directly in the plugins folder load here, in the order the file system
        // lists them, whereas BepInEx also searches subfolders and orders plug-ins by their
        // dependencies.
        var plugins = Directory.Exists(Paths.PluginPath)
            ? Directory.GetFiles(Paths.PluginPath, "*.dll").Select(Assembly.LoadFrom).ToList()
            : new List<Assembly>();
        // Windows finds winmm.dll among its system libraries; here the device stand-in lies beside the game.
        foreach (var plugin in plugins)
            NativeLibrary.SetDllImportResolver(plugin, (name, _, _) =>
                name == "winmm.dll" ? NativeLibrary.Load(Path.Combine(AppContext.BaseDirectory, "winmm.dll.so")) : IntPtr.Zero);
        Loader.Start(plugins);
        var session = new Session(realTime: true);
        string line;
        while ((line = System.Console.ReadLine()) != null && session.Run(line)) { }
        Loader.Quit();
    }
}

public sealed class Session
{
    public const float FrameTime = 1f / 30f;
    readonly bool realTime;
    readonly Dictionary<string, GameObject> spawned = new();
    public IReadOnlyDictionary<string, GameObject> Spawned => spawned;
    int count;

    public Session(bool realTime) => this.realTime = realTime;

    static void Say(string text) => System.Console.WriteLine("> " + text);

    /// <summary>Runs one command; false once the game quits.</summary>
    public bool Run(string line)
    {
        var args = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (args.Length == 0 || args[0].StartsWith('#')) return true;
        var rest = string.Join(' ', args.Skip(1));
        try
        {
            switch (args[0])
            {
                case "stage": Content.LoadStage(args[1]); Wait(FrameTime); break;
                case "spawn": Spawn(args[1], args.Length > 2 ? args[2] : null, args.Length > 3 && args[3] == "elite"); break;
                case "kill": Kill(args[1]); break;
                case "fire": Fire(args[1], args.Length > 2 ? args[2] : null); break;
                case "sound":
                    var before = AkSoundEngine.Posted.Count;
                    AkSoundEngine.PostEvent(args[1], (GameObject)null);
                    if (AkSoundEngine.Posted.Count == before) Say($"{args[1]} did not reach the sound engine");
                    break;
                case "rtpc": AkSoundEngine.SetRTPCValue(args[1], Number(args[2])); Say($"{args[1]} is {AkSoundEngine.GetRTPCValue(args[1]):0.##}"); break;
                case "convar":
                    (RoR2.Console.instance.FindConVar(args[1]) ?? throw new ArgumentException("no convar " + args[1])).SetString(args[2]);
                    Say($"{args[1]} = {args[2]}");
                    break;
                case "pause": PauseManager.isPaused = args[1] == "on"; Wait(FrameTime); break;
                case "wait": Wait(Number(args[1])); break;
                case "options": Options(); break;
                case "option":
                    var option = ModSettingsManager.Options.First(o => o.Entry.Key.Equals(string.Join(' ', args[1..^1]), StringComparison.OrdinalIgnoreCase));
                    option.Set(args[^1]);
                    Say($"{option.Entry.Key}: {option.Shown}");
                    break;
                case "show": Show(rest); break;
                case "quit": return false;
                default: Say($"unknown command: {args[0]}"); break;
            }
        }
        catch (Exception e) when (e is IndexOutOfRangeException or ArgumentException or InvalidOperationException or FormatException or KeyNotFoundException)
        {
            Say($"bad command '{line}': {e.Message}");
        }
        return true;
    }

    static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

    /// <summary>Frames for that long; paced in real time for a person, so the music and the device keep up.</summary>
    public void Wait(float seconds)
    {
        var clock = System.Diagnostics.Stopwatch.StartNew();
        // Every frame lasts exactly FrameTime, unlike the game, where frame times vary.
        for (var frame = 1; frame * FrameTime <= seconds + 1e-4f; frame++)
        {
            Host.Frame(FrameTime);
            var ahead = frame * FrameTime * 1000 - clock.ElapsedMilliseconds;
            if (realTime && ahead > 0) Thread.Sleep((int)ahead);
        }
    }

    void Spawn(string body, string id, bool elite)
    {
        var prefab = BodyCatalog.allBodyPrefabs.FirstOrDefault(p => p.name == body) ?? throw new ArgumentException("no body " + body);
        var go = UnityEngine.Object.Instantiate(prefab);
        if (elite) go.GetComponent<ModelLocator>().modelTransform.GetComponent<CharacterModel>().eliteIndex = 1;
        spawned[id ??= (++count).ToString()] = go;
        Say($"{id}: {go.name}");
        Wait(FrameTime);
    }

    void Kill(string id)
    {
        var go = spawned[id];
        go.GetComponent<HealthComponent>().health = 0;
        Wait(FrameTime);
        UnityEngine.Object.Destroy(go);
        spawned.Remove(id);
        Say($"{id} died");
        Wait(FrameTime);
    }

    void Fire(string projectile, string ownerId)
    {
        GameObject prefab = null;
        for (var i = 0; ProjectileCatalog.GetProjectilePrefab(i) is { } p; i++)
            if (p.name == projectile) prefab = p;
        var go = UnityEngine.Object.Instantiate(prefab ?? throw new ArgumentException("no projectile " + projectile));
        go.GetComponent<ProjectileController>().owner = ownerId == null ? null : spawned[ownerId];
        var id = "shot" + ++count;
        spawned[id] = go;
        Say($"{id}: {go.name} fired by {(ownerId == null ? "nobody" : spawned[ownerId].name)}");
        Wait(FrameTime);
        Show(id);
    }

    void Options()
    {
        Say(ModSettingsManager.Description ?? "(no settings page)");
        foreach (var o in ModSettingsManager.Options)
            Say($"  {o.Entry.Section} / {o.Entry.Key}: {o.Shown}{(o.Config.restartRequired ? " (needs a restart)" : "")}");
    }

    public static string Hue(Color c)
    {
        Color.RGBToHSV(c, out var h, out var s, out var v);
        if (s < 0.25f || v < 0.03f) return v < 0.03f ? "black" : "grey";
        var word = h > 0.13f && h < 0.55f ? "green" : h > 0.7f && h < 0.86f ? "purple" : "other";
        return $"{word} (hue {h * 360:0})";
    }

    static string Texture(Texture t) => t switch
    {
        null => "none",
        Cubemap cube => $"{t.name} ({Hue(cube.GetPixels(CubemapFace.PositiveX)[0])})",
        Texture2D flat => $"{t.name} ({Hue(flat.GetPixels32().OrderByDescending(p => Math.Max(p.r, Math.Max(p.g, p.b))).FirstOrDefault())})",
        _ => t.name,
    };

    static string Material(Material m)
    {
        if (!m) return "none";
        var props = Enumerable.Range(0, m.shader.GetPropertyCount()).Select(i => (name: m.shader.GetPropertyName(i), type: m.shader.GetPropertyType(i)))
            .Where(p => p.type is UnityEngine.Rendering.ShaderPropertyType.Color or UnityEngine.Rendering.ShaderPropertyType.Texture)
            .Select(p => p.type == UnityEngine.Rendering.ShaderPropertyType.Color ? $"{p.name} {Hue(m.GetColor(p.name))}" : $"{p.name} {Texture(m.GetTexture(p.name))}");
        return $"{m.name} [{string.Join(", ", props)}]";
    }

    static string Title(string token) => token == null ? "-" : LanguageAPI.TryGet(token, out var text) ? text : Content.Language.GetValueOrDefault(token, token);

    void Show(string what)
    {
        if (what == "sky")
        {
            Say($"sky: {Material(RenderSettings.skybox)}");
            return;
        }
        var go = spawned.GetValueOrDefault(what)
                 ?? UnityEngine.Object.FindObjectsOfType<Transform>(true).FirstOrDefault(t => t.name == what)?.gameObject
                 ?? (Addressables.ResourceLocators.Any(l => l.Keys.Contains(what)) ? Addressables.LoadAssetAsync<GameObject>(what).WaitForCompletion() : null)
                 ?? BodyCatalog.allBodyPrefabs.FirstOrDefault(p => p.name == what)
                 ?? throw new ArgumentException("nothing called " + what);
        Describe(go, "");
    }

    static string PathOf(Transform t, Transform top) => t == top ? t.name : PathOf(t.parent, top) + "/" + t.name;

    static void Describe(GameObject go, string indent)
    {
        Say($"{indent}{go.name} (scale {go.transform.localScale.x:0.##})");
        if (go.GetComponent<CharacterBody>() is { } body)
            Say($"{indent}  title: {Title(body.baseNameToken)} / {Title(body.subtitleNameToken)}");
        var block = new MaterialPropertyBlock();
        foreach (var r in go.GetComponentsInChildren<Renderer>(true))
        {
            var scale = 1f;
            for (var t = r.transform; t; t = t.parent) scale *= t.localScale.x;
            var text = $"{indent}  {PathOf(r.transform, go.transform)} (scale {scale:0.##}): ";
            if (r is SkinnedMeshRenderer skinned) text += $"mesh {(skinned.sharedMesh ? skinned.sharedMesh.name : "none")}, ";
            text += string.Join("; ", r.sharedMaterials.Select(Material));
            if (r is ParticleSystemRenderer psr && psr.trailMaterial) text += $"; trail {Material(psr.trailMaterial)}";
            if (r.HasPropertyBlock())
            {
                r.GetPropertyBlock(block);
                text += $"; block _EliteIndex {block.GetFloat("_EliteIndex")}";
            }
            Say(text);
        }
        var live = new ParticleSystem.Particle[64];
        foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true))
        {
            var n = ps.GetParticles(live);
            Say($"{indent}  {PathOf(ps.transform, go.transform)}: particles start {Hue(ps.main.startColor.color)}, {n} live{(n > 0 ? " " + Hue(live[0].startColor) : "")}");
        }
        foreach (var light in go.GetComponentsInChildren<Light>(true))
            Say($"{indent}  {PathOf(light.transform, go.transform)}: light {Hue(light.color)}");
        foreach (var volume in go.GetComponentsInChildren<PostProcessVolume>(true))
            if (volume.profile.TryGetSettings<RampFog>(out var fog))
                Say($"{indent}  fog: {Hue(fog.fogColorStart.value)}, {Hue(fog.fogColorMid.value)}, {Hue(fog.fogColorEnd.value)}");
        if (go.GetComponent<ProjectileController>() is { } pc)
        {
            if (pc.ghost) Describe(pc.ghost, indent + "  ghost ");
            if (go.GetComponent<ProjectileImpactExplosion>() is { impactEffect: { } impact }) Describe(impact, indent + "  impact effect ");
        }
    }
}
