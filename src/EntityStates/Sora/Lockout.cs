/*
 * Holds the character in an empty state for a set number of seconds. After that, the authority
 * instance returns to the main state.
 */
using EntityStates;
using RoR2;
using UnityEngine;

namespace EntityStates.Sora
{
    public class Lockout : BaseState
    {
        private float waitTime;
        /// <summary>
        /// This constructor leaves waitTime at zero, so the state ends on its first authority tick.
        /// </summary>
        public Lockout() { }
        public Lockout(float duration)
        {
            waitTime = duration;
        }
        public override void OnEnter()
        {
            base.OnEnter();
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (fixedAge >= waitTime && isAuthority)
            {
                outer.SetNextStateToMain();
            }
        }

        public override void OnExit()
        {
            base.OnExit();
        }
        public override InterruptPriority GetMinimumInterruptPriority()
        {
            // Only interrupts of priority-skill level or higher can end the lockout early.
            return InterruptPriority.PrioritySkill;
        }
    }
}
