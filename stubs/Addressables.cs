// Stand-in for Unity's Addressables package: the host's assets under their keys, in one resource locator.
using System;
using System.Collections.Generic;

namespace UnityEngine.AddressableAssets
{
    public class ResourceLocator
    {
        internal readonly Dictionary<object, object> assets = new Dictionary<object, object>();
        public IEnumerable<object> Keys => assets.Keys;
    }

    public struct AsyncOperationHandle<T>
    {
        internal object key;
        public T WaitForCompletion() => Addressables.locator.assets.TryGetValue(key, out var asset) && asset is T t ? t : throw new InvalidOperationException("Couldn't load " + key);
    }

    public static class Addressables
    {
        internal static readonly ResourceLocator locator = new ResourceLocator();
        public static IEnumerable<ResourceLocator> ResourceLocators => new[] { locator };
        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key) => new AsyncOperationHandle<T> { key = key };

        /// <summary>Stand-in: the host's asset under a key; a null asset makes the key fail to load.</summary>
        public static void Add(string key, Object asset) => locator.assets[key] = asset;
    }

    public class AssetReference
    {
        public object RuntimeKey { get; }
        public bool RuntimeKeyIsValid() => RuntimeKey is string key && key.Length > 0;
    }
}
