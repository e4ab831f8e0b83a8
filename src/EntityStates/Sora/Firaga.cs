/*
 * Runs a mana-costing fire cast for the authority player. OnEnter checks and spends mana, plays
 * the animation and sound, and sets every later timing from the length of an animation clip.
 * FixedUpdate then runs the cast as fractions of that length. It fires one projectile from above
 * the player, pushes the body along the move input captured at entry, and buffers another skill
 * press. It then either chains into that skill's state or returns to the main state. Non-authority
 * instances skip all of this and only run the base state.
 */
using NorleNex;
using PlayableSora;
using RoR2;
using System.Linq;
using UnityEngine;
using AK.Wwise;
using RoR2.Projectile;
using UnityEngine.Networking;


namespace EntityStates.Sora
{
    public class Firaga : BaseState
    {
        private SoraComponent soraComponent;
        /// <summary>
        /// Captured once in OnEnter, so changing movement input during the cast does not change the
        /// push direction.
        /// </summary>
        private Vector3 castVector;
		private ClientAnimatorTriggerContainer netTriggerContainer;
        /// <summary>
        /// Holds the last buffered skill press, which FixedUpdate acts on once the combo window
        /// opens.
        /// </summary>
        private BufferState nextState = BufferState.none;
        private bool hasFired = false;

        // Animator and timing
        private float animatorSpeedScale = 1.5f;
        /// <summary>
        /// Example: a 1.5 s clip at speed scale 1.5 gives 1.0 s. The projectile then fires at 0.2
        /// s, movement stops after 0.4 s, buffering starts at 0.55 s, chaining starts at 0.57 s and
        /// the state exits at 0.7 s.
        /// </summary>
        private float hitDuration = 1f; // updated from animation clip
        private float timePercentUntilSpawned = 0.2f; // fires projectile once into cast
        private float timePercentMoving = 0.4f;
        private float timePercentEarlyExit = 0.7f;

        // Costs and stats
        private float firagaManaCost = 50f;
        private float damageCoefficient = 5.5f;

        // Projectile aiming
        private float maxAimRange = 150f;
        /// <summary>
        /// A raycast hit closer than this is treated as this far away. A wall 3 units along the aim
        /// ray therefore gives an aim point 10 units along it.
        /// </summary>
        private float minTargetDistance = 10f;

        // Where the ball appears above the player
        private float overheadSpawnHeight = 5f;

        private enum BufferState
        {
            none,
            thunder,
            firaga,
            magnet
        }

        public override void OnEnter()
        {
            base.OnEnter();

            if (!base.isAuthority)
                return;

            // Get SoraComponent and block if mana recharging
            soraComponent = base.GetComponent<SoraComponent>();
            // Returns before the cost is subtracted, so a blocked cast spends no mana. A missing
            // component skips both the check and the cost.
            if (soraComponent && soraComponent.isManaRecharging)
            {
                outer.SetNextStateToMain();
                return;
            }

            // Subtract mana
            soraComponent?.SubtractMana(firagaManaCost);

            // Client-side animation trigger
            if (base.characterDirection != null)
            {
                // The trigger is set on the local animator and also sent to the other clients.
                netTriggerContainer = new ClientAnimatorTriggerContainer();
                netTriggerContainer.characterDirection = base.characterDirection.gameObject;
                if (base.characterDirection.modelAnimator != null)
                    base.characterDirection.modelAnimator.SetTrigger("isMagnet");
                netTriggerContainer.animName = "isMagnet";
                netTriggerContainer.SendToOtherClients();
            }

            // Play cast sound
            uint soundId = AkSoundEngine.PostEvent(Sounds.FIRAGA, base.gameObject);
            // A zero result is only logged, and the cast goes on without sound.
            if (soundId == 0)
            {
                Debug.LogWarning($"[PlayableSora] AkSoundEngine.PostEvent(Sounds.FIRAGA={Sounds.FIRAGA}) returned 0!");
            }

            // Get animation time for timing
            hitDuration = GetAnimationTime("ultf_magnet");

            // Stop coroutines
            soraComponent?.StopAllCoroutines();

            // Aim mode lasts the whole scaled cast length.
            base.StartAimMode(hitDuration, false);
            castVector = base.inputBank.moveVector;
            hasFired = false;
        }

