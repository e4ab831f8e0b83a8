/*
 * Casts a mana-costing magnet orb with a short glide and buffering into the next spell. On entry
 * the authority client cancels while mana is recharging; otherwise it pays the cost, plays the
 * animation locally and for other clients, and starts a coroutine on the character body that,
 * after a delay, plays the orb sound and sends the orb effect and magnet behaviour to the server.
 * FixedUpdate moves the body early, chains into a buffered secondary or special late in the
 * animation, and otherwise returns to main at a fixed fraction of it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using RoR2;
using EntityStates;
using NorleNex;
using R2API.Networking.Interfaces;

namespace EntityStates.Sora
{
	public class Special : BaseState
	{
		private SoraComponent soraComponent;

		private Vector3 castVector;

		private ClientAnimatorTriggerContainer netTriggerContainer;
		private NetworkIdentity thisInstance;
		private NetworkUser thisUser;

		/// <summary>
		/// Divides the clip length, so a 1.5 s clip gives a hitDuration of 1 s.
		/// </summary>
		private float animatorSpeedScale = 1.5f;
		private float hitDuration = 1f;
		private float maxDistanceFromOrb = 25f;
		/// <summary>
		/// With hitDuration 1 s the orb spawns at 0.2 s, gliding ends at 0.4 s and the state exits
		/// at 0.7 s.
		/// </summary>
		private float timePercentUntilSpawned = 0.2f;
		private float timePercentMoving = 0.4f;
		private float timePercentEarlyExit = 0.7f;
		/// <summary>
		/// The orb is killed after magnetDuration + magnetEmissionEndTime = 4 + 3 = 7 s.
		/// </summary>
		private float magnetDuration = 4f;
		private float magnetEmissionEndTime = 3f;
		private Vector3 magnetPosOffset = new Vector3(0f, 5.5f, 0f);

		/// <summary>
		/// A press recorded from 55% of hitDuration is acted on from 57%.
		/// </summary>
		private BufferState nextState = BufferState.none;

		private enum BufferState 
		{
			none,
			thunder,
			magnet
		}

		private float magnetManaCost = 65f;

		public override void OnEnter()
		{
			base.OnEnter();

			if (base.isAuthority)
			{
				soraComponent = base.GetComponent<SoraComponent>();
				if (soraComponent) if (soraComponent.isManaRecharging)
					{
						outer.SetNextStateToMain();
						return;
					}							

				soraComponent.SubtractMana(magnetManaCost);
				netTriggerContainer = new ClientAnimatorTriggerContainer();
				netTriggerContainer.characterDirection = base.characterDirection.gameObject;
				thisInstance = base.GetComponent<NetworkIdentity>();
				thisUser = NetworkUser.readOnlyInstancesList.Where(x => x.netId == thisInstance.netId).FirstOrDefault();

				base.characterDirection.modelAnimator.SetTrigger("isMagnet");
				netTriggerContainer.animName = "isMagnet";
				netTriggerContainer.SendToOtherClients();

				AkSoundEngine.PostEvent(PlayableSora.Sounds.MAGNET, base.gameObject);

				// hitDuration must be set before the coroutine starts, since its spawn delay reads
				// it.
				hitDuration = GetAnimationTime("ultf_magnet");
				soraComponent.StopAllCoroutines();

				base.StartAimMode(hitDuration, false);
				castVector = base.inputBank.moveVector;
				// Runs on characterBody rather than SoraComponent, so the StopAllCoroutines calls
				// on SoraComponent made when Dash or another Special starts do not cancel a
				// pending orb.
				base.characterBody.StartCoroutine(SpawnMagnetFx(magnetDuration, base.transform.position + magnetPosOffset, magnetEmissionEndTime));
			}
		}

		private IEnumerator SpawnMagnetFx(float orbDuration, Vector3 spawnPoint, float emissionStopWaitTime)
		{
			float killTime = orbDuration + emissionStopWaitTime;

			yield return new WaitForSeconds(hitDuration * timePercentUntilSpawned);

			// Temporary sound source at the original spawn point, destroyed after 10 s.
			GameObject soundSource = new GameObject();
			soundSource.transform.position = spawnPoint;
			GameObject.Destroy(soundSource, 10);
			AkSoundEngine.PostEvent(PlayableSora.Sounds.MAGNET_SFX, soundSource);

			// Re-read after the delay, so the orb appears above where the glide has carried the
			// body; the passed point serves only the sound.
			spawnPoint = base.transform.position + magnetPosOffset;
			ClientFxContainer fx = new ClientFxContainer(NorleNex.Assets.MagnetPrefabName, orbDuration, killTime, spawnPoint, Quaternion.identity);
			fx.Send(R2API.Networking.NetworkDestination.Server);

			ServerMagnetContainer container = new ServerMagnetContainer(killTime, orbDuration, spawnPoint, maxDistanceFromOrb);
			container.Send(R2API.Networking.NetworkDestination.Server);
		}

		private float GetAnimationTime(string clipName)
		{
			float clipLength = base.characterDirection.modelAnimator.runtimeAnimatorController.animationClips.Where(x => x.name.ToLower().Equals(clipName.ToLower())).First().length;
			return clipLength / animatorSpeedScale;
		}

		public override void OnExit()
		{
			base.OnExit();
		}

		public override void FixedUpdate()
		{
			base.FixedUpdate();

			// skill2 is checked first, so holding both buffers thunder; later ticks can overwrite
			// the choice.
			if (base.isAuthority && base.fixedAge >= hitDuration * 0.55f)
			{
				if (base.inputBank.skill2.down)
					nextState = BufferState.thunder;
				else if (base.inputBank.skill4.down)
					nextState = BufferState.magnet;
			}
			

			if (base.isAuthority && base.fixedAge >= hitDuration * 0.57f && nextState != BufferState.none)
			{
				if (nextState == BufferState.thunder)
				{
					// The secondary's skill name decides which thunder state follows; any null
					// link in the chain falls to Secondary.
					if (base.skillLocator?.secondary?.skillDef?.skillName == "Blizzaga")
						outer.SetNextState(new Blizzaga());
					else
						outer.SetNextState(new Secondary());
					return;
				}
				else if (nextState == BufferState.magnet)
				{
					outer.SetNextState(new Special());
					return;
				}
			}

			// Normalized, so glide speed equals moveSpeed whatever the input strength; zero input
			// gives no glide.
			if (base.fixedAge <= hitDuration * timePercentMoving && base.isAuthority)
			{
				base.characterMotor.velocity = castVector.normalized * base.characterBody.moveSpeed;
			}

			// Leaves at 70%, so the rest of the animation plays out under the main state.
			if (base.fixedAge >= hitDuration * timePercentEarlyExit && base.isAuthority)
			{
				outer.SetNextStateToMain();
			}
		}

		public override InterruptPriority GetMinimumInterruptPriority()
		{
			return InterruptPriority.Vehicle;
		}
	}
}
