/*
 * Runs one step of a four-step melee combo, and only on the authority peer. OnEnter reads the
 * stored comboState and whether the body is grounded, then picks a variant. For that variant it
 * sets hitDuration from an animation clip scaled by attack speed, starts a damage coroutine on
 * SoraComponent, fires the animator trigger and posts a sound. Each coroutine repeatedly
 * overlap-tests near the body and asks the server to apply damage. FixedUpdate steers or pins
 * movement, buffers skill input after 65% of hitDuration and chains to the buffered state at
 * chainTime. It falls back to Lockout at hitDuration. A chained Primary receives the next
 * comboState, and fourth wraps back to first.
 */
using JetBrains.Annotations;
using RoR2;
using System.Collections;
using System.Collections.Generic;
using RoR2.Orbs;
using System.Linq;
using UnityEngine;
using EntityStates;
using System;
using NorleNex;
using R2API.Networking.Interfaces;
using RoR2.Projectile;
using UnityEngine.Networking;
using UnityEngine.AddressableAssets;
using RoR2.EntityLogic;
using EntityStates.Sora;
using static EntityStates.Sora.Primary;

namespace EntityStates.Sora
{
    /// <summary>
    /// All tuning lives in instance fields with initializers, so every new Primary starts from
    /// these defaults. The only value carried between swings is comboState, which the chaining code
    /// in FixedUpdate writes onto the new instance.
    /// </summary>
    public class Primary : BaseState
    {
        /// <summary>
        /// Captured once in OnEnter. FixedUpdate keeps using it for the whole swing, so landing or
        /// leaving the ground mid-swing does not switch between the grounded and aerial movement
        /// branches.
        /// </summary>
        private bool isGroundedAttack;
        /// <summary>
        /// The .5 default survives only on non-authority peers, because OnEnter returns before
        /// GetAnimationTime there. On authority it becomes the swing length that all coroutine
        /// timings and FixedUpdate thresholds are fractions of.
        /// </summary>
        private float hitDuration = .5f;
        /// <summary>
        /// Aim direction captured on enter. The fourth step re-applies it every FixedUpdate to hold
        /// the body's facing while velocity is zeroed.
        /// </summary>
        private Vector3 attackAimVector = Vector3.zero;
        /// <summary>
        /// A freshly constructed Primary has the enum's zero value, first. The previous Primary
        /// sets it before handing the instance to SetNextState.
        /// </summary>
        private ComboState comboState;
        /// <summary>
        /// Divisor applied to clip length in GetAnimationTime. With the default 2, a 1.2 s clip at
        /// speed 1 yields a 0.6 s hitDuration. It is overwritten only when a caller passes a
        /// customSpeedScale other than 1.
        /// </summary>
        private float animatorSpeedScale = 2;
        /// <summary>
        /// Set by CalculateAerialVector and used as both facing and dash direction. When it falls
        /// back to the flattened move vector, it is not renormalized, so its length can be below 1.
        /// </summary>
        Vector3 aerialAimVector = Vector3.zero;
        /// <summary>
        /// Point one unit above the locked target. It stays Vector3.zero when nothing was found,
        /// and FixedUpdate reads zero as "no lock-on" and dashes at full speed.
        /// </summary>
        Vector3 aerialAimLockOnPos = Vector3.zero;
        /// <summary>
        /// Input buffered during the window after 65% of hitDuration. It is consumed when fixedAge
        /// reaches chainTime and starts as none.
        /// </summary>
        BufferState nextState = BufferState.none;
        /// <summary>
        /// Host for the damage coroutines, found in the children on enter. Its isManaRecharging
        /// flag gates non-primary buffering and chaining. If it is null, no coroutine runs and
        /// skills count as valid.
        /// </summary>
        SoraComponent soraComponent;
        /// <summary>
        /// Upper bound on the speed factor GetAnimationTime derives from attack speed.
        /// </summary>
        float maxAttackSpeed = 3;

        //hit data stuff
        float firstHitDamageTotal = 4.5f;
        /// <summary>
        /// Per-tick damage is damageStat * 4.5 / 8 = 0.5625x and the proc coefficient is 1/8. Ticks
        /// are spaced hitDuration / 8 apart, so the routine spans roughly the whole swing.
        /// </summary>
        int firstHitNumHits = 8;
        /// <summary>
        /// Overlap sphere radius around the body's position. The second grounded step's first part
        /// reuses it.
        /// </summary>
        float firstHitRadius = 3.5f;
        /// <summary>
        /// Colliders whose closest point is more than 1.5 units above or below the body's y are
        /// dropped before damage.
        /// </summary>
        float firstHitMaxYDifference = 1.5f;

        //hit data stuff
        float firstAerialHitDamageTotal = 4.5f;
        /// <summary>
        /// Six ticks at 4.5 / 6 = 0.75x damageStat each, spaced hitDuration / 6 apart.
        /// </summary>
        int firstAerialHitNumHits = 6;
        /// <summary>
        /// Same sphere size as the grounded first step.
        /// </summary>
        float firstAerialHitRadius = 3.5f;
        /// <summary>
        /// Vertical tolerance for the first aerial step, looser than the grounded 1.5.
        /// </summary>
        float firstAerialHitMaxYDifference = 2;

        /// <summary>
        /// Base dash speed for every aerial step in FixedUpdate, scaled down by the distance
        /// multiplier when a lock-on point exists.
        /// </summary>
        float firstAerialDashSpeed = 12;

        //hit data stuff
        float secondHitFirstDamage = 5f;
        /// <summary>
        /// Second grounded step: the sphere part deals 5 / 5 = 1x damageStat per tick, and the box
        /// part deals 5.5 / 6 ≈ 0.917x per tick.
        /// </summary>
        float secondHitSecondDamage = 5.5f;
        /// <summary>
        /// Tick count for the sphere part. It is also the divisor for its damage, proc coefficient
        /// and tick spacing.
        /// </summary>
        int secondHitFirstNumHits = 5;
        /// <summary>
        /// Tick count for the box part, also used as its damage, proc and spacing divisor.
        /// </summary>
        int secondHitSecondNumHits = 6;

        //hit data stuff
        float secondAerialHitFirstDamage = 5f;
        /// <summary>
        /// First part of the second aerial step: 5 ticks at 1x damageStat each.
        /// </summary>
        int secondAerialHitNumHits = 5;
        /// <summary>
        /// Sphere radius for the first part of the second aerial step.
        /// </summary>
        float secondAerialHitRadius = 3.5f;
        /// <summary>
        /// Vertical tolerance for the first part of the second aerial step.
        /// </summary>
        float secondAerialHitYDifference = 2;
        /// <summary>
        /// Each tick waits (hitDuration / 5) * 0.37, so all five ticks together take 37% of
        /// hitDuration.
        /// </summary>
        float secondAerialHitFirstPartTimePercent = .37f;

        /// <summary>
        /// Second part of the second aerial step: 5.5 / 3 ≈ 1.83x damageStat per tick.
        /// </summary>
        float secondAerialHitSecondDamage = 5.5f;
        /// <summary>
        /// Tick count for the second part of the second aerial step.
        /// </summary>
        int secondAerialHitSecondNumHits = 3;
        /// <summary>
        /// Sphere radius for the second part of the second aerial step.
        /// </summary>
        float secondAerialHitSecondRadius = 3.5f;
        /// <summary>
        /// Vertical tolerance for the second part, compared against a float after implicit
        /// conversion.
        /// </summary>
        int secondAerialHitSecondYDiff = 2;
        /// <summary>
        /// Three ticks together span 46% of hitDuration, so both parts end near 83% of the swing.
        /// </summary>
        float secondAerialHitSecondPartTimePercent = .46f;
        /// <summary>
        /// FixedUpdate dashes the second aerial step until 68% of hitDuration, then crawls at 0.1
        /// until the 85% steering cutoff.
        /// </summary>
        float secondAerialHitDashTimePercent = .68f;

