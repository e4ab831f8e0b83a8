// Stand-in for the game's entity state base classes: EntityState, BaseState, InterruptPriority, SerializableEntityStateType.
using RoR2;
using UnityEngine;

namespace EntityStates
{
    public enum InterruptPriority
    {
        Any,
        Skill,
        PrioritySkill,
        Pain,
        Frozen,
        Vehicle,
        Death
    }

    public struct SerializableEntityStateType
    {
        internal readonly System.Type stateType;

        public SerializableEntityStateType(System.Type stateType)
        {
            this.stateType = stateType != null && typeof(EntityState).IsAssignableFrom(stateType) ? stateType : null;
        }

        internal EntityState Instantiate() => stateType != null ? (EntityState)System.Activator.CreateInstance(stateType) : null;
    }

    public class EntityState
    {
        protected float fixedAge;

        public EntityStateMachine outer { get; internal set; }

        protected GameObject gameObject => outer.gameObject;
        protected Transform transform => outer.transform;
        protected bool isAuthority => outer != null && Util.HasEffectiveAuthority(outer.gameObject);
        protected CharacterBody characterBody => outer.commonBody;
        protected CharacterMotor characterMotor => outer.commonMotor;
        protected CharacterDirection characterDirection => outer.commonDirection;
        protected InputBankTest inputBank => outer.commonInputBank;
        protected SkillLocator skillLocator => outer.commonSkillLocator;
        protected TeamComponent teamComponent => outer.commonTeam;
        protected HealthComponent healthComponent => outer.commonHealth;

        public virtual void OnEnter()
        {
        }

        public virtual void OnExit()
        {
        }

        public virtual void FixedUpdate() => fixedAge += Time.fixedDeltaTime;

        /// <summary>
        /// Empty here, unlike the game's EntityState, whose Update adds Time.deltaTime to an age
        /// field that this stub lacks.
        /// </summary>
        public virtual void Update()
        {
        }

        public virtual InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;

        protected T GetComponent<T>() where T : Component => outer.GetComponent<T>();
    }

    public class BaseState : EntityState
    {
        protected float damageStat, critStat;

        /// <summary>
        /// This stub copies only damage and crit; the game's BaseState also copies attack speed and
        /// move speed on enter.
        /// </summary>
        public override void OnEnter()
        {
            base.OnEnter();
            CharacterBody body = characterBody;
            if (body != null)
            {
                damageStat = body.damage;
                critStat = body.crit;
            }
        }

        protected bool RollCrit() => Util.CheckRoll(critStat, characterBody != null ? characterBody.master : null);

        protected Ray GetAimRay()
        {
            InputBankTest bank = inputBank;
            return bank != null ? new Ray(bank.aimOrigin, bank.aimDirection) : new Ray(transform.position, transform.forward);
        }

        // The character faces the aim direction for the given time; snap turns it at once.
        protected void StartAimMode(float duration, bool snap)
        {
            CharacterDirection direction = characterDirection;
            if (direction == null)
            {
                return;
            }
            direction.aimModeEnd = Mathf.Max(direction.aimModeEnd, Time.time + duration);
            if (snap && inputBank != null)
            {
                direction.forward = inputBank.aimDirection;
            }
        }
    }
}