		private void FireFiragaProjectile()
		{
			GameObject projectilePrefab = NorleNex.Assets.FiragaProjectile;
			// If any of these is missing, no projectile is fired. hasFired is already true at this
			// point, so the shot is not retried.
			if (projectilePrefab == null || ProjectileManager.instance == null || characterBody == null)
				return;

			Vector3 spawnPosition = characterBody.corePosition + Vector3.up * overheadSpawnHeight;
			Ray aimRay = base.GetAimRay();

			// The default aim point is the full range along the aim ray when the raycast hits
			// nothing.
			Vector3 aimPoint = aimRay.GetPoint(maxAimRange);

			RaycastHit hit;
			LayerMask worldOrEntityMask = LayerIndex.world.mask | LayerIndex.entityPrecise.mask;
			// Only world and precise entity layers count, and trigger colliders are ignored.
			if (Util.CharacterRaycast(base.gameObject, aimRay, out hit, maxAimRange, worldOrEntityMask, QueryTriggerInteraction.Ignore))
			{
				float targetDistance = Mathf.Max(hit.distance, minTargetDistance);
				aimPoint = aimRay.GetPoint(targetDistance);
			}

			// The aim direction starts from the raised spawn point, not from the camera ray
			// origin, so the ball angles down toward the point the player is looking at.
			Vector3 direction = (aimPoint - spawnPosition).normalized;

			// This guards against a near-zero vector when the aim point sits on the spawn point;
			// the ray direction is used instead.
			if (direction.sqrMagnitude < 0.001f)
			{
				direction = aimRay.direction.normalized;
			}

			FireProjectileInfo fireInfo = new FireProjectileInfo
			{
				projectilePrefab = projectilePrefab,
				position = spawnPosition,
				rotation = Util.QuaternionSafeLookRotation(direction),
				owner = base.characterBody.gameObject,
				damage = (damageStat * damageCoefficient),
				force = 1200f,
				crit = base.RollCrit(),
				damageColorIndex = DamageColorIndex.Default,
				damageTypeOverride = new DamageTypeCombo
				{
					damageType = DamageType.IgniteOnHit,
					damageTypeExtended = DamageTypeExtended.Generic,
					damageSource = DamageSource.Utility
				}
			};
			ProjectileManager.instance.FireProjectile(fireInfo);
			Util.PlaySound("Play_lemurianBruiser_m1_shoot", base.gameObject);
		}

        private float GetAnimationTime(string clipName)
        {
            if (characterDirection == null || characterDirection.modelAnimator == null || characterDirection.modelAnimator.runtimeAnimatorController == null)
                return 1f / animatorSpeedScale;
            // Clip names are compared without regard to case. A missing clip counts as 1 s, giving
            // about 0.667 s after scaling.
            AnimationClip clip = characterDirection.modelAnimator.runtimeAnimatorController.animationClips.FirstOrDefault(x =>
                x != null && x.name.ToLower().Equals(clipName.ToLower()));
            return (clip != null ? clip.length : 1f) / animatorSpeedScale;
        }

        public override void OnExit()
        {
            base.OnExit();
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();

            if (!base.isAuthority)
                return;

            // Fire projectile at scaled animation time
            if (!hasFired && base.fixedAge >= hitDuration * timePercentUntilSpawned)
            {
                // The flag is set before the call, so the shot is attempted at most once per
                // state.
                hasFired = true;
                FireFiragaProjectile();
            }

            // Buffer inputs for combo state transitions
            if (base.fixedAge >= hitDuration * 0.55f)
            {
                // The buffer is checked on every tick from 55% onward while mana is not
                // recharging. A later press overwrites an earlier one until the state chains at
                // 57%.
                if (!(soraComponent && soraComponent.isManaRecharging))
                {
                    // When several keys are held, skill2 wins over skill3, and skill3 wins over
                    // skill4.
                    if (base.inputBank.skill2.down)
                        nextState = BufferState.thunder;
                    else if (base.inputBank.skill3.down)
                        nextState = BufferState.firaga;
                    else if (base.inputBank.skill4.down)
                    {
                        // A special press is ignored when the equipped special is named "Curaga".
                        if (base.skillLocator?.special?.skillDef?.skillName != "Curaga")
                            nextState = BufferState.magnet;
                    }
                }
            }

            // Handle combo advancement
            if (base.fixedAge >= hitDuration * 0.57f && nextState != BufferState.none)
            {
                // If mana is recharging here, the buffered choice stays unused and the state goes
                // on toward its exit at 70%.
                if (!(soraComponent && soraComponent.isManaRecharging))
                {
                    if (nextState == BufferState.thunder)
                    {
                        // The buffered secondary press resolves to Blizzaga or Secondary,
                        // depending on which skill is equipped.
                        if (base.skillLocator?.secondary?.skillDef?.skillName == "Blizzaga")
                            outer.SetNextState(new Blizzaga());
                        else
                            outer.SetNextState(new Secondary());
                        // Returning stops the movement and exit code below from running on the
                        // same tick as the transition.
                        return;
                    }
                    else if (nextState == BufferState.firaga)
                    {
                        outer.SetNextState(new Firaga());
                        return;
                    }
                    else if (nextState == BufferState.magnet)
                    {
                        outer.SetNextState(new Special());
                        return;
                    }
                }
            }

            // Movement!
            if (base.fixedAge <= hitDuration * timePercentMoving)
            {
                // Velocity is overwritten rather than added, so other motion is replaced during
                // this window. A zero move vector stops the body.
                base.characterMotor.velocity = castVector.normalized * base.characterBody.moveSpeed;
            }

            // End state early but allow buffering for next combo
            if (base.fixedAge >= hitDuration * timePercentEarlyExit)
            {
                // Once past 70%, this is called on every tick until the machine leaves the state.
                outer.SetNextStateToMain();
            }
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            // Vehicle priority means only interrupts of that level or higher can cut the cast
            // short.
            return InterruptPriority.Vehicle;
        }
    }
}
