// Stand-in for the R2API mod: language tokens, prefab clones and effect registration.
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace R2API
{
    public static class LanguageAPI
    {
        static readonly Dictionary<string, string> tokens = new();
        public static void Add(string key, string value) => tokens[key] = value;

        /// <summary>Host call: the text added for a token.</summary>
        public static bool TryGet(string key, out string value) => tokens.TryGetValue(key, out value);
        internal static void Reset() => tokens.Clear();
    }

    public static class PrefabAPI
    {
        /// <summary>A named copy of the prefab that stays a prefab, in no scene.</summary>
        public static GameObject InstantiateClone(GameObject g, string nameToSet, bool registerNetwork)
        {
            var clone = Host.CloneAsset(g);
            clone.name = nameToSet;
            return clone;
        }
    }

    public static class ContentAddition
    {
        public static readonly List<GameObject> Effects = new();

        /// <summary>Registers an effect prefab; one without an EffectComponent, or one already added, is refused.</summary>
        public static bool AddEffect(GameObject effectPrefab)
        {
            if (!effectPrefab || !effectPrefab.GetComponent<EffectComponent>() || Effects.Contains(effectPrefab)) return false;
            Effects.Add(effectPrefab);
            return true;
        }
    }
}
