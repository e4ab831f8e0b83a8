// Stand-in for the game's helpers: Util (authority, rolls, rotations, raycasts, sounds), LayerIndex, reader/writer extensions.
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public static class Util
    {
        // True on the peer whose code drives the object (see NetworkPeers.AuthorityOf).
        public static bool HasEffectiveAuthority(GameObject gameObject)
        {
            return gameObject != null && NetworkPeers.AuthorityOf(gameObject) == NetworkPeers.current;
        }

        public static bool CheckRoll(float percentChance, CharacterMaster effectOriginMaster = null)
        {
            // effectOriginMaster is ignored, so a master's luck never changes this roll, unlike
            // the game, where the master's luck can reroll it.
            return percentChance >= 100f || (percentChance > 0f && Random.Range(0f, 100f) < percentChance);
        }

        public static Quaternion QuaternionSafeLookRotation(Vector3 forward)
        {
            if (forward.sqrMagnitude < 1e-10f)
            {
                return Quaternion.identity;
            }
            bool vertical = Mathf.Abs(forward.normalized.y) > 0.999f;
            return Quaternion.LookRotation(forward, vertical ? new Vector3(0f, 0f, 1f) : Vector3.up);
        }

        // The nearest hit along the ray that is not one of the body's own colliders.
        public static bool CharacterRaycast(GameObject bodyObject, Ray ray, out RaycastHit hitInfo, float maxDistance, LayerMask layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            // queryTriggerInteraction is never passed to the physics query, so triggers follow the
            // project's default setting instead of the argument.
            foreach (RaycastHit hit in Physics.RaycastAll(ray.origin, ray.direction, maxDistance, layerMask))
            {
                if (bodyObject == null || hit.collider == null || hit.collider.transform.root != bodyObject.transform.root)
                {
                    hitInfo = hit;
                    return true;
                }
            }
            hitInfo = default;
            return false;
        }

        // Posts the Wwise event named soundString: its id is the 32-bit FNV-1 hash of the lower-cased name.
        public static uint PlaySound(string soundString, GameObject gameObject)
        {
            if (string.IsNullOrEmpty(soundString))
            {
                return 0;
            }
            uint hash = 2166136261;
            foreach (byte b in System.Text.Encoding.UTF8.GetBytes(soundString.ToLowerInvariant()))
            {
                hash = (hash * 16777619) ^ b;
            }
            return AkSoundEngine.PostEvent(hash, gameObject);
        }
    }

    public struct LayerIndex
    {
        internal readonly int intVal;

        private LayerIndex(int layer) => intVal = layer;

        public static readonly LayerIndex world = new LayerIndex(11), entityPrecise = new LayerIndex(12);

        public LayerMask mask => 1 << intVal;
    }

    public static class NetworkExtensions
    {
        public static void WriteBuffIndex(this NetworkWriter writer, BuffIndex buffIndex) => writer.WriteInt32((int)buffIndex);
        public static BuffIndex ReadBuffIndex(this NetworkReader reader) => (BuffIndex)reader.ReadInt32();
        public static void Write(this NetworkWriter writer, DamageColorIndex damageColorIndex) => writer.WriteInt32((int)damageColorIndex);
        public static DamageColorIndex ReadDamageColorIndex(this NetworkReader reader) => (DamageColorIndex)reader.ReadInt32();

        public static void WriteDamageType(this NetworkWriter writer, DamageTypeCombo damageType)
        {
            writer.WriteUInt64((ulong)damageType.damageType);
            writer.WriteUInt64((ulong)damageType.damageTypeExtended);
            writer.WriteInt32((int)damageType.damageSource);
        }

        public static DamageTypeCombo ReadDamageType(this NetworkReader reader)
        {
            return new DamageTypeCombo
            {
                damageType = (DamageType)reader.ReadUInt64(),
                damageTypeExtended = (DamageTypeExtended)reader.ReadUInt64(),
                damageSource = (DamageSource)reader.ReadInt32()
            };
        }
    }
}
