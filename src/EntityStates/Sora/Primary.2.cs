/*
 * Runs one step of a four-step melee combo as a character state. On entry it picks a ground or air
 * variant from the combo step and whether the body is grounded, sizes the step from an animation
 * clip's length and attack speed, fires the animator trigger locally and through a network
 * request, and starts a damage coroutine on the SoraComponent. FixedUpdate then steers the body
 * for that variant and records a skill press late in the step. At set fractions of the step it
 * moves on to the next Primary, the Secondary or Special state, or a short Lockout. Each coroutine
 * repeats overlap queries at intervals derived from hitDuration and sends per-tick damage
 * requests, so hitDuration must be set before any coroutine starts. Apart from the base calls, all
 * of this runs only where isAuthority is true.
 */
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using NorleNex;

namespace EntityStates.Sora
{
    /// <summary>
    /// A new instance is built for each combo step. The step it plays comes from comboState, which
    /// the previous instance sets before handing the new one to the state machine.
    /// </summary>
    public class Primary : BaseState
    {
        /// <summary>
        /// Skill press recorded late in the step. It stays none unless FixedUpdate sees a press
        /// after 65% of hitDuration, and it is acted on once 85% has passed.
        /// </summary>
        BufferState nextState = BufferState.none;

        /// <summary>
        /// On the ground the third value replays the first ground clip and damage, and the fourth
        /// is the finisher, so the ground clips run 1, 2, 1, 3. In the air the third value plays
        /// the third aerial clip.
        /// </summary>
        private enum ComboState
        {
            first, second, third, fourth
        }
        /// <summary>
        /// Starts at first, so a Primary entered from any other state opens the combo. A buffered
        /// primary press creates the next instance with comboState + 1 before it enters.
        /// </summary>
        private ComboState comboState = ComboState.first;

        private enum BufferState
        {
            primary, secondary, utility, ultimate, none
        }

        /// <summary>
        /// Length of this step in seconds. The 0.5 only holds until OnEnter replaces it with
        /// GetAnimationTime's result. Every threshold in FixedUpdate and every coroutine wait is a
        /// fraction of this value.
        /// </summary>
        float hitDuration = 0.5f;

        /// <summary>
        /// Aim direction captured once on entry. The finisher re-applies it every tick so the body
        /// keeps facing where the attack began.
        /// </summary>
        Vector3 attackAimVector = Vector3.zero;
        /// <summary>
        /// Divisor applied to the clip length in GetAnimationTime. It stays 2 unless a step passes
        /// a different custom scale, as the third aerial step does with 1.5.
        /// </summary>
        float animatorSpeedScale = 2f;

        /// <summary>
        /// Dash direction for aerial steps, written by CalculateAerialVector.
        /// </summary>
        Vector3 aerialAimVector = Vector3.zero;
        /// <summary>
        /// Point the aerial dash aims at. Vector3.zero means no target was found, and FixedUpdate
        /// then dashes at full speed instead of slowing down near a target.
        /// </summary>
        Vector3 aerialAimLockOnPos = Vector3.zero;

        /// <summary>
        /// Chosen on entry from characterMotor.isGrounded and always true for the finisher. It is
        /// fixed for the whole step, so landing or leaving the ground mid-step does not change
        /// which movement branch FixedUpdate takes.
        /// </summary>
        bool isGroundedAttack = false;

        /// <summary>
        /// MonoBehaviour that hosts the damage coroutines, found among this object's children on
        /// entry. Because they run on it rather than on this state, they keep going until their
        /// loops finish even after the state is left, as long as that component stays active.
        /// </summary>
        SoraComponent soraComponent;

        /// <summary>
        /// Payload objects reused for animator trigger and float requests. Their characterDirection
        /// is set on entry, and GetAnimationTime writes into netFloatContainer, so both must exist
        /// before it is called.
        /// </summary>
        ClientAnimatorTriggerContainer netTriggerContainer;
        ClientAnimatorFloatContainer netFloatContainer;
        
        NetworkIdentity thisInstance;

        NetworkUser thisUser;

        //--Max Speed--//
        private float maxAttackSpeed = 3f;

        //--First Hit--//
        private float firstHitDamageTotal = 4.5f;
        /// <summary>
        /// Each damage total is spread evenly across the hits. For example, 4.5 over 8 hits gives
        /// 0.5625 × damageStat and a 0.125 proc coefficient per tick, so an enemy that stays in
        /// range for every tick takes 4.5 × damageStat. The radius and height limit here are also
        /// used by the first phase of the second ground attack.
        /// </summary>
        private int firstHitNumHits = 8;
        private float firstHitRadius = 3.5f;
        private float firstHitMaxYDifference = 1.5f;

        //--First Aerial Hit--//
        private float firstAerialHitDamageTotal = 4.5f;
        /// <summary>
        /// For the aerial opener, 4.5 over 6 hits gives 0.75 × damageStat per tick.
        /// firstAerialDashSpeed, below, is the dash speed for all three aerial steps, not just the
        /// first.
        /// </summary>
        private int firstAerialHitNumHits = 6;
        private float firstAerialHitRadius = 3.5f;
        private float firstAerialHitMaxYDifference = 2f;

        //--First Aerial Dash Time--//
        private float firstAerialDashSpeed = 12f;

        //--Second Hit--//
        private float secondHitFirstDamage = 5f;
        /// <summary>
        /// The second ground attack has two phases: 5 over 5 gives 1 × damageStat per sphere tick,
        /// then 5.5 over 6 gives about 0.917 × damageStat per box tick.
        /// </summary>
        private float secondHitSecondDamage = 5.5f;
        private int secondHitFirstNumHits = 5;
        private int secondHitSecondNumHits = 6;

        //--Second Aerial Hit--//
        private float secondAerialHitFirstDamage = 5f;
        /// <summary>
        /// Each TimePercent is the share of hitDuration a phase's ticks span, because each wait is
        /// hitDuration / count × percent. Here 5 ticks span 0.37 and 3 ticks span 0.46, and the
        /// dash in FixedUpdate lasts until 0.68 of the step.
        /// </summary>
        private int secondAerialHitNumHits = 5;
        private float secondAerialHitRadius = 3.5f;
        private float secondAerialHitYDifference = 2f;
        private float secondAerialHitFirstPartTimePercent = 0.37f;
        private float secondAerialHitSecondDamage = 5.5f;
        private int secondAerialHitSecondNumHits = 3;
        private float secondAerialHitSecondRadius = 3.5f;
        private int secondAerialHitSecondYDiff = 2;
        private float secondAerialHitSecondPartTimePercent = 0.46f;
        private float secondAerialHitDashTimePercent = 0.68f;

