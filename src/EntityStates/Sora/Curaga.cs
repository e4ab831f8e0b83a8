/*
 * Casts Curaga in one step on the authority instance. It refuses while mana is recharging;
 * otherwise it spends 50 mana, plays the cast sound, asks the server to heal the team by half, and
 * returns to the main state at once.
 */
using EntityStates;
using EntityStates.Sora;
using R2API.Networking.Interfaces;
using RoR2;
using RoR2.Networking;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace EntityStates.Sora
{
	public class Curaga : BaseState
	{
		private const float CuragaManaCost = 50f;
		private const float TeamHealFraction = 0.5f;

		public override void OnEnter()
		{
			base.OnEnter();

			if (!base.isAuthority)
			{
				return;
			}

			// Block if mana is on cooldown (hit 0)
			NorleNex.SoraComponent soraComponent = base.GetComponent<NorleNex.SoraComponent>();
			if (soraComponent != null && soraComponent.isManaRecharging)
			{
				outer.SetNextStateToMain();
				return;
			}

			// Always spend mana to cast.
			soraComponent?.SubtractMana(CuragaManaCost);

			if (AkSoundEngine.PostEvent(PlayableSora.Sounds.CURAGA, base.gameObject) == 0u)
			{
				Debug.LogWarning($"[PlayableSora] AkSoundEngine.PostEvent(Sounds.CURAGA={PlayableSora.Sounds.CURAGA}) returned 0!");
			}

			// Route heal to server-only logic.
			if (NetworkServer.active)
			{
				// A host applies the heal directly, while a client sends the fraction to the
				// server as a message.
				NorleNex.ServerCuragaContainer.ExecuteTeamHealServer(TeamHealFraction);
			}
			else
			{
				new NorleNex.ServerCuragaContainer(TeamHealFraction).Send(R2API.Networking.NetworkDestination.Server);
			}

			// No animation state; just end immediately.
			outer.SetNextStateToMain();
		}

		public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;
	}
}
