// Stand-in for the Unity engine's asset loading: Addressables (served by the game's prefabs) and AssetReferenceT.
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
