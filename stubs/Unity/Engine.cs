// Stand-in for Unity's physics, networking and Addressables (UnityEngine, UnityEngine.Networking,
// UnityEngine.AddressableAssets, UnityEngine.ResourceManagement.AsyncOperations): Unity cannot be
// had here. There is no level geometry, so casts find nothing; the network flags are the host's.
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { Ignore = 1 }

    public struct LayerMask
    {
        public int value;
        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int value) => new LayerMask { value = value };
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public float distance;
    }

    public static class Physics
    {
        /// <summary>
        /// Unity reads gravity from the project's physics settings, whose default is (0, -9.81, 0);
        /// this stub starts it at (0, -30, 0).
        /// </summary>
        public static Vector3 gravity = new Vector3(0, -30, 0);
        public static bool Raycast(Ray ray, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction query) { hit = default; return false; }
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction query) { hit = default; return false; }
    }

    public class Collider : Component { public bool enabled { get; set; } = true; }

    public sealed class Rigidbody : Component
    {
        public bool useGravity = true, isKinematic;
        public Vector3 velocity;
    }
}

namespace UnityEngine.Networking
{
    public static class NetworkServer
    {
        public static bool active { get; set; }
        /// <summary>
        /// Only the local object is destroyed here; UNet's NetworkServer.Destroy also tells clients
        /// to destroy their copies.
        /// </summary>
        public static void Destroy(GameObject go) => Object.Destroy(go);
    }

    public static class NetworkClient { public static bool active { get; set; } }

    public sealed class NetworkIdentity : Component { }

    public sealed class NetworkWriter
    {
        readonly BinaryWriter writer = new BinaryWriter(new MemoryStream());
        public void Write(float value) => writer.Write(value);
        public void Write(bool value) => writer.Write(value);
        public void Write(Vector3 value) { writer.Write(value.x); writer.Write(value.y); writer.Write(value.z); }
    }

    public sealed class NetworkReader
    {
        readonly BinaryReader reader;
        public NetworkReader(byte[] data) => reader = new BinaryReader(new MemoryStream(data));
        public float ReadSingle() => reader.ReadSingle();
        public bool ReadBoolean() => reader.ReadBoolean();
        public Vector3 ReadVector3() => new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public struct AsyncOperationHandle<T>
    {
        internal bool valid;
        public T Result { get; internal set; }
        public T WaitForCompletion() => Result;
        public bool IsValid() => valid;
    }
}

namespace UnityEngine.AddressableAssets
{
    using UnityEngine.ResourceManagement.AsyncOperations;

    /// <summary>Returns the host's stand-in assets by key; an unknown key gives null, as a failed
    /// load does.</summary>
    public static class Addressables
    {
        static readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();
        public static void Register(string key, Object asset) => assets[key] = asset;
        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key) where T : Object
        {
            if (!assets.TryGetValue(key.ToString(), out var asset)) Debug.LogError("Addressables: no asset at " + key);
            return new AsyncOperationHandle<T> { valid = true, Result = asset as T };
        }
        /// <summary>
        /// Release does nothing in this stub; Addressables would lower the asset's reference count
        /// and unload it at zero.
        /// </summary>
        public static void Release<T>(AsyncOperationHandle<T> handle) { }
    }

    public class AssetReferenceT<T> where T : Object
    {
        public string AssetGUID { get; }
        public AssetReferenceT(string guid) => AssetGUID = guid;
    }
}