        //--Third Hit--//
        private float thirdHitDamageTotal = 12f;
        /// <summary>
        /// Declared as a float, so the damage, proc and wait divisions that use it are float
        /// divisions. 12 over 8 gives 1.5 × damageStat per tick.
        /// </summary>
        private float thirdHitNumHits = 8;

        //--Third Aerial Hit--//
        private float thirdAerialHitDashTimePercent = 0.48f;

        /// <summary>
        /// Timeline as fractions of hitDuration: the first phase's 4 ticks span 0.23, a 0.10 pause
        /// follows, and the second phase's 6 ticks span 0.48, so damage ends at 0.81. The dash in
        /// FixedUpdate stops at 0.48.
        /// </summary>
        private float thirdAerialHitFirstTimePercent = 0.23f;

        /// <summary>
        /// The first phase's sphere is centred ahead of the body by characterDirection.forward. Its
        /// height check is still measured from the body's own position.
        /// </summary>
        public float thirdAerialHitFirstRadius = 2.5f;
        public float thirdAerialHitFirstYDiff = 3f;
        private float thirdAerialHitFirstDamage = 4.2f;
        private int thirdAerialHitFirstNumHits = 4;

        private float thirdAerialHitPreSecondHitWaitTimePercent = 0.10f;

        private float thirdAerialHitSecondTimePercent = 0.48f;

        /// <summary>
        /// The second phase's sphere is centred on the body and is larger and taller than the
        /// first.
        /// </summary>
        public float thirdAerialHitSecondRadius = 3.75f;
        public float thirdAerialHitSecondYDiff = 4f;
        private float thirdAerialHitSecondDamage = 6f;
        private int thirdAerialHitSecondNumHits = 6;



        /// <summary>
        /// Sets hitDuration through GetAnimationTime before it starts any coroutine or aim mode
        /// that reads it. It then fires the matching animator trigger locally and through
        /// NetServerRequestAnimTrigger and posts an attack sound.
        /// </summary>
        public override void OnEnter()
        {
            base.OnEnter();
            // Instances without authority get only base.OnEnter. Their fields keep defaults such
            // as the 0.5 hitDuration, and they start no coroutines.
            if (base.isAuthority)
            {
                attackAimVector = GetAimRay().direction;
                // Turns the body toward the aim at once, so the first damage tick, which runs when
                // the coroutine starts, already faces the right way.
                characterDirection.forward = attackAimVector;

                // The coroutines below are started on this component. If it is missing,
                // StartCoroutine fails on a null reference.
                soraComponent = gameObject.GetComponentInChildren<SoraComponent>();

                //Setup Net stuff
                netTriggerContainer = new ClientAnimatorTriggerContainer();
                netTriggerContainer.characterDirection = characterDirection.gameObject;
                netFloatContainer = new ClientAnimatorFloatContainer();
                netFloatContainer.characterDirection = characterDirection.gameObject;

                thisInstance = GetComponent<NetworkIdentity>();
                // Finds the NetworkUser whose netId equals this body's NetworkIdentity netId.
                // FirstOrDefault leaves thisUser null when none matches, and that value is passed
                // to every animation request.
                thisUser = NetworkUser.readOnlyInstancesList.Where(x => x.netId == thisInstance.netId).FirstOrDefault();

                // Picks the clip, the damage coroutine and the movement mode. isGroundedAttack
                // records the choice for FixedUpdate.
                switch (comboState)
                {
                    case ComboState.first:
                        if (characterMotor.isGrounded)
                        {
                            // Gets the step length first, because HandleFirstAttackDamage and
                            // StartAimMode both read hitDuration.
                            hitDuration = GetAnimationTime("ultf_ground_combo_1", 1f);
                            soraComponent.StartCoroutine(HandleFirstAttackDamage());

                            // Keeps the body in aim mode for the whole step, so grounded steps
                            // face the aim direction.
                            StartAimMode(hitDuration, true);
                            characterDirection.modelAnimator.SetTrigger("isGround1");
                            
                            //Handle Net Animations
                            netTriggerContainer.animName = "isGround1";
                            PlayableSora.NetServerRequestAnimTrigger.Invoke(netTriggerContainer, thisUser);

                            AkSoundEngine.PostEvent(PlayableSora.Sounds.LIGHT_ATTACK_RANDOM, base.gameObject);

                            isGroundedAttack = true;
                        }
                        else
                        {
                            // Aerial branches skip StartAimMode. FixedUpdate turns the body toward
                            // aerialAimVector for most of the step instead.
                            hitDuration = GetAnimationTime("ultf_aerial_combo_1", 1f);
                            soraComponent.StartCoroutine(HandleFirstAerialDamage());

                            characterDirection.modelAnimator.SetTrigger("isAerial1");
                            
                            //Handle Net Animations
                            netTriggerContainer.animName = "isAerial1";
                            PlayableSora.NetServerRequestAnimTrigger.Invoke(netTriggerContainer, thisUser);

                            // Sets the dash direction and lock-on point that FixedUpdate steers by
                            // from the next tick on.
                            CalculateAerialVector();

                            AkSoundEngine.PostEvent(PlayableSora.Sounds.LIGHT_ATTACK_RANDOM, base.gameObject);

                            isGroundedAttack = false;
                        }
                        break;
                    case ComboState.second:
                        if (characterMotor.isGrounded)
                        {
                            hitDuration = GetAnimationTime("ultf_ground_combo_2", 1f);
                            StartAimMode(hitDuration, true);
                            characterDirection.modelAnimator.SetTrigger("isGround2");

                            //Handle Net
                            netTriggerContainer.animName = "isGround2";
                            PlayableSora.NetServerRequestAnimTrigger.Invoke(netTriggerContainer, thisUser);

                            soraComponent.StartCoroutine(HandleSecondAttackDamage());
                            AkSoundEngine.PostEvent(PlayableSora.Sounds.LIGHT_ATTACK_RANDOM, base.gameObject);
                            
                            isGroundedAttack = true;
                        }
                        else
                        {
                            hitDuration = GetAnimationTime("ultf_aerial_combo_2", 1f);
                            soraComponent.StartCoroutine(HandleSecondAerialDamage());
                            characterDirection.modelAnimator.SetTrigger("isAerial2");

                            //Handle Net
                            netTriggerContainer.animName = "isAerial2";
                            PlayableSora.NetServerRequestAnimTrigger.Invoke(netTriggerContainer, thisUser);

                            CalculateAerialVector();
                            AkSoundEngine.PostEvent(PlayableSora.Sounds.LIGHT_ATTACK_RANDOM, base.gameObject);

                            isGroundedAttack = false;
                        }
                        break;
                    case ComboState.third:
                        if (characterMotor.isGrounded)
                        {
                            // The third ground step uses the first ground clip, trigger and damage
                            // routine, so it plays exactly like the opener.
                            hitDuration = GetAnimationTime("ultf_ground_combo_1", 1f);
                            soraComponent.StartCoroutine(HandleFirstAttackDamage());

                            StartAimMode(hitDuration, true);
                            characterDirection.modelAnimator.SetTrigger("isGround1");

                            //Handle Net
                            netTriggerContainer.animName = "isGround1";
                            PlayableSora.NetServerRequestAnimTrigger.Invoke(netTriggerContainer, thisUser);

                            AkSoundEngine.PostEvent(PlayableSora.Sounds.LIGHT_ATTACK_RANDOM, base.gameObject);

                            isGroundedAttack = true;
                        }
                        else
                        {
                            // A custom scale of 1.5 replaces the default divisor of 2, so this
                            // clip plays longer: a 1.5 s clip at base attack speed gives 1 s
                            // instead of 0.75 s.
                            hitDuration = GetAnimationTime("ultf_aerial_combo_3", 1.5f);
                            soraComponent.StartCoroutine(HandleThirdAerialAttackDamage());

                            characterDirection.modelAnimator.SetTrigger("isAerial3");

                            //Handle Net
                            netTriggerContainer.animName = "isAerial3";
                            PlayableSora.NetServerRequestAnimTrigger.Invoke(netTriggerContainer, thisUser);

                            CalculateAerialVector();

                            // The aerial finisher and the ground finisher use the heavy sound;
                            // every other step uses the light one.
                            AkSoundEngine.PostEvent(PlayableSora.Sounds.HEAVY_ATTACK_RANDOM, base.gameObject);

                            isGroundedAttack = false;
                        }
                        break;
                    case ComboState.fourth:
                        // The finisher ignores isGrounded: it always plays the third ground clip
                        // and keeps the body still in FixedUpdate.
                        hitDuration = GetAnimationTime("ultf_ground_combo_3", 1f);
                        characterDirection.modelAnimator.SetTrigger("isGround3");

                        //Handle Net
                        netTriggerContainer.animName = "isGround3";
                        PlayableSora.NetServerRequestAnimTrigger.Invoke(netTriggerContainer, thisUser);

                        soraComponent.StartCoroutine(HandleThirdAttackDamage());

                        // Grants ArmorBoost for 0.9 × hitDuration and ArmorReductionDebuff for 1.1
                        // × hitDuration, so the reduction outlasts the boost by 0.2 × hitDuration.
                        ServerBuffContainer buffContainer = new ServerBuffContainer(BuffIndex.ArmorBoost, hitDuration * 0.9f, characterBody);
                        PlayableSora.NetRequestGiveBuff.Invoke(buffContainer, null);
                        buffContainer = new ServerBuffContainer(BuffIndex.ArmorReductionDebuff, hitDuration * 1.1f, characterBody);
                        PlayableSora.NetRequestGiveBuff.Invoke(buffContainer, null);

                        AkSoundEngine.PostEvent(PlayableSora.Sounds.HEAVY_ATTACK_RANDOM, base.gameObject);
                        isGroundedAttack = true;
                        break;
                }
            }
        }

