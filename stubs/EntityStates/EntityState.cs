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
        protected internal float fixedAge, age;

        public EntityStateMachine outer { get; internal set; }

        protected internal GameObject gameObject => outer.gameObject;
        protected internal Transform transform => outer.transform;
        protected internal bool isAuthority => outer != null && Util.HasEffectiveAuthority(outer.gameObject);
        protected internal CharacterBody characterBody => outer.commonBody;
        protected internal CharacterMotor characterMotor => outer.commonMotor;
        protected internal CharacterDirection characterDirection => outer.commonDirection;
        protected internal InputBankTest inputBank => outer.commonInputBank;
        protected internal SkillLocator skillLocator => outer.commonSkillLocator;
        protected internal TeamComponent teamComponent => outer.commonTeam;
        protected internal HealthComponent healthComponent => outer.commonHealth;

        public virtual void OnEnter()
        {
        }

        public virtual void OnExit()
        {
        }

        public virtual void FixedUpdate() => fixedAge += Time.fixedDeltaTime;

        public virtual void Update() => age += Time.deltaTime;

        public virtual InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;

        protected T GetComponent<T>() where T : Component => outer.GetComponent<T>();

        protected static void Destroy(Object obj) => Object.Destroy(obj);
    }

    public class BaseState : EntityState
    {
        protected float damageStat, critStat;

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
