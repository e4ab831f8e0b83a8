// Stand-in for the game's stock entity states: GenericCharacterMain (movement and skill input), Idle, StunState, FrozenState, DeathState.
using RoR2;
using UnityEngine;

namespace EntityStates
{
    public class GenericCharacterMain : BaseState
    {
        /// <summary>
        /// Much less than the game's GenericCharacterMain, which also handles sprinting and drives
        /// the walk and jump animator. Here movement is only the bank's move vector, and a jump is
        /// one TryJump call.
        /// </summary>
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            InputBankTest bank = inputBank;
            if (!isAuthority || bank == null)
            {
                return;
            }
            Vector3 move = bank.moveVector;
            move.y = 0f;
            CharacterMotor motor = characterMotor;
            if (motor != null)
            {
                motor.moveDirection = move;
                if (bank.jump.down && !bank.jump.claimed && motor.TryJump())
                {
                    bank.jump.claimed = true;
                }
            }
            CharacterDirection direction = characterDirection;
            if (direction != null)
            {
                if (Time.time < direction.aimModeEnd)
                {
                    direction.forward = bank.aimDirection;
                }
                else if (move.sqrMagnitude > 0.0001f)
                {
                    direction.forward = move;
                }
            }
            SkillLocator skills = skillLocator;
            if (skills != null)
            {
                HandleSkill(skills.primary, ref bank.skill1);
                HandleSkill(skills.secondary, ref bank.skill2);
                HandleSkill(skills.utility, ref bank.skill3);
                HandleSkill(skills.special, ref bank.skill4);
            }
        }

        // A skill whose SkillDef says mustKeyPress runs once per press; the others run again while the button is held.
        private void HandleSkill(GenericSkill slot, ref InputBankTest.ButtonState button)
        {
            if (slot == null || !button.down || slot.skillDef == null || (slot.skillDef.mustKeyPress && button.claimed))
            {
                return;
            }
            if (CanExecuteSkill(slot) && slot.ExecuteIfReady())
            {
                button.claimed = true;
            }
        }

        protected virtual bool CanExecuteSkill(GenericSkill skillSlot) => skillSlot != null && skillSlot.isActiveAndEnabled;
    }

    public class Idle : EntityState
    {
    }

    public class StunState : BaseState
    {
        internal float duration = 1f;

        public override void OnEnter()
        {
            base.OnEnter();
            if (characterMotor != null)
            {
                characterMotor.moveDirection = Vector3.zero;
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (characterMotor != null)
            {
                characterMotor.moveDirection = Vector3.zero;
            }
            if (fixedAge >= duration && isAuthority)
            {
                outer.SetNextStateToMain();
            }
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Frozen;
    }

    internal class FrozenState : StunState
    {
    }

    // A dead body's machines end here; the state machine accepts no other state after it.
    internal class DeathState : EntityState
    {
        public override void OnEnter()
        {
            base.OnEnter();
            if (characterMotor != null)
            {
                characterMotor.moveDirection = Vector3.zero;
            }
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }
}
