// Stand-in for the game's character parts: CharacterBody (stats, buffs), CharacterMotor, CharacterDirection, InputBankTest,
// CharacterMaster, HealthComponent, TeamComponent/TeamIndex, HurtBox, HurtBoxGroup, AntiGravityForce, NetworkUser.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using EntityStates;
using KinematicCharacterController;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class CharacterBody : NetworkBehaviour
    {
        public string baseNameToken, subtitleNameToken;
        public GameObject preferredPodPrefab, defaultCrosshairPrefab;
        public Texture portraitIcon;
        public float baseMaxHealth = 100f, levelMaxHealth = 30f, baseRegen = 1f, levelRegen = 0.2f, baseArmor, baseJumpPower = 15f;
        public int baseJumpCount = 1;
        internal float baseMoveSpeed = 7f, baseDamage = 12f, levelDamage = 2.4f, baseAttackSpeed = 1f, baseCrit = 1f;
        internal float coreHeight = 1f;
        internal List<(BuffIndex buff, float timer)> timedBuffs = new List<(BuffIndex, float)>();
        private float currentLevel = 1f;

        // (body, buff, duration) each time a timed buff is applied.
        internal static event Action<CharacterBody, BuffIndex, float> buffAdded;

        public float level
        {
            get => currentLevel;
            internal set
            {
                float oldMax = maxHealth;
                currentLevel = Mathf.Max(1f, value);
                HealthComponent health = healthComponent;
                if (health != null)
                {
                    health.OnMaxHealthChanged(maxHealth - oldMax);
                }
            }
        }

        public uint skinIndex { get; internal set; }
        public bool isBoss { get; internal set; }
        public bool isElite { get; internal set; }
        public bool isSprinting { get; set; }
        public float radius { get; } = 1f;
        /// <summary>
        /// Always null in this stub, because nothing ever assigns it; in the game a body reports
        /// the CharacterMaster that spawned it.
        /// </summary>
        public CharacterMaster master { get; }

        /// <summary>
        /// These stats come only from the base and per-level fields, so with levelMaxHealth 30 a
        /// level-3 body has 100 + 30 × 2 = 160 max health; the game's CharacterBody instead
        /// recalculates its stats from items and buffs, and sprinting raises its moveSpeed.
        /// </summary>
        internal float maxHealth => baseMaxHealth + levelMaxHealth * (level - 1f);
        internal float regen => baseRegen + levelRegen * (level - 1f);
        internal float armor => baseArmor;
        internal float crit => baseCrit;
        internal float jumpPower => baseJumpPower;
        internal int maxJumpCount => baseJumpCount;
        public float moveSpeed => baseMoveSpeed;
        public float damage => baseDamage + levelDamage * (level - 1f);
        public float attackSpeed => baseAttackSpeed;
        public Vector3 corePosition => transform.position + Vector3.up * coreHeight;
        public HealthComponent healthComponent => GetComponent<HealthComponent>();

        public void AddTimedBuff(BuffIndex buffType, float duration)
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning("[CharacterBody] AddTimedBuff called on a client: ignored.");
                return;
            }
            // This stub keeps one entry per buff and only lengthens it to a longer duration; the
            // game instead gives a buff that can stack a separate timed entry for each stack.
            int i = timedBuffs.FindIndex(b => b.buff == buffType);
            if (i < 0)
            {
                timedBuffs.Add((buffType, duration));
            }
            else if (timedBuffs[i].timer < duration)
            {
                timedBuffs[i] = (buffType, duration);
            }
            buffAdded?.Invoke(this, buffType, duration);
        }

        internal bool HasBuff(BuffIndex buffType) => timedBuffs.Exists(b => b.buff == buffType);
        internal bool HasBuff(BuffDef buffDef) => buffDef != null && HasBuff(buffDef.buffIndex);

        private void FixedUpdate()
        {
            for (int i = timedBuffs.Count - 1; i >= 0; i--)
            {
                float left = timedBuffs[i].timer - Time.fixedDeltaTime;
                if (left <= 0f)
                {
                    timedBuffs.RemoveAt(i);
                }
                else
                {
                    timedBuffs[i] = (timedBuffs[i].buff, left);
                }
            }
        }
    }

    // Moves its transform by velocity: walking toward moveDirection, gravity in the air, landing on world colliders.
    public class CharacterMotor : MonoBehaviour
    {
        public Vector3 velocity;
        internal float mass = 100f, gravity = 30f, acceleration = 80f, airControl = 0.25f;
        internal int jumpCount;

        public bool isGrounded { get; internal set; }
        public Vector3 moveDirection { get; internal set; }

        internal bool TryJump()
        {
            CharacterBody body = GetComponent<CharacterBody>();
            if (!isGrounded && jumpCount == 0)
            {
                jumpCount = 1;
            }
            if (jumpCount >= (body != null ? body.maxJumpCount : 1))
            {
                return false;
            }
            jumpCount++;
            velocity.y = body != null ? body.jumpPower : 15f;
            isGrounded = false;
            return true;
        }

        private void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            CharacterBody body = GetComponent<CharacterBody>();
            Vector3 target = moveDirection * (body != null ? body.moveSpeed : 7f);
            Vector3 flat = new Vector3(velocity.x, 0f, velocity.z);
            Vector3 change = new Vector3(target.x, 0f, target.z) - flat;
            float step = acceleration * (isGrounded ? 1f : airControl) * dt;
            flat = change.magnitude <= step ? flat + change : flat + change.normalized * step;
            velocity.x = flat.x;
            velocity.z = flat.z;
            if (!isGrounded)
            {
                velocity.y -= gravity * dt;
            }
            Vector3 from = transform.position;
            Vector3 to = from + velocity * dt;
            // This stub moves the transform itself and finds the ground with a downward raycast;
            // the game's motor moves the body through KinematicCharacterMotor. Here the component
            // is read only for its unground timer.
            KinematicCharacterMotor kinematic = GetComponent<KinematicCharacterMotor>();
            bool wasGrounded = isGrounded;
            isGrounded = false;
            if ((kinematic == null || kinematic.mustUngroundTimer <= 0f) && velocity.y <= 0f)
            {
                float top = from.y + 0.5f;
                float reach = top - to.y + (wasGrounded ? 0.3f : 0.05f);
                if (Physics.Raycast(new Vector3(to.x, top, to.z), Vector3.down, out RaycastHit hit, reach, LayerIndex.world.mask))
                {
                    to.y = hit.point.y;
                    velocity.y = 0f;
                    isGrounded = true;
                    jumpCount = 0;
                }
            }
            transform.position = to;
        }
    }

    public class CharacterDirection : MonoBehaviour
    {
        public Animator modelAnimator;
        internal Transform targetTransform;
        internal float aimModeEnd;
        private Vector3 facing = new Vector3(0f, 0f, 1f);

        // The facing is kept flat; the model (targetTransform) is turned to it.
        public Vector3 forward
        {
            get => facing;
            set
            {
                value.y = 0f;
                if (value.sqrMagnitude < 1e-6f)
                {
                    return;
                }
                facing = value.normalized;
                (targetTransform != null ? targetTransform : transform).rotation = Util.QuaternionSafeLookRotation(facing);
            }
        }
    }

    public class InputBankTest : MonoBehaviour
    {
        private Vector3 aim = new Vector3(0f, 0f, 1f);
        public ButtonState skill1, skill2, skill3, skill4, jump;

        public Vector3 moveVector { get; internal set; }

        public Vector3 aimDirection
        {
            get => aim;
            internal set
            {
                if (value.sqrMagnitude > 1e-6f)
                {
                    aim = value.normalized;
                }
            }
        }

        internal Vector3 aimOrigin
        {
            get
            {
                CharacterBody body = GetComponent<CharacterBody>();
                return body != null ? body.corePosition : transform.position;
            }
        }

        // button: 0 = jump, 1..4 = skill1..skill4.
        internal void SetButton(int button, bool down)
        {
            switch (button)
            {
                case 0: jump.Push(down); break;
                case 1: skill1.Push(down); break;
                case 2: skill2.Push(down); break;
                case 3: skill3.Push(down); break;
                case 4: skill4.Push(down); break;
            }
        }

        /// <summary>
        /// This stub's button state holds only down and a claim flag; the game's version also
        /// tracks the previous tick, which gives it just-pressed and just-released.
        /// </summary>
        public struct ButtonState
        {
            internal bool claimed;

            public bool down { get; private set; }

            // A press stays claimed (used by a jump or a mustKeyPress skill) until the button is released.
            internal void Push(bool isDown)
            {
                if (!isDown)
                {
                    claimed = false;
                }
                down = isDown;
            }
        }
    }

    /// <summary>
    /// Empty in this stub; the game's master tracks the body it spawns and that body's inventory.
    /// </summary>
    public class CharacterMaster : MonoBehaviour
    {
    }

    public class HealthComponent : NetworkBehaviour
    {
        private float hp = -1f;
        internal float deathDestroyDelay = 1f;

        // (victim, damage info, damage dealt after crit and armor; 0 when blocked by a buff).
        internal static event Action<HealthComponent, DamageInfo, float> damageTaken;
        internal static event Action<HealthComponent, float> healed;

        public CharacterBody body => GetComponent<CharacterBody>();
        internal float fullHealth => body != null ? body.maxHealth : 100f;

        internal float health
        {
            get
            {
                if (hp < 0f)
                {
                    hp = fullHealth;
                }
                return hp;
            }
        }

        public bool alive => health > 0f;

        internal void OnMaxHealthChanged(float delta)
        {
            if (alive)
            {
                hp = Mathf.Min(fullHealth, health + Mathf.Max(0f, delta));
            }
        }

        // Server only. HiddenInvincibility and Immune block all damage; crits double it, armor scales it.
        public void TakeDamage(DamageInfo damageInfo)
        {
            if (damageInfo == null || !alive)
            {
                return;
            }
            if (!NetworkServer.active)
            {
                Debug.LogWarning("[HealthComponent] TakeDamage called on a client: ignored.");
                return;
            }
            CharacterBody victim = body;
            if (victim != null && (victim.HasBuff(RoR2Content.Buffs.HiddenInvincibility) || victim.HasBuff(RoR2Content.Buffs.Immune)))
            {
                damageTaken?.Invoke(this, damageInfo, 0f);
                return;
            }
            // This stub has no shield, barrier or item effects, so the damage left after crit and
            // armor comes straight off health, unlike the game's HealthComponent. With armor 100,
            // a 20 damage crit takes 40 × 100 / 200 = 20 health.
            float armor = victim != null ? victim.armor : 0f;
            float amount = damageInfo.damage * (damageInfo.crit ? 2f : 1f) * (armor >= 0f ? 100f / (100f + armor) : 2f - 100f / (100f - armor));
            hp = Mathf.Max(0f, health - amount);
            CharacterMotor motor = GetComponent<CharacterMotor>();
            if (motor != null)
            {
                motor.velocity += Vector3.Divide(damageInfo.force, motor.mass);
            }
            damageTaken?.Invoke(this, damageInfo, amount);
            if (hp <= 0f)
            {
                // A dead body's hurtboxes are switched off, so attacks no longer find it.
                foreach (HurtBox hurtBox in GetComponentsInChildren<HurtBox>())
                {
                    hurtBox.gameObject.SetActive(false);
                }
                foreach (EntityStateMachine machine in gameObject.GetComponents<EntityStateMachine>())
                {
                    machine.SetNextState(new DeathState());
                }
                Destroy(gameObject, deathDestroyDelay);
            }
        }

        /// <summary>
        /// The procChainMask argument is ignored in this stub; the game passes it on so that item
        /// effects can react to the heal.
        /// </summary>
        public float HealFraction(float fraction, ProcChainMask procChainMask) => Heal(fraction * fullHealth);

        internal float Heal(float amount)
        {
            if (!NetworkServer.active || !alive || amount <= 0f)
            {
                return 0f;
            }
            float before = health;
            hp = Mathf.Min(fullHealth, before + amount);
            if (hp > before)
            {
                healed?.Invoke(this, hp - before);
            }
            return hp - before;
        }

        private void FixedUpdate()
        {
            if (NetworkServer.active && alive && body != null)
            {
                hp = Mathf.Min(fullHealth, health + body.regen * Time.fixedDeltaTime);
            }
        }
    }

    public enum TeamIndex : sbyte
    {
        None = -1,
        Neutral,
        Player,
        Monster,
        Lunar,
        Void,
        Count
    }

    public class TeamComponent : MonoBehaviour
    {
        private static readonly List<TeamComponent>[] members = Enumerable.Range(0, (int)TeamIndex.Count).Select(_ => new List<TeamComponent>()).ToArray();
        private static readonly ReadOnlyCollection<TeamComponent>[] views = members.Select(m => m.AsReadOnly()).ToArray();
        private static readonly ReadOnlyCollection<TeamComponent> noMembers = new List<TeamComponent>().AsReadOnly();
        private TeamIndex team = TeamIndex.Neutral;

        public TeamIndex teamIndex
        {
            get => team;
            internal set
            {
                Unregister();
                team = value;
                if (isActiveAndEnabled)
                {
                    Register();
                }
            }
        }

        public CharacterBody body => GetComponent<CharacterBody>();

        public static ReadOnlyCollection<TeamComponent> GetTeamMembers(TeamIndex teamIndex)
        {
            return teamIndex >= 0 && teamIndex < TeamIndex.Count ? views[(int)teamIndex] : noMembers;
        }

        private void OnEnable() => Register();

        private void OnDisable() => Unregister();

        private void Register()
        {
            if (team >= 0 && team < TeamIndex.Count && !members[(int)team].Contains(this))
            {
                members[(int)team].Add(this);
            }
        }

        private void Unregister()
        {
            foreach (List<TeamComponent> list in members)
            {
                list.Remove(this);
            }
        }
    }

    public class HurtBox : MonoBehaviour
    {
        public HealthComponent healthComponent { get; internal set; }
        public HurtBoxGroup hurtBoxGroup { get; internal set; }
        public Collider collider => GetComponent<Collider>();

        public TeamIndex teamIndex
        {
            get
            {
                TeamComponent team = healthComponent != null ? healthComponent.GetComponent<TeamComponent>() : null;
                return team != null ? team.teamIndex : TeamIndex.None;
            }
        }
    }

    public class HurtBoxGroup : MonoBehaviour
    {
    }

    public class AntiGravityForce : MonoBehaviour
    {
        public float antiGravityCoefficient;
    }

    public class NetworkUser : NetworkBehaviour
    {
        private static readonly List<NetworkUser> instances = new List<NetworkUser>();

        public static ReadOnlyCollection<NetworkUser> readOnlyInstancesList { get; } = instances.AsReadOnly();

        internal GameObject bodyObject { get; set; }

        private void OnEnable()
        {
            if (!instances.Contains(this))
            {
                instances.Add(this);
            }
        }

        private void OnDisable() => instances.Remove(this);
    }
}