        /// <summary>
        /// Chooses the aerial dash direction in three tiers: what the aim ray hits, then the
        /// nearest living monster-team body within range, then the flattened move input.
        /// </summary>
        private void CalculateAerialVector()
        {
            // Same 10-unit limit for the ray and for the nearest-target search.
            float aimRange = 10f;

            // Casts from the body's position along the aim direction, against the same
            // entityPrecise layer the damage queries use.
            if (Physics.Raycast(base.transform.position, base.inputBank.aimDirection, out RaycastHit hitInfo, aimRange, LayerIndex.entityPrecise.mask))
            {
                // Aims 1 unit above the hit point. The same offset is applied to a target found by
                // the search.
                Vector3 pos = hitInfo.point + Vector3.up * 1f;

                aerialAimVector = (pos - base.transform.position).normalized;
                aerialAimLockOnPos = pos;
            }
            else
            {
                //If aerial aim vector not kind of accurate at first it just won't find any targets whatsoever.
                ReadOnlyCollection<TeamComponent> teamMembers = TeamComponent.GetTeamMembers(TeamIndex.Monster);
                // Vector3.zero stands for no target, so a candidate sitting exactly at the world
                // origin would be treated as none.
                Vector3 bestTargetPos = Vector3.zero;
                if (teamMembers != null)
                {
                    foreach (TeamComponent target in teamMembers)
                    {
                        // Looks for the CharacterBody under the target's root. Members without a
                        // body, without a health component, or that are dead are skipped.
                        CharacterBody targetBody = target.transform.root.GetComponentInChildren<CharacterBody>();
                        if (targetBody == null) continue;
                        if (targetBody.healthComponent == null) continue;
                        if (!targetBody.healthComponent.alive) continue;

                        if (Vector3.Distance(target.transform.position, base.transform.position) <= aimRange)
                        {
                            // The first candidate in range is kept, and any later one that is
                            // strictly closer replaces it.
                            if (bestTargetPos == Vector3.zero) bestTargetPos = target.transform.position;
                            else if ((Vector3.Distance(target.transform.position, base.transform.position) < Vector3.Distance(bestTargetPos, base.transform.position)))
                                bestTargetPos = target.transform.position;
                        }
                    }
                }
                if (bestTargetPos != Vector3.zero)
                {
                    Vector3 pos = bestTargetPos + Vector3.up * 1f;

                    aerialAimVector = (pos - base.transform.position).normalized;
                    aerialAimLockOnPos = pos;
                }
                else
                {
                    // Without a target, the dash follows movement input with no vertical part, and
                    // aerialAimLockOnPos stays zero, which FixedUpdate reads as full dash speed.
                    aerialAimVector = base.inputBank.moveVector;
                    aerialAimVector.y = 0f;
                }
            }
        }

