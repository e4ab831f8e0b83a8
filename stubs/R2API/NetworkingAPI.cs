// Stand-in for R2API's networking module: message type registration and Send. Every message is written into a byte
// buffer and read back into a new instance of its registered type on each receiving peer (all in this process).
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using R2API.Networking.Interfaces;

namespace R2API.Networking
{
    [Flags]
    public enum NetworkDestination : byte
    {
        Clients = 1,
        Server = 2
    }

    public static class NetworkingAPI
    {
        private static readonly HashSet<Type> registered = new HashSet<Type>();

        // (message type, destination, sending peer, receiving peer), raised as each copy is delivered.
        internal static event Action<Type, NetworkDestination, int, int> delivered;

        public static void RegisterMessageType<T>() where T : INetMessage, new() => registered.Add(typeof(T));

        internal static void Send(INetMessage message, NetworkDestination destination)
        {
            Type type = message.GetType();
            if (!registered.Contains(type))
            {
                Debug.LogError($"[NetworkingAPI] {type.Name} is not a registered message type; it was not sent.");
                return;
            }
            var writer = new NetworkWriter();
            message.Serialize(writer);
            byte[] data = writer.ToArray();
            int sender = NetworkPeers.current;
            if ((destination & NetworkDestination.Server) != 0)
            {
                Deliver(type, data, NetworkDestination.Server, sender, NetworkPeers.Host);
            }
            if ((destination & NetworkDestination.Clients) != 0)
            {
                if (!NetworkServer.active)
                {
                    Debug.LogError($"[NetworkingAPI] {type.Name}: only the server can send to clients.");
                    return;
                }
                foreach (int peer in NetworkPeers.clients.ToArray())
                {
                    Deliver(type, data, NetworkDestination.Clients, sender, peer);
                }
            }
        }

        private static void Deliver(Type type, byte[] data, NetworkDestination destination, int sender, int peer)
        {
            NetworkPeers.AsPeer(peer, () =>
            {
                try
                {
                    var received = (INetMessage)Activator.CreateInstance(type);
                    var reader = new NetworkReader(data);
                    received.Deserialize(reader);
                    if (!reader.AtEnd)
                    {
                        Debug.LogWarning($"[NetworkingAPI] {type.Name}: Deserialize left unread bytes.");
                    }
                    delivered?.Invoke(type, destination, sender, peer);
                    received.OnReceived();
                }
                catch (Exception e)
                {
                    Debug.LogError($"[NetworkingAPI] {type.Name} on peer {peer}: {e}");
                }
            });
        }
    }
}

namespace R2API.Networking.Interfaces
{
    public interface ISerializableObject
    {
        void Serialize(NetworkWriter writer);
        void Deserialize(NetworkReader reader);
    }

    public interface INetMessage : ISerializableObject
    {
        void OnReceived();
    }

    public static class NetMessageExtensions
    {
        public static void Send(this INetMessage message, NetworkDestination destination) => NetworkingAPI.Send(message, destination);
    }
}
