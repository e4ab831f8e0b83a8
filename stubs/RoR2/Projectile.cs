// Stand-in for the game's projectiles (RoR2.Projectile): firing, straight flight, impact detection, explosions.
using System;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace RoR2.Projectile
{
    public struct FireProjectileInfo
    {
        public GameObject projectilePrefab, owner;
        public Vector3 position;
        public Quaternion rotation;
        public float damage, force;
        public bool crit;
        public DamageColorIndex damageColorIndex;
        public DamageTypeCombo? damageTypeOverride;
    }

    public class ProjectileManager
    {
        public static ProjectileManager instance { get; } = new ProjectileManager();

        // (live projectile, how it was fired) for each projectile fired.
        internal static event Action<GameObject, FireProjectileInfo> projectileFired;

        public void FireProjectile(FireProjectileInfo fireProjectileInfo)
        {
            FireProjectileInfo info = fireProjectileInfo;
            if (info.projectilePrefab == null)
            {
                Debug.LogError("[ProjectileManager] FireProjectile: no projectile prefab.");
                return;
            }
            Quaternion rotation = info.rotation;
            if (rotation.x == 0f && rotation.y == 0f && rotation.z == 0f && rotation.w == 0f)
            {
                rotation = Quaternion.identity;
            }
            // The projectile is only instantiated locally and is never spawned over the network,
            // unlike the game, where the server spawns it for all peers.
            GameObject projectile = UnityEngine.Object.Instantiate(info.projectilePrefab, info.position, rotation);
            ProjectileController controller = projectile.GetComponent<ProjectileController>();
            if (controller != null)
            {
                TeamComponent team = info.owner != null ? info.owner.GetComponent<TeamComponent>() : null;
                controller.owner = info.owner;
                controller.teamIndex = team != null ? team.teamIndex : TeamIndex.None;
            }
            ProjectileDamage damage = projectile.GetComponent<ProjectileDamage>();
            if (damage != null)
            {
                damage.damage = info.damage;
                damage.force = info.force;
                damage.crit = info.crit;
                damage.damageColorIndex = info.damageColorIndex;
                damage.damageType = info.damageTypeOverride ?? damage.damageType;
            }
            projectileFired?.Invoke(projectile, info);
        }
    }

    public class ProjectileController : MonoBehaviour
    {
        public bool allowPrediction;
        public float procCoefficient = 1f;
        public AssetReferenceT<GameObject> ghostPrefabAddress;
        public GameObject ghostPrefab;
        internal GameObject owner;
        internal TeamIndex teamIndex = TeamIndex.None;

        // The ghost is the projectile's visual: a child copy of ghostPrefab that is destroyed with it.
        private void Start()
        {
            if (ghostPrefab != null)
            {
                GameObject ghost = Instantiate(ghostPrefab, transform.position, transform.rotation);
                ghost.transform.SetParent(transform);
            }
        }
    }

    public class ProjectileDamage : MonoBehaviour
    {
        public DamageTypeCombo damageType;
        internal float damage, force;
        internal bool crit;
        internal DamageColorIndex damageColorIndex;
    }

    public class ProjectileSimple : MonoBehaviour
    {
        public float desiredForwardSpeed = 20f, lifetime = 5f;
        public bool updateAfterFiring, oscillate;
        private float stopwatch;
        private Vector3 velocity;

        private void Start() => velocity = transform.forward * desiredForwardSpeed;

        // Flies straight on; at the end of its lifetime it is destroyed, unless an impact explosion ends it instead.
        private void FixedUpdate()
        {
            if (updateAfterFiring)
            {
                velocity = transform.forward * desiredForwardSpeed;
            }
            // The transform is moved directly, with no Rigidbody involved, and oscillate is never
            // read, unlike the game, whose projectiles move through their rigidbody's velocity.
            transform.position += velocity * Time.fixedDeltaTime;
            stopwatch += Time.fixedDeltaTime;
            if (stopwatch >= lifetime && GetComponent<ProjectileImpactExplosion>() == null)
            {
                Destroy(gameObject);
            }
        }
    }

    public class ProjectileSingleTargetImpact : MonoBehaviour
    {
        internal GameObject impactEffect;
        private Vector3 lastPosition;
        private bool done;

        private void Start() => lastPosition = transform.position;

        // Damages the first enemy hurtbox touched (server only), then is destroyed; a world hit just destroys it.
        private void FixedUpdate()
        {
            // Hits come from this per-step overlap and ray test, not from physics collision events
            // as in the game.
            int touched = ProjectileCollision.Check(this, lastPosition, out Vector3 point, out HurtBox target);
            lastPosition = transform.position;
            if (done || touched == ProjectileCollision.None)
            {
                return;
            }
            done = true;
            ProjectileController controller = GetComponent<ProjectileController>();
            ProjectileDamage damage = GetComponent<ProjectileDamage>();
            if (target != null && damage != null && NetworkServer.active)
            {
                var info = new DamageInfo
                {
                    attacker = controller != null ? controller.owner : null,
                    inflictor = gameObject,
                    damage = damage.damage,
                    crit = damage.crit,
                    force = transform.forward * damage.force,
                    position = point,
                    procCoefficient = controller != null ? controller.procCoefficient : 1f,
                    damageColorIndex = damage.damageColorIndex,
                    damageType = damage.damageType
                };
                GameObject victim = target.healthComponent.gameObject;
                target.healthComponent.TakeDamage(info);
                GlobalEventManager.instance.OnHitEnemy(info, victim);
                GlobalEventManager.instance.OnHitAll(info, victim);
            }
            if (impactEffect != null)
            {
                EffectManager.SpawnEffect(impactEffect, new EffectData { origin = point }, true);
            }
            Destroy(gameObject);
        }
    }

    public class ProjectileImpactExplosion : MonoBehaviour
    {
        /// <summary>
        /// fireChildren and preserveExplosionScale are never read, so no child projectiles are
        /// fired, unlike the game.
        /// </summary>
        public bool destroyOnEnemy = true, destroyOnWorld = true, impactOnWorld = true, timerAfterImpact, fireChildren, preserveExplosionScale;
        public float lifetime = 5f, lifetimeAfterImpact, blastRadius = 5f, blastDamageCoefficient = 1f, blastProcCoefficient = 1f;
        public BlastAttack.FalloffModel falloffModel = BlastAttack.FalloffModel.Linear;
        public AttackerFiltering blastAttackerFiltering;
        public GameObject impactEffect, explosionEffect;
        private float stopwatch, afterImpactTimer;
        private bool impacted, exploded;
        private Vector3 lastPosition;

        private void Start() => lastPosition = transform.position;

        // Explodes when it touches an enemy hurtbox or a world collider (as its flags say), or when its lifetime ends.
        private void FixedUpdate()
        {
            stopwatch += Time.fixedDeltaTime;
            if (!impacted)
            {
                int touched = ProjectileCollision.Check(this, lastPosition, out Vector3 point, out _);
                bool onEnemy = touched == ProjectileCollision.Enemy;
                if (onEnemy || (touched == ProjectileCollision.World && impactOnWorld))
                {
                    impacted = true;
                    afterImpactTimer = lifetimeAfterImpact;
                    transform.position = point;
                    if (impactEffect != null)
                    {
                        EffectManager.SpawnEffect(impactEffect, new EffectData { origin = point }, true);
                    }
                    if (!timerAfterImpact && (onEnemy ? destroyOnEnemy : destroyOnWorld))
                    {
                        Explode();
                        return;
                    }
                }
            }
            lastPosition = transform.position;
            if (impacted && timerAfterImpact)
            {
                afterImpactTimer -= Time.fixedDeltaTime;
            }
            if (stopwatch >= lifetime || (impacted && timerAfterImpact && afterImpactTimer <= 0f))
            {
                Explode();
            }
        }

        private void Explode()
        {
            if (exploded)
            {
                return;
            }
            exploded = true;
            ProjectileController controller = GetComponent<ProjectileController>();
            ProjectileDamage damage = GetComponent<ProjectileDamage>();
            if (NetworkServer.active && damage != null)
            {
                new BlastAttack
                {
                    attacker = controller != null ? controller.owner : null,
                    inflictor = gameObject,
                    teamIndex = controller != null ? controller.teamIndex : TeamIndex.None,
                    position = transform.position,
                    radius = blastRadius,
                    baseDamage = damage.damage * blastDamageCoefficient,
                    baseForce = damage.force,
                    crit = damage.crit,
                    procCoefficient = (controller != null ? controller.procCoefficient : 1f) * blastProcCoefficient,
                    falloffModel = falloffModel,
                    attackerFiltering = blastAttackerFiltering,
                    damageColorIndex = damage.damageColorIndex,
                    damageType = damage.damageType
                }.Fire();
            }
            if (explosionEffect != null)
            {
                EffectManager.SpawnEffect(explosionEffect, new EffectData { origin = transform.position, scale = blastRadius }, true);
            }
            Destroy(gameObject);
        }
    }

    internal static class ProjectileCollision
    {
        internal const int None = 0, Enemy = 1, World = 2;

        // What the projectile touched on its way from 'from' to where it is: a living enemy hurtbox (not its owner's team)
        // within its sphere, else a world collider on the path or within the sphere.
        internal static int Check(Component projectile, Vector3 from, out Vector3 point, out HurtBox target)
        {
            Vector3 to = projectile.transform.position;
            SphereCollider sphere = projectile.GetComponent<SphereCollider>();
            float radius = sphere != null ? sphere.radius : 0.5f;
            ProjectileController controller = projectile.GetComponent<ProjectileController>();
            GameObject owner = controller != null ? controller.owner : null;
            TeamIndex team = controller != null ? controller.teamIndex : TeamIndex.None;
            point = to;
            target = null;
            float best = float.MaxValue;
            foreach (Collider collider in Physics.OverlapSphere(to, radius, LayerIndex.entityPrecise.mask))
            {
                HurtBox hurtBox = collider.GetComponent<HurtBox>();
                HealthComponent health = hurtBox != null ? hurtBox.healthComponent : null;
                if (health == null || !health.alive || (owner != null && health.gameObject == owner) || hurtBox.teamIndex == team)
                {
                    continue;
                }
                float distance = (collider.ClosestPoint(to) - to).sqrMagnitude;
                if (distance < best)
                {
                    best = distance;
                    target = hurtBox;
                }
            }
            if (target != null)
            {
                return Enemy;
            }
            Vector3 path = to - from;
            if (Physics.Raycast(from, path, out RaycastHit hit, path.magnitude + radius, LayerIndex.world.mask))
            {
                point = hit.point;
                return World;
            }
            return Physics.OverlapSphere(to, radius, LayerIndex.world.mask).Length > 0 ? World : None;
        }
    }
}