        /// <summary>
        /// Damage pattern shared by every coroutine here. Each tick collects colliders near the
        /// body, keeps those carrying a HurtBox, skips self, teammates and already-hit groups,
        /// sends one damage request per remaining target, and then waits for a share of
        /// hitDuration.
        /// </summary>
        IEnumerator HandleFirstAttackDamage()
        {
            // The first tick runs as soon as StartCoroutine is called. Only the waits between
            // ticks are delayed.
            for (var i = 0; i < firstHitNumHits; i++)
            {
                // Sphere of radius firstHitRadius around the body's position on the entityPrecise
                // layer.
                Collider[] array = Physics.OverlapSphere(base.transform.position, firstHitRadius, LayerIndex.entityPrecise.mask);
                // Drops colliders whose point closest to the body is more than
                // firstHitMaxYDifference above or below it. This keeps the sphere from reaching
                // targets well above or below.
                array = array.Where(x => Mathf.Abs(x.ClosestPoint(base.transform.position).y - base.transform.position.y) <= firstHitMaxYDifference).ToArray();
                IEnumerable<Collider> hurtboxes = array.Where(x => x.GetComponent<HurtBox>() != null);
                // Rebuilt every tick, so each enemy can be hit once per tick. Because it is keyed
                // by HurtBoxGroup, an enemy with several hurtboxes still takes only one hit per
                // tick.
                List<HurtBoxGroup> allReadyDamaged = new List<HurtBoxGroup>();
                HurtBox hitSoundObj = null;
                foreach (Collider hurtbox in hurtboxes)
                {
                    var hurtBox = hurtbox.GetComponentInChildren<HurtBox>();
                    if (hurtBox == null) continue;
                    // Skips the body's own health component, then groups already hit this tick,
                    // then anything on the attacker's team.
                    if (hurtBox.healthComponent == healthComponent) continue;
                    if (allReadyDamaged.Where(x => x == hurtBox.hurtBoxGroup).Count() > 0) continue;
                    if (hurtBox.teamIndex == base.teamComponent.teamIndex) continue;

                    // Only the last target hit in a tick gets the hit sound, which plays once
                    // after the loop.
                    hitSoundObj = hurtBox;

                    allReadyDamaged.Add(hurtBox.hurtBoxGroup);
                    DamageInfo damageInfo = new DamageInfo();
                    // Per-tick share of the total. Damage and proc coefficient both shrink as the
                    // hit count grows, so the combined damage stays at firstHitDamageTotal ×
                    // damageStat.
                    damageInfo.damage = damageStat * firstHitDamageTotal / firstHitNumHits;
                    damageInfo.attacker = base.gameObject;
                    damageInfo.procCoefficient = 1f / firstHitNumHits;
                    damageInfo.position = hurtBox.transform.position;
                    // Crit is rolled separately for each target on each tick.
                    damageInfo.crit = base.RollCrit();

                    ServerDamageContainer container = new ServerDamageContainer(damageInfo, hurtBox.healthComponent.gameObject);
                    // The damage goes out as a request carrying the DamageInfo and the target's
                    // health object. This coroutine applies no damage itself.
                    PlayableSora.NetRequestDoDamage.Invoke(container, null);

                    Vector3 hitPos = hurtBox.collider.ClosestPoint(base.transform.position);
                    // The effect plays at the point on the hurtbox closest to the attacker.
                    PlayableSora.PlayFx(Assets.UltimaHitFx, hitPos, Quaternion.identity, 1f);
                }
                if (hitSoundObj) AkSoundEngine.PostEvent(PlayableSora.Sounds.RANDOM_HIT_SOUND, hitSoundObj.gameObject);
                 // Eight equal waits spread the ticks over the whole step. For example, a 0.5 s
                 // step waits 0.0625 s between ticks.
                 yield return new WaitForSeconds(hitDuration / firstHitNumHits);
                hitSoundObj = null;
            }
        }

        /// <summary>
        /// Same pattern as the ground opener, with a taller height limit (2 instead of 1.5) and 6
        /// ticks spread over the whole step.
        /// </summary>
        IEnumerator HandleFirstAerialDamage()
        {
            for (var i = 0; i < firstAerialHitNumHits; i++)
            {
                Collider[] array = Physics.OverlapSphere(base.transform.position, firstAerialHitRadius, LayerIndex.entityPrecise.mask);
                array = array.Where(x => Mathf.Abs(x.ClosestPoint(base.transform.position).y - base.transform.position.y) <= firstAerialHitMaxYDifference).ToArray();
                IEnumerable<Collider> hurtboxes = array.Where(x => x.GetComponent<HurtBox>() != null);
                List<HurtBoxGroup> allReadyDamaged = new List<HurtBoxGroup>();
                HurtBox hitSoundObj = null;
                foreach (Collider hurtbox in hurtboxes)
                {
                    var hurtBox = hurtbox.GetComponentInChildren<HurtBox>();
                    if (hurtBox == null) continue;
                    if (hurtBox.healthComponent == healthComponent) continue;
                    if (allReadyDamaged.Where(x => x == hurtBox.hurtBoxGroup).Count() > 0) continue;
                    if (hurtBox.teamIndex == base.teamComponent.teamIndex) continue;

                    hitSoundObj = hurtBox;

                    allReadyDamaged.Add(hurtBox.hurtBoxGroup);
                    DamageInfo damageInfo = new DamageInfo();
                    damageInfo.damage = damageStat * firstAerialHitDamageTotal / firstAerialHitNumHits;
                    damageInfo.attacker = base.gameObject;
                    damageInfo.procCoefficient = 1f / firstAerialHitNumHits;
                    damageInfo.position = hurtBox.transform.position;
                    damageInfo.crit = base.RollCrit();

                    ServerDamageContainer container = new ServerDamageContainer(damageInfo, hurtBox.healthComponent.gameObject);
                    PlayableSora.NetRequestDoDamage.Invoke(container, null);

                    Vector3 hitPos = hurtBox.collider.ClosestPoint(base.transform.position);
                    PlayableSora.PlayFx(Assets.UltimaHitFx, hitPos, Quaternion.identity, 1f);
                }
                if (hitSoundObj) AkSoundEngine.PostEvent(PlayableSora.Sounds.RANDOM_HIT_SOUND, hitSoundObj.gameObject);
                yield return new WaitForSeconds(hitDuration / firstAerialHitNumHits);
                hitSoundObj = null;
            }
        }

