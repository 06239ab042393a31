// Stand-in for the game's own classes (namespace RoR2): bodies, models, catalogs, projectiles,
// entity-state configurations, the console's volume settings, pause and the ramp fog.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Rendering.PostProcessing;

namespace RoR2
{
    public static class RoR2Application
    {
        /// <summary>Raised once the game has loaded.</summary>
        public static Action onLoad;
    }

    public class CharacterBody : MonoBehaviour
    {
        static readonly List<CharacterBody> instances = new();
        public static readonly ReadOnlyCollection<CharacterBody> readOnlyInstancesList = instances.AsReadOnly();
        public static event Action<CharacterBody> onBodyStartGlobal;

        public string baseNameToken;
        public string subtitleNameToken;
        public HealthComponent healthComponent => GetComponent<HealthComponent>();
        public ModelLocator modelLocator => GetComponent<ModelLocator>();

        void OnEnable() => instances.Add(this);
        void OnDisable() => instances.Remove(this);
        void Start() => onBodyStartGlobal?.Invoke(this);

        internal static void Reset()
        {
            onBodyStartGlobal = null;
            instances.Clear();
        }
    }

    public class HealthComponent : MonoBehaviour
    {
        public float health = 100f;
        public bool alive => health > 0f;
    }

    public class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
    }

    public class CharacterMaster : MonoBehaviour { }

    public class CharacterModel : MonoBehaviour
    {
        [Serializable]
        public struct RendererInfo
        {
            public Renderer renderer;
            public Material defaultMaterial;
        }

        public CharacterBody body;
        public RendererInfo[] baseRendererInfos = Array.Empty<RendererInfo>();
        /// <summary>Non-zero for an elite, whose tint goes on every renderer's property block.</summary>
        public int eliteIndex;

        [NonSerialized] MaterialPropertyBlock block;

        // Every frame the model puts each renderer's default material back, as the game does.
        void LateUpdate()
        {
            block ??= new MaterialPropertyBlock();
            foreach (var info in baseRendererInfos)
            {
                if (!info.renderer) continue;
                if (info.defaultMaterial) info.renderer.sharedMaterial = info.defaultMaterial;
                if (eliteIndex == 0) continue;
                info.renderer.GetPropertyBlock(block);
                block.SetFloat("_EliteIndex", eliteIndex);
                info.renderer.SetPropertyBlock(block);
            }
        }
    }

    public static class BodyCatalog
    {
        static readonly List<GameObject> prefabs = new();
        public static IEnumerable<GameObject> allBodyPrefabs => prefabs;

        /// <summary>Host call: the game registers a body prefab.</summary>
        public static void Register(GameObject prefab) => prefabs.Add(prefab);
        internal static void Reset() => prefabs.Clear();
    }

    public class EffectComponent : MonoBehaviour { }
    public class VFXAttributes : MonoBehaviour { }
    public class ColorParticlesWithBodyColor : MonoBehaviour { }

    public class EntityStateConfiguration : ScriptableObject
    {
        public SerializedFieldCollection serializedFieldsCollection;
    }

    [Serializable]
    public struct SerializedFieldCollection
    {
        public SerializedField[] serializedFields;
    }

    [Serializable]
    public struct SerializedField
    {
        public string fieldName;
        public SerializedValue fieldValue;
    }

    [Serializable]
    public struct SerializedValue
    {
        public UnityEngine.Object objectValue;
        public string stringValue;
    }

    public static class PauseManager
    {
        public static bool isPaused;
    }

    public class Console : MonoBehaviour
    {
        public static Console instance;

        public class BaseConVar
        {
            readonly string name;
            string value;
            internal BaseConVar(string name, string value) { this.name = name; this.value = value; }
            public string GetString() => value;

            public void SetString(string newValue)
            {
                value = newValue;
                // As the game's audio settings do: the music volume goes to the sound engine's RTPC.
                if (name == "volume_music" && float.TryParse(newValue, NumberStyles.Float, CultureInfo.InvariantCulture, out var v))
                    AkSoundEngine.SetRTPCValue("Volume_MSX", v);
            }
        }

        // Volumes in percent.
        readonly Dictionary<string, BaseConVar> convars = new()
        {
            ["volume_master"] = new BaseConVar("volume_master", "100"),
            ["volume_sfx"] = new BaseConVar("volume_sfx", "100"),
            ["volume_music"] = new BaseConVar("volume_music", "100"),
        };

        void Awake() => instance = this;
        /// <summary>
        /// Only the three volume convars exist in this stub, so any other name gives null here; the
        /// game's console registers many more.
        /// </summary>
        public BaseConVar FindConVar(string name) => convars.GetValueOrDefault(name);
    }

    public class RampFog : PostProcessEffectSettings
    {
        /// <summary>
        /// Only the three fog colours are kept here; the game's RampFog also carries other
        /// parameters, such as its intensity.
        /// </summary>
        public ColorParameter fogColorStart = new(), fogColorMid = new(), fogColorEnd = new();
    }
}

namespace RoR2.Projectile
{
    public class ProjectileController : MonoBehaviour
    {
        [NonSerialized] public GameObject owner;
        public int catalogIndex = -1;
        public GameObject ghostPrefab;
        public AssetReference ghostPrefabReference = new("");
        /// <summary>The flying ghost, made at Start.</summary>
        [NonSerialized] public GameObject ghost;

        private void Start()
        {
            var prefab = ghostPrefab ? ghostPrefab
                : ghostPrefabReference.RuntimeKeyIsValid() ? Addressables.LoadAssetAsync<GameObject>(ghostPrefabReference.RuntimeKey).WaitForCompletion() : null;
            if (prefab) ghost = Instantiate(prefab);
        }
    }

    /// <summary>The game's projectile part that holds the effect shown where a projectile hits.</summary>
    public class ProjectileImpactExplosion : MonoBehaviour
    {
        public GameObject impactEffect;
    }

    public static class ProjectileCatalog
    {
        static readonly List<GameObject> prefabs = new();

        public static GameObject GetProjectilePrefab(int index) => index >= 0 && index < prefabs.Count ? prefabs[index] : null;

        /// <summary>Host call: the game registers a projectile prefab, which gets its catalog index.</summary>
        public static void Register(GameObject prefab)
        {
            prefab.GetComponent<ProjectileController>().catalogIndex = prefabs.Count;
            prefabs.Add(prefab);
        }

        internal static void Reset() => prefabs.Clear();
    }
}
