// Stand-in for Unity's UNET (UnityEngine.Networking): server flag, network identities, writer/reader, and the
// in-process peers (the host plus simulated remote clients) that the R2API networking stand-in delivers to.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine.Networking
{
    public static class NetworkServer
    {
        /// <summary>
        /// The server counts as active from the start here. In UNET it is false until a server is
        /// started.
        /// </summary>
        public static bool active { get; internal set; } = true;

        /// <summary>
        /// Spawn only gives the object a netId. Nothing is sent to any client and active is not
        /// checked. UNET replicates a spawned object to the clients.
        /// </summary>
        internal static void Spawn(GameObject go) => go.GetComponent<NetworkIdentity>()?.Register();

        internal static void SpawnWithLocalAuthority(GameObject go) => SpawnWithClientAuthority(go, NetworkPeers.current);

        internal static void SpawnWithClientAuthority(GameObject go, int peer)
        {
            NetworkIdentity id = go.GetComponent<NetworkIdentity>();
            if (id != null)
            {
                id.Register();
                id.owner = peer;
            }
        }
    }

    // Peer 0 is the host (server and client at once); remote clients get 1, 2, ...
    internal static class NetworkPeers
    {
        internal const int Host = 0;
        internal static int current;
        internal static readonly List<int> clients = new List<int> { Host };
        private static int nextPeer = 1;

        internal static int AddClient()
        {
            clients.Add(nextPeer);
            return nextPeer++;
        }

        internal static void AsClient(int peer, Action action) => AsPeer(peer, action);

        // Runs the action as the given peer: NetworkServer.active is true only for the host.
        internal static void AsPeer(int peer, Action action)
        {
            int savedPeer = current;
            bool savedActive = NetworkServer.active;
            current = peer;
            NetworkServer.active = peer == Host;
            try
            {
                action();
            }
            finally
            {
                current = savedPeer;
                NetworkServer.active = savedActive;
            }
        }

        // The peer whose code drives the object: its owning client when it has local player authority, else the server.
        internal static int AuthorityOf(GameObject go)
        {
            NetworkIdentity id = go != null ? go.GetComponent<NetworkIdentity>() : null;
            if (id == null)
            {
                return current;
            }
            return id.localPlayerAuthority && id.owner >= 0 && clients.Contains(id.owner) ? id.owner : Host;
        }

        internal static void Reset()
        {
            clients.Clear();
            clients.Add(Host);
            nextPeer = 1;
            current = Host;
            NetworkServer.active = true;
        }
    }

    public struct NetworkInstanceId
    {
        internal readonly uint value;

        internal NetworkInstanceId(uint value) => this.value = value;

        public static bool operator ==(NetworkInstanceId a, NetworkInstanceId b) => a.value == b.value;
        public static bool operator !=(NetworkInstanceId a, NetworkInstanceId b) => a.value != b.value;
        public override bool Equals(object o) => o is NetworkInstanceId other && other.value == value;
        public override int GetHashCode() => (int)value;
    }

    public class NetworkIdentity : MonoBehaviour
    {
        private static uint lastId;
        private static readonly Dictionary<uint, NetworkIdentity> registry = new Dictionary<uint, NetworkIdentity>();
        private NetworkInstanceId id;
        internal int owner = -1;

        public NetworkInstanceId netId => id;
        public bool localPlayerAuthority { get; set; }

        /// <summary>
        /// Every non-prefab object registers as it wakes, so it gets a netId even if it is never
        /// spawned. UNET hands out netIds when objects are spawned.
        /// </summary>
        private void Awake() => Register();

        private void OnDestroy() => registry.Remove(id.value);

        internal void Register()
        {
            if (id.value == 0 && !gameObject.IsPrefab)
            {
                id = new NetworkInstanceId(++lastId);
                registry[id.value] = this;
            }
        }

        internal static GameObject Find(uint netId)
        {
            return netId != 0 && registry.TryGetValue(netId, out NetworkIdentity found) && found != null ? found.gameObject : null;
        }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkInstanceId netId
        {
            get
            {
                NetworkIdentity id = GetComponent<NetworkIdentity>();
                return id != null ? id.netId : default;
            }
        }
    }

    public class NetworkWriter
    {
        private readonly MemoryStream stream = new MemoryStream();
        private readonly BinaryWriter writer;

        internal NetworkWriter() => writer = new BinaryWriter(stream);

        internal byte[] ToArray() => stream.ToArray();

        // A GameObject travels as the netId of its NetworkIdentity; 0 stands for null or an unnetworked object.
        public void Write(GameObject value)
        {
            NetworkIdentity id = value != null ? value.GetComponent<NetworkIdentity>() : null;
            writer.Write(id != null ? id.netId.value : 0u);
        }

        public void Write(string value)
        {
            writer.Write(value != null);
            if (value != null)
            {
                writer.Write(value);
            }
        }

        public void Write(bool value) => writer.Write(value);
        public void Write(float value) => writer.Write(value);

        public void Write(Vector3 value)
        {
            writer.Write(value.x);
            writer.Write(value.y);
            writer.Write(value.z);
        }

        public void Write(Quaternion value)
        {
            writer.Write(value.x);
            writer.Write(value.y);
            writer.Write(value.z);
            writer.Write(value.w);
        }

        internal void WriteInt32(int value) => writer.Write(value);
        internal void WriteUInt64(ulong value) => writer.Write(value);
    }

    public class NetworkReader
    {
        private readonly BinaryReader reader;

        internal NetworkReader(byte[] data) => reader = new BinaryReader(new MemoryStream(data));

        internal bool AtEnd => reader.BaseStream.Position >= reader.BaseStream.Length;

        public GameObject ReadGameObject() => NetworkIdentity.Find(reader.ReadUInt32());
        public string ReadString() => reader.ReadBoolean() ? reader.ReadString() : null;
        public bool ReadBoolean() => reader.ReadBoolean();
        public float ReadSingle() => reader.ReadSingle();
        public Vector3 ReadVector3() => new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
        public Quaternion ReadQuaternion() => new Quaternion(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());

        internal int ReadInt32() => reader.ReadInt32();
        internal ulong ReadUInt64() => reader.ReadUInt64();
    }
}