        /// <summary>
        /// Two phases. Sphere ticks span half the step, a pause of 0.1 of the step follows, and box
        /// ticks then span 0.3 of it, so damage ends at 0.9 of hitDuration.
        /// </summary>
        IEnumerator HandleSecondAttackDamage()
        {
            for (var i = 0; i < secondHitFirstNumHits; i++)
            {
                // Reuses the first ground attack's radius and height limit.
                Collider[] array = Physics.OverlapSphere(base.transform.position, firstHitRadius, LayerIndex.entityPrecise.mask);
                array = array.Where(x => Mathf.Abs(x.ClosestPoint(base.transform.position).y - base.transform.position.y) <= firstHitMaxYDifference).ToArray();
                IEnumerable<Collider> hurtboxes = array.Where(x => x.GetComponent<HurtBox>() != null);
                List<HurtBoxGroup> allReadyDamaged = new List<HurtBoxGroup>();
                HurtBox hitSoundObj = null;
                foreach (Collider hurtbox in hurtboxes)
                {
                    var hurtBox = hurtbox.GetComponentInChildren<HurtBox>();
                    if (hurtBox == null) continue;
                    if (hurtBox.healthComponent == healthComponent) continue;
                    if (allReadyDamaged.Where(x => x == hurtBox.hurtBoxGroup).Count() > 0) continue;
                    if (hurtBox.teamIndex == base.teamComponent.teamIndex) continue;

                    allReadyDamaged.Add(hurtBox.hurtBoxGroup);

                    hitSoundObj = hurtBox;

                    DamageInfo damageInfo = new DamageInfo();
                    damageInfo.damage = damageStat * secondHitFirstDamage / secondHitFirstNumHits;
                    damageInfo.attacker = base.gameObject;
                    damageInfo.procCoefficient = 1f / secondHitFirstNumHits;
                    damageInfo.position = hurtBox.transform.position;
                    damageInfo.crit = base.RollCrit();

                    ServerDamageContainer container = new ServerDamageContainer(damageInfo, hurtBox.healthComponent.gameObject);
                    PlayableSora.NetRequestDoDamage.Invoke(container, null);


                    Vector3 hitPos = hurtBox.collider.ClosestPoint(base.transform.position);
                    PlayableSora.PlayFx(Assets.UltimaHitFx, hitPos, Quaternion.identity, 1f);
                }
                if (hitSoundObj) AkSoundEngine.PostEvent(PlayableSora.Sounds.RANDOM_HIT_SOUND, hitSoundObj.gameObject);
                // Wait per tick is 0.5 × hitDuration / 5. For a 1 s step that is 0.1 s.
                yield return new WaitForSeconds(hitDuration * 0.5f / secondHitFirstNumHits);
                hitSoundObj = null;
            }

            // Gap of 0.1 × hitDuration between the two phases.
            yield return new WaitForSeconds(hitDuration * 0.1f);

            for (var i = 0; i < secondHitSecondNumHits; i++)
            {
                // Box centred 1 unit up and one facing vector ahead of the body, rotated to the
                // facing. It has no height filter, so its own extents limit the reach.
                Vector3 pos = base.transform.position + Vector3.up + characterDirection.forward;
                Quaternion direction = Util.QuaternionSafeLookRotation(characterDirection.forward);
                // OverlapBox takes half extents, so the box is 6 wide, 5 tall and 9 deep.
                Vector3 size = new Vector3(3f, 2.5f, 4.5f);
                Collider[] array = Physics.OverlapBox(pos, size, direction, LayerIndex.entityPrecise.mask);
                IEnumerable<Collider> hurtboxes = array.Where(x => x.GetComponent<HurtBox>() != null);
                HurtBox hitSoundObj = null;
                List<HurtBoxGroup> allReadyDamaged = new List<HurtBoxGroup>();
                foreach (Collider hurtbox in hurtboxes)
                {
                    var hurtBox = hurtbox.GetComponentInChildren<HurtBox>();
                    if (hurtBox == null) continue;
                    if (hurtBox.healthComponent == healthComponent) continue;
                    if (allReadyDamaged.Where(x => x == hurtBox.hurtBoxGroup).Count() > 0) continue;
                    if (hurtBox.teamIndex == base.teamComponent.teamIndex) continue;
                    hitSoundObj = hurtBox;
                    allReadyDamaged.Add(hurtBox.hurtBoxGroup);
                    DamageInfo damageInfo = new DamageInfo();
                    damageInfo.damage = damageStat * secondHitSecondDamage / secondHitSecondNumHits;
                    damageInfo.attacker = base.gameObject;
                    // Only this phase sets the inflictor as well as the attacker.
                    damageInfo.inflictor = base.gameObject;
                    damageInfo.procCoefficient = 1f / secondHitSecondNumHits;
                    damageInfo.position = hurtBox.transform.position;
                    damageInfo.crit = base.RollCrit();

                    ServerDamageContainer container = new ServerDamageContainer(damageInfo, hurtBox.healthComponent.gameObject);
                    PlayableSora.NetRequestDoDamage.Invoke(container, null);

                    Vector3 hitPos = hurtBox.collider.ClosestPoint(base.transform.position);
                    PlayableSora.PlayFx(Assets.UltimaHitFx, hitPos, Quaternion.identity, 1f);
                }
                if (hitSoundObj) AkSoundEngine.PostEvent(PlayableSora.Sounds.RANDOM_HIT_SOUND, hitSoundObj.gameObject);
                // Six waits of 0.3 × hitDuration / 6 spread these ticks over 0.3 of the step.
                yield return new WaitForSeconds(hitDuration * 0.3f / secondHitSecondNumHits);
                hitSoundObj = null;
            }
        }

