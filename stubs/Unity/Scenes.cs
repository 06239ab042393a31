// Stand-in for the Unity engine: scenes, and the host's calls that run frames and load scenes.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single }

    public readonly struct Scene
    {
        internal readonly int handle;
        internal Scene(int handle) => this.handle = handle;
        public string name => SceneManager.names.TryGetValue(handle, out var n) ? n : "";
        public bool IsValid() => handle != 0;
        public GameObject[] GetRootGameObjects()
        {
            var h = handle;
            return GameObject.live.Where(g => g.sceneHandle == h).ToArray();
        }
    }

    public static class SceneManager
    {
        internal const int DontDestroyOnLoadHandle = -1;
        // The engine always has a scene loaded; the game starts in its first one.
        internal static readonly Dictionary<int, string> names = new() { [DontDestroyOnLoadHandle] = "DontDestroyOnLoad", [1] = "splash" };
        static int active = 1, lastHandle = 1;

        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene, Scene> activeSceneChanged;

        public static Scene GetActiveScene() => new(active);

        public static void MoveGameObjectToScene(GameObject go, Scene scene) => go.sceneHandle = scene.handle;

        /// <summary>Host call: the previous scene's objects go, the new scene is built and becomes active.</summary>
        internal static Scene Load(string name, Action build)
        {
            var previous = GetActiveScene();
            foreach (var root in GameObject.live.Where(g => g.sceneHandle == active).ToList()) Object.Destroy(root);
            names.Remove(active);
            var scene = new Scene(active = ++lastHandle);
            names[active] = name;
            activeSceneChanged?.Invoke(previous, scene);
            build();
            sceneLoaded?.Invoke(scene, LoadSceneMode.Single);
            return scene;
        }

        internal static void Reset()
        {
            sceneLoaded = null;
            activeSceneChanged = null;
        }
    }
}

namespace UnityEngine
{
    /// <summary>
    /// The host's part, not a Unity API: the stand-in game and the tests run frames, load scenes,
    /// make assets and start over through it.
    /// </summary>
    public static class Host
    {
        public static readonly List<Exception> Errors = new();

        internal static void Report(Exception e)
        {
            lock (Errors) Errors.Add(e);
            System.Console.Error.WriteLine("[Error  : Unity] " + e);
        }

        /// <summary>One frame: Start where due, every Update, then every LateUpdate by execution order, then the cameras.</summary>
        public static void Frame(float seconds)
        {
            Time.time += seconds;
            Time.unscaledTime += seconds;
            var behaviours = GameObject.live.ToList().Where(g => g)
                .SelectMany(g => g.GetComponentsInChildren<Behaviour>())
                .Select((b, i) => (b, i)).OrderBy(p => p.b.Order).ThenBy(p => p.i).Select(p => p.b).ToList();
            foreach (var b in behaviours)
            {
                if (!b.Running) continue;
                if (!b.started) { b.started = true; b.Send("Start"); }
                if (b.Running) b.Send("Update");
            }
            foreach (var b in behaviours)
                if (b.Running && b.started) b.Send("LateUpdate");
            foreach (var camera in Object.FindObjectsOfType<Camera>(false))
                if (camera.enabled) camera.PreCull();
        }

        public static Scene LoadScene(string name, Action build) => SceneManagement.SceneManager.Load(name, build);

        /// <summary>A new object that is an asset, such as a prefab: in no scene, its behaviours asleep.</summary>
        public static GameObject Asset(string name, Transform parent = null)
        {
            var go = new GameObject(name, false);
            go.transform.parent = parent;
            return go;
        }

        /// <summary>A copy of an asset that stays an asset, as a prefab-cloning tool makes.</summary>
        public static T CloneAsset<T>(T original) where T : Object => Cloner.Clone(original, live: false);

        /// <summary>
        /// Everything goes, for a new start in the same process: objects, scenes, events, registries and
        /// what the game, the loader and the mods' stand-ins keep. Time runs on.
        /// </summary>
        public static void Reset()
        {
            foreach (var root in GameObject.live.ToList()) Object.Destroy(root);
            SceneManagement.SceneManager.Reset();
            Camera.onPreCull = null;
            RenderSettings.skybox = null;
            AddressableAssets.Addressables.Clear();
            RoR2.RoR2Application.onLoad = null;
            RoR2.CharacterBody.Reset();
            RoR2.BodyCatalog.Reset();
            RoR2.Projectile.ProjectileCatalog.Reset();
            RoR2.PauseManager.isPaused = false;
            AkSoundEngine.Reset();
            BepInEx.Bootstrap.Chainloader.PluginInfos.Clear();
            R2API.LanguageAPI.Reset();
            R2API.ContentAddition.Effects.Clear();
            RiskOfOptions.ModSettingsManager.Reset();
            lock (BepInEx.Logging.ManualLogSource.Lines) BepInEx.Logging.ManualLogSource.Lines.Clear();
            lock (Errors) Errors.Clear();
        }
    }
}