        //hit data stuff
        float thirdHitDamageTotal = 12;
        /// <summary>
        /// Declared as float, but used as a loop bound and divisor the same way the int counts are.
        /// With the defaults, each of the 8 ticks deals 12 / 8 = 1.5x damageStat.
        /// </summary>
        float thirdHitNumHits = 8;

        /// <summary>
        /// The third aerial dash stops at 48% of hitDuration, earlier than the second aerial step's
        /// 68%.
        /// </summary>
        float thirdAerialHitDashTimePercent = .48f;

        /// <summary>
        /// Four first-part ticks together take 23% of hitDuration.
        /// </summary>
        float thirdAerialHitFirstTimePercent = .23f;
        /// <summary>
        /// Pause between the two parts of the third aerial step, as a fraction of hitDuration.
        /// </summary>
        float thirdAerialHitPreSecondHitWaitTimePercent = .1f;
        /// <summary>
        /// Six second-part ticks together take 48% of hitDuration, so the routine ends near 0.23 +
        /// 0.1 + 0.48 = 81% of the swing.
        /// </summary>
        float thirdAerialHitSecondTimePercent = .48f;

        /// <summary>
        /// Radius of the first part of the third aerial step, centered one unit ahead of the body
        /// rather than on it.
        /// </summary>
        public float thirdAerialHitFirstRadius = 2.5f;
        /// <summary>
        /// Vertical tolerance for the first part of the third aerial step.
        /// </summary>
        public float thirdAerialHitFirstYDiff = 3;
        /// <summary>
        /// 4.2 / 4 = 1.05x damageStat per first-part tick.
        /// </summary>
        float thirdAerialHitFirstDamage = 4.2f;
        /// <summary>
        /// Tick count for the first part of the third aerial step.
        /// </summary>
        int thirdAerialHitFirstNumHits = 4;
        /// <summary>
        /// Radius of the second part of the third aerial step, centered on the body.
        /// </summary>
        public float thirdAerialHitSecondRadius = 3.75f;
        /// <summary>
        /// Vertical tolerance for the second part of the third aerial step.
        /// </summary>
        public float thirdAerialHitSecondYDiff = 4;
        /// <summary>
        /// 6 / 6 = 1x damageStat per second-part tick.
        /// </summary>
        float thirdAerialHitSecondDamage = 6f;
        /// <summary>
        /// Tick count for the second part of the third aerial step.
        /// </summary>
        int thirdAerialHitSecondNumHits = 6;

