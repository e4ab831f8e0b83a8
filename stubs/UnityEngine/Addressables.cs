// Stand-in for the Unity engine's asset loading: Addressables (served by the game's prefabs), AssetReferenceT, Resources.
namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key) => new AsyncOperationHandle<T>(key);
    }

    public struct AsyncOperationHandle<T>
    {
        private readonly object key;
        internal AsyncOperationHandle(object key) => this.key = key;
        public T WaitForCompletion() => RoR2.GamePrefabs.Load(key as string) is T asset ? asset : default;
    }

    public class AssetReferenceT<T> where T : Object
    {
        internal readonly string AssetGUID;
        public AssetReferenceT(string guid) => AssetGUID = guid;
    }
}

namespace UnityEngine
{
    public static class Resources
    {
        public static T Load<T>(string path) where T : Object => null;
    }
}