        /// <summary>
        /// Two sphere phases with no pause between them. Five ticks span 0.37 of the step and three
        /// span 0.46, so damage ends at 0.83 of hitDuration while the dash from FixedUpdate runs
        /// until 0.68.
        /// </summary>
        IEnumerator HandleSecondAerialDamage()
        {
            for (var i = 0; i < secondAerialHitNumHits; i++)
            {
                Collider[] array = Physics.OverlapSphere(base.transform.position, secondAerialHitRadius, LayerIndex.entityPrecise.mask);
                array = array.Where(x => Mathf.Abs(x.ClosestPoint(base.transform.position).y - base.transform.position.y) <= secondAerialHitYDifference).ToArray();
                IEnumerable<Collider> hurtboxes = array.Where(x => x.GetComponent<HurtBox>() != null);
                List<HurtBoxGroup> allReadyDamaged = new List<HurtBoxGroup>();
                HurtBox hitSoundObj = null;
                foreach (Collider hurtbox in hurtboxes)
                {
                    var hurtBox = hurtbox.GetComponentInChildren<HurtBox>();
                    if (hurtBox == null) continue;
                    if (hurtBox.healthComponent == healthComponent) continue;
                    if (allReadyDamaged.Where(x => x == hurtBox.hurtBoxGroup).Count() > 0) continue;
                    if (hurtBox.teamIndex == base.teamComponent.teamIndex) continue;

                    hitSoundObj = hurtBox;

                    allReadyDamaged.Add(hurtBox.hurtBoxGroup);
                    DamageInfo damageInfo = new DamageInfo();
                    damageInfo.damage = damageStat * secondAerialHitFirstDamage / secondAerialHitNumHits;
                    damageInfo.attacker = base.gameObject;
                    damageInfo.procCoefficient = 1f / secondAerialHitNumHits;
                    damageInfo.position = hurtBox.transform.position;
                    damageInfo.crit = base.RollCrit();

                    ServerDamageContainer container = new ServerDamageContainer(damageInfo, hurtBox.healthComponent.gameObject);
                    PlayableSora.NetRequestDoDamage.Invoke(container, null);

                    Vector3 hitPos = hurtBox.collider.ClosestPoint(base.transform.position);
                    PlayableSora.PlayFx(Assets.UltimaHitFx, hitPos, Quaternion.identity, 1f);
                }
                if (hitSoundObj) AkSoundEngine.PostEvent(PlayableSora.Sounds.RANDOM_HIT_SOUND, hitSoundObj.gameObject);
                // For a 1 s step each wait is 1 / 5 × 0.37 = 0.074 s.
                yield return new WaitForSeconds(hitDuration / secondAerialHitNumHits * secondAerialHitFirstPartTimePercent);
                hitSoundObj = null;
            }

            // This phase has its own radius, height limit and damage, even though the radius and
            // limit currently equal the first phase's.
            for (var i = 0; i < secondAerialHitSecondNumHits; i++)
            {
                Collider[] array = Physics.OverlapSphere(base.transform.position, secondAerialHitSecondRadius, LayerIndex.entityPrecise.mask);
                array = array.Where(x => Mathf.Abs(x.ClosestPoint(base.transform.position).y - base.transform.position.y) <= secondAerialHitSecondYDiff).ToArray();
                IEnumerable<Collider> hurtboxes = array.Where(x => x.GetComponent<HurtBox>() != null);
                List<HurtBoxGroup> allReadyDamaged = new List<HurtBoxGroup>();
                HurtBox hitSoundObj = null;
                foreach (Collider hurtbox in hurtboxes)
                {
                    var hurtBox = hurtbox.GetComponentInChildren<HurtBox>();
                    if (hurtBox == null) continue;
                    if (hurtBox.healthComponent == healthComponent) continue;
                    if (allReadyDamaged.Where(x => x == hurtBox.hurtBoxGroup).Count() > 0) continue;
                    if (hurtBox.teamIndex == base.teamComponent.teamIndex) continue;

                    hitSoundObj = hurtBox;

                    allReadyDamaged.Add(hurtBox.hurtBoxGroup);
                    DamageInfo damageInfo = new DamageInfo();
                    damageInfo.damage = damageStat * secondAerialHitSecondDamage / secondAerialHitSecondNumHits;
                    damageInfo.attacker = base.gameObject;
                    damageInfo.procCoefficient = 1f / secondAerialHitSecondNumHits;
                    damageInfo.position = hurtBox.transform.position;
                    damageInfo.crit = base.RollCrit();

                    ServerDamageContainer container = new ServerDamageContainer(damageInfo, hurtBox.healthComponent.gameObject);
                    PlayableSora.NetRequestDoDamage.Invoke(container, null);

                    Vector3 hitPos = hurtBox.collider.ClosestPoint(base.transform.position);
                    PlayableSora.PlayFx(Assets.UltimaHitFx, hitPos, Quaternion.identity, 1f);
                }
                if (hitSoundObj) AkSoundEngine.PostEvent(PlayableSora.Sounds.RANDOM_HIT_SOUND, hitSoundObj.gameObject);
                // For a 1 s step each wait is 1 / 3 × 0.46 ≈ 0.153 s.
                yield return new WaitForSeconds(hitDuration / secondAerialHitSecondNumHits * secondAerialHitSecondPartTimePercent);
                hitSoundObj = null;
            }
        }

        /// <summary>
        /// Damage for the ground finisher. The first quarter of the step does no damage, and then
        /// eight wide ticks follow.
        /// </summary>
        IEnumerator HandleThirdAttackDamage()
        {
            // Delay before the first tick, a quarter of hitDuration.
            yield return new WaitForSeconds(hitDuration * 0.25f);

            for (var i = 0; i < thirdHitNumHits; i++)
            {
                // Fixed 6-unit sphere with no height filter, wider than any other query in this
                // state.
                Collider[] array = Physics.OverlapSphere(base.transform.position, 6f, LayerIndex.entityPrecise.mask);
                IEnumerable<Collider> hurtboxes = array.Where(x => x.GetComponent<HurtBox>() != null);
                List<HurtBoxGroup> allReadyDamaged = new List<HurtBoxGroup>();
                HurtBox hitSoundObj = null;
                foreach (Collider hurtbox in hurtboxes)
                {
                    var hurtBox = hurtbox.GetComponentInChildren<HurtBox>();
                    if (hurtBox == null) continue;
                    if (hurtBox.healthComponent == healthComponent) continue;
                    if (allReadyDamaged.Where(x => x == hurtBox.hurtBoxGroup).Count() > 0) continue;
                    if (hurtBox.teamIndex == base.teamComponent.teamIndex) continue;

                    hitSoundObj = hurtBox;

                    allReadyDamaged.Add(hurtBox.hurtBoxGroup);
                    DamageInfo damageInfo = new DamageInfo();
                    damageInfo.damage = (damageStat * thirdHitDamageTotal) / thirdHitNumHits;
                    damageInfo.attacker = base.gameObject;
                    damageInfo.procCoefficient = 1f / thirdHitNumHits;
                    damageInfo.position = hurtBox.transform.position;
                    damageInfo.crit = base.RollCrit();

                    ServerDamageContainer container = new ServerDamageContainer(damageInfo, hurtBox.healthComponent.gameObject);
                    PlayableSora.NetRequestDoDamage.Invoke(container, null);

                    Vector3 hitPos = hurtBox.collider.ClosestPoint(base.transform.position);
                    PlayableSora.PlayFx(Assets.UltimaHitFx, hitPos, Quaternion.identity, 1f);
                }
                if (hitSoundObj) AkSoundEngine.PostEvent(PlayableSora.Sounds.RANDOM_HIT_SOUND, hitSoundObj.gameObject);
                // Each wait is 0.4875 × hitDuration / 8, so the ticks span 0.4875 of the step and
                // damage ends at 0.7375 of hitDuration.
                yield return new WaitForSeconds(hitDuration * 0.65f * 0.75f / thirdHitNumHits);
                hitSoundObj = null;
            }
        }

