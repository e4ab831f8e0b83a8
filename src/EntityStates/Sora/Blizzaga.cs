/*
 * Runs the Blizzaga ice cast as a short entity state, driven only by the instance with authority.
 * OnEnter checks and spends mana, starts the cast animation here and on other clients, and locks
 * aim. FixedUpdate then follows a timeline measured against maxDuration: the burst fires once
 * through the server, Sora drifts along the captured move input, and a follow-up cast can be
 * buffered from held skill keys. The state then leaves into that buffered cast or back to the main
 * state.
 */
using EntityStates;
using EntityStates.Sora;
using R2API.Networking.Interfaces;
using RoR2;
using RoR2.Audio;
using System;
using UnityEngine;
using UnityEngine.Networking;

namespace EntityStates.Sora
{
	public class Blizzaga : BaseState
	{
		/// <summary>
		/// Timings are fractions of this length: with 0.7 s the burst fires at 0.126 s, drift stops
		/// at 0.28 s, buffering opens at 0.385 s, a buffered cast can start at 0.399 s and the
		/// state ends at 0.476 s.
		/// </summary>
		private float maxDuration = 0.7f;
		private float timePercentUntilBlast = 0.18f;
		private float timePercentMoving = 0.4f;
		private float timePercentEarlyExit = 0.68f;
		private float blizzagaManaCost = 50f;

		// Ice cast parameters
		private float damageCoefficient = 2.8f;
		private float blastRadius = 45f;
		private float freezeDuration = 10f;

		// Networked cast animation trigger
		private NorleNex.ClientAnimatorTriggerContainer netTriggerContainer;
		private NorleNex.SoraComponent soraComponent;
		private Vector3 castVector;

		// Buffer state tracking for transitioning to other casts
		private BufferState nextState;
		/// <summary>
		/// Once set, a buffered value stays until another key overwrites it, since nothing resets
		/// it during the state.
		/// </summary>
		private enum BufferState { none, blizzaga, firaga, magnet };

		// Track whether the burst has fired this cast
		private bool hasBlasted;

		public override void OnEnter()
		{
			base.OnEnter();

			if (!this.isAuthority)
			{
				return;
			}

			// Block if mana is on cooldown (hit 0)
			this.soraComponent = base.GetComponent<NorleNex.SoraComponent>();
			if (this.soraComponent != null && this.soraComponent.isManaRecharging)
			{
				outer.SetNextStateToMain();
				return;
			}

			// Deduct mana on cast start
			this.soraComponent?.SubtractMana(this.blizzagaManaCost);

			// CAST ANIMATION (plays on start, no blast yet)
			if (base.characterDirection != null)
			{
				this.netTriggerContainer = new NorleNex.ClientAnimatorTriggerContainer();
				this.netTriggerContainer.characterDirection = base.characterDirection.gameObject;

				if (base.characterDirection.modelAnimator != null)
				{
					base.characterDirection.modelAnimator.SetTrigger("isThunder");
				}

				this.netTriggerContainer.animName = "isThunder";
				this.netTriggerContainer.SendToOtherClients();
			}

			// CAST SOUND
			if (AkSoundEngine.PostEvent(PlayableSora.Sounds.BLIZZAGA, base.gameObject) == 0u)
			{
				Debug.LogWarning($"[PlayableSora] AkSoundEngine.PostEvent(Sounds.BLIZZAGA={PlayableSora.Sounds.BLIZZAGA}) returned 0!");
			}

			// Interrupt any mana regen already running from a prior cast
			this.soraComponent?.StopAllCoroutines();

			// AIMING LOCK
			base.StartAimMode(maxDuration, false);

			// Captured once, so the drift keeps the direction held at cast start even if the input
			// changes later.
			this.castVector = base.inputBank.moveVector;

			// Reset burst flag
			this.hasBlasted = false;
		}

		/// <summary>
		/// Sends (or executes directly) the Blizzaga area burst server-side.
		/// Called once per cast, at the exact burst window.
		/// </summary>
		private void TriggerBlizzagaBurst()
		{
			if (base.characterBody == null)
			{
				return;
			}

			// Damage and crit are decided on the caster's side. A host runs the burst directly,
			// and a client sends the same values to the server as a message.
			Vector3 blastOrigin = base.characterBody.corePosition;
			float damage = this.damageStat * this.damageCoefficient;
			bool isCrit = base.RollCrit();

			if (NetworkServer.active)
			{
				NorleNex.ServerBlizzagaContainer.ExecuteBlizzagaServer(
					base.characterBody.gameObject,
					blastOrigin,
					damage,
					this.blastRadius,
					this.freezeDuration,
					isCrit);
			}
			else
			{
				new NorleNex.ServerBlizzagaContainer(
					base.characterBody.gameObject,
					blastOrigin,
					damage,
					this.blastRadius,
					this.freezeDuration,
					isCrit).Send(R2API.Networking.NetworkDestination.Server);
			}
		}

		public override void FixedUpdate()
		{
			base.FixedUpdate();

			if (!this.isAuthority)
			{
				return;
			}

			// Fire the area burst once during the casting windup
			if (!this.hasBlasted && base.fixedAge >= this.maxDuration * this.timePercentUntilBlast)
			{
				// Set before the call so the burst fires only once per cast, even though later
				// ticks still pass the threshold.
				this.hasBlasted = true;
				this.TriggerBlizzagaBurst();
			}

			// BUFFER FOR CHAINING
			if (base.fixedAge >= maxDuration * 0.55f)
			{
				if (this.soraComponent == null || !this.soraComponent.isManaRecharging)
				{
					// Checked in this order, so holding several keys picks Blizzaga, then Firaga,
					// then the special. Firaga buffers only when the utility skill is named
					// Firaga, and the special only when it is not Curaga.
					if (base.inputBank.skill2.down)
					{
						this.nextState = BufferState.blizzaga;
					}
					else if (base.inputBank.skill3.down && base.skillLocator?.utility?.skillDef?.skillName == "Firaga")
					{
						this.nextState = BufferState.firaga;
					}
					else if (base.inputBank.skill4.down && base.skillLocator?.special?.skillDef?.skillName != "Curaga")
					{
						this.nextState = BufferState.magnet;
					}
				}
			}

			// MOVEMENT
			if (base.fixedAge < maxDuration * this.timePercentMoving)
			{
				// A zero move vector normalizes to zero, so a cast without movement input holds
				// Sora in place until the drift window ends.
				base.characterMotor.velocity = this.castVector.normalized * base.characterBody.moveSpeed;
			}

			// EXIT WINDOW
			if (base.fixedAge >= maxDuration * 0.57f && this.nextState != BufferState.none)
			{
				// Mana is checked again because this cast may have emptied it; while recharging,
				// the buffer is ignored and the state runs on to the normal exit.
				if (this.soraComponent == null || !this.soraComponent.isManaRecharging)
				{
					if (this.nextState == BufferState.blizzaga)
					{
						base.outer.SetNextState(new EntityStates.Sora.Blizzaga());
						return;
					}
					else if (this.nextState == BufferState.firaga)
					{
						base.outer.SetNextState(new EntityStates.Sora.Firaga());
						return;
					}
					else if (this.nextState == BufferState.magnet)
					{
						base.outer.SetNextState(new EntityStates.Sora.Special());
						return;
					}
				}
			}

			if (base.fixedAge >= maxDuration * this.timePercentEarlyExit)
			{
				base.outer.SetNextStateToMain();
			}
		}

		public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Vehicle;
	}
}
