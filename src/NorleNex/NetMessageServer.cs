/*
 * Network messages that carry a combat action from the sending peer to the server, which then
 * applies it: a timed buff, a single damage hit, the Magnet spin, the Curaga team heal and the
 * Blizzaga blast. Each class has an empty constructor, so the message can be created empty and
 * filled by Deserialize, and a full constructor for the sender. Serialize and Deserialize must
 * handle the same fields in the same order, because the stream carries no field tags. OnReceived
 * runs on arrival. Every path stops unless NetworkServer.active, so only the server acts. The
 * static Curaga and Blizzaga methods can also be called directly on the server.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using R2API.Networking.Interfaces;
using UnityEngine;
using UnityEngine.Networking;
using RoR2;

namespace NorleNex
{
    /// <summary>
    /// Buff sync: the server applies a timed buff to the given body.
    /// </summary>
    public class ServerBuffContainer : INetMessage, ISerializableObject
    {
        public BuffIndex buff;
        public float buffDuration;
        public CharacterBody body;

        /// <summary>
        /// Lets the message be created with no values before Deserialize fills its fields.
        /// </summary>
        public ServerBuffContainer() { }

        public ServerBuffContainer(BuffIndex buff, float buffDuration, CharacterBody body)
        {
            this.buff = buff;
            this.buffDuration = buffDuration;
            this.body = body;
        }

        /// <summary>
        /// Authoritative buff application. Call this on the server only.
        /// </summary>
        public void Execute()
        {
            // The body is null when the sent GameObject could not be resolved on this peer, and
            // then no buff is applied.
            if (body != null)
            {
                body.AddTimedBuff(buff, buffDuration);
            }
        }

        public void OnReceived()
        {
            // Clients that receive this message do nothing; only the server applies the buff.
            if (!NetworkServer.active)
            {
                return;
            }

            // Exceptions are logged and not rethrown, so a failing buff does not escape the
            // receive handler.
            try
            {
                Execute();
            }
            catch (System.Exception e)
            {
                Debug.LogError("[PlayableSora] The server could not apply a buff: " + e);
            }
        }

        public void Deserialize(NetworkReader reader)
        {
            buff = reader.ReadBuffIndex();
            buffDuration = reader.ReadSingle();
            // The body travels as its GameObject, and the CharacterBody is looked up again here. A
            // missing object, or one without a CharacterBody, gives a null body.
            GameObject bodyObject = reader.ReadGameObject();
            body = bodyObject != null ? bodyObject.GetComponent<CharacterBody>() : null;
        }

        public void Serialize(NetworkWriter writer)
        {
            writer.WriteBuffIndex(buff);
            writer.Write(buffDuration);
            // The order here is buff, duration, body object, which is the order Deserialize reads.
            writer.Write(body != null ? body.gameObject : null);
        }
    }

    /// <summary>
    /// Damage sync: the attacker is identified by a networked GameObject so the damage
    /// can be reconstructed and dealt on the server.
    /// </summary>
    public class ServerDamageContainer : INetMessage, ISerializableObject
    {
        public DamageInfo damage;
        public GameObject enemyGO;
        /// <summary>
        /// Set by DealDamage from the target object. It is never serialized.
        /// </summary>
        private HealthComponent _healthComponent;

        public ServerDamageContainer() { }

        public ServerDamageContainer(DamageInfo damage, GameObject enemyHurtboxGO)
        {
            this.damage = damage;
            this.enemyGO = enemyHurtboxGO;
        }

        /// <summary>
        /// Applies the rebuilt DamageInfo to the HealthComponent on or under enemyGO. It then
        /// raises the global on-hit-enemy and on-hit-all events with that DamageInfo, so the game's
        /// hit handlers run as for a normal hit.
        /// </summary>
        public void DealDamage()
        {
            if (enemyGO == null || damage == null)
            {
                return;
            }

            // GetComponentInChildren searches the object and its children, so the sent object may
            // hold the HealthComponent itself or be an ancestor of it.
            _healthComponent = enemyGO.GetComponentInChildren<HealthComponent>();
            if (_healthComponent == null)
            {
                return;
            }

            // The target takes the damage before the two events are raised. Both events get the
            // HealthComponent's own GameObject, not enemyGO.
            _healthComponent.TakeDamage(damage);
            RoR2.GlobalEventManager.instance.OnHitEnemy(damage, _healthComponent.gameObject);
            RoR2.GlobalEventManager.instance.OnHitAll(damage, _healthComponent.gameObject);
        }

        public void OnReceived()
        {
            if (!NetworkServer.active)
            {
                return;
            }

            try
            {
                DealDamage();
            }
            catch (System.Exception e)
            {
                Debug.LogError("[PlayableSora] The server could not apply damage: " + e);
            }
        }

        public void Deserialize(NetworkReader reader)
        {
            // A new DamageInfo is built on each receive. The inflictor is not sent and is set to
            // the attacker. Any field not read here keeps the value a new DamageInfo has.
            damage = new DamageInfo();
            damage.attacker = reader.ReadGameObject();
            damage.inflictor = damage.attacker;
            damage.crit = reader.ReadBoolean();
            damage.damage = reader.ReadSingle();
            damage.damageColorIndex = reader.ReadDamageColorIndex();
            damage.damageType = reader.ReadDamageType();
            damage.force = reader.ReadVector3();
            damage.procCoefficient = reader.ReadSingle();
            damage.position = reader.ReadVector3();
            enemyGO = reader.ReadGameObject();
        }

        public void Serialize(NetworkWriter writer)
        {
            // The write order is attacker, crit, damage, color, type, force, proc coefficient,
            // position, target, which is exactly the order Deserialize reads. damage must be
            // non-null here.
            writer.Write(damage.attacker);
            writer.Write(damage.crit);
            writer.Write(damage.damage);
            writer.Write(damage.damageColorIndex);
            writer.WriteDamageType(damage.damageType);
            writer.Write(damage.force);
            writer.Write(damage.procCoefficient);
            writer.Write(damage.position);
            writer.Write(enemyGO);
        }
    }

    /// <summary>
    /// Magnet sync: starts the Magnet spin coroutine on the server.
    /// </summary>
    public class ServerMagnetContainer : INetMessage, ISerializableObject
    {
        /// <summary>
        /// These four values are sent as they are and reach the spin coroutine through this message
        /// object.
        /// </summary>
        public float killTime;
        public float orbDuration;
        public Vector3 spawnPoint;
        public float maxDistanceFromOrb;

        public ServerMagnetContainer() { }

        public ServerMagnetContainer(float killTime, float orbDuration, Vector3 spawnPos, float maxDistFromOrb)
        {
            this.killTime = killTime;
            this.orbDuration = orbDuration;
            this.spawnPoint = spawnPos;
            this.maxDistanceFromOrb = maxDistFromOrb;
        }

        public void OnReceived()
        {
            // Besides running on the server, this needs the PlayableSora instance to start the
            // coroutine on. Without it, the message is dropped silently.
            if (!NetworkServer.active || PlayableSora.instance == null)
            {
                return;
            }

            // The message itself is passed in, so the coroutine reads killTime, orbDuration,
            // spawnPoint and maxDistanceFromOrb from it.
            PlayableSora.instance.StartCoroutine(PlayableSora.instance.RPCMagnetSpin(this));
        }

        public void Serialize(NetworkWriter writer)
        {
            writer.Write(killTime);
            writer.Write(orbDuration);
            writer.Write(spawnPoint);
            writer.Write(maxDistanceFromOrb);
        }

        public void Deserialize(NetworkReader reader)
        {
            killTime = reader.ReadSingle();
            orbDuration = reader.ReadSingle();
            spawnPoint = reader.ReadVector3();
            maxDistanceFromOrb = reader.ReadSingle();
        }
    }

    /// <summary>
    /// Curaga sync: the server heals every living member of the player team directly,
    /// so the heal is authoritative and also applies to allies who are not themselves Sora.
    /// </summary>
    public class ServerCuragaContainer : INetMessage, ISerializableObject
    {
        /// <summary>
        /// The fraction of each member's maximum health that is healed. It is 0.5 unless the
        /// constructor or Deserialize sets it; 0.5 on a body with 400 maximum health restores 200.
        /// </summary>
        public float healFraction = 0.5f;

        public ServerCuragaContainer() { }

        public ServerCuragaContainer(float healFraction)
        {
            this.healFraction = healFraction;
        }

        /// <summary>
        /// Heals every living member of the player team by the given fraction and spawns an effect
        /// on each. The server check is inside, so it covers both OnReceived and direct callers.
        /// </summary>
        public static void ExecuteTeamHealServer(float fraction)
        {
            if (!NetworkServer.active)
            {
                return;
            }

            ReadOnlyCollection<TeamComponent> teamMembers = TeamComponent.GetTeamMembers(TeamIndex.Player);
            if (teamMembers == null || teamMembers.Count == 0)
            {
                return;
            }

            // Non-null members are copied into a new list first, so the healing loop runs over
            // this snapshot and not over the collection GetTeamMembers returns.
            List<TeamComponent> healedMembers = new List<TeamComponent>(teamMembers.Count);
            for (int i = 0; i < teamMembers.Count; i++)
            {
                if (teamMembers[i] != null)
                {
                    healedMembers.Add(teamMembers[i]);
                }
            }

            for (int i = 0; i < healedMembers.Count; i++)
            {
                TeamComponent teamMember = healedMembers[i];
                if (teamMember == null)
                {
                    continue;
                }

                // Uses the TeamComponent's body, or else a CharacterBody on the same object.
                // Members with no body, no HealthComponent, or that are already dead are skipped.
                CharacterBody memberBody = teamMember.body ?? teamMember.GetComponent<CharacterBody>();
                if (memberBody == null || memberBody.healthComponent == null || !memberBody.healthComponent.alive)
                {
                    continue;
                }

                memberBody.healthComponent.HealFraction(fraction, default(ProcChainMask));

                // The heal still happens when the effect asset is absent; only the visual is
                // skipped.
                if (Assets.CuragaHealEffect != null)
                {
                    // The effect scale is 1.5 times the body radius, but never below 1.5. A radius
                    // of 2 gives 3, and a radius of 0.5 gives 1.5.
                    var effectData = new EffectData
                    {
                        origin = memberBody.corePosition,
                        scale = Mathf.Max(1.5f, memberBody.radius * 1.5f)
                    };
                    // The final true sends the effect to clients as well.
                    EffectManager.SpawnEffect(Assets.CuragaHealEffect, effectData, true);
                }
            }
        }

        public void Deserialize(NetworkReader reader)
        {
            healFraction = reader.ReadSingle();
        }

        /// <summary>
        /// This has no server check of its own; ExecuteTeamHealServer makes that check.
        /// </summary>
        public void OnReceived()
        {
            ExecuteTeamHealServer(healFraction);
        }

        public void Serialize(NetworkWriter writer)
        {
            writer.Write(healFraction);
        }
    }

    /// <summary>
    /// Blizzaga sync: the server detonates the blast, freezes enemy victims, and spawns the
    /// visuals. The attacker is identified by a networked GameObject so the blast attributes
    /// to the wielder.
    /// </summary>
    public class ServerBlizzagaContainer : INetMessage, ISerializableObject
    {
        public GameObject attacker;
        public Vector3 origin;
        public float damage;
        public float radius;
        public float freezeDuration;
        public bool crit;

        public ServerBlizzagaContainer() { }

        public ServerBlizzagaContainer(GameObject attacker, Vector3 origin, float damage, float radius, float freezeDuration, bool crit)
        {
            this.attacker = attacker;
            this.origin = origin;
            this.damage = damage;
            this.radius = radius;
            this.freezeDuration = freezeDuration;
            this.crit = crit;
        }

        /// <summary>
        /// Fires one blast on the server. It then freezes each distinct living victim other than
        /// the attacker and spawns an impact effect on each. Last, it spawns the ring and crystal
        /// visuals at the origin. It returns at once when not on the server or when there is no
        /// attacker.
        /// </summary>
        public static void ExecuteBlizzagaServer(GameObject attackerObj, Vector3 blastOrigin, float blastDamage, float blastRadius, float freezeSeconds, bool isCrit)
        {
            if (!NetworkServer.active || attackerObj == null)
            {
                return;
            }

            TeamComponent attackerTeam = attackerObj.GetComponent<TeamComponent>();
            // An attacker without a TeamComponent counts as player team. This decides whom the
            // blast can hit.
            TeamIndex teamIndex = attackerTeam != null ? attackerTeam.teamIndex : TeamIndex.Player;

            // Fixed values: base force 800 plus 200 upward, proc coefficient 1, and no falloff, so
            // every target in the radius takes full damage. The damage type is Freeze2s with a
            // Secondary source.
            BlastAttack blastAttack = new BlastAttack
            {
                attacker = attackerObj,
                inflictor = attackerObj,
                teamIndex = teamIndex,
                position = blastOrigin,
                radius = blastRadius,
                baseDamage = blastDamage,
                baseForce = 800f,
                bonusForce = Vector3.up * 200f,
                crit = isCrit,
                procChainMask = default(ProcChainMask),
                procCoefficient = 1f,
                falloffModel = BlastAttack.FalloffModel.None,
                attackerFiltering = AttackerFiltering.NeverHitSelf,
                damageColorIndex = DamageColorIndex.Default,
                damageType = new DamageTypeCombo
                {
                    damageType = DamageType.Freeze2s,
                    damageTypeExtended = DamageTypeExtended.Generic,
                    damageSource = DamageSource.Secondary
                }
            };
            BlastAttack.Result blastResult = blastAttack.Fire();

            if (blastResult.hitPoints != null && blastResult.hitPoints.Length > 0)
            {
                // A body with several hurt boxes appears more than once in hitPoints. The set
                // makes sure each HealthComponent is frozen and given an effect only once. Dead
                // targets are skipped.
                HashSet<HealthComponent> frozenTargets = new HashSet<HealthComponent>();
                for (int i = 0; i < blastResult.hitPoints.Length; i++)
                {
                    HurtBox hurtBox = blastResult.hitPoints[i].hurtBox;
                    HealthComponent health = hurtBox != null ? hurtBox.healthComponent : null;
                    if (health == null || !health.alive || !frozenTargets.Add(health))
                    {
                        continue;
                    }

                    CharacterBody victimBody = health.body;
                    // The attacker's own body is skipped here too, on top of the blast's
                    // NeverHitSelf filtering.
                    if (victimBody == null || victimBody.gameObject == attackerObj)
                    {
                        continue;
                    }

                    SetStateOnHurt stateOnHurt = victimBody.GetComponent<SetStateOnHurt>();
                    // Only bodies that have SetStateOnHurt and allow freezing are frozen, for
                    // freezeSeconds. This is separate from the Freeze2s damage type.
                    if (stateOnHurt != null && stateOnHurt.canBeFrozen)
                    {
                        stateOnHurt.SetFrozen(freezeSeconds);
                    }

                    if (Assets.BlizzagaImpactEffect != null)
                    {
                        // The impact scale is twice the victim's radius, with a floor of 2.
                        var impactEffectData = new EffectData
                        {
                            origin = victimBody.corePosition,
                            scale = Mathf.Max(2f, victimBody.radius * 2f)
                        };
                        EffectManager.SpawnEffect(Assets.BlizzagaImpactEffect, impactEffectData, true);
                    }
                }
            }

            // The ring and crystals spawn whether or not anything was hit. Each one is skipped if
            // its asset is missing.
            if (Assets.BlizzagaRingEffect != null)
            {
                var ringData = new EffectData
                {
                    origin = blastOrigin,
                    scale = 26f
                };
                EffectManager.SpawnEffect(Assets.BlizzagaRingEffect, ringData, true);
            }

            if (Assets.BlizzagaCrystalEffect != null)
            {
                var centerData = new EffectData
                {
                    origin = blastOrigin,
                    scale = 18f
                };
                EffectManager.SpawnEffect(Assets.BlizzagaCrystalEffect, centerData, true);

                // Six crystals sit on a circle of radius 15 around the origin, PI/3 (60 degrees)
                // apart. For i = 1 the offset is about (7.5, 0, 13). Each crystal faces outward
                // along its offset.
                for (int i = 0; i < 6; i++)
                {
                    float angle = i * (Mathf.PI / 3f);
                    Vector3 offset = new Vector3(Mathf.Cos(angle) * 15f, 0f, Mathf.Sin(angle) * 15f);
                    var crystalData = new EffectData
                    {
                        origin = blastOrigin + offset,
                        rotation = Util.QuaternionSafeLookRotation(offset.normalized),
                        scale = 11f
                    };
                    EffectManager.SpawnEffect(Assets.BlizzagaCrystalEffect, crystalData, true);
                }
            }
        }

        /// <summary>
        /// Reads attacker, origin, damage, radius, freeze time and crit, in the order Serialize
        /// writes them.
        /// </summary>
        public void Deserialize(NetworkReader reader)
        {
            attacker = reader.ReadGameObject();
            origin = reader.ReadVector3();
            damage = reader.ReadSingle();
            radius = reader.ReadSingle();
            freezeDuration = reader.ReadSingle();
            crit = reader.ReadBoolean();
        }

        public void OnReceived()
        {
            // An attacker that could not be resolved on this peer arrives as null.
            // ExecuteBlizzagaServer then skips the blast, just as it does off the server.
            ExecuteBlizzagaServer(attacker, origin, damage, radius, freezeDuration, crit);
        }

        public void Serialize(NetworkWriter writer)
        {
            writer.Write(attacker);
            writer.Write(origin);
            writer.Write(damage);
            writer.Write(radius);
            writer.Write(freezeDuration);
            writer.Write(crit);
        }
    }
}
