// Stand-in for the game's state machines and skill slots: EntityStateMachine, NetworkStateMachine, SkillLocator, GenericSkill.
using System;
using EntityStates;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class EntityStateMachine : MonoBehaviour
    {
        public string customName;
        public SerializableEntityStateType initialStateType, mainStateType;
        private EntityState nextState;
        private CharacterBody body;
        private CharacterMotor motor;
        private CharacterDirection direction;
        private InputBankTest inputs;
        private SkillLocator skills;
        private TeamComponent team;
        private HealthComponent health;

        // (machine, state) each time a state is entered.
        internal static event Action<EntityStateMachine, EntityState> stateEntered;

        public EntityState state { get; private set; }

        internal CharacterBody commonBody => body != null ? body : body = GetComponent<CharacterBody>();
        internal CharacterMotor commonMotor => motor != null ? motor : motor = GetComponent<CharacterMotor>();
        internal CharacterDirection commonDirection => direction != null ? direction : direction = GetComponent<CharacterDirection>();
        internal InputBankTest commonInputBank => inputs != null ? inputs : inputs = GetComponent<InputBankTest>();
        internal SkillLocator commonSkillLocator => skills != null ? skills : skills = GetComponent<SkillLocator>();
        internal TeamComponent commonTeam => team != null ? team : team = GetComponent<TeamComponent>();
        internal HealthComponent commonHealth => health != null ? health : health = GetComponent<HealthComponent>();

        // The state that runs from the next FixedUpdate on; a later call in the same tick replaces an earlier one.
        // Nothing replaces a death.
        public void SetNextState(EntityState newNextState)
        {
            if (newNextState != null && !(state is DeathState) && !(nextState is DeathState))
            {
                nextState = newNextState;
            }
        }

        public void SetNextStateToMain() => SetNextState(mainStateType.Instantiate());

        public bool CanInterruptState(InterruptPriority interruptPriority)
        {
            EntityState current = nextState ?? state;
            return current == null || interruptPriority >= current.GetMinimumInterruptPriority();
        }

        private void Start()
        {
            AsAuthority(() =>
            {
                if (state == null && nextState == null)
                {
                    SetState(initialStateType.Instantiate() ?? mainStateType.Instantiate());
                }
            });
        }

        private void FixedUpdate()
        {
            AsAuthority(() =>
            {
                if (nextState != null)
                {
                    EntityState entering = nextState;
                    nextState = null;
                    SetState(entering);
                }
                state?.FixedUpdate();
            });
        }

        private void Update() => AsAuthority(() => state?.Update());

        private void OnDestroy() => state?.OnExit();

        private void SetState(EntityState newState)
        {
            if (newState == null)
            {
                return;
            }
            state?.OnExit();
            state = newState;
            newState.outer = this;
            stateEntered?.Invoke(this, newState);
            newState.OnEnter();
        }

        // A body's states run as the peer that has authority over it (its owning client, else the server).
        private void AsAuthority(Action action)
        {
            int peer = NetworkPeers.AuthorityOf(gameObject);
            if (peer == NetworkPeers.current)
            {
                action();
            }
            else
            {
                NetworkPeers.AsPeer(peer, action);
            }
        }
    }

    public class NetworkStateMachine : NetworkBehaviour
    {
        internal EntityStateMachine[] stateMachines;
    }

    public class SkillLocator : MonoBehaviour
    {
        public GenericSkill primary, secondary, utility, special;
        public PassiveSkill passiveSkill;

        [Serializable]
        public struct PassiveSkill
        {
            public bool enabled;
            public string skillNameToken, skillDescriptionToken;
            public Sprite icon;
        }
    }

    public class GenericSkill : MonoBehaviour
    {
        private SkillFamily _skillFamily;
        private int variantIndex = -1;
        private SkillDef stockDef;
        private int stockCount;
        private float rechargeStopwatch;
        private EntityState launchedState;

        public SkillFamily skillFamily => _skillFamily;

        public SkillDef skillDef
        {
            get
            {
                SkillFamily.Variant[] variants = _skillFamily != null ? _skillFamily.variants : null;
                if (variants == null || variants.Length == 0)
                {
                    return null;
                }
                int index = variantIndex >= 0 ? variantIndex : (int)_skillFamily.defaultVariantIndex;
                return variants[Mathf.Clamp(index, 0, variants.Length - 1)].skillDef;
            }
        }

        public int stock
        {
            get
            {
                SyncStock();
                return stockCount;
            }
        }

        // The machine on this body whose customName is the SkillDef's activationStateMachineName.
        public EntityStateMachine stateMachine
        {
            get
            {
                string machineName = skillDef != null ? skillDef.activationStateMachineName : null;
                foreach (EntityStateMachine machine in gameObject.GetComponents<EntityStateMachine>())
                {
                    if (machine.customName == machineName)
                    {
                        return machine;
                    }
                }
                return null;
            }
        }

        internal void SetFamily(SkillFamily family) => _skillFamily = family;

        // The loadout's choice: the family variant this slot uses.
        internal void SelectVariant(int index)
        {
            variantIndex = index;
            SyncStock();
        }

        internal bool ExecuteIfReady()
        {
            SkillDef def = skillDef;
            EntityStateMachine machine = stateMachine;
            if (def == null || machine == null || stock < def.requiredStock || !machine.CanInterruptState(def.interruptPriority))
            {
                return false;
            }
            EntityState activation = def.activationState.Instantiate();
            if (activation == null)
            {
                return false;
            }
            machine.SetNextState(activation);
            launchedState = activation;
            stockCount = Mathf.Max(0, stockCount - def.stockToConsume);
            if (def.resetCooldownTimerOnUse)
            {
                rechargeStopwatch = 0f;
            }
            CharacterBody body = GetComponent<CharacterBody>();
            if (def.cancelSprintingOnActivation && body != null)
            {
                body.isSprinting = false;
            }
            return true;
        }

        private void SyncStock()
        {
            SkillDef def = skillDef;
            if (def != stockDef)
            {
                stockDef = def;
                stockCount = def != null ? def.baseMaxStock : 0;
                rechargeStopwatch = 0f;
            }
        }

        private void FixedUpdate()
        {
            SkillDef def = skillDef;
            SyncStock();
            if (def == null || stockCount >= def.baseMaxStock)
            {
                rechargeStopwatch = 0f;
                return;
            }
            EntityStateMachine machine = stateMachine;
            if (def.beginSkillCooldownOnSkillEnd && machine != null && launchedState != null && machine.state == launchedState)
            {
                return;
            }
            // The recharge here uses baseRechargeInterval as it stands; the game shortens it with
            // cooldown scaling from items.
            rechargeStopwatch += Time.fixedDeltaTime;
            if (rechargeStopwatch >= def.baseRechargeInterval)
            {
                rechargeStopwatch -= def.baseRechargeInterval;
                stockCount = Math.Min(def.baseMaxStock, stockCount + Math.Max(1, def.rechargeStock));
            }
        }
    }
}
