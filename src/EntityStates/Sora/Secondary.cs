/*
 * Casts a six-strike lightning spell on the owning client: it spends mana, plays the thunder
 * animation here and on other clients, and picks strike points. The points start as a ring around
 * the character snapped to the ground, and the nearest monsters within range replace them. Each
 * strike fires on its own delay through a coroutine hosted by the character body. FixedUpdate then
 * carries the character along the cast direction, buffers a follow-up secondary or special press,
 * and leaves for that state or back to main once the fixed one-second timeline runs out.
 */
using EntityStates;
using RoR2;
using UnityEngine;
using Object = UnityEngine.Object;
using RoR2.Projectile;
using R2API;
using System.Linq;
using UnityEngine.Networking;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Collections;
using NorleNex;

namespace EntityStates.Sora
{
    public class Secondary : BaseState
    {
        ClientAnimatorTriggerContainer netTriggerContainer = null;
        NetworkIdentity thisInstance;
        NetworkUser thisUser;

        float minDuration = 0f;
        float maxDuration = 0f;
        Vector3 castVector = Vector3.zero;

        /// <summary>
        /// Fraction of maxDuration during which the character keeps moving; with maxDuration 1 that
        /// is the first 0.4 s.
        /// </summary>
        float timePercentMoving = 0.4f;
        float thundagaManaCost = 20f;

        SoraComponent soraComponent;

        private enum BufferState
        {
            none,
            thunder,
            magnet
        }
        /// <summary>
        /// Follow-up chosen from input after 55% of the cast and acted on at 75%.
        /// </summary>
        BufferState nextState = BufferState.none;
        public Vector3 RandomPosition(float radius, float minRadius)
        {
            float x = Random.Range(minRadius, radius);
            if (Random.Range(0f, 1f) > 0.5f) x *= -1;

            float z = Random.Range(minRadius, radius);
            if (Random.Range(0f, 1f) > 0.5f) z *= -1;

            return new Vector3(x, 0f, z);
        }

