// Stand-in for the game's projectiles and their networking (RoR2), which can't be had here: instance tracking,
// projectiles with their ghosts (the drawn copy), the projectile network transform and the server's connect event.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    // Lists of the live instances of a type, kept by the instances themselves.
    public static partial class InstanceTracker
    {
        private static class Instances<T> { public static readonly List<T> list = new List<T>(); }
        public static List<T> GetInstancesList<T>() => Instances<T>.list;
        public static void Add<T>(T instance) => Instances<T>.list.Add(instance);
        public static void Remove<T>(T instance) => Instances<T>.list.Remove(instance);
    }

    public static partial class Util
    {
        // The host's own client talks to the server over connection 0, as in Unity's networking.
        public static bool ConnectionIsLocal(NetworkConnection conn) => conn.connectionId == 0;
    }

    // A value received from the server, shown between the previous and the newest value (interpDelay seconds late).
    public partial struct NetworkLerpedVector3
    {
        public float interpDelay;
        private Vector3 previous, newest;
        private float previousTime, newestTime;

        public void SetValueImmediate(Vector3 value)
        {
            previous = newest = value;
            previousTime = newestTime = Time.time;
        }

        public void PushValue(Vector3 value)
        {
            previous = GetCurrentValue(false);
            previousTime = Time.time;
            newest = value;
            newestTime = Time.time + interpDelay;
        }

        public Vector3 GetCurrentValue(bool hasAuthority)
        {
            if (hasAuthority || newestTime <= previousTime) return newest;
            return Vector3.Lerp(previous, newest, (Time.time - previousTime) / (newestTime - previousTime));
        }
    }

    public partial struct NetworkLerpedQuaternion
    {
        public float interpDelay;
        private Quaternion previous, newest;
        private float previousTime, newestTime;

        public void SetValueImmediate(Quaternion value)
        {
            previous = newest = value;
            previousTime = newestTime = Time.time;
        }

        public void PushValue(Quaternion value)
        {
            previous = GetCurrentValue(false);
            previousTime = Time.time;
            newest = value;
            newestTime = Time.time + interpDelay;
        }

        public Quaternion GetCurrentValue(bool hasAuthority)
        {
            if (hasAuthority || newestTime <= previousTime) return newest;
            return Quaternion.Slerp(previous, newest, (Time.time - previousTime) / (newestTime - previousTime));
        }
    }
}

namespace RoR2.Networking
{
    public partial class NetworkManagerSystem
    {
        public static event Action<NetworkConnection> onServerConnectGlobal;

        // A client connected to this server: it joins the server's connections, then listeners hear of it.
        public static void OnServerConnect(NetworkConnection conn)
        {
            NetworkServer.AddConnection(conn);
            onServerConnectGlobal?.Invoke(conn);
        }
    }
}

namespace RoR2.Projectile
{
    public partial class ProjectileController : MonoBehaviour
    {
        public GameObject ghostPrefab;
        public ProjectileGhostController ghost;

        private void OnEnable() => InstanceTracker.Add(this);
        private void OnDisable() => InstanceTracker.Remove(this);

        // Spawns the ghost, the copy that is drawn, and has it follow this projectile.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Start()
        {
            if (!ghostPrefab) return;
            ghost = new GameObject(ghostPrefab.name + "(Clone)").AddComponent<ProjectileGhostController>();
            ghost.authorityTransform = transform;
            ghost.transform.SetPositionAndRotation(transform.position, transform.rotation);
        }
    }

    public partial class ProjectileGhostController : MonoBehaviour
    {
        public Transform authorityTransform;

        // Follows its projectile; once the projectile is gone the ghost goes too.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void FixedUpdate()
        {
            if (authorityTransform) transform.SetPositionAndRotation(authorityTransform.position, authorityTransform.rotation);
            else Destroy(gameObject);
        }
    }

    public partial class ProjectileNetworkTransform : MonoBehaviour
    {
        public bool checkForLocalPlayerAuthority;
        public float positionTransmitInterval = 1f / 30f;
        // The pose the server last set for its clients.
        public Vector3 serverPosition;
        private bool hasEffectiveAuthority;
        private Rigidbody rb;
        private NetworkLerpedVector3 interpolatedPosition;
        private NetworkLerpedQuaternion interpolatedRotation;
        private float transmitTimer;

        public bool isServer => NetworkServer.active;

        private void Awake() => rb = GetComponent<Rigidbody>();

        private void Start()
        {
            // Nothing here hands a client ownership of a projectile, so only the server has authority.
            hasEffectiveAuthority = isServer;
            interpolatedPosition.SetValueImmediate(transform.position);
            interpolatedRotation.SetValueImmediate(transform.rotation);
            if (isServer) SetValuesFromTransform();
        }

        public void SetValuesFromTransform()
        {
            serverPosition = transform.position;
        }

        // A client receives the server's pose (the game reads it from the network message).
        public void OnDeserialize(Vector3 position, Quaternion rotation)
        {
            serverPosition = position;
            interpolatedPosition.PushValue(position);
            interpolatedRotation.PushValue(rotation);
        }

        private void FixedUpdate() => MyFixedUpdate(Time.fixedDeltaTime);

        // With authority: sends the pose every transmit interval. Without: moves to the interpolated received pose.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void MyFixedUpdate(float deltaTime)
        {
            if (hasEffectiveAuthority)
            {
                transmitTimer -= deltaTime;
                if (transmitTimer > 0f) return;
                transmitTimer = positionTransmitInterval;
                SetValuesFromTransform();
                return;
            }
            var position = interpolatedPosition.GetCurrentValue(false);
            var rotation = interpolatedRotation.GetCurrentValue(false);
            transform.SetPositionAndRotation(position, rotation);
            if (rb)
            {
                rb.position = position;
                rb.rotation = rotation;
            }
        }
    }
}
