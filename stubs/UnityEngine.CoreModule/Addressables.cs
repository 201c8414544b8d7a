// Stand-in for Unity's Addressables (UnityEngine.AddressableAssets, UnityEngine.ResourceManagement), which can't be
// had here. Addresses resolve through a plain catalogue that the game fills (Addressables.Register); an asset is
// loaded once, on its first load. The game's startup bundles are the *.bundle files under StreamingAssets, loaded
// through AssetBundleResource the way Addressables' bundle provider loads local bundles.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceLocations;
using UnityEngine.ResourceManagement.ResourceProviders;

namespace UnityEngine
{
    public partial class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }
}

namespace UnityEngine.AddressableAssets
{
    public static partial class Addressables
    {
        private static readonly Dictionary<string, Func<Object>> catalogue = new Dictionary<string, Func<Object>>();
        private static readonly Dictionary<string, Object> loaded = new Dictionary<string, Object>();

        // The game's content: what loads at each address.
        public static void Register(string address, Func<Object> load)
        {
            lock (catalogue) catalogue[address] = load;
        }

        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(object key) where TObject : Object
        {
            try { return new AsyncOperationHandle<TObject>((TObject)Load(key?.ToString()), null); }
            catch (Exception e) { return new AsyncOperationHandle<TObject>(null, e); }
        }

        private static Object Load(string address)
        {
            Func<Object> load;
            lock (catalogue)
            {
                if (address == null || !catalogue.TryGetValue(address, out load))
                    throw new InvalidKeyException("No Location found for Key=" + address);
            }
            lock (loaded)
            {
                if (!loaded.TryGetValue(address, out Object asset)) loaded[address] = asset = load();
                return asset;
            }
        }

        // The startup step of the game: every bundle under StreamingAssets but the stages' scene bundles (those load with
        // their stage, through LoadBundle), all started at once, waited for together.
        public static IEnumerator LoadStartupBundles()
        {
            string root = Application.streamingAssetsPath;
            if (!Directory.Exists(root)) yield break;
            var resources = Directory.GetFiles(root, "*.bundle", SearchOption.AllDirectories).Where(f => !f.EndsWith("_scenes_all.bundle", StringComparison.Ordinal))
                .OrderBy(f => f, StringComparer.Ordinal).Select(StartBundle).ToList();
            while (resources.Any(r => !r.isDone)) yield return null;
            foreach (var r in resources.Where(r => r.GetAssetBundle() == null))
                Debug.LogError("Failed to load startup bundle " + r.location.InternalId);
        }

        // A bundle loaded on demand (a stage's scenes after startup, a mod's own bundle), waited for at once; null when it fails.
        public static AssetBundle LoadBundle(string file) => StartBundle(file).WaitForCompletion();

        private static AssetBundleResource StartBundle(string file)
        {
            // The catalogue entry of a local bundle: its path and the CRC it was built with.
            var options = new AssetBundleRequestOptions { Crc = AssetBundle.Crc32(File.ReadAllBytes(file)) };
            var resource = new AssetBundleResource();
            resource.Start(new ProvideHandle(new ResourceLocationBase(file, options)));
            return resource;
        }
    }

    public partial class InvalidKeyException : Exception
    {
        public InvalidKeyException(string message) : base(message) { }
    }

    public partial class AssetReference
    {
        public AssetReference(string guid) => RuntimeKey = guid;
        public object RuntimeKey { get; }
        public virtual bool RuntimeKeyIsValid() => !string.IsNullOrEmpty(RuntimeKey as string);
    }

    public partial class AssetReferenceT<TObject> : AssetReference where TObject : Object
    {
        public AssetReferenceT(string guid) : base(guid) { }
        public AsyncOperationHandle<TObject> LoadAssetAsync() => Addressables.LoadAssetAsync<TObject>(RuntimeKey);
    }

    public partial class AssetReferenceGameObject : AssetReferenceT<GameObject>
    {
        public AssetReferenceGameObject(string guid) : base(guid) { }
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    // The stand-in loads from the catalogue on the calling thread, so a handle is done as soon as it is made.
    public partial struct AsyncOperationHandle<TObject>
    {
        private readonly Exception exception;

        internal AsyncOperationHandle(TObject result, Exception exception)
        {
            Result = result;
            this.exception = exception;
        }

        public TObject Result { get; }

        public TObject WaitForCompletion()
        {
            if (exception != null) Debug.LogError(exception.Message);
            return Result;
        }
    }
}

namespace UnityEngine.ResourceManagement.ResourceLocations
{
    public partial class ResourceLocationBase
    {
        public ResourceLocationBase(string internalId, object data)
        {
            InternalId = internalId;
            Data = data;
        }
        public string InternalId { get; }
        public object Data { get; }
    }
}

namespace UnityEngine.ResourceManagement.ResourceProviders
{
    public partial class AssetBundleRequestOptions
    {
        public uint Crc { get; set; }
    }

    // What a provider is given for one load: where to load from, and how to report the result.
    public partial struct ProvideHandle
    {
        internal ProvideHandle(ResourceLocationBase location) => Location = location;
        public ResourceLocationBase Location { get; }
    }

    public partial class AssetBundleResource
    {
        public enum LoadType { None, Local, Web }

        private AsyncOperation m_RequestOperation;
        private ProvideHandle m_ProvideHandle;
        private AssetBundleRequestOptions m_Options;
        private string m_TransformedInternalId;
        private long m_DownloadedBytes;
        private AssetBundle m_AssetBundle;
        internal bool isDone;
        internal ResourceLocationBase location => m_ProvideHandle.Location;

        public AssetBundle GetAssetBundle() => m_AssetBundle;

        // Finishes the load on the calling thread, as Addressables' WaitForCompletion does.
        internal AssetBundle WaitForCompletion()
        {
            if (!isDone) _ = (m_RequestOperation as AssetBundleCreateRequest)?.assetBundle;
            return m_AssetBundle;
        }

        internal void Start(ProvideHandle provideHandle)
        {
            m_ProvideHandle = provideHandle;
            m_Options = provideHandle.Location.Data as AssetBundleRequestOptions;
            BeginOperation();
        }

        // A path on disk loads locally; anything with a scheme would be downloaded.
        private static void GetLoadInfo(ProvideHandle handle, out LoadType loadType, out string path)
        {
            path = handle.Location.InternalId;
            loadType = string.IsNullOrEmpty(path) ? LoadType.None : path.Contains("://") ? LoadType.Web : LoadType.Local;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void BeginOperation()
        {
            GetLoadInfo(m_ProvideHandle, out LoadType loadType, out m_TransformedInternalId);
            if (loadType != LoadType.Local)
            {
                Debug.LogError("Invalid path in AssetBundleProvider: '" + m_TransformedInternalId + "'.");
                isDone = true;
                return;
            }
            m_RequestOperation = AssetBundle.LoadFromFileAsync(m_TransformedInternalId, m_Options == null ? 0 : m_Options.Crc);
            AddCallbackInvokeIfDone(m_RequestOperation, LocalRequestOperationCompleted);
        }

        private void AddCallbackInvokeIfDone(AsyncOperation operation, Action<AsyncOperation> callback)
        {
            if (operation.isDone) callback(operation);
            else operation.completed += callback;
        }

        private void LocalRequestOperationCompleted(AsyncOperation op)
        {
            m_AssetBundle = (op as AssetBundleCreateRequest)?.assetBundle;
            isDone = true;
        }
    }
}
