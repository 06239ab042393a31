// Stand-in for Unity's Addressables: a key registry that the host fills, loaded synchronously.
using System;
using System.Collections.Generic;
using UnityEngine.AddressableAssets.ResourceLocators;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.AddressableAssets.ResourceLocators
{
    public interface IResourceLocator
    {
        IEnumerable<object> Keys { get; }
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public struct AsyncOperationHandle<T>
    {
        readonly T result;
        readonly Exception error;
        internal AsyncOperationHandle(T result, Exception error) { this.result = result; this.error = error; }

        /// <summary>The asset; a failed load logs its exception and gives null, as Addressables do.</summary>
        public T WaitForCompletion()
        {
            if (error != null) System.Console.Error.WriteLine("[Error  : Addressables] " + error.Message);
            return result;
        }
    }
}

namespace UnityEngine.AddressableAssets
{
    public class InvalidKeyException : Exception
    {
        public InvalidKeyException(object key, Type type) : base($"InvalidKeyException: no {type.Name} under the key {key}") { }
    }

    public static class Addressables
    {
        sealed class Locator : IResourceLocator
        {
            public readonly Dictionary<object, Object> assets = new();
            public IEnumerable<object> Keys => assets.Keys;
        }

        static readonly Locator locator = new();

        public static IEnumerable<IResourceLocator> ResourceLocators => new[] { locator };

        /// <summary>
        /// The lookup happens at once and reads only this registry. Real Addressables start an
        /// asynchronous load from their catalogs, and WaitForCompletion then blocks until that load
        /// finishes.
        /// </summary>
        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key) =>
            locator.assets.TryGetValue(key, out var asset) && asset is T found
                ? new AsyncOperationHandle<T>(found, null)
                : new AsyncOperationHandle<T>(default, new InvalidKeyException(key, typeof(T)));

        /// <summary>Host call: puts an asset under a key.</summary>
        public static void Register(object key, Object asset) => locator.assets[key] = asset;

        /// <summary>Host call: empties the registry.</summary>
        public static void Clear() => locator.assets.Clear();
    }

    [Serializable]
    public class AssetReference
    {
        [SerializeField] string guid;
        public AssetReference(string guid) => this.guid = guid;
        public object RuntimeKey => guid;
        public bool RuntimeKeyIsValid() => Guid.TryParse(guid, out _);
    }
}