        /// <summary>
        /// Reused to mirror animator triggers to other clients. It stays null when
        /// characterDirection is missing, and TriggerAnim then skips the send.
        /// </summary>
        ClientAnimatorTriggerContainer netTriggerContainer;
        /// <summary>
        /// Carries the speedScale float to other clients. GetAnimationTime uses it only after
        /// confirming characterDirection and its animator exist, which is the same condition under
        /// which OnEnter creates it.
        /// </summary>
        ClientAnimatorFloatContainer netFloatContainer;
        /// <summary>
        /// Sets up one swing on the authority peer. It captures aim, finds the component and net
        /// containers, then dispatches on comboState and grounded state to choose a clip, trigger,
        /// sound and damage coroutine.
        /// </summary>
        public override void OnEnter()
        {
            base.OnEnter();

            // Other peers keep every default: hitDuration .5, no coroutine and no net containers.
            // All later authority work in FixedUpdate is gated the same way.
            if (!isAuthority) { return; }

            // The aim ray's direction becomes both the stored attack direction and the body's
            // facing for the swing.
            attackAimVector = GetAimRay().direction;
            characterDirection.forward = attackAimVector;

            // Searches this object and its children. A missing component only disables the damage
            // coroutines and the mana gating.
            soraComponent = gameObject.GetComponentInChildren<SoraComponent>();

            // The network mirrors are built only when there is a direction object to name the
            // target model on other clients.
            if (characterDirection != null)
            {
                netTriggerContainer = new ClientAnimatorTriggerContainer();
                netTriggerContainer.characterDirection = characterDirection.gameObject;

                netFloatContainer = new ClientAnimatorFloatContainer();
                netFloatContainer.characterDirection = characterDirection.gameObject;
            }


            // Any value outside the four enum members falls to default and does nothing. In that
            // case hitDuration stays .5, so FixedUpdate ends the state at 0.5 s.
            switch (comboState)
            {
                case ComboState.first:
                    if (base.characterMotor.isGrounded)
                    {
                        // hitDuration must be set before StartCoroutine. The coroutine's first
                        // tick runs synchronously inside that call, and its first wait already
                        // reads hitDuration.
                        hitDuration = GetAnimationTime("ultf_ground_combo_1");
                        if (soraComponent != null) { soraComponent.StartCoroutine(HandleFirstAttackDamage()); }
                        // Only the grounded variants enter aim mode for the swing. The aerial ones
                        // instead steer facing with aerialAimVector in FixedUpdate.
                        StartAimMode(hitDuration, true);
                        TriggerAnim("isGround1");
                        AkSoundEngine.PostEvent(PlayableSora.Sounds.LIGHT_ATTACK_RANDOM, gameObject);
                        isGroundedAttack = true;
                    }
                    else
                    {
                        // The aerial variant reads its own clip but uses the same
                        // animatorSpeedScale default.
                        hitDuration = GetAnimationTime("ultf_aerial_combo_1");
                        if (soraComponent != null) { soraComponent.StartCoroutine(HandleFirstAerialDamage()); }
                        TriggerAnim("isAerial1");
                        // Only picks the dash direction and lock-on point. The actual movement is
                        // applied each tick in FixedUpdate.
                        CalculateAerialVector();
                        AkSoundEngine.PostEvent(PlayableSora.Sounds.LIGHT_ATTACK_RANDOM, gameObject);
                        isGroundedAttack = false;
                    }
                    break;
                case ComboState.second:
                    if (base.characterMotor.isGrounded)
                    {
                        // Here the trigger fires before the coroutine starts. hitDuration is
                        // already set, so the order does not affect the coroutine's timing.
                        hitDuration = GetAnimationTime("ultf_ground_combo_2");
                        StartAimMode(hitDuration, true);
                        TriggerAnim("isGround2");
                        if (soraComponent != null) { soraComponent.StartCoroutine(HandleSecondAttackDamage()); }
                        AkSoundEngine.PostEvent(PlayableSora.Sounds.LIGHT_ATTACK_RANDOM, gameObject);
                        isGroundedAttack = true;
                    }
                    else
                    {
                        // Second aerial swing; its two-part damage timing is spread over this
                        // clip's scaled length.
                        hitDuration = GetAnimationTime("ultf_aerial_combo_2");
                        if (soraComponent != null) { soraComponent.StartCoroutine(HandleSecondAerialDamage()); }
                        TriggerAnim("isAerial2");
                        CalculateAerialVector();
                        AkSoundEngine.PostEvent(PlayableSora.Sounds.LIGHT_ATTACK_RANDOM, gameObject);
                        isGroundedAttack = false;
                    }
                    break;
                case ComboState.third:
                    if (base.characterMotor.isGrounded)
                    {
                        // The grounded third step repeats the first grounded swing's clip, trigger
                        // and damage routine. Only the aerial third step has distinct content.
                        hitDuration = GetAnimationTime("ultf_ground_combo_1");
                        if (soraComponent != null) { soraComponent.StartCoroutine(HandleFirstAttackDamage()); }
                        StartAimMode(hitDuration, true);
                        TriggerAnim("isGround1");
                        AkSoundEngine.PostEvent(PlayableSora.Sounds.LIGHT_ATTACK_RANDOM, gameObject);
                        isGroundedAttack = true;
                    }
                    else
                    {
                        // Passing 1.5 overwrites animatorSpeedScale for this instance, so
                        // hitDuration becomes clip length / 1.5 / speed instead of / 2.
                        hitDuration = GetAnimationTime("ultf_aerial_combo_3", 1.5f);
                        if (soraComponent != null) { soraComponent.StartCoroutine(HandleThirdAerialAttackDamage()); }
                        TriggerAnim("isAerial3");
                        CalculateAerialVector();
                        // The aerial third step posts the heavy attack sound instead of the light
                        // one.
                        AkSoundEngine.PostEvent(PlayableSora.Sounds.HEAVY_ATTACK_RANDOM, gameObject);
                        isGroundedAttack = false;
                    }
                    break;
                // The fourth step ignores isGrounded and always runs the ground finisher, so it
                // always takes the grounded movement branch in FixedUpdate.
                case ComboState.fourth:
                    hitDuration = GetAnimationTime("ultf_ground_combo_3");
                    TriggerAnim("isGround3");
                    if (soraComponent != null) { soraComponent.StartCoroutine(HandleThirdAttackDamage()); }
                    // Asks the server to apply Immune for 90% of hitDuration and
                    // HiddenInvincibility for 110%. For example, a 1.0 s finisher gives 0.9 s and
                    // 1.1 s, so the hidden buff outlasts the swing into the following state.
                    new ServerBuffContainer(RoR2Content.Buffs.Immune.buffIndex, hitDuration * .9f, characterBody).Send(R2API.Networking.NetworkDestination.Server);
                    new ServerBuffContainer(RoR2Content.Buffs.HiddenInvincibility.buffIndex, hitDuration * 1.1f, characterBody).Send(R2API.Networking.NetworkDestination.Server);
                    AkSoundEngine.PostEvent(PlayableSora.Sounds.HEAVY_ATTACK_RANDOM, gameObject);
                    isGroundedAttack = true;
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Sets the trigger locally and, when a container exists, broadcasts the same name to other
        /// clients so their copies of the model play the matching transition.
        /// </summary>
        void TriggerAnim(string triggerName)
        {
            //trigger the correct animation for the animator's state machine
            if (characterDirection != null && characterDirection.modelAnimator != null)
            {
                characterDirection.modelAnimator.SetTrigger(triggerName);
            }
            if (netTriggerContainer != null)
            {
                //let clients know to set the same animation - we are authority, thus the only ones who can directly trigger animations
                netTriggerContainer.animName = triggerName;
                netTriggerContainer.SendToOtherClients();
            }
        }

        /// <summary>
        /// Returns the point on a collider nearest to a given point. Collider.ClosestPoint is used
        /// only for box, sphere, capsule and convex mesh colliders. Any other collider, such as a
        /// non-convex mesh or terrain, falls back to its axis-aligned bounds, which can lie farther
        /// out than the surface.
        /// </summary>
        static Vector3 SafeClosestPoint(Collider col, Vector3 point)
        {
            // A null collider yields the query point itself, so callers comparing heights see a
            // difference of 0.
            if (col == null) return point;
            if (col is BoxCollider || col is SphereCollider || col is CapsuleCollider)
                return col.ClosestPoint(point);
            if (col is MeshCollider mc && mc.convex)
                return col.ClosestPoint(point);
            return col.bounds.ClosestPoint(point);
        }

        /// <summary>
        /// Chooses the aerial dash direction and lock-on point. The first choice is whatever the
        /// aim ray hits within 10 units. Failing that, it picks the nearest living hostile within
        /// 10 units. Failing that, it uses the flattened move input with no lock-on.
        /// </summary>
        void CalculateAerialVector()
        {
            // One range used for both the raycast length and the straight-line enemy search
            // radius.
            float searchDistance = 10;

            //raycast from player forward - if nothing hit, simply raycast to nearest hostile target within range
            Vector3 origin = transform.position;
            Vector3 direction = inputBank.aimDirection;

            LayerIndex layer = LayerIndex.entityPrecise;
            RaycastHit hitInfo = new RaycastHit();

            // The ray uses the entityPrecise mask, so it targets hurt boxes rather than world
            // geometry.
            if (Physics.Raycast(origin, direction, out hitInfo, searchDistance, layer.mask))
            {
                //if find something, set that as the aerial aim vector
                Vector3 point = hitInfo.point + (Vector3.up * 1);
                aerialAimVector = (point - transform.position).normalized;
                aerialAimLockOnPos = point;
            }
            else
            {
                //else, find nearest hostile in range and use that
                List<TeamComponent> teamComponents = NorleNex.PlayableSora.GetHostileTeamMembers(teamComponent != null ? teamComponent.teamIndex : TeamIndex.Player);

                Vector3 closestPos = Vector3.zero;

                if (teamComponents != null)
                {
                    foreach (var teamMember in teamComponents)
                    {
                        CharacterBody memberBody = teamMember.transform.root.GetComponentInChildren<CharacterBody>();

                        // Dead members or members without a body or health component are skipped,
                        // so corpses never attract the dash.
                        if (memberBody == null || memberBody.healthComponent == null || !memberBody.healthComponent.alive) { continue; }

                        // Distance is measured between transform positions, not to the collider
                        // surface.
                        if (Vector3.Distance(teamMember.transform.position, transform.position) > searchDistance) { continue; }

                        // Zero means nothing has been chosen yet. The first live in-range member
                        // is taken, then replaced only by a strictly nearer one, so ties keep the
                        // earlier list entry.
                        if (closestPos == Vector3.zero)
                        {
                            closestPos = teamMember.transform.position;
                        }
                        else
                        {
                            if (Vector3.Distance(teamMember.transform.position, transform.position) < Vector3.Distance(closestPos, transform.position))
                            {
                                closestPos = teamMember.transform.position;
                            }
                        }
                    }
                }

                // With a target, the lock-on point is one unit above its transform. The direction
                // is normalized from the body's current position.
                if (closestPos != Vector3.zero)
                {
                    Vector3 point = closestPos + (Vector3.up * 1);
                    aerialAimVector = (point - transform.position).normalized;
                    aerialAimLockOnPos = point;
                }
                else
                {
                    // No target: the lock-on point stays zero and the direction is horizontal move
                    // input. With no input, the vector is zero and the dash velocity in
                    // FixedUpdate is zero.
                    aerialAimVector = inputBank.moveVector;
                    aerialAimVector.y = 0;
                }
            }
        }
        /// <summary>
        /// Checked at the top of every tick so a coroutine stops once the body dies or any of these
        /// references is destroyed. Unity's overloaded equality makes destroyed objects compare
        /// equal to null.
        /// </summary>
        bool IsSoraAliveAndValid()
        {
            return gameObject != null && transform != null && characterBody != null && teamComponent != null && healthComponent != null && healthComponent.alive;
        }

        /// <summary>
        /// Each tick does the following: sphere overlap at the body, drop colliders too far above
        /// or below, keep those with a HurtBox, skip self and repeated hurt box groups, and send
        /// one damage request per remaining enemy group. It then plays one hit sound and waits. The
        /// other damage routines follow the same per-tick pattern with different shapes and
        /// numbers.
        /// </summary>
        IEnumerator HandleFirstAttackDamage()
        {
            for (int i = 0; i < firstHitNumHits; i++)
            {
                // This check happens before the body's position is read, so a dead body does not
                // attack.
                if (!IsSoraAliveAndValid()) { yield break; }
                Vector3 origin = transform.position;
                float sphereRadius = firstHitRadius;

                LayerIndex layer = LayerIndex.entityPrecise;
                List<HurtBoxGroup> hitGroups;
                IEnumerable<Collider> hitColliders;
                HurtBox lastHitHurtBox = null;



                // ToArray materializes the height filter once. The HurtBox filter after it stays
                // lazy and is evaluated while the foreach enumerates.
                hitColliders = Physics.OverlapSphere(origin, sphereRadius, layer.mask)
                        .Where(x => Mathf.Abs(SafeClosestPoint(x, transform.position).y - transform.position.y) <= firstHitMaxYDifference)
                        .ToArray()
                        .Where(x => x.GetComponent<HurtBox>() != null);
                // Rebuilt every tick, so an enemy with several hurt boxes in range takes damage
                // once per tick, but can be hit again on every later tick.
                hitGroups = new List<HurtBoxGroup>();
                foreach (Collider col in hitColliders)
                {
                    // Looks in the collider's children. The preceding filter already required a
                    // HurtBox on the collider itself.
                    HurtBox hurtBox = col.GetComponentInChildren<HurtBox>();
                    if (hurtBox == null) { continue; }
                    // Comparing health components excludes this body's own hurt boxes from its
                    // attack.
                    if (hurtBox.healthComponent == healthComponent) { continue; }
                    if (hitGroups.Where(x => x == hurtBox.hurtBoxGroup).Count() > 0) { continue; }
                    // Team comparison skips allies, such as other players on the same team, that
                    // remain in range.
                    if (hurtBox.teamIndex != teamComponent.teamIndex) //honestly this should be unnecessary but might as well do a double check
                    {
                        lastHitHurtBox = hurtBox;

                        hitGroups.Add(hurtBox.hurtBoxGroup);

                        // Damage is applied on the server via the request. With damageStat 12, a
                        // tick deals 12 * 4.5 / 8 = 6.75, and a full 8-tick contact totals 54 with
                        // a summed proc coefficient of 1.
                        new ServerDamageContainer(new DamageInfo
                        {
                            damage = damageStat * (firstHitDamageTotal / firstHitNumHits),
                            attacker = gameObject,
                            // spread the proc coefficient evenly across the whole swing (but should keep double striking working)
                            procCoefficient = 1f / firstHitNumHits,
                            position = hurtBox.transform.position,
                            crit = RollCrit()
                        }, hurtBox.healthComponent.gameObject).Send(R2API.Networking.NetworkDestination.Server);

                        // The effect spawns on the part of the target's collider nearest this
                        // body, falling back to the hurt box's position if it has no collider.
                        Vector3 hitFxPos = hurtBox.collider != null ? SafeClosestPoint(hurtBox.collider, transform.position) : hurtBox.transform.position;
                        NorleNex.PlayableSora.PlayFx(NorleNex.Assets.UltimaHitFx, hitFxPos, Quaternion.identity, 1);
                    }

                }

                // Only the last target hit in the tick gets a sound, so a tick plays at most one
                // hit sound however many enemies it damaged.
                if (lastHitHurtBox)
                {
                    AkSoundEngine.PostEvent(PlayableSora.Sounds.RANDOM_HIT_SOUND, lastHitHurtBox.gameObject);
                }

                // With hitDuration 0.8, ticks are 0.1 s apart. The last wait ends at about
                // hitDuration, after the state's own timers may have already chained or ended it.
                yield return new WaitForSeconds(hitDuration / firstHitNumHits);
            }
        }



        /// <summary>
        /// Same procedure as the grounded first swing with six ticks and a looser vertical filter.
        /// This lets a mid-air swing reach enemies somewhat above or below.
        /// </summary>
        IEnumerator HandleFirstAerialDamage()
        {
            for (int i = 0; i < firstAerialHitNumHits; i++)
            {
                if (!IsSoraAliveAndValid()) { yield break; }
                Vector3 origin = transform.position;
                float sphereRadius = firstAerialHitRadius;

                LayerIndex layer = LayerIndex.entityPrecise;
                List<HurtBoxGroup> hitGroups;
                IEnumerable<Collider> hitColliders;
                HurtBox lastHitHurtBox = null;



                // The sphere is centered on the body as it dashes, so later ticks hit near
                // wherever FixedUpdate has moved it.
                hitColliders = Physics.OverlapSphere(origin, sphereRadius, layer.mask)
                        .Where(x => Mathf.Abs(SafeClosestPoint(x, transform.position).y - transform.position.y) <= firstAerialHitMaxYDifference)
                        .ToArray()
                        .Where(x => x.GetComponent<HurtBox>() != null);
                hitGroups = new List<HurtBoxGroup>();
                foreach (Collider col in hitColliders)
                {
                    HurtBox hurtBox = col.GetComponentInChildren<HurtBox>();
                    if (hurtBox == null) { continue; }
                    if (hurtBox.healthComponent == healthComponent) { continue; }
                    if (hitGroups.Where(x => x == hurtBox.hurtBoxGroup).Count() > 0) { continue; }
                    if (hurtBox.teamIndex != teamComponent.teamIndex) //honestly this should be unnecessary but might as well do a double check
                    {
                        lastHitHurtBox = hurtBox;

                        hitGroups.Add(hurtBox.hurtBoxGroup);

                        new ServerDamageContainer(new DamageInfo
                        {
                            damage = damageStat * (firstAerialHitDamageTotal / firstAerialHitNumHits),
                            attacker = gameObject,
                            // spread the proc coefficient evenly across the whole swing (but should keep double striking working)
                            procCoefficient = 1f / firstAerialHitNumHits,
                            position = hurtBox.transform.position,
                            crit = RollCrit()
                        }, hurtBox.healthComponent.gameObject).Send(R2API.Networking.NetworkDestination.Server);

                        Vector3 hitFxPos = hurtBox.collider != null ? SafeClosestPoint(hurtBox.collider, transform.position) : hurtBox.transform.position;
                        NorleNex.PlayableSora.PlayFx(NorleNex.Assets.UltimaHitFx, hitFxPos, Quaternion.identity, 1);
                    }

                }

                if (lastHitHurtBox)
                {
                    AkSoundEngine.PostEvent(PlayableSora.Sounds.RANDOM_HIT_SOUND, lastHitHurtBox.gameObject);
                }

                // With hitDuration 0.9, ticks are 0.15 s apart, so the last one waits until about
                // the end of the swing.
                yield return new WaitForSeconds(hitDuration / firstAerialHitNumHits);
            }
        }

        /// <summary>
        /// Two phases. First, 5 sphere ticks spread over 50% of hitDuration. Then a 10% pause. Then
        /// 6 oriented-box ticks over 30%. Everything finishes at about 90% of the swing. For
        /// example, a 1.0 s swing ticks every 0.1 s, pauses 0.1 s, then ticks every 0.05 s.
        /// </summary>
        IEnumerator HandleSecondAttackDamage()
        {
            //two parts - front hit then back hit
            for (int i = 0; i < secondHitFirstNumHits; i++)
            {
                if (!IsSoraAliveAndValid()) { yield break; }
                Vector3 origin = transform.position;
                // The first phase borrows the first grounded swing's radius and vertical limit
                // rather than having its own fields.
                float sphereRadius = firstHitRadius;

                LayerIndex layer = LayerIndex.entityPrecise;
                List<HurtBoxGroup> hitGroups;
                IEnumerable<Collider> hitColliders;
                HurtBox lastHitHurtBox = null;



                hitColliders = Physics.OverlapSphere(origin, sphereRadius, layer.mask)
                        .Where(x => Mathf.Abs(SafeClosestPoint(x, transform.position).y - transform.position.y) <= firstHitMaxYDifference)
                        .ToArray()
                        .Where(x => x.GetComponent<HurtBox>() != null);
                hitGroups = new List<HurtBoxGroup>();
                foreach (Collider col in hitColliders)
                {
                    HurtBox hurtBox = col.GetComponentInChildren<HurtBox>();
                    if (hurtBox == null) { continue; }
                    if (hurtBox.healthComponent == healthComponent) { continue; }
                    if (hitGroups.Where(x => x == hurtBox.hurtBoxGroup).Count() > 0) { continue; }
                    if (hurtBox.teamIndex != teamComponent.teamIndex) //honestly this should be unnecessary but might as well do a double check
                    {
                        hitGroups.Add(hurtBox.hurtBoxGroup);
                        lastHitHurtBox = hurtBox;

                        new ServerDamageContainer(new DamageInfo
                        {
                            damage = damageStat * (secondHitFirstDamage / secondHitFirstNumHits),
                            attacker = gameObject,
                            // spread the proc coefficient evenly across the whole swing (but should keep double striking working)
                            procCoefficient = 1f / secondHitFirstNumHits,
                            position = hurtBox.transform.position,
                            crit = RollCrit()
                        }, hurtBox.healthComponent.gameObject).Send(R2API.Networking.NetworkDestination.Server);

                        Vector3 hitFxPos = hurtBox.collider != null ? SafeClosestPoint(hurtBox.collider, transform.position) : hurtBox.transform.position;
                        NorleNex.PlayableSora.PlayFx(NorleNex.Assets.UltimaHitFx, hitFxPos, Quaternion.identity, 1);
                    }
                }

                if (lastHitHurtBox)
                {
                    AkSoundEngine.PostEvent(PlayableSora.Sounds.RANDOM_HIT_SOUND, lastHitHurtBox.gameObject);
                }

                // Each wait is half the swing divided by the tick count, for example 0.5 * 1.0 / 5
                // = 0.1 s.
                yield return new WaitForSeconds((hitDuration * .5f) / secondHitFirstNumHits);
            }

            // Gap between the two phases, 10% of hitDuration.
            yield return new WaitForSeconds(hitDuration * .1f);

            for (int i = 0; i < secondHitSecondNumHits; i++)
            {
                // This phase also needs characterDirection, because the box is placed and rotated
                // by the body's facing.
                if (!IsSoraAliveAndValid() || characterDirection == null) { yield break; }
                // The box center sits one unit up and one unit ahead of the body.
                Vector3 origin = transform.position + Vector3.up + characterDirection.forward;
                Quaternion rotation = Util.QuaternionSafeLookRotation(characterDirection.forward);
                LayerIndex layer = LayerIndex.entityPrecise;
                List<HurtBoxGroup> hitGroups;
                IEnumerable<Collider> hitColliders;
                HurtBox lastHitHurtBox = null;

                // OverlapBox takes half extents, so the box is 6 wide, 5 tall and 9 deep along the
                // facing direction.
                Vector3 bounds = new Vector3(3, 2.5f, 4.5f);



                // No height filter here; the box's own shape limits vertical reach.
                hitColliders = Physics.OverlapBox(origin, bounds, rotation, layer.mask)
                        .Where(x => x.GetComponent<HurtBox>() != null);
                hitGroups = new List<HurtBoxGroup>();
                foreach (Collider col in hitColliders)
                {
                    HurtBox hurtBox = col.GetComponentInChildren<HurtBox>();
                    if (hurtBox == null) { continue; }
                    if (hurtBox.healthComponent == healthComponent) { continue; }
                    if (hitGroups.Where(x => x == hurtBox.hurtBoxGroup).Count() > 0) { continue; }
                    if (hurtBox.teamIndex != teamComponent.teamIndex) //honestly this should be unnecessary but might as well do a double check
                    {
                        lastHitHurtBox = hurtBox;
                        hitGroups.Add(hurtBox.hurtBoxGroup);

                        // Only this phase sets inflictor as well as attacker.
                        new ServerDamageContainer(new DamageInfo
                        {
                            damage = damageStat * (secondHitSecondDamage / secondHitSecondNumHits),
                            attacker = gameObject,
                            inflictor = gameObject,
                            // spread the proc coefficient evenly across the whole swing (but should keep double striking working)
                            procCoefficient = 1f / secondHitSecondNumHits,
                            position = hurtBox.transform.position,
                            crit = RollCrit()
                        }, hurtBox.healthComponent.gameObject).Send(R2API.Networking.NetworkDestination.Server);

                        Vector3 hitFxPos = hurtBox.collider != null ? SafeClosestPoint(hurtBox.collider, transform.position) : hurtBox.transform.position;
                        NorleNex.PlayableSora.PlayFx(NorleNex.Assets.UltimaHitFx, hitFxPos, Quaternion.identity, 1);
                    }
                }

                if (lastHitHurtBox)
                {
                    AkSoundEngine.PostEvent(PlayableSora.Sounds.RANDOM_HIT_SOUND, lastHitHurtBox.gameObject);
                }

                // Six ticks share 30% of hitDuration, for example 0.05 s apart for a 1.0 s swing.
                yield return new WaitForSeconds((hitDuration * .3f) / secondHitSecondNumHits);
            }
        }

        /// <summary>
        /// Two back-to-back sphere phases with no pause: 5 ticks over 37% of hitDuration, then 3
        /// ticks over 46%. Both are centered on the body while FixedUpdate drives the dash.
        /// </summary>
        IEnumerator HandleSecondAerialDamage()
        {
            //two parts - front hit then back hit
            for (int i = 0; i < secondAerialHitNumHits; i++)
            {
                if (!IsSoraAliveAndValid()) { yield break; }
                Vector3 origin = transform.position;
                float sphereRadius = secondAerialHitRadius;

                LayerIndex layer = LayerIndex.entityPrecise;
                List<HurtBoxGroup> hitGroups;
                IEnumerable<Collider> hitColliders;
                HurtBox lastHitHurtBox = null;



                hitColliders = Physics.OverlapSphere(origin, sphereRadius, layer.mask)
                        .Where(x => Mathf.Abs(SafeClosestPoint(x, transform.position).y - transform.position.y) <= secondAerialHitYDifference)
                        .ToArray()
                        .Where(x => x.GetComponent<HurtBox>() != null);
                hitGroups = new List<HurtBoxGroup>();
                foreach (Collider col in hitColliders)
                {
                    HurtBox hurtBox = col.GetComponentInChildren<HurtBox>();
                    if (hurtBox == null) { continue; }
                    if (hurtBox.healthComponent == healthComponent) { continue; }
                    if (hitGroups.Where(x => x == hurtBox.hurtBoxGroup).Count() > 0) { continue; }
                    if (hurtBox.teamIndex != teamComponent.teamIndex) //honestly this should be unnecessary but might as well do a double check
                    {
                        lastHitHurtBox = hurtBox;
                        hitGroups.Add(hurtBox.hurtBoxGroup);

                        new ServerDamageContainer(new DamageInfo
                        {
                            damage = damageStat * (secondAerialHitFirstDamage / secondAerialHitNumHits),
                            attacker = gameObject,
                            // spread the proc coefficient evenly across the whole swing (but should keep double striking working)
                            procCoefficient = 1f / secondAerialHitNumHits,
                            position = hurtBox.transform.position,
                            crit = RollCrit()
                        }, hurtBox.healthComponent.gameObject).Send(R2API.Networking.NetworkDestination.Server);

                        Vector3 hitFxPos = hurtBox.collider != null ? SafeClosestPoint(hurtBox.collider, transform.position) : hurtBox.transform.position;
                        NorleNex.PlayableSora.PlayFx(NorleNex.Assets.UltimaHitFx, hitFxPos, Quaternion.identity, 1);
                    }
                }

                if (lastHitHurtBox)
                {
                    AkSoundEngine.PostEvent(PlayableSora.Sounds.RANDOM_HIT_SOUND, lastHitHurtBox.gameObject);
                }

                // Example: hitDuration 1.0 gives (1.0 / 5) * 0.37 = 0.074 s between first-phase
                // ticks.
                yield return new WaitForSeconds((hitDuration / secondAerialHitNumHits) * secondAerialHitFirstPartTimePercent);
            }
            // The second phase starts immediately after the first one's last wait.
            for (int i = 0; i < secondAerialHitSecondNumHits; i++)
            {
                if (!IsSoraAliveAndValid()) { yield break; }
                Vector3 origin = transform.position;
                float sphereRadius = secondAerialHitSecondRadius;

                LayerIndex layer = LayerIndex.entityPrecise;
                List<HurtBoxGroup> hitGroups;
                IEnumerable<Collider> hitColliders;
                HurtBox lastHitHurtBox = null;



                hitColliders = Physics.OverlapSphere(origin, sphereRadius, layer.mask)
                        .Where(x => Mathf.Abs(SafeClosestPoint(x, transform.position).y - transform.position.y) <= secondAerialHitSecondYDiff)
                        .ToArray()
                        .Where(x => x.GetComponent<HurtBox>() != null);
                hitGroups = new List<HurtBoxGroup>();
                foreach (Collider col in hitColliders)
                {
                    HurtBox hurtBox = col.GetComponentInChildren<HurtBox>();
                    if (hurtBox == null) { continue; }
                    if (hurtBox.healthComponent == healthComponent) { continue; }
                    if (hitGroups.Where(x => x == hurtBox.hurtBoxGroup).Count() > 0) { continue; }
                    if (hurtBox.teamIndex != teamComponent.teamIndex) //honestly this should be unnecessary but might as well do a double check
                    {
                        lastHitHurtBox = hurtBox;
                        hitGroups.Add(hurtBox.hurtBoxGroup);

                        new ServerDamageContainer(new DamageInfo
                        {
                            damage = damageStat * (secondAerialHitSecondDamage / secondAerialHitSecondNumHits),
                            attacker = gameObject,
                            // spread the proc coefficient evenly across the whole swing (but should keep double striking working)
                            procCoefficient = 1f / secondAerialHitSecondNumHits,
                            position = hurtBox.transform.position,
                            crit = RollCrit()
                        }, hurtBox.healthComponent.gameObject).Send(R2API.Networking.NetworkDestination.Server);

                        Vector3 hitFxPos = hurtBox.collider != null ? SafeClosestPoint(hurtBox.collider, transform.position) : hurtBox.transform.position;
                        NorleNex.PlayableSora.PlayFx(NorleNex.Assets.UltimaHitFx, hitFxPos, Quaternion.identity, 1);
                    }
                }

                if (lastHitHurtBox)
                {
                    AkSoundEngine.PostEvent(PlayableSora.Sounds.RANDOM_HIT_SOUND, lastHitHurtBox.gameObject);
                }

                // Example: hitDuration 1.0 gives (1.0 / 3) * 0.46 ≈ 0.153 s between second-phase
                // ticks.
                yield return new WaitForSeconds((hitDuration / secondAerialHitSecondNumHits) * secondAerialHitSecondPartTimePercent);
            }
        }

        /// <summary>
        /// Damage for the fourth combo step. It waits 25% of hitDuration, then runs 8 wide sphere
        /// ticks with no height filter. The ticks end at about 0.25 + 0.4875 = 73.75% of the swing.
        /// </summary>
        IEnumerator HandleThirdAttackDamage()
        {
            // The opening delay keeps damage off the first quarter of the finisher.
            yield return new WaitForSeconds(hitDuration * .25f);
            for (int i = 0; i < thirdHitNumHits; i++)
            {
                if (!IsSoraAliveAndValid()) { yield break; }
                Vector3 origin = transform.position;
                // A fixed 6-unit radius, larger than any other step, not read from a field.
                float sphereRadius = 6;

                LayerIndex layer = LayerIndex.entityPrecise;
                List<HurtBoxGroup> hitGroups;
                IEnumerable<Collider> hitColliders;
                HurtBox lastHitHurtBox = null;



                // With no vertical filter, anything inside the full sphere can be hit, including
                // targets well above or below.
                hitColliders = Physics.OverlapSphere(origin, sphereRadius, layer.mask)
                        .Where(x => x.GetComponent<HurtBox>() != null);
                hitGroups = new List<HurtBoxGroup>();
                foreach (Collider col in hitColliders)
                {
                    HurtBox hurtBox = col.GetComponentInChildren<HurtBox>();
                    if (hurtBox == null) { continue; }
                    if (hurtBox.healthComponent == healthComponent) { continue; }
                    if (hitGroups.Where(x => x == hurtBox.hurtBoxGroup).Count() > 0) { continue; }
                    if (hurtBox.teamIndex != teamComponent.teamIndex) //honestly this should be unnecessary but might as well do a double check
                    {
                        lastHitHurtBox = hurtBox;
                        hitGroups.Add(hurtBox.hurtBoxGroup);

                        new ServerDamageContainer(new DamageInfo
                        {
                            damage = damageStat * (thirdHitDamageTotal / thirdHitNumHits),
                            attacker = gameObject,
                            // spread the proc coefficient evenly across the whole swing (but should keep double striking working)
                            procCoefficient = 1f / thirdHitNumHits,
                            position = hurtBox.transform.position,
                            crit = RollCrit()
                        }, hurtBox.healthComponent.gameObject).Send(R2API.Networking.NetworkDestination.Server);

                        Vector3 hitFxPos = hurtBox.collider != null ? SafeClosestPoint(hurtBox.collider, transform.position) : hurtBox.transform.position;
                        NorleNex.PlayableSora.PlayFx(NorleNex.Assets.UltimaHitFx, hitFxPos, Quaternion.identity, 1);
                    }
                }

                if (lastHitHurtBox)
                {
                    AkSoundEngine.PostEvent(PlayableSora.Sounds.RANDOM_HIT_SOUND, lastHitHurtBox.gameObject);
                }

                // The ticks share 0.65 * 0.75 = 48.75% of hitDuration. For example, a 1.2 s
                // finisher spaces ticks 0.073 s apart.
                yield return new WaitForSeconds((hitDuration * .65f * .75f) / thirdHitNumHits);
            }
        }

        /// <summary>
        /// Two phases. First, 4 ticks centered one unit ahead of the body over 23% of hitDuration.
        /// Then a 10% pause. Then 6 ticks centered on the body with a wider radius over 48%.
        /// </summary>
        IEnumerator HandleThirdAerialAttackDamage()
        {

            for (int i = 0; i < thirdAerialHitFirstNumHits; i++)
            {
                // The first phase needs characterDirection to offset its center. The second phase
                // only checks the body.
                if (!IsSoraAliveAndValid() || characterDirection == null) { yield break; }
                // Offsetting by the facing places the small first-phase sphere in front of the
                // body during the dash.
                Vector3 origin = transform.position + characterDirection.forward;
                float sphereRadius = thirdAerialHitFirstRadius;

                LayerIndex layer = LayerIndex.entityPrecise;
                List<HurtBoxGroup> hitGroups;
                IEnumerable<Collider> hitColliders;
                HurtBox lastHitHurtBox = null;



                // The height filter still measures from the body's own y, not from the offset
                // center.
                hitColliders = Physics.OverlapSphere(origin, sphereRadius, layer.mask)
                        .Where(x => Mathf.Abs(SafeClosestPoint(x, transform.position).y - transform.position.y) <= thirdAerialHitFirstYDiff)
                        .ToArray()
                        .Where(x => x.GetComponent<HurtBox>() != null);
                hitGroups = new List<HurtBoxGroup>();
                foreach (Collider col in hitColliders)
                {
                    HurtBox hurtBox = col.GetComponentInChildren<HurtBox>();
                    if (hurtBox == null) { continue; }
                    if (hurtBox.healthComponent == healthComponent) { continue; }
                    if (hitGroups.Where(x => x == hurtBox.hurtBoxGroup).Count() > 0) { continue; }
                    if (hurtBox.teamIndex != teamComponent.teamIndex) //honestly this should be unnecessary but might as well do a double check
                    {
                        lastHitHurtBox = hurtBox;
                        hitGroups.Add(hurtBox.hurtBoxGroup);

                        new ServerDamageContainer(new DamageInfo
                        {
                            damage = damageStat * (thirdAerialHitFirstDamage / thirdAerialHitFirstNumHits),
                            attacker = gameObject,
                            // spread the proc coefficient evenly across the whole swing (but should keep double striking working)
                            procCoefficient = 1f / thirdAerialHitFirstNumHits,
                            position = hurtBox.transform.position,
                            crit = RollCrit()
                        }, hurtBox.healthComponent.gameObject).Send(R2API.Networking.NetworkDestination.Server);

                        Vector3 hitFxPos = hurtBox.collider != null ? SafeClosestPoint(hurtBox.collider, transform.position) : hurtBox.transform.position;
                        NorleNex.PlayableSora.PlayFx(NorleNex.Assets.UltimaHitFx, hitFxPos, Quaternion.identity, 1);
                    }

                }

                if (lastHitHurtBox)
                {
                    AkSoundEngine.PostEvent(PlayableSora.Sounds.RANDOM_HIT_SOUND, lastHitHurtBox.gameObject);
                }

                // Example: hitDuration 1.0 gives (1.0 / 4) * 0.23 = 0.0575 s between first-phase
                // ticks.
                yield return new WaitForSeconds((hitDuration / thirdAerialHitFirstNumHits) * thirdAerialHitFirstTimePercent);
            }

            // With hitDuration 1.0 the pause is 0.1 s.
            yield return new WaitForSeconds(hitDuration * thirdAerialHitPreSecondHitWaitTimePercent);

            for (int i = 0; i < thirdAerialHitSecondNumHits; i++)
            {
                if (!IsSoraAliveAndValid()) { yield break; }
                Vector3 origin = transform.position;
                float sphereRadius = thirdAerialHitSecondRadius;

                LayerIndex layer = LayerIndex.entityPrecise;
                List<HurtBoxGroup> hitGroups;
                IEnumerable<Collider> hitColliders;
                HurtBox lastHitHurtBox = null;



                hitColliders = Physics.OverlapSphere(origin, sphereRadius, layer.mask)
                        .Where(x => Mathf.Abs(SafeClosestPoint(x, transform.position).y - transform.position.y) <= thirdAerialHitSecondYDiff)
                        .ToArray()
                        .Where(x => x.GetComponent<HurtBox>() != null);
                hitGroups = new List<HurtBoxGroup>();
                foreach (Collider col in hitColliders)
                {
                    HurtBox hurtBox = col.GetComponentInChildren<HurtBox>();
                    if (hurtBox == null) { continue; }
                    if (hurtBox.healthComponent == healthComponent) { continue; }
                    if (hitGroups.Where(x => x == hurtBox.hurtBoxGroup).Count() > 0) { continue; }
                    if (hurtBox.teamIndex != teamComponent.teamIndex) //honestly this should be unnecessary but might as well do a double check
                    {
                        lastHitHurtBox = hurtBox;
                        hitGroups.Add(hurtBox.hurtBoxGroup);

                        new ServerDamageContainer(new DamageInfo
                        {
                            damage = damageStat * (thirdAerialHitSecondDamage / thirdAerialHitSecondNumHits),
                            attacker = gameObject,
                            // spread the proc coefficient evenly across the whole swing (but should keep double striking working)
                            procCoefficient = 1f / thirdAerialHitSecondNumHits,
                            position = hurtBox.transform.position,
                            crit = RollCrit()
                        }, hurtBox.healthComponent.gameObject).Send(R2API.Networking.NetworkDestination.Server);

                        Vector3 hitFxPos = hurtBox.collider != null ? SafeClosestPoint(hurtBox.collider, transform.position) : hurtBox.transform.position;
                        NorleNex.PlayableSora.PlayFx(NorleNex.Assets.UltimaHitFx, hitFxPos, Quaternion.identity, 1);
                    }
                }

                if (lastHitHurtBox)
                {
                    AkSoundEngine.PostEvent(PlayableSora.Sounds.RANDOM_HIT_SOUND, lastHitHurtBox.gameObject);
                }

                // Example: hitDuration 1.0 gives (1.0 / 6) * 0.48 = 0.08 s between second-phase
                // ticks.
                yield return new WaitForSeconds((hitDuration / thirdAerialHitSecondNumHits) * thirdAerialHitSecondTimePercent);
            }


        }

        /// <summary>
        /// Returns the swing length as clip length / animatorSpeedScale / speed. It also pushes
        /// speed into the animator's speedScale float locally and to other clients, so the
        /// animation plays at the same rate the timers assume.
        /// </summary>
        float GetAnimationTime(string clipName, float customSpeedScale = 1)
        {
            // Any value other than 1 overwrites the instance field for the rest of this state.
            // Passing 1 keeps whatever the field already holds.
            if (customSpeedScale != 1)
            {
                animatorSpeedScale = customSpeedScale;
            }

            float speed;

            //currently required client-sided (hitbox/cancellation) stuff - i want to slow down the animation depending on attackspeed
            speed = (base.characterBody.attackSpeed - 1) * .75f + 1;//add small awkward atk speed non-stacking scaling bonus poststat
            // Example: attackSpeed 4 gives 3.25, which is capped to 3.
            speed = Mathf.Min(speed, maxAttackSpeed);

            if (this.characterDirection == null || this.characterDirection.modelAnimator == null)
            {
                // Without an animator the result is .5 / speed, and animatorSpeedScale is not
                // applied. Attack speed 2 gives about 0.286 s.
                return .5f / speed;
            }
            this.characterDirection.modelAnimator.SetFloat("speedScale", speed);
            netFloatContainer.animFloat = speed;
            netFloatContainer.animName = "speedScale";
            netFloatContainer.SendToOtherClients();

            RuntimeAnimatorController animatorController = this.characterDirection.modelAnimator.runtimeAnimatorController;

            // The clip is matched by name, ignoring case. If the controller or clip is missing, a
            // 1 s length is used instead.
            AnimationClip clip = animatorController != null ? animatorController.animationClips.FirstOrDefault(x => x != null && x.name.ToLower().Equals(clipName.ToLower())) : null;

            // Example: a 1.0 s clip, scale 2 and speed 1.75 give 1.0 / 2 / 1.75 ≈ 0.286 s.
            return ((clip != null ? clip.length : 1f) / (animatorSpeedScale)) / speed;
        }

        /// <summary>
        /// Only calls the base. The damage coroutine started on soraComponent is not stopped, so
        /// its remaining ticks keep running into whatever state follows.
        /// </summary>
        public override void OnExit()
        {
            base.OnExit();
        }

        /// <summary>
        /// On authority, each tick runs four stages in this order: movement control, input
        /// buffering after 65%, chaining at chainTime and ending at hitDuration. The chaining and
        /// ending stages return or set the next state, so the first one that fires wins.
        /// </summary>
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (isAuthority)
            {
                // Grounded steps keep the body on the ground plane. The aerial branch instead
                // overrides velocity to dash.
                if (isGroundedAttack)
                {
                    //trying to just set velocity to 0 0 0 broke this...??? so like this instead-
                    if (comboState == ComboState.fourth)
                    {
                        // The finisher holds its original facing and fully stops the body for the
                        // whole swing.
                        characterDirection.forward = attackAimVector;
                        base.characterMotor.velocity = Vector3.zero;
                    }
                    else
                    {
                        // Other grounded steps zero only vertical speed, so horizontal momentum is
                        // kept.
                        base.characterMotor.velocity.y = 0;
                    }
                }
                else
                {
                    if (comboState != ComboState.fourth) {
                        // Steering and velocity overrides run only for the first 85% of
                        // hitDuration. After that the motor's own physics take over until the
                        // state ends.
                        if (base.fixedAge <= hitDuration * .85f)
                        {

                            // Facing follows the dash direction during steering, even when that
                            // direction came from move input.
                            characterDirection.forward = aerialAimVector;
                            // The distance to the lock-on point divided by 5, clamped to 0..1 by
                            // Lerp, slows the dash as the body closes in. For example, 2.5 units
                            // away gives 0.5, so 12 * 0.5 = 6 speed. Five or more units gives full
                            // speed.
                            float multiplier = Mathf.Lerp(0, 1, Vector3.Distance(aerialAimLockOnPos, transform.position) / 5);
                            if (comboState == ComboState.second)
                            {
                                // The second aerial step dashes until 68% of hitDuration.
                                if (base.fixedAge <= hitDuration * secondAerialHitDashTimePercent)
                                {
                                    // A zero lock-on point means no target, so the full dash speed
                                    // is used without distance easing.
                                    if (aerialAimLockOnPos != Vector3.zero)
                                    {
                                        base.characterMotor.velocity = aerialAimVector * firstAerialDashSpeed * multiplier;
                                    }
                                    else
                                    {
                                        base.characterMotor.velocity = aerialAimVector * firstAerialDashSpeed;
                                    }
                                }
                                else
                                {
                                    //slow down at the end
                                    base.characterMotor.velocity = aerialAimVector * .1f;
                                }
                            }
                            else if (comboState == ComboState.third)
                            {
                                // The third aerial step stops dashing sooner, at 48%, leaving its
                                // second damage phase to land mostly while nearly stationary.
                                if (base.fixedAge <= hitDuration * thirdAerialHitDashTimePercent)
                                {
                                    if (aerialAimLockOnPos != Vector3.zero)
                                    {
                                        base.characterMotor.velocity = aerialAimVector * firstAerialDashSpeed * multiplier;
                                    }
                                    else
                                    {
                                        base.characterMotor.velocity = aerialAimVector * firstAerialDashSpeed;
                                    }
                                }
                                else
                                {
                                    //slow down at the end
                                    base.characterMotor.velocity = aerialAimVector * .1f;
                                }
                            }
                            else
                            {
                                // The first aerial step has no separate dash cutoff and dashes for
                                // the full 85%.
                                if (aerialAimLockOnPos != Vector3.zero)
                                {
                                    base.characterMotor.velocity = aerialAimVector * firstAerialDashSpeed * multiplier;
                                }
                                else
                                {
                                    base.characterMotor.velocity = aerialAimVector * firstAerialDashSpeed;
                                }
                            }

                        }
                    }
                }
                // The buffer window opens at 65% of hitDuration. The checks run in order and each
                // can overwrite the last. If several buttons are held on the same tick, ultimate
                // beats utility, utility beats secondary, and secondary beats primary. A value set
                // here persists until a later tick overwrites it.
                if (base.fixedAge > hitDuration * .65f)
                {
                    // A null component counts as valid. Otherwise non-primary skills are blocked
                    // while mana recharges.
                    bool skillsValid = soraComponent == null || !soraComponent.isManaRecharging;

                    // Primary is buffered regardless of mana or stock.
                    if (inputBank.skill1.down)
                    {
                        nextState = BufferState.primary;
                    }
                    if (skillsValid && inputBank.skill2.down && skillLocator.secondary.stock > 0)
                    {
                        nextState = BufferState.secondary;
                    }
                    // Utility only buffers when the equipped utility's skill name is Firaga, since
                    // the chain can only start the Firaga state.
                    if (skillsValid && inputBank.skill3.down && skillLocator.utility != null && skillLocator.utility.stock > 0 && skillLocator.utility.skillDef != null && skillLocator.utility.skillDef.skillName == "Firaga")
                    {
                        nextState = BufferState.utility;
                    }
                    if (skillsValid && inputBank.skill4.down && skillLocator.special.stock > 0)
                    {
                        // The special is not buffered when its skill name is Curaga.
                        if (skillLocator.special.skillDef?.skillName != "Curaga") {
                            nextState = BufferState.ultimate;
                        }
                    }

                }

            }
            //we do it this way because it allows for more fluidity in that we don't have to wait for the animation to finish
            //to do stuff (this allows jump cancels, unlike waiting for the animation to end)
            if (base.isAuthority)
            {
                // The finisher chains at 92% of hitDuration and the other steps at 85%. Both come
                // before the 100% lockout, so a valid buffer always wins over Lockout.
                float chainTime;
                if (comboState == ComboState.fourth)
                {
                    chainTime = hitDuration * .92f;
                }
                else
                {
                    chainTime = hitDuration * .85f;
                }
                if (base.fixedAge >= chainTime)
                {
                    // Re-evaluated at chain time because mana or stock may have changed since the
                    // input was buffered.
                    bool skillsValid = soraComponent == null || !soraComponent.isManaRecharging;

                    // If the buffered skill fails its checks now, control falls through the
                    // else-if chain, and a held or buffered primary can still continue the combo.
                    if (nextState == BufferState.secondary && skillsValid && skillLocator.secondary.stock > 0)
                    {
                        // The secondary's skill name selects between the Blizzaga state and the
                        // generic Secondary state.
                        if (skillLocator.secondary.skillDef?.skillName == "Blizzaga") {
                            outer.SetNextState(new Blizzaga());
                        }
                        else
                        outer.SetNextState(new Secondary());
                        return;
                    }
                    else if (nextState == BufferState.utility && skillsValid && skillLocator.utility != null && skillLocator.utility.stock > 0 && skillLocator.utility.skillDef != null && skillLocator.utility.skillDef.skillName == "Firaga")
                    {
                        outer.SetNextState(new Firaga());
                        return;
                    }
                    else if (nextState == BufferState.ultimate && skillsValid && skillLocator.special.stock > 0 && skillLocator.special.skillDef?.skillName != "Curaga")
                    {
                        outer.SetNextState(new Special());
                        return;
                    }
                    else if (nextState == BufferState.primary || inputBank.skill1.down)
                    {
                        Primary newPrimary = new Primary();
                        //increment the state
                        newPrimary.comboState = comboState == ComboState.fourth ? 0 : comboState + 1;
                        outer.SetNextState(newPrimary);
                        return;
                    }
                }

            }
            if (base.isAuthority)
            {
                // Reached only if nothing chained. The lockout argument is .25 after the finisher
                // and .3 after other steps.
                if (base.fixedAge >= hitDuration)
                {
                    if (comboState == ComboState.fourth)
                    {
                        outer.SetNextState(new Lockout(.25f));
                    }
                    else
                    {
                        outer.SetNextState(new Lockout(.3f));
                    }
                }
            }
        }

        /// <summary>
        /// Relies on declaration order, because the chaining code adds 1 to step forward and 0 maps
        /// to first.
        /// </summary>
        private enum ComboState
        {
            first,
            second,
            third,
            fourth
        }

        /// <summary>
        /// none is not the zero value, so the field initializer is what makes a fresh state start
        /// unbuffered.
        /// </summary>
        private enum BufferState
        {
            primary,
            secondary,
            utility,
            ultimate,
            none
        }

        /// <summary>
        /// The finisher asks for a higher minimum interrupt priority than the other steps. This
        /// narrows which incoming states may cut it off.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority()
        {
            if (comboState == ComboState.fourth)
            {
                return InterruptPriority.Vehicle; //lock them into music when last hit
            }
            return InterruptPriority.Pain;
        }
    }
}
