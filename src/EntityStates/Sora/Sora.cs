/*
 * Extends the generic main state with gliding and animator syncing, doing work only on the owning
 * client. OnEnter builds one network container per animator parameter and makes sure the object
 * has a SoraComponent. Update sets isMoving, yVelocity and isGrounded locally every frame and
 * sends each to other clients. FixedUpdate decides from input, fall speed and a short timer
 * whether to glide, fires startGlide on the first gliding tick, and calls SuperGlide to steer.
 * CanExecuteSkill blocks the secondary and special slots while mana recharges.
 */
using EntityStates;
using RoR2.UI;
using RoR2;
using System;
using Object = UnityEngine.Object;
using R2API;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Networking;
using System.Linq;
using RoR2.Projectile;
using NorleNex;
using SoraComponent = NorleNex.SoraComponent;

namespace EntityStates.Sora
{
    /// <summary>
    /// Main character state for Sora: adds gliding on top of the generic movement, mirrors animator
    /// parameters to other clients through the mod's network requests.
    /// </summary>
    public class Sora : GenericCharacterMain
    {
        //Animation Container variables
        ClientAnimatorBoolContainer isMovingContainer = null;
        /// <summary>
        /// Each container carries one animator parameter name plus the character's direction object
        /// so other clients animate the right model.
        /// </summary>
        ClientAnimatorBoolContainer isGroundedContainer = null;
        ClientAnimatorBoolContainer isGlidingContainer = null;
        ClientAnimatorTriggerContainer isGlidingTrigContainer = null;
        ClientAnimatorFloatContainer yVelocityContainer = null;

        /// <summary>
        /// Used only to look up the matching NetworkUser.
        /// </summary>
        NetworkIdentity thisInstance;
        NetworkUser thisUser;

        SoraComponent soraComponent;

        /// <summary>
        /// Both flags are cleared at the start of every fixed tick and set only when the glide
        /// conditions hold that tick.
        /// </summary>
        bool glidingBool = false;
        bool glidingTrigger = false;

        float baseGlideSpeed = 1.2f;

        /// <summary>
        /// Counts time the primary skill machine has been interruptible; gliding needs more than
        /// glideMainStateDelay, so with 0.02 s steps it starts on the 13th tick.
        /// </summary>
        float mainStateTimer = 0f;
        float glideMainStateDelay = 0.25f;

        Vector3 moveDir = Vector3.zero;
        Vector3 nextDir = Vector3.zero;
        /// <summary>
        /// Slerp rate: with 0.02 s steps, each tick turns 0.04 of the remaining angle toward
        /// nextDir.
        /// </summary>
        float lerpSpeed = 2f;

        public override void OnEnter()
        {
            base.OnEnter();
            if (!base.isAuthority)
                return;
            // Adds the component when missing so the lookup below finds one.
            if (GetComponent<SoraComponent>() == null)
                gameObject.AddComponent<SoraComponent>();

            soraComponent = gameObject.GetComponent<SoraComponent>();

            if (isMovingContainer == null)
            {
                isMovingContainer = new ClientAnimatorBoolContainer();

                //need an object reference so it knows which character to animate
                isMovingContainer.characterDirection = characterDirection.gameObject;
                isMovingContainer.animName = "isMoving";
            }

            if (isGroundedContainer == null)
            {
                isGroundedContainer = new ClientAnimatorBoolContainer();
                isGroundedContainer.characterDirection = characterDirection.gameObject;
                isGroundedContainer.animName = "isGrounded";
            }

            if (isGlidingContainer == null)
            {
                isGlidingContainer = new ClientAnimatorBoolContainer();
                isGlidingContainer.characterDirection = characterDirection.gameObject;
                isGlidingContainer.animName = "isGliding";
            }

            if (isGlidingTrigContainer == null)
            {
                isGlidingTrigContainer = new ClientAnimatorTriggerContainer();
                isGlidingTrigContainer.characterDirection = characterDirection.gameObject;
                isGlidingTrigContainer.animName = "startGlide";
            }

            if (yVelocityContainer == null)
            {
                yVelocityContainer = new ClientAnimatorFloatContainer();
                yVelocityContainer.characterDirection = characterDirection.gameObject;
                yVelocityContainer.animName = "yVelocity";
            }

            //find your net user
            thisInstance = GetComponent<NetworkIdentity>();
            // Can be null when no NetworkUser shares this object's netId.
            thisUser = NetworkUser.readOnlyInstancesList.Where(x => x.netId == thisInstance.netId).FirstOrDefault();
        }