        /// <summary>
        /// Two-phase aerial finisher: a small sphere ahead of the body, a pause, then a larger
        /// sphere centred on the body.
        /// </summary>
        IEnumerator HandleThirdAerialAttackDamage()
        {
            for (var i = 0; i < thirdAerialHitFirstNumHits; i++)
            {
                // Centre is pushed ahead by characterDirection.forward, which FixedUpdate keeps
                // set to aerialAimVector during the dash.
                Collider[] array = Physics.OverlapSphere(base.transform.position + characterDirection.forward, thirdAerialHitFirstRadius, LayerIndex.entityPrecise.mask);
                // The height check uses the body's position, not the shifted centre, so targets
                // are measured from the body.
                array = array.Where(x => Mathf.Abs(x.ClosestPoint(base.transform.position).y - base.transform.position.y) <= thirdAerialHitFirstYDiff).ToArray();
                IEnumerable<Collider> hurtboxes = array.Where(x => x.GetComponent<HurtBox>() != null);
                List<HurtBoxGroup> allReadyDamaged = new List<HurtBoxGroup>();
                HurtBox hitSoundObj = null;
                foreach (Collider hurtbox in hurtboxes)
                {
                    var hurtBox = hurtbox.GetComponentInChildren<HurtBox>();
                    if (hurtBox == null) continue;
                    if (hurtBox.healthComponent == healthComponent) continue;
                    if (allReadyDamaged.Where(x => x == hurtBox.hurtBoxGroup).Count() > 0) continue;
                    if (hurtBox.teamIndex == base.teamComponent.teamIndex) continue;

                    hitSoundObj = hurtBox;

                    allReadyDamaged.Add(hurtBox.hurtBoxGroup);
                    DamageInfo damageInfo = new DamageInfo();
                    damageInfo.damage = damageStat * thirdAerialHitFirstDamage / thirdAerialHitFirstNumHits;
                    damageInfo.attacker = base.gameObject;
                    damageInfo.procCoefficient = 1f / thirdAerialHitFirstNumHits;
                    damageInfo.position = hurtBox.transform.position;
                    damageInfo.crit = base.RollCrit();

                    ServerDamageContainer container = new ServerDamageContainer(damageInfo, hurtBox.healthComponent.gameObject);
                    PlayableSora.NetRequestDoDamage.Invoke(container, null);

                    Vector3 hitPos = hurtBox.collider.ClosestPoint(base.transform.position);
                    PlayableSora.PlayFx(Assets.UltimaHitFx, hitPos, Quaternion.identity, 1f);
                }
                if (hitSoundObj) AkSoundEngine.PostEvent(PlayableSora.Sounds.RANDOM_HIT_SOUND, hitSoundObj.gameObject);
                // For a 1 s step each wait is 1 / 4 × 0.23 = 0.0575 s.
                yield return new WaitForSeconds(hitDuration / thirdAerialHitFirstNumHits * thirdAerialHitFirstTimePercent);
                hitSoundObj = null;
            }

            // Pause of 0.10 × hitDuration between the two phases.
            yield return new WaitForSeconds(hitDuration * thirdAerialHitPreSecondHitWaitTimePercent);

            for (var i = 0; i < thirdAerialHitSecondNumHits; i++)
            {
                // Second-phase sphere centred on the body with radius 3.75 and a height limit of
                // 4.
                Collider[] array = Physics.OverlapSphere(base.transform.position, thirdAerialHitSecondRadius, LayerIndex.entityPrecise.mask);
                array = array.Where(x => Mathf.Abs(x.ClosestPoint(base.transform.position).y - base.transform.position.y) <= thirdAerialHitSecondYDiff).ToArray();
                IEnumerable<Collider> hurtboxes = array.Where(x => x.GetComponent<HurtBox>() != null);
                List<HurtBoxGroup> allReadyDamaged = new List<HurtBoxGroup>();
                HurtBox hitSoundObj = null;
                foreach (Collider hurtbox in hurtboxes)
                {
                    var hurtBox = hurtbox.GetComponentInChildren<HurtBox>();
                    if (hurtBox == null) continue;
                    if (hurtBox.healthComponent == healthComponent) continue;
                    if (allReadyDamaged.Where(x => x == hurtBox.hurtBoxGroup).Count() > 0) continue;
                    if (hurtBox.teamIndex == base.teamComponent.teamIndex) continue;

                    hitSoundObj = hurtBox;

                    allReadyDamaged.Add(hurtBox.hurtBoxGroup);
                    DamageInfo damageInfo = new DamageInfo();
                    damageInfo.damage = damageStat * thirdAerialHitSecondDamage / thirdAerialHitSecondNumHits;
                    damageInfo.attacker = base.gameObject;
                    damageInfo.procCoefficient = 1f / thirdAerialHitSecondNumHits;
                    damageInfo.position = hurtBox.transform.position;
                    damageInfo.crit = base.RollCrit();

                    ServerDamageContainer container = new ServerDamageContainer(damageInfo, hurtBox.healthComponent.gameObject);
                    PlayableSora.NetRequestDoDamage.Invoke(container, null);

                    Vector3 hitPos = hurtBox.collider.ClosestPoint(base.transform.position);
                    PlayableSora.PlayFx(Assets.UltimaHitFx, hitPos, Quaternion.identity, 1f);
                }
                if (hitSoundObj) AkSoundEngine.PostEvent(PlayableSora.Sounds.RANDOM_HIT_SOUND, hitSoundObj.gameObject);
                // For a 1 s step each wait is 1 / 6 × 0.48 = 0.08 s.
                yield return new WaitForSeconds(hitDuration / thirdAerialHitSecondNumHits * thirdAerialHitSecondTimePercent);
                hitSoundObj = null;
            }
        }

        /// <summary>
        /// Returns the step length in seconds and, as side effects, pushes the attack-speed
        /// multiplier to the local animator and through the network float request. It needs
        /// netFloatContainer and characterBody to already be set.
        /// </summary>
        private float GetAnimationTime(string clipName, float customSpeedScale = 1f)
        {
            // A custom scale of 1 leaves animatorSpeedScale at its current value, which starts at
            // 2. Any other value replaces it for the rest of this instance.
            if (customSpeedScale != 1f) animatorSpeedScale = customSpeedScale;
            float attackSpeedValue = characterBody.attackSpeed;
            // Only 75% of the attack-speed bonus counts. For example, attackSpeed 1 gives 1, 3
            // gives 2.5, and 5 gives 4, which the next line caps at 3.
            float speedScale = (attackSpeedValue - 1f) * 0.75f + 1f;
            speedScale = Mathf.Min(speedScale, maxAttackSpeed);
            // The same multiplier drives the clip's playback speed through the speedScale
            // parameter, so the returned time should match the animation as played.
            characterDirection.modelAnimator.SetFloat("speedScale", speedScale);

            netFloatContainer.animFloat = speedScale;
            netFloatContainer.animName = "speedScale";
            PlayableSora.NetServerRequestAnimFloat.Invoke(netFloatContainer, thisUser);

            // Finds the clip by name, ignoring case, in the animator controller. First throws if
            // no clip has that name.
            AnimationClip clip = characterDirection.modelAnimator.runtimeAnimatorController.animationClips.Where(x => x.name.ToLower().Equals(clipName.ToLower())).First();
            float value = clip.length;
            // Example: a 1 s clip at attackSpeed 1 with the default divisor gives 1 / 2 / 1 = 0.5
            // s. At attackSpeed 3 it gives 1 / 2 / 2.5 = 0.2 s.
            return value / animatorSpeedScale / speedScale;
        }