        public override void OnEnter()
        {
            base.OnEnter();

            if (base.isAuthority)
            {
                soraComponent = GetComponent<SoraComponent>();

                // While mana recharges the cast is refused before any mana is spent or projectile
                // queued.
                if (soraComponent.isManaRecharging)
                {
                    outer.SetNextStateToMain();
                    return;
                }

                soraComponent.SubtractMana(thundagaManaCost);

                //find cast direction from current movement
                castVector = base.inputBank.moveVector;

                GameObject thundagaPrefab = NorleNex.Assets.LightningProjectile;

                //figure out instance and netuser on entry
                netTriggerContainer = new ClientAnimatorTriggerContainer();
                netTriggerContainer.characterDirection = characterDirection.gameObject;
                thisInstance = GetComponent<NetworkIdentity>();
                // FirstOrDefault yields null when no NetworkUser shares this netId.
                thisUser = NetworkUser.readOnlyInstancesList.Where(x => x.netId == thisInstance.netId).FirstOrDefault();


                characterDirection.modelAnimator.SetTrigger("isThunder");
                netTriggerContainer.animName = "isThunder";
                netTriggerContainer.SendToOtherClients();

                // About a 35% chance of the THUNDER event, otherwise the light attack event.
                if (Random.Range(0f, 1f) > 0.65f)
                    AkSoundEngine.PostEvent(PlayableSora.Sounds.THUNDER, gameObject);
                else
                    AkSoundEngine.PostEvent(PlayableSora.Sounds.LIGHT_ATTACK_RANDOM, gameObject);

                //stop mana coroutine from subtracting mana after you've already fully recharged
                soraComponent.StopAllCoroutines();

                // The query is checked for null and emptiness before filtering, so teamList stays
                // an empty list when no monsters exist.
                ReadOnlyCollection<TeamComponent> teamComponents = TeamComponent.GetTeamMembers(TeamIndex.Monster);

                List<TeamComponent> teamList = new List<TeamComponent>();
                if (teamComponents != null)
                {
                    if (teamComponents.Count() > 0)
                    {
                        teamList = teamComponents.Where(x => Vector3.Distance(x.transform.position, base.transform.position) < 30f).ToList();
                    }
                }
                // Ascending distance order makes teamList[i] the i-th nearest monster within 30
                // units.
                if (teamList.Count() > 0)
                    teamList.Sort((x, y) => Vector3.Distance(x.transform.position, base.transform.position).CompareTo(Vector3.Distance(y.transform.position, base.transform.position)));

                List<Vector3> placingVectors = new List<Vector3>();

                int loopAmount = 6;

                minDuration = 1f;
                maxDuration = 1;

                for (int i = 0; i < loopAmount; i++)
                {
                    // Six evenly spaced angles, π/3 apart; i = 2 gives 2π/3, or 120°.
                    float angleX = ((Mathf.PI * 2) / loopAmount) * i;

                    float circleRadius = Random.Range(12f, 16f);

                    // The y value of 0.1 is scaled by the radius too, so a 14-unit ring point sits
                    // 1.4 units above the character before the ground snap.
                    Vector3 circleVec = new Vector3(Mathf.Cos(angleX), 0.1f, Mathf.Sin(angleX)) * circleRadius + base.transform.position;

                    //figure out ground spot
                    if (Physics.Raycast(circleVec + (Vector3.up * 10f), Vector3.down, out RaycastHit hit))
                    {
                        // Casting from 10 units above the point finds the floor below it; with no
                        // hit the raised ring point is kept.
                        circleVec = hit.point + (Vector3.up * 0.1f);
                    }

                    // Monsters take precedence over ring points: with three monsters nearby,
                    // strikes 0 to 2 land on them and 3 to 5 on the ring.
                    if (teamList.Count() > i)
                    {
                        circleVec = teamList.ElementAt(i).transform.position + (Vector3.up * 0.1f);
                    }


                    // Crit is rolled separately for each strike, and each deals the body's full
                    // damage.
                    FireProjectileInfo fireProjectileInfo = new FireProjectileInfo
                    {
                        crit = Util.CheckRoll(critStat, base.characterBody.master),
                        damage = base.characterBody.damage,
                        owner = base.characterBody.gameObject,
                        force = 0f,
                        position = circleVec,
                        projectilePrefab = thundagaPrefab,
                        rotation = Util.QuaternionSafeLookRotation(Vector3.down)
                    };

                    // The state is not a MonoBehaviour, so the body hosts the coroutine; delays
                    // run 0.1 s to 0.6 s in 0.1 s steps.
                    base.characterBody.StartCoroutine(FireProjectileDelay(fireProjectileInfo, 0.1f + (i * 0.1f)));
                }
            }
        }

        /// <summary>
        /// Waits the given delay, then fires the prepared projectile through ProjectileManager.
        /// </summary>
        IEnumerator FireProjectileDelay(FireProjectileInfo info, float delay)
        {
            yield return new WaitForSeconds(delay);
            ProjectileManager.instance.FireProjectile(info);
        }

        public override void OnExit()
        {
            base.OnExit();
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (base.isAuthority && fixedAge >= maxDuration * 0.55f)
            {
                // Secondary wins when both keys are held; magnet is skipped when the special skill
                // is named "Curaga". A later tick can overwrite an earlier choice, and releasing
                // both keys keeps the last one.
                if (inputBank.skill2.down)
                    nextState = BufferState.thunder;
                else if (inputBank.skill4.down && skillLocator?.special?.skillDef?.skillName != "Curaga")
                    nextState = BufferState.magnet;
            }

            if (base.isAuthority && fixedAge < maxDuration * timePercentMoving)
            {
                //keep moving while casting
                base.characterMotor.velocity = castVector * base.characterBody.moveSpeed;
            }
            if(base.isAuthority && fixedAge >= maxDuration * 0.75f)
            {
                switch (nextState)
                {
                    case BufferState.none:
                        break;
                    case BufferState.thunder:
                        // A new Secondary runs OnEnter again, so it spends mana again and checks
                        // recharge again.
                        outer.SetNextState(new Secondary());
                        return;
                    case BufferState.magnet:
                        outer.SetNextState(new Special());
                        return;
                }
            }

            // Without a buffered follow-up the state ends at one second.
            if (fixedAge >= maxDuration && base.isAuthority)
            {
                outer.SetNextStateToMain();
                return;
            }
        }

        /// <summary>
        /// Sets how strong a state must be to interrupt this cast.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.Vehicle;
        }
    }
}
