// Stand-in for the BepInEx chainloader inside the game: starts the game's content, loads the plug-ins
// beside the other mods' stand-ins, then lets the game finish loading.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using RoR2;
using UnityEngine;

namespace Game;

public static class Loader
{
    // The other mods, present as stand-ins.
    static readonly (string guid, string name)[] Mods =
    {
        ("com.bepis.r2api.prefab", "R2API.Prefab"), ("com.bepis.r2api.language", "R2API.Language"),
        ("com.bepis.r2api.content_management", "R2API.ContentManagement"), ("com.rune580.riskofoptions", "Risk Of Options"),
    };

    public static void Start(IEnumerable<Assembly> plugins)
    {
        Begin();
        LoadPlugins(plugins);
        Finish();
    }

    /// <summary>The game starts with its content, and the other mods are loaded.</summary>
    public static void Begin()
    {
        // A new start in the same process: whatever an earlier start made or patched goes.
        Host.Reset();
        new Harmony("stand-in loader").UnpatchAll();
        Content.Load();
        foreach (var (guid, name) in Mods)
            Chainloader.PluginInfos[guid] = new PluginInfo { Metadata = new BepInPlugin(guid, name, "1.0.0") };
    }

    /// <summary>Each [BepInPlugin] class whose hard dependencies are loaded is added to a new object.</summary>
    public static void LoadPlugins(IEnumerable<Assembly> plugins)
    {
        foreach (var type in plugins.SelectMany(a => a.GetTypes()).Where(t => t.IsSubclassOf(typeof(BaseUnityPlugin))))
        {
            var meta = type.GetCustomAttribute<BepInPlugin>();
            if (meta == null) continue;
            var missing = type.GetCustomAttributes<BepInDependency>()
                .Where(d => d.Flags == BepInDependency.DependencyFlags.HardDependency && !Chainloader.PluginInfos.ContainsKey(d.DependencyGUID)).ToList();
            if (missing.Count > 0)
            {
                System.Console.WriteLine($"[Error  :BepInEx] Could not load [{meta.Name} {meta.Version}]: missing {string.Join(", ", missing.Select(d => d.DependencyGUID))}");
                continue;
            }
            System.Console.WriteLine($"[Info   :BepInEx] Loading [{meta.Name} {meta.Version}]");
            var info = new PluginInfo { Metadata = meta };
            Chainloader.PluginInfos[meta.GUID] = info;
            var go = new GameObject(meta.Name);
            UnityEngine.Object.DontDestroyOnLoad(go);
            info.Instance = (BaseUnityPlugin)go.AddComponent(type);
        }
    }

    /// <summary>The game finishes loading: its catalogs are filled, then onLoad is raised.</summary>
    public static void Finish()
    {
        Content.Catalogs();
        RoR2Application.onLoad?.Invoke();
    }

    /// <summary>Quitting: every plug-in's object goes, so each gets its OnDestroy.</summary>
    public static void Quit()
    {
        foreach (var info in Chainloader.PluginInfos.Values.Where(i => i.Instance))
            UnityEngine.Object.Destroy(info.Instance.gameObject);
    }
}