        public override void OnExit()
        {
            base.OnExit();
        }

        /// <summary>
        /// Each physics tick on the authority, steers the body for the chosen variant, records a
        /// skill press once the step passes 65%, and then decides whether to leave the state.
        /// </summary>
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (base.isAuthority)
            {
                if (isGroundedAttack)
                {
                    // The finisher pins the body in place and facing its starting aim for the
                    // whole step.
                    if (comboState == ComboState.fourth)
                    {
                        characterDirection.forward = attackAimVector;
                        characterMotor.velocity = Vector3.zero;
                    }
                    else
                    {
                        // Other grounded steps keep their horizontal motion but have no vertical
                        // velocity.
                        characterMotor.velocity.y = 0f;
                    }
                }
                else
                {
                    // This check never fails here, because the finisher always sets
                    // isGroundedAttack to true and never reaches the aerial branch.
                    if (comboState != ComboState.fourth)
                    {
                        // Aerial steering only acts during the first 85% of the step, after which
                        // normal motion resumes.
                        if (base.fixedAge <= hitDuration * 0.85f)
                        {
                            characterDirection.forward = aerialAimVector;

                            // Mathf.Lerp clamps its factor to 0–1, so speed falls off linearly
                            // inside 5 units of the lock-on point. At 2.5 units the factor is 0.5,
                            // giving a dash of 6 instead of 12.
                            float speedMod = Mathf.Lerp(0f, 1f, Vector3.Distance(aerialAimLockOnPos, base.transform.position) / 5f);

                            if (comboState == ComboState.second)
                            {
                                // The second aerial step dashes until 0.68 of the step, then
                                // nearly stops at 0.1 × aerialAimVector.
                                if (base.fixedAge <= hitDuration * secondAerialHitDashTimePercent)
                                {
                                    // With no lock-on point (zero), the distance-based slowdown is
                                    // skipped and the dash runs at full speed.
                                    if (aerialAimLockOnPos != Vector3.zero) characterMotor.velocity = aerialAimVector * firstAerialDashSpeed * speedMod;
                                    else characterMotor.velocity = aerialAimVector * firstAerialDashSpeed;
                                }
                                else characterMotor.velocity = aerialAimVector * 0.1f;
                            }
                            else if (comboState == ComboState.third)
                            {
                                // The third aerial step dashes only until 0.48 of the step, which
                                // is when its damage switches to the larger sphere around the
                                // body.
                                if (base.fixedAge <= hitDuration * thirdAerialHitDashTimePercent)
                                {
                                    if (aerialAimLockOnPos != Vector3.zero) characterMotor.velocity = aerialAimVector * firstAerialDashSpeed * speedMod;
                                    else characterMotor.velocity = aerialAimVector * firstAerialDashSpeed;
                                }
                                else characterMotor.velocity = aerialAimVector * 0.1f;
                            }
                            else
                            {
                                // The first aerial step dashes for the whole 85% window.
                                if (aerialAimLockOnPos != Vector3.zero) characterMotor.velocity = aerialAimVector * firstAerialDashSpeed * speedMod;
                                else characterMotor.velocity = aerialAimVector * firstAerialDashSpeed;
                            }
                        }
                    }
                }

                // Presses are recorded only after 65% of the step, and never during the finisher,
                // so the finisher always ends in a Lockout. Presses made earlier are not kept.
                if (base.fixedAge > hitDuration * 0.65f && (comboState != ComboState.fourth))
                {
                    // A held button counts, not only a new press, since the check is on down.
                    if (base.inputBank.skill1.down)
                    {
                        nextState = BufferState.primary;
                    }

                    // Checks run in order, so if several buttons are down in the same tick, the
                    // last match wins: special over secondary over primary. Secondary and special
                    // also need a stock above zero.
                    if (base.inputBank.skill2.down && base.skillLocator.secondary.stock > 0)
                    {
                        nextState = BufferState.secondary;
                    }

                    if (base.inputBank.skill4.down && base.skillLocator.special.stock > 0)
                    {
                        nextState = BufferState.ultimate;
                    }
                }
            }
            // At the full step length the state always goes to Lockout. This check comes first, so
            // a press buffered too late to act on between 85% and 100% is dropped.
            if (base.fixedAge >= hitDuration && base.isAuthority)
            {
                if (comboState == ComboState.fourth) //if thirs attack
                {
                    // The finisher's Lockout lasts 0.25 and the others last 0.3.
                    Lockout nextState = new Lockout(0.25f);
                    this.outer.SetNextState(nextState);
                }
                else
                {
                    Lockout nextState = new Lockout(0.3f);
                    this.outer.SetNextState(nextState);
                }
            }
            else if (base.fixedAge >= hitDuration * 0.85f && base.isAuthority)
            {
                // Between 85% and 100% of the step, a buffered press cancels the rest of the step
                // into the chosen state. Without one, the step plays to the end.
                if (nextState == BufferState.primary)
                {
                    Primary nextState = new Primary();
                    // Moves to the next combo step. Only steps first to third can reach here, so
                    // the result is at most fourth.
                    nextState.comboState = comboState + 1;
                    this.outer.SetNextState(nextState);
                }
                else if (nextState == BufferState.secondary) //Secondary Attack
                {
                    // Secondary and Special are entered fresh, and the combo position is not
                    // passed on, so the next Primary starts again at first.
                    Secondary nextState = new Secondary();
                    this.outer.SetNextState(nextState);
                }
                else if (nextState == BufferState.ultimate) //Ultimate attack
                {
                    Special nextState = new Special();
                    this.outer.SetNextState(nextState);
                }
            }
        }

        /// <summary>
        /// The finisher asks for Vehicle as its minimum interrupt priority and the other steps ask
        /// for Pain, so the finisher is harder to interrupt.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority()
        {
            if (comboState == ComboState.fourth) return InterruptPriority.Vehicle;
            else return InterruptPriority.Pain;
        }
    }
}
