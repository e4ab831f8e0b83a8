using R2API.Networking;
using R2API.Networking.Interfaces;
using UnityEngine;
using UnityEngine.Networking;

namespace NorleNex
{
    /// <summary>
    /// Relays one bundle effect from a client, through the host, to every client, the sender
    /// included.
    /// </summary>
    public class ClientFxContainer : INetMessage, ISerializableObject
    {
        public string prefabName;
        public float emissionLife;
        public float destroyLife;
        public Vector3 position;
        public Quaternion rotation;
		public bool isServerBroadcast;

        public ClientFxContainer()
        {
        }

        public ClientFxContainer(string prefabName, float emissionLife, float destroyLife, Vector3 position, Quaternion rotation)
        {
            this.prefabName = prefabName;
            this.emissionLife = emissionLife;
            this.destroyLife = destroyLife;
            this.position = position;
            this.rotation = rotation;
        }

        public void OnReceived()
        {
            // SERVER: client has sent the packet, send to all clients
            if (!isServerBroadcast && NetworkServer.active)
            {
                isServerBroadcast = true;
                this.Send(NetworkDestination.Clients);
				return;
            }

            // CLIENT: sent by server; the sender plays it too, so there is no authority skip
            if (isServerBroadcast && PlayableSora.instance != null)
            {
                GameObject particle = Assets.MainAssetBundle != null ? Assets.MainAssetBundle.LoadAsset<GameObject>(prefabName) : null;
                PlayableSora.instance.StartCoroutine(PlayableSora.instance.RPCPlayFx(particle, position, rotation, emissionLife, destroyLife));
            }
        }

        public void Serialize(NetworkWriter writer)
        {
            // Field order must match Deserialize.
            writer.Write(prefabName);
            writer.Write(emissionLife);
            writer.Write(destroyLife);
            writer.Write(position);
            writer.Write(rotation);
            writer.Write(isServerBroadcast);
        }

        public void Deserialize(NetworkReader reader)
        {
            prefabName        = reader.ReadString();
            emissionLife      = reader.ReadSingle();
            destroyLife       = reader.ReadSingle();
            position          = reader.ReadVector3();
            rotation          = reader.ReadQuaternion();
            isServerBroadcast = reader.ReadBoolean();
        }
    }
}
