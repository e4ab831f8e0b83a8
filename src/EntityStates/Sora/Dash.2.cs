/*
 * Drives a short ground dash and the brief lock that follows it. On the authority client, Dash
 * times itself from the dash animation clip, plays that animation locally and asks the server to
 * replay it for others, and grants a timed buff both through a server request and locally. Each
 * physics tick it then pushes the body along the flattened move direction at a speed that eases to
 * zero. When the dash window ends it stops the body and hands control to Lockout, which waits a
 * fixed time before returning the machine to its main state.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using RoR2;
using EntityStates;
using NorleNex;

namespace EntityStates.Sora
{
    public class Lockout : BaseState
    {
        /// <summary>
        /// Seconds Lockout waits before returning to main; only the constructor sets it.
        /// </summary>
        private float waitTime = 0f;

        public Lockout(float duration)
        {
            this.waitTime = duration;
        }

        public override void OnEnter()
        {
            base.OnEnter();
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();

            // Only the authority switches states; with the 0.1 s that Dash passes, the return
            // happens on the first tick whose fixedAge reaches 0.1 s.
            if (base.fixedAge >= this.waitTime && base.isAuthority)
            {
                outer.SetNextStateToMain();
            }
        }

        public override void OnExit()
        {
            base.OnExit();
        }

        /// <summary>
        /// Incoming states of PrioritySkill or higher can cut the lockout short.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.PrioritySkill;
        }
    }

    public class Dash : BaseState
    {
        private const BuffIndex serverDashBuff = (BuffIndex)3;
        private const BuffIndex localDashBuff = (BuffIndex)34;

        /// <summary>
        /// Seconds for the whole dash; OnEnter replaces it with the clip length divided by
        /// animatorSpeedScale.
        /// </summary>
        private float duration = 1f;
        private float animatorSpeedScale = 1f;
        private readonly string DASH_NAME = "ultf_dash";

        private Vector3 initAimVector = Vector3.zero;

        /// <summary>
        /// Floor on dash speed; FixedUpdate uses the larger of this and 1.2 times the body's move
        /// speed.
        /// </summary>
        private float speedScale = 20f;
        /// <summary>
        /// The body moves for duration × this fraction, then holds for duration ×
        /// percentTimeSpentWaiting; the two together also set the buff length.
        /// </summary>
        private float percentTimeSpentDashing = 0.5f;
        private float percentTimeSpentWaiting = 0f;
        private float lockoutStateDuration = 0.1f;

        private ClientAnimatorTriggerContainer netTriggerContainer = null;
        private NetworkIdentity thisInstance = null;
        private NetworkUser thisUser = null;

        private SoraComponent soraComponent;

        /// <summary>
        /// Falls from 1 at t = 0 to 0 at t = 1, slowly at first: t = 0.5 gives 0.875, so most speed
        /// is kept early and braking comes at the end.
        /// </summary>
        private float DashSpeedCurve(float t)
        {
            return -1 * Mathf.Pow(t, 3) + 1;
        }

        public override void OnEnter()
        {
            base.OnEnter();

            if (base.isAuthority)
            {
                duration = GetAnimationTime(DASH_NAME);

                netTriggerContainer = new ClientAnimatorTriggerContainer();
                netTriggerContainer.characterDirection = base.characterDirection.gameObject;
                thisInstance = base.GetComponent<NetworkIdentity>();
                // Picks the network user whose netId matches this body's NetworkIdentity, or null
                // when none matches.
                thisUser = NetworkUser.readOnlyInstancesList.Where(x => x.netId == thisInstance.netId).FirstOrDefault();

                netTriggerContainer.animName = "isDash";
                PlayableSora.NetServerRequestAnimTrigger.Invoke(netTriggerContainer, thisUser);

                base.characterDirection.modelAnimator.SetTrigger("isDash");

                // Direction comes from movement input, not aim, flattened onto the ground plane;
                // it is not normalized, so its length follows input strength and no input means no
                // movement.
                initAimVector = inputBank.moveVector;
                initAimVector.y = 0f;
                AkSoundEngine.PostEvent(PlayableSora.Sounds.LIGHT_ATTACK_RANDOM, base.gameObject);

                // The buff covers the dash plus wait window: a 0.8 s clip gives 0.8 × (0 + 0.5) =
                // 0.4 s, requested on the server and applied locally with the same length.
                ServerBuffContainer buffContainer = new ServerBuffContainer(serverDashBuff, duration * (percentTimeSpentWaiting + percentTimeSpentDashing), base.characterBody);
                PlayableSora.NetRequestGiveBuff.Invoke(buffContainer, null);
                base.characterBody.AddTimedBuff(localDashBuff, duration * (percentTimeSpentWaiting + percentTimeSpentDashing));

                soraComponent = base.GetComponent<SoraComponent>();
                soraComponent.StopAllCoroutines();
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();

            if (base.isAuthority && base.fixedAge <= duration * percentTimeSpentDashing)
            {
                // t runs from 0 to 1 across the moving window; with moveSpeed 10 the speed is
                // max(20, 12) = 20, so at t = 0.5 velocity is the input vector × 17.5.
                float t = base.fixedAge / (duration * percentTimeSpentDashing);
                float dashForwardSpeed = Mathf.Max(speedScale, base.characterBody.moveSpeed * 1.2f);
                base.characterMotor.velocity = (initAimVector * dashForwardSpeed) * DashSpeedCurve(t);
                // Facing is pinned to the dash direction every tick.
                base.characterDirection.forward = initAimVector;
            }
            else if (base.isAuthority && base.fixedAge <= duration * (percentTimeSpentDashing + percentTimeSpentWaiting))
            {
                base.characterMotor.velocity *= 0f;
                base.characterDirection.forward = initAimVector;
            }
            else if (base.isAuthority)
            {
                // Velocity is zeroed before the handoff so Lockout starts from a standstill.
                base.characterMotor.velocity *= 0f;
                Lockout nextState = new Lockout(lockoutStateDuration);
                outer.SetNextState(nextState);
            }
        }

        public override void OnExit()
        {
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            // Only interrupts at Vehicle priority or higher can cut the dash.
            return InterruptPriority.Vehicle;
        }

        private float GetAnimationTime(string clipName)
        {
            // Matches the clip name ignoring case; First throws if the controller has no such
            // clip.
            float clipLength = base.characterDirection.modelAnimator.runtimeAnimatorController.animationClips.Where(x => x.name.ToLower().Equals(clipName.ToLower())).First().length;
            return clipLength / animatorSpeedScale;
        }
    }
}
