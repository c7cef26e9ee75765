// Stand-in for the networking layer, which can't be had here: a server manager found in the
// scene that marks network objects as spawned. Nothing is sent over a network.
using UnityEngine;

namespace Il2CppFishNet
{
    public static class InstanceFinder
    {
        public static Managing.Server.ServerManager ServerManager
            => UnityEngine.Object.FindObjectOfType<Managing.Server.ServerManager>();

        // This machine is the server whenever a server manager is in the scene.
        public static bool IsServer => ServerManager != null;
    }
}

namespace Il2CppFishNet.Managing.Server
{
    public sealed class ServerManager : MonoBehaviour
    {
        public void Spawn(Il2CppFishNet.Object.NetworkObject networkObject, Connection.NetworkConnection ownerConnection = null,
            UnityEngine.SceneManagement.Scene scene = default)
            => networkObject.IsSpawned = true;
    }
}

namespace Il2CppFishNet.Connection
{
    public sealed class NetworkConnection { }
}

namespace Il2CppFishNet.Object
{
    public sealed class NetworkObject : MonoBehaviour
    {
        public bool IsSpawned { get; internal set; }
        public ulong SceneId { get; set; }
    }
}
