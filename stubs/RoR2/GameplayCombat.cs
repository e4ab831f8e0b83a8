// Stand-in for the game's combat types: damage info and enums, buffs, BlastAttack, SetStateOnHurt, effects, GlobalEventManager.
using System;
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using UnityEngine;

namespace RoR2
{
    public class DamageInfo
    {
        public float damage, procCoefficient = 1f;
        public GameObject attacker, inflictor;
        public Vector3 position, force;
        public bool crit;
        public DamageColorIndex damageColorIndex;
        public DamageTypeCombo damageType;
    }

    public enum DamageColorIndex : byte
    {
        Default
    }

    [Flags]
    public enum DamageType : uint
    {
        Generic = 0,
        IgniteOnHit = 1 << 7,
        Freeze2s = 1 << 8
    }

    [Flags]
    public enum DamageTypeExtended : ulong
    {
        Generic = 0
    }

    [Flags]
    public enum DamageSource : byte
    {
        NoneSpecified = 0,
        Primary = 1,
        Secondary = 2,
        Utility = 4,
        Special = 8
    }

    public struct DamageTypeCombo
    {
        public DamageType damageType;
        public DamageTypeExtended damageTypeExtended;
        public DamageSource damageSource;
    }

    public struct ProcChainMask
    {
    }

    public enum BuffIndex
    {
    }

    public class BuffDef : ScriptableObject
    {
        public BuffIndex buffIndex { get; internal set; }
    }

    public class RoR2Content
    {
        public static class Buffs
        {
            internal static readonly BuffDef[] all = { Make("HiddenInvincibility", 0), Make("Immune", 1) };

            public static BuffDef HiddenInvincibility => all[0];
            public static BuffDef Immune => all[1];

            internal static string NameOf(BuffIndex index) => index >= 0 && (int)index < all.Length ? all[(int)index].name : index.ToString();

            private static BuffDef Make(string name, int index)
            {
                var def = ScriptableObject.CreateInstance<BuffDef>();
                def.name = name;
                def.buffIndex = (BuffIndex)index;
                return def;
            }
        }
    }

    public enum AttackerFiltering
    {
        Default,
        NeverHitSelf,
        AlwaysHitSelf
    }

    // Hits every living hurtbox of another team inside the sphere, once per HealthComponent (its nearest hurtbox).
    public class BlastAttack
    {
        public GameObject attacker, inflictor;
        public TeamIndex teamIndex;
        public Vector3 position, bonusForce;
        public float radius, baseDamage, baseForce, procCoefficient = 1f;
        public bool crit;
        public ProcChainMask procChainMask;
        public FalloffModel falloffModel = FalloffModel.Linear;
        public AttackerFiltering attackerFiltering;
        public DamageColorIndex damageColorIndex;
        public DamageTypeCombo damageType;

        public enum FalloffModel
        {
            None,
            Linear,
            SweetSpot
        }

        public struct Result
        {
            public HitPoint[] hitPoints;
        }

        public struct HitPoint
        {
            public HurtBox hurtBox;
            internal Vector3 hitPosition;
            internal float distanceSqr;
        }

        public Result Fire()
        {
            var nearest = new Dictionary<HealthComponent, HitPoint>();
            foreach (Collider collider in Physics.OverlapSphere(position, radius, LayerIndex.entityPrecise.mask))
            {
                HurtBox hurtBox = collider.GetComponent<HurtBox>();
                HealthComponent health = hurtBox != null ? hurtBox.healthComponent : null;
                if (health == null || !health.alive)
                {
                    continue;
                }
                bool self = health.gameObject == attacker;
                if (self ? attackerFiltering != AttackerFiltering.AlwaysHitSelf : hurtBox.teamIndex == teamIndex)
                {
                    continue;
                }
                Vector3 point = collider.ClosestPoint(position);
                float distanceSqr = (point - position).sqrMagnitude;
                if (!nearest.TryGetValue(health, out HitPoint prior) || distanceSqr < prior.distanceSqr)
                {
                    nearest[health] = new HitPoint { hurtBox = hurtBox, hitPosition = point, distanceSqr = distanceSqr };
                }
            }
            HitPoint[] hits = nearest.Values.OrderBy(h => h.distanceSqr).ToArray();
            foreach (HitPoint hit in hits)
            {
                float scale = Falloff(Mathf.Sqrt(hit.distanceSqr));
                var info = new DamageInfo
                {
                    attacker = attacker,
                    inflictor = inflictor,
                    damage = baseDamage * scale,
                    crit = crit,
                    position = hit.hitPosition,
                    force = ((hit.hitPosition - position).normalized * baseForce + bonusForce) * scale,
                    procCoefficient = procCoefficient,
                    damageColorIndex = damageColorIndex,
                    damageType = damageType
                };
                GameObject victim = hit.hurtBox.healthComponent.gameObject;
                hit.hurtBox.healthComponent.TakeDamage(info);
                GlobalEventManager.instance.OnHitEnemy(info, victim);
                GlobalEventManager.instance.OnHitAll(info, victim);
            }
            return new Result { hitPoints = hits };
        }