        public override void Update()
        {
            base.Update();
            if (!base.isAuthority)
                return;

            // Moving needs both ground contact and a speed above 0.01; airborne motion counts as
            // not moving.
            if (characterMotor.isGrounded && characterMotor.velocity.magnitude > 0.01f)
            {
                isMovingContainer.animBool = true;
                isMovingContainer.SendToOtherClients();
                characterDirection.modelAnimator.SetBool("isMoving", true);
            }
            else
            {
                isMovingContainer.animBool = false;
                isMovingContainer.SendToOtherClients();
                characterDirection.modelAnimator.SetBool("isMoving", false);
            }

            characterDirection.modelAnimator.SetFloat("yVelocity", characterMotor.velocity.y);
            yVelocityContainer.animFloat = characterMotor.velocity.y;
            yVelocityContainer.SendToOtherClients();

            characterDirection.modelAnimator.SetBool("isGrounded", characterMotor.isGrounded);
            isGroundedContainer.animBool = characterMotor.isGrounded;
            isGroundedContainer.SendToOtherClients();
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!base.isAuthority)
                return;

            glidingBool = false;
            glidingTrigger = false;
            if (skillLocator.primary.stateMachine.CanInterruptState(InterruptPriority.Any))
            {
                mainStateTimer += Time.fixedDeltaTime;
                // Gliding needs jump held, no ground contact and a fall faster than 0.1 units per
                // second.
                if (base.isAuthority && inputBank.jump.down && !characterMotor.isGrounded && characterMotor.velocity.y < -0.1f)
                {
                    if (mainStateTimer > glideMainStateDelay)
                    {
                        // isGliding still holds last tick's value here because it is written after
                        // this check, so false marks the first gliding tick.
                        if (!characterDirection.modelAnimator.GetBool("isGliding"))
                        {
                            glidingTrigger = true;
                            moveDir = inputBank.moveVector.normalized;
                        }

                        glidingBool = true;
                        SuperGlide();
                    }
                }
                else if (characterDirection.modelAnimator.GetBool("isGliding"))
                {
                    // Resets the wait once a glide ends, so a new glide needs the full delay
                    // again.
                    mainStateTimer = 0f;
                }
            }
            else mainStateTimer = 0f;

            characterDirection.modelAnimator.SetBool("isGliding", glidingBool);
            if (glidingTrigger)
            {
                characterDirection.modelAnimator.SetTrigger("startGlide");
                isGlidingTrigContainer.SendToOtherClients();
            }

            isGlidingContainer.animBool = glidingBool;
            isGlidingContainer.SendToOtherClients();
        }

        public override void OnExit()
        {
            base.OnExit();
        }

        /// <summary>
        /// Replaces the whole velocity, vertical part included, with moveDir scaled by 1.2 times
        /// move speed, e.g. speed 7 gives 8.4.
        /// </summary>
        void SuperGlide()
        {
            characterBody.isSprinting = true;
            // With no steering input the glide follows the flattened aim direction; otherwise it
            // follows the move input.
            if (characterMotor.moveDirection.magnitude <= 0.05f)
            {
                nextDir = inputBank.aimDirection;
                nextDir.y = 0;
                nextDir.Normalize();
            }
            else if (characterMotor.moveDirection.magnitude > 0.05f)
            {
                nextDir = inputBank.moveVector;
                nextDir.Normalize();
            }
            moveDir = Vector3.Slerp(moveDir, nextDir, Time.fixedDeltaTime * lerpSpeed);
            characterMotor.velocity = (moveDir * characterBody.moveSpeed * baseGlideSpeed);
            characterDirection.forward = moveDir;
        }

        protected override bool CanExecuteSkill(GenericSkill skillSlot)
        {
            // soraComponent is set only on the owning client, so elsewhere this check falls
            // through to the base rule.
            if ((skillSlot == skillLocator.secondary || skillSlot == skillLocator.special) && soraComponent)
            {
                if (soraComponent.isManaRecharging)
                    return false;
            }
            return base.CanExecuteSkill(skillSlot);
        }
    }
}
