// Stand-in for Unity's asset bundles (AssetBundle, AssetBundleCreateRequest), which can't be had here. A stand-in
// bundle is bytes that start with the line "UnityFS" and then the bundle's name; it is really read from its file,
// memory or stream, checked against a CRC when one is given, and, as in Unity, a second bundle with the name of one
// that is open fails to load (null).
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;

namespace UnityEngine
{
    public partial class AssetBundle : Object
    {
        private const string Signature = "UnityFS\n";
        private static readonly Dictionary<string, AssetBundle> open = new Dictionary<string, AssetBundle>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static AssetBundle LoadFromFile(string path) => Open(ReadFile(path, 0, 0), path);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static AssetBundle LoadFromFile(string path, uint crc) => Open(ReadFile(path, crc, 0), path);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static AssetBundle LoadFromFile(string path, uint crc, ulong offset) => Open(ReadFile(path, crc, offset), path);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static AssetBundleCreateRequest LoadFromFileAsync(string path) => LoadFromFileAsync(path, 0);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static AssetBundleCreateRequest LoadFromFileAsync(string path, uint crc) =>
            new AssetBundleCreateRequest(Task.Run(() => ReadFile(path, crc, 0)), path);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static AssetBundle LoadFromMemory(byte[] binary) => Open(Check(binary, 0, "memory"), "memory");

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static AssetBundle LoadFromStream(Stream stream)
        {
            var copy = new MemoryStream();
            stream.CopyTo(copy);
            return Open(Check(copy.ToArray(), 0, "stream"), "stream");
        }

        // Unloading closes the bundle: its name can be opened again, and the object tests false.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Unload(bool unloadAllLoadedObjects)
        {
            if (destroyed) return;
            lock (open) open.Remove(name);
            destroyed = true;
        }

        // Reads a bundle file from offset on; null (with Unity's error) when it can't be read or fails its CRC.
        private static (byte[] Bytes, string Error) ReadFile(string path, uint crc, ulong offset)
        {
            byte[] bytes;
            try
            {
                using (var file = File.OpenRead(path))
                {
                    file.Position = (long)offset;
                    bytes = new byte[file.Length - file.Position];
                    int got = 0;
                    while (got < bytes.Length) got += file.Read(bytes, got, bytes.Length - got);
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException)
            {
                return (null, "Unable to open archive file: " + path);
            }
            return Check(bytes, crc, path);
        }

        private static (byte[] Bytes, string Error) Check(byte[] bytes, uint crc, string source)
        {
            if (bytes == null || bytes.Length < Signature.Length || Encoding.ASCII.GetString(bytes, 0, Signature.Length) != Signature)
                return (null, "Unable to read header from archive file: " + source);
            if (crc != 0 && Crc32(bytes) != crc)
                return (null, "CRC Mismatch. Provided " + crc + ", calculated " + Crc32(bytes) + " from data. Will not load AssetBundle '" + source + "'");
            return (bytes, null);
        }

        // Opens checked bytes as a bundle on the calling thread, as Unity does when a load completes.
        internal static AssetBundle Open((byte[] Bytes, string Error) read, string source)
        {
            if (read.Bytes == null)
            {
                Debug.LogError(read.Error);
                return null;
            }
            int end = Array.IndexOf(read.Bytes, (byte)'\n', Signature.Length);
            string bundleName = Encoding.UTF8.GetString(read.Bytes, Signature.Length, (end < 0 ? read.Bytes.Length : end) - Signature.Length);
            lock (open)
            {
                if (open.ContainsKey(bundleName))
                {
                    Debug.LogError("The AssetBundle '" + source + "' can't be loaded because another AssetBundle with the same files is already loaded.");
                    return null;
                }
                var bundle = new AssetBundle { name = bundleName };
                open[bundleName] = bundle;
                return bundle;
            }
        }

        // CRC-32 (IEEE), as Unity's bundle CRCs.
        internal static uint Crc32(byte[] bytes)
        {
            uint crc = 0xFFFFFFFF;
            foreach (byte b in bytes)
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc >> 1) ^ (0xEDB88320 & (uint)-(int)(crc & 1));
            }
            return ~crc;
        }
    }

    // The file is read on a worker thread; the bundle is opened when the read is done and someone looks (the engine's
    // poll each frame, isDone, or assetBundle, which waits for the read as Unity's does).
    public partial class AssetBundleCreateRequest : AsyncOperation
    {
        private readonly Task<(byte[] Bytes, string Error)> read;
        private readonly string path;
        private AssetBundle bundle;
        private bool opened;

        internal AssetBundleCreateRequest(Task<(byte[] Bytes, string Error)> read, string path)
        {
            this.read = read;
            this.path = path;
            poll = () => read.IsCompleted;
            completed += _ => OpenOnce();
        }

        public AssetBundle assetBundle
        {
            get
            {
                read.Wait();
                Complete();
                return OpenOnce();
            }
        }

        private AssetBundle OpenOnce()
        {
            if (!opened)
            {
                opened = true;
                bundle = AssetBundle.Open(read.Result, path);
            }
            return bundle;
        }
    }
}