        private float Falloff(float distance)
        {
            float t = radius > 0f ? Mathf.Clamp01(distance / radius) : 0f;
            switch (falloffModel)
            {
                case FalloffModel.Linear: return 1f - t;
                case FalloffModel.SweetSpot: return t <= 0.25f ? 1f : 0.5f;
                default: return 1f;
            }
        }
    }

    // Puts the target machine into a stun or freeze (and the idle machines into Idle) when its priority allows it.
    public class SetStateOnHurt : UnityEngine.Networking.NetworkBehaviour
    {
        public EntityStateMachine targetStateMachine;
        internal EntityStateMachine[] idleStateMachine = Array.Empty<EntityStateMachine>();
        public bool canBeFrozen = true, canBeStunned = true;

        public void SetFrozen(float duration)
        {
            if (canBeFrozen)
            {
                Apply(new FrozenState { duration = duration }, InterruptPriority.Frozen);
            }
        }

        public void SetStun(float duration)
        {
            if (canBeStunned)
            {
                Apply(new StunState { duration = duration }, InterruptPriority.Pain);
            }
        }

        private void Apply(StunState newState, InterruptPriority priority)
        {
            if (targetStateMachine == null || !targetStateMachine.CanInterruptState(priority))
            {
                return;
            }
            targetStateMachine.SetNextState(newState);
            foreach (EntityStateMachine machine in idleStateMachine)
            {
                machine?.SetNextState(new Idle());
            }
        }
    }

    public class EffectData
    {
        public Vector3 origin;
        public Quaternion rotation = Quaternion.identity;
        public float scale = 1f;
    }

    public static class EffectManager
    {
        internal static float effectLifetime = 2f;

        // (prefab, data, transmit) for each effect spawned.
        internal static event Action<GameObject, EffectData, bool> effectSpawned;

        /// <summary>
        /// The transmit flag reaches only the local event here, and nothing is sent to other peers;
        /// in the game, transmit true also sends the effect to clients. The fixed two-second
        /// lifetime also belongs to this stub alone.
        /// </summary>
        public static void SpawnEffect(GameObject effectPrefab, EffectData effectData, bool transmit)
        {
            if (effectPrefab == null || effectData == null)
            {
                return;
            }
            GameObject effect = UnityEngine.Object.Instantiate(effectPrefab, effectData.origin, effectData.rotation);
            effect.transform.localScale = effectPrefab.transform.localScale * effectData.scale;
            UnityEngine.Object.Destroy(effect, effectLifetime);
            effectSpawned?.Invoke(effectPrefab, effectData, transmit);
        }
    }

    public class GlobalEventManager
    {
        public static GlobalEventManager instance { get; } = new GlobalEventManager();

        // (damage, victim) for each hit on an enemy.
        internal static event Action<DamageInfo, GameObject> hitEnemy;

        // On-hit effects of the damage type: Freeze2s freezes the victim for 2 s.
        public void OnHitEnemy(DamageInfo damageInfo, GameObject victim)
        {
            if (damageInfo == null || victim == null)
            {
                return;
            }
            // Apart from Freeze2s, this stub runs none of the game's on-hit item effects.
            hitEnemy?.Invoke(damageInfo, victim);
            SetStateOnHurt stateOnHurt = victim.GetComponent<SetStateOnHurt>();
            if ((damageInfo.damageType.damageType & DamageType.Freeze2s) != 0 && stateOnHurt != null)
            {
                stateOnHurt.SetFrozen(2f);
            }
        }

        // The stand-in has no effects that apply to every hit, enemy or not.
        public void OnHitAll(DamageInfo damageInfo, GameObject hitObject)
        {
        }
    }
}
