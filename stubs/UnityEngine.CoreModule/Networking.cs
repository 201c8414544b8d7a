// Stand-in for Unity's networking layer (UnityEngine.Networking), which can't be had here: whether this process is
// a server or a client, and the server's connections (the host and tests add them).
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace UnityEngine.Networking
{
    public partial class NetworkConnection
    {
        public int connectionId;
        public NetworkConnection(int connectionId = 0) => this.connectionId = connectionId;
    }

    public static partial class NetworkServer
    {
        private static readonly List<NetworkConnection> connectionList = new List<NetworkConnection>();
        public static bool active { get; set; }
        public static ReadOnlyCollection<NetworkConnection> connections { get; } = connectionList.AsReadOnly();
        public static void AddConnection(NetworkConnection conn) => connectionList.Add(conn);
        public static void Reset() { active = false; connectionList.Clear(); }
    }

    public static partial class NetworkClient
    {
        public static bool active { get; set; }
    }
}
