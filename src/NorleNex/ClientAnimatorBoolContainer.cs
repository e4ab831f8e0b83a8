/*
 * Carries one animator bool change for a character across the network and applies it on peers. A
 * client sends the message to the server, the server's OnReceived marks it as a broadcast and
 * resends it to clients, and each client's OnReceived calls Execute unless it has effective
 * authority over the object. The isServerBroadcast flag separates the relay step from the apply
 * step.
 */
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace NorleNex
{
    public class ClientAnimatorBoolContainer : INetMessage, ISerializableObject
    {
        /// <summary>
        /// Object whose CharacterDirection component supplies the model Animator; sent as a
        /// networked GameObject reference.
        /// </summary>
        public GameObject characterDirection;
        public bool animBool;
        public string animName;
		/// <summary>
		/// False on the way to the server, true once the server has relayed it.
		/// </summary>
		public bool isServerBroadcast;

        public void Execute()
        {
            if (characterDirection == null)
            {
                return;
            }

            CharacterDirection component = characterDirection.GetComponent<CharacterDirection>();

            // A missing object, CharacterDirection or animator makes Execute do nothing.
            if (component != null && component.modelAnimator != null)
            {
                component.modelAnimator.SetBool(animName, animBool);
            }
        }
        public void SendToOtherClients()
		{
            // CLIENT: sends the message to the server, which relays it to all clients
            isServerBroadcast = false;
            this.Send(NetworkDestination.Server);
        }

        public void OnReceived()
        {
            // SERVER: client has sent the packet, send to other clients

            if (!isServerBroadcast && NetworkServer.active)
            {
                // Setting the flag before resending sends this copy to clients on the apply path,
                // not back into the relay branch.
                isServerBroadcast = true;
                this.Send(NetworkDestination.Clients);
				return;
            }

            // CLIENT: sent by server
            if (isServerBroadcast)
            {
                // A null object still reaches Execute, which returns at once.
                if (characterDirection == null || !Util.HasEffectiveAuthority(characterDirection))
                {
                    Execute();
                }
            }
        }

        public void Serialize(NetworkWriter writer)
        {
            // Write order must match Deserialize exactly, because the reader consumes values in
            // sequence.
            writer.Write(characterDirection);
            writer.Write(animBool);
            writer.Write(animName);
            writer.Write(isServerBroadcast);
        }

        public void Deserialize(NetworkReader reader)
        {
            characterDirection = reader.ReadGameObject();
            animBool           = reader.ReadBoolean();
            animName           = reader.ReadString();
            isServerBroadcast  = reader.ReadBoolean();
        }
    }
}
