/*
 * Runs Sora's dash on the authority instance. OnEnter sizes the state from the dash animation
 * clip, plays it locally and on other clients, captures the flat move direction and asks the
 * server for brief invincibility and immunity. FixedUpdate then pushes the body along that
 * direction with a slowing speed curve. Once the dashing fraction has passed, it stops the body
 * and hands off to a 0.1 s Lockout state.
 */
using EntityStates;
using EntityStates.Sora;
using R2API.Networking.Interfaces;
using RoR2;
using RoR2.Networking;
using RoR2.Skills;
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace EntityStates.Sora
{
    public class Dash : BaseState
    {
        private readonly string DASH_NAME = "ultf_dash";

        private float duration = 1f;
        private float animatorSpeedScale = 1f;
        private Vector3 initAimVector = Vector3.zero;
        private NorleNex.SoraComponent soraComponent;
        private float speedScale = 20f;
        private float percentTimeSpentDashing = 0.5f;
        private float percentTimeSpentWaiting = 0f;
        private float lockoutStateDuration = 0.1f;
        private NorleNex.ClientAnimatorTriggerContainer netTriggerContainer;

        /// <summary>
        /// Falls from 1 to 0 as t goes from 0 to 1 and stays near full early on: t = 0.5 gives
        /// 0.875, and t = 0.9 gives 0.271.
        /// </summary>
        private float DashSpeedCurve(float t)
        {
            return -1.0f * MathF.Pow(t, 3) + 1;
        }

        public override void OnEnter()
        {
            base.OnEnter();

            if (!base.isAuthority)
            {
                return;
            }

            // The state length follows the ultf_dash clip, or 0.5 s when no animator, controller
            // or matching clip is found.
            this.duration = GetAnimationTime(DASH_NAME);

            if (base.characterDirection != null)
            {
                this.netTriggerContainer = new NorleNex.ClientAnimatorTriggerContainer();
                this.netTriggerContainer.characterDirection = base.characterDirection.gameObject;
                this.netTriggerContainer.animName = "isDash";
                this.netTriggerContainer.SendToOtherClients();

                if (base.characterDirection.modelAnimator != null)
                {
                    base.characterDirection.modelAnimator.SetTrigger("isDash");
                }
            }

            // This vector is not normalized, so dash speed scales with its length, and with no
            // move input the dash goes nowhere.
            this.initAimVector = base.inputBank.moveVector;
            this.initAimVector.y = 0f;

            AkSoundEngine.PostEvent(PlayableSora.Sounds.LIGHT_ATTACK_RANDOM, base.gameObject);

            // Send distinct buff messages for server processing
            float buffDuration = duration * (percentTimeSpentWaiting + percentTimeSpentDashing);
            // Both buffs last only the dashing and waiting part of the state, so a 1 s clip gives
            // 0.5 s. They are sent as messages even when this machine is the host.
            new NorleNex.ServerBuffContainer(RoR2Content.Buffs.HiddenInvincibility.buffIndex, buffDuration, base.characterBody).Send(R2API.Networking.NetworkDestination.Server);
            new NorleNex.ServerBuffContainer(RoR2Content.Buffs.Immune.buffIndex, buffDuration, base.characterBody).Send(R2API.Networking.NetworkDestination.Server);

            // Stop any currently running mana regen coroutine so a dash always interrupts it.
            this.soraComponent = base.GetComponent<NorleNex.SoraComponent>();
            this.soraComponent?.StopAllCoroutines();
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();

            if (base.isAuthority && fixedAge <= duration * percentTimeSpentDashing)
            {
                // start fast, then slow down
                float dashProgress = (base.fixedAge / (this.duration * this.percentTimeSpentDashing));
                // use the larger of the base dash speed and a boost over the current move speed.
                float dashSpeed = Mathf.Max(
                    this.speedScale,
                    base.characterBody.moveSpeed * 1.2f
                );
                // Speed is the larger of 20 and 1.2 times move speed, scaled by the curve. At
                // moveSpeed 7 the base is 20, at moveSpeed 20 it is 24, and halfway through
                // dashing 24 becomes 21.
                base.characterMotor.velocity = this.initAimVector * dashSpeed * DashSpeedCurve(dashProgress);
                base.characterDirection.forward = this.initAimVector;
                
            }
            else if (base.isAuthority && fixedAge <= duration * (percentTimeSpentDashing + percentTimeSpentWaiting))
            {
                // stop moving
                base.characterMotor.velocity *= 0f;
                base.characterDirection.forward = this.initAimVector;
            }
            else if (base.isAuthority)
            {
                base.characterMotor.velocity *= 0f; //prevent player from moving mid dash airborne in case dash lockout is longer than dash animation

                // With percentTimeSpentWaiting at 0, this branch is reached right after the
                // dashing phase, ending the dash.
                outer.SetNextState(new Lockout(lockoutStateDuration));
            }
        }

        public override void OnExit()
        {
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Vehicle;

        private float GetAnimationTime(string clipName)
        {
            if (base.characterDirection == null ||
                base.characterDirection.modelAnimator == null ||
                base.characterDirection.modelAnimator.runtimeAnimatorController == null)
            {
                return 0.5f / this.animatorSpeedScale;
            }

            // Clip names are matched case-insensitively, and the result is divided by
            // animatorSpeedScale, so a larger scale shortens the state.
            AnimationClip clip = base.characterDirection.modelAnimator.runtimeAnimatorController.animationClips
                .FirstOrDefault(x => x != null && x.name.ToLower().Equals(clipName.ToLower()));

            return (clip != null ? clip.length : 0.5f) / this.animatorSpeedScale;
        }
    }
}
