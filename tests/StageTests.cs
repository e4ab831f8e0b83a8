/*
 * Checks Sora's skills by staging small fights and reading what they leave behind. Each test
 * builds a stage with Game.Stage, presses buttons through the InputBankTest, and advances time
 * with EngineDriver or Until. It then asserts on five logs that the constructor hooks to static
 * engine events. Those events fire for every object in the scene, so the helpers filter the logs
 * by body, machine name or victim. xUnit makes a new instance per test, so every test starts with
 * empty logs, and Dispose unhooks the events afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using EntityStates.Sora;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using Xunit;

namespace PlayableSora.Tests
{
    public class StageTests : IDisposable
    {
        /// <summary>
        /// Every state entry from every machine in the scene, in order, including Idle entries;
        /// Entered narrows this to one body and one machine name.
        /// </summary>
        private readonly List<(EntityStateMachine machine, EntityState state)> states = new List<(EntityStateMachine, EntityState)>();
        /// <summary>
        /// Most tests sum or group info.damage, the damage the attacker dealt, rather than the
        /// amount reported to the victim.
        /// </summary>
        private readonly List<(HealthComponent victim, DamageInfo info, float amount)> damage = new List<(HealthComponent, DamageInfo, float)>();
        /// <summary>
        /// Kept in the order the buffs were added, because the buff assertions compare exact
        /// sequences, not sets.
        /// </summary>
        private readonly List<(CharacterBody body, BuffIndex buff, float duration)> buffs = new List<(CharacterBody, BuffIndex, float)>();
        /// <summary>
        /// Kept in firing order, so the Thundaga test can expect the first two bolts on specific
        /// monsters.
        /// </summary>
        private readonly List<(GameObject projectile, FireProjectileInfo info)> projectiles = new List<(GameObject, FireProjectileInfo)>();
        /// <summary>
        /// The Curaga test compares this whole list, so any extra heal from anywhere fails it.
        /// </summary>
        private readonly List<(HealthComponent target, float amount)> heals = new List<(HealthComponent, float)>();

        public StageTests()
        {
            // Every handler added here has to come off in Dispose, or a later test would keep
            // writing into this instance's lists.
            EntityStateMachine.stateEntered += OnState;
            HealthComponent.damageTaken += OnDamage;
            CharacterBody.buffAdded += OnBuff;
            ProjectileManager.projectileFired += OnProjectile;
            HealthComponent.healed += OnHeal;
        }

        public void Dispose()
        {
            // Removing a method group on the same instance matches the delegate that was added, so
            // each -= undoes its += exactly.
            EntityStateMachine.stateEntered -= OnState;
            HealthComponent.damageTaken -= OnDamage;
            CharacterBody.buffAdded -= OnBuff;
            ProjectileManager.projectileFired -= OnProjectile;
            HealthComponent.healed -= OnHeal;
            // The null-conditional keeps tests that never created that instance from throwing
            // during cleanup.
            NorleNex.PlayableSora.instance?.StopAllCoroutines();
        }

        private void OnState(EntityStateMachine m, EntityState s) => states.Add((m, s));
        private void OnDamage(HealthComponent v, DamageInfo i, float a) => damage.Add((v, i, a));
        private void OnBuff(CharacterBody b, BuffIndex i, float d) => buffs.Add((b, i, d));
        private void OnProjectile(GameObject p, FireProjectileInfo i) => projectiles.Add((p, i));
        private void OnHeal(HealthComponent h, float a) => heals.Add((h, a));

        private static InputBankTest In(CharacterBody body) => body.GetComponent<InputBankTest>();

        /// <summary>
        /// Both gameObject and customName must match, so a body running both a "Weapon" and a
        /// "Curaga" machine gets only the history of the named one.
        /// </summary>
        private List<EntityState> Entered(CharacterBody body, string machine) =>
            states.Where(e => e.machine.gameObject == body.gameObject && e.machine.customName == machine).Select(e => e.state).ToList();

        /// <summary>
        /// Single throws if no machine, or more than one, has the name, so a missing machine fails
        /// loudly.
        /// </summary>
        private static EntityStateMachine Machine(CharacterBody body, string name) =>
            body.gameObject.GetComponents<EntityStateMachine>().Single(m => m.customName == name);

        /// <summary>
        /// Reads Primary's non-public comboState field by reflection and returns its ToString,
        /// which the combo test compares to "first" through "fourth". If the field is renamed,
        /// GetField returns null and this throws.
        /// </summary>
        private static string Combo(EntityState s) => typeof(Primary).GetField("comboState", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(s).ToString();

        // Steps the game until done, for at most two seconds: the seconds it took, or infinity.
        private static float Until(Func<bool> done)
        {
            // done is checked before the first tick, so a condition that already holds returns 0.
            // Tests read any result below 2 as "it happened".
            float start = Time.time;
            while (!done() && Time.time - start < 2f)
            {
                EngineDriver.Tick();
            }
            // done is checked once more here, so a condition that becomes true on the very tick
            // that reaches the limit still reports its time instead of infinity.
            return done() ? Time.time - start : float.PositiveInfinity;
        }

        /// <summary>
        /// Drops the height so direction checks ignore the vertical part of aerial or jumping
        /// motion.
        /// </summary>
        private static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0f, v.z);

        [Fact]
        public void PrimaryGroundComboSwingsFourTimesWhileHeldHitsInReachAndLocksOut()
        {
            // The tests treat the vectors after the first two arguments as monster positions, in
            // the order Monsters() returns them: one inside swing reach at 2 m and one outside it
            // at 8 m.
            CharacterBody sora = Game.Stage(null, 0, new Vector3(0f, 0f, 2f), new Vector3(0f, 0f, 8f));
            List<HealthComponent> monsters = Monsters();
            monsters[0].body.level = 20f;
            // Button 1 is the primary. Holding it lets the swings chain, and the wait ends once
            // four Primary entries have appeared.
            In(sora).SetButton(1, true);
            Assert.True(Until(() => Entered(sora, "Weapon").OfType<Primary>().Count() == 4) < 2f);
            In(sora).SetButton(1, false);
            EngineDriver.Run(1f);

            List<EntityState> weapon = Entered(sora, "Weapon");
            Assert.Equal(new[] { "first", "second", "third", "fourth" }, weapon.OfType<Primary>().Select(Combo));
            // The state right after the last Primary must be a Lockout. If a Primary were the
            // final entry, the index would run past the list and throw.
            Assert.IsType<Lockout>(weapon[weapon.FindLastIndex(s => s is Primary) + 1]);
            Animator animator = sora.GetComponent<CharacterDirection>().modelAnimator;
            // The third swing reuses the isGround1 trigger, so the expected sequence repeats it.
            Assert.Equal(new[] { "isGround1", "isGround2", "isGround1", "isGround3" }, animator.triggers.Where(t => t.StartsWith("isGround")));
            // Per tick: the first and third swings 4.5 over 8 ticks, the second 5 over 5 then 5.5 over 6, the finisher 12 over 8.
            float dmg = sora.damage;
            // Hits are grouped by per-tick damage and counted. The first and third swings deal the
            // same value, so they merge into one group of 16 ticks. For example, with damage 8 the
            // groups are 4.5 ×16, 8 ×5, 7.33 ×6 and 12 ×8. Both sides are sorted so the order of
            // the groups does not matter.
            Assert.Equal(new[] { (dmg * (4.5f / 8), 16), (dmg * (5f / 5), 5), (dmg * (5.5f / 6), 6), (dmg * (12f / 8), 8) }.OrderBy(t => t.Item1),
                damage.Where(d => d.victim == monsters[0] && d.info.attacker == sora.gameObject).GroupBy(d => d.info.damage).Select(g => (g.Key, g.Count())).OrderBy(t => t.Item1));
            Assert.DoesNotContain(damage, d => d.victim == monsters[1]);
            // Exactly two buffs on Sora, Immune first and then HiddenInvincibility. The dash test
            // expects the reverse order.
            Assert.Equal(new[] { RoR2Content.Buffs.Immune.buffIndex, RoR2Content.Buffs.HiddenInvincibility.buffIndex },
                buffs.Where(b => b.body == sora).Select(b => b.buff));
        }

        [Fact]
        public void AerialSwingHomesTowardTheNearestEnemy()
        {
            // The monsters sit at 7 m on −x and 4 m on +x, so the nearer one lies along +x.
            CharacterBody sora = Game.Stage(null, 0, new Vector3(-7f, 0f, 0f), new Vector3(4f, 0f, 0f));
            Vector3 move = AerialSwing(sora);

            Assert.Equal("isAerial1", sora.GetComponent<CharacterDirection>().modelAnimator.triggers.Last());
            // A dot product above 0.95 allows about 18 degrees off the expected direction. The
            // move vector is printed if this fails.
            Assert.True(Vector3.Dot(Flat(move).normalized, Vector3.right) > 0.95f, move.ToString());
            Assert.Contains(damage, d => d.victim == Monsters()[1] && d.amount > 0f);
        }

        [Fact]
        public void ThirdAerialSwingOpensWithFourTicks()
        {
            CharacterBody sora = Game.Stage(null, 0, new Vector3(0f, 0f, 3f));
            Monsters()[0].body.level = 20f;
            // Button 0 is held first to get airborne, then the swing is held for 1.6 s to reach
            // the third aerial swing.
            Game.Hold(sora, 0, 0.1f);
            Game.Hold(sora, 1, 1.6f);

            Assert.Contains("isAerial3", sora.GetComponent<CharacterDirection>().modelAnimator.triggers);
            // The third swing splits 4.2 times damage over four ticks. This uses exact float
            // equality, so the expected value must be computed the same way the swing computes it.
            Assert.Equal(4, damage.Count(d => d.info.damage == sora.damage * (4.2f / 4)));
        }

        [Theory]
        [InlineData(0, 0f, 1f)]
        [InlineData(1, 0f, -1f)]
        [InlineData(2, -1f, 0f)]
        public void AerialSwingAimsAtTheAimedEnemyThenTheNearestLivingOneThenAlongTheMoveInput(int setup, float x, float z)
        {
            // Setup 0 aims at the monster at 8 m on +z even though the one at 4 m on +x is closer.
            // Setup 1 leaves only a monster at 11 m on +x, which the swing does not home on, so it
            // follows the move input toward −z. Setup 2 kills the monster at 4 m and leaves the
            // living one at 7 m on −x.
            CharacterBody sora = Game.Stage(null, 0, new Vector3(4f, 0f, 0f), setup == 0 ? new Vector3(0f, 0f, 8f) : new Vector3(setup == 1 ? 11f : -7f, 0f, 0f));
            if (setup == 1)
            {
                // DestroyImmediate removes it from the scene at once, so the swing can no longer
                // see it as a target.
                UnityEngine.Object.DestroyImmediate(Monsters()[0].gameObject);
                In(sora).moveVector = new Vector3(0f, 0f, -1f);
            }
            if (setup == 2)
            {
                // Lethal damage with no attacker leaves a dead monster in the scene, which tests
                // that the swing skips dead targets.
                Monsters()[0].TakeDamage(new DamageInfo { damage = 1000f });
            }
            Vector3 move = AerialSwing(sora, setup == 0 ? new Vector3(0f, 1f, 8f) : (Vector3?)null);

            Assert.True(Vector3.Dot(Flat(move).normalized, new Vector3(x, 0f, z)) > 0.95f, move.ToString());
        }

        private Vector3 AerialSwing(CharacterBody sora, Vector3? aimAt = null)
        {
            // The start position is taken after the jump, so the returned displacement covers only
            // the swing. The aim direction is measured from that start point, and the result still
            // includes height, which callers remove with Flat.
            Game.Hold(sora, 0, 0.1f);
            Vector3 start = sora.transform.position;
            if (aimAt != null)
            {
                In(sora).aimDirection = aimAt.Value - start;
            }
            Game.Hold(sora, 1, 0.04f);
            // Waiting for Lockout means the whole swing, including any homing movement, has
            // finished before the displacement is measured.
            Assert.True(Until(() => Entered(sora, "Weapon").OfType<Lockout>().Any()) < 2f);
            return sora.transform.position - start;
        }

        [Fact]
        public void ThundagaSpendsTwentyAndDropsSixBoltsTheFirstOnTheNearestMonstersInThirtyMetres()
        {
            // Monsters at 20 m, 8 m and 31 m from the origin. The one at 31 m lies outside thirty
            // metres and should get no bolt.
            CharacterBody sora = Game.Stage(null, 0, new Vector3(0f, 0f, 20f), new Vector3(8f, 0f, 0f), new Vector3(0f, 0f, -31f));
            Game.Hold(sora, 2, 0.1f);
            EngineDriver.Run(1f);

            // Button 2 with the default variants casts Thundaga, so 100 mana drops by 20 to 80.
            Assert.Equal(80f, Game.Mana(sora).currentMana);
            Assert.Equal(6, projectiles.Count);
            Assert.All(projectiles, p => Assert.Equal((NorleNex.Assets.LightningProjectile, sora.damage), (p.info.projectilePrefab, p.info.damage)));
            // The first bolt lands on the nearest monster at 8 m and the second on the monster at
            // 20 m, each 0.1 above the ground. The remaining four land between 12 and 16 m from
            // the origin horizontally.
            Assert.True(Near(new Vector3(8f, 0.1f, 0f), projectiles[0].info.position));
            Assert.True(Near(new Vector3(0f, 0.1f, 20f), projectiles[1].info.position));
            Assert.All(projectiles.Skip(2), p => Assert.InRange(Flat(p.info.position).magnitude, 12f, 16f));
        }

        [Fact]
        public void BlizzagaSpendsFiftyAndFreezesEveryMonsterInFortyFiveMetres()
        {
            // The variant array maps entry i to button i+1, so a 1 in the second slot equips
            // Blizzaga on button 2. Monsters sit at 40, 30 and 50 m.
            CharacterBody sora = Game.Stage(new[] { 0, 1, 0, 0 }, 0, new Vector3(0f, 0f, 40f), new Vector3(-30f, 0f, 0f), new Vector3(0f, 0f, -50f));
            List<HealthComponent> monsters = Monsters();
            Game.Hold(sora, 2, 0.1f);
            EngineDriver.Run(3f);

            Assert.Equal(50f, Game.Mana(sora).currentMana);
            // Index 1 is used because entry 0 is the state the machine entered before the cast.
            Assert.IsType<Blizzaga>(Entered(sora, "Weapon")[1]);
            // The two monsters within 45 m each take exactly 2.8 times Sora's damage, and the one
            // at 50 m takes nothing.
            Assert.Equal(new[] { 2.8f * sora.damage, 2.8f * sora.damage, 0f }, monsters.Select(m => damage.Where(d => d.victim == m && d.info.attacker == sora.gameObject).Sum(d => d.info.damage)));
            Assert.Equal(new[] { true, true, false }, monsters.Select(m => m.GetComponent<SetStateOnHurt>().targetStateMachine.state is FrozenState));
        }

        [Fact]
        public void QuickRunDashesAlongTheMoveInputUntouchableThenLocksOut()
        {
            CharacterBody sora = Game.Stage();
            In(sora).moveVector = Vector3.right;
            // Button 3 with the default variants is the dash. The move input is cleared right
            // after the press, so any later sideways motion comes from the dash itself.
            Game.Hold(sora, 3, 0.04f);
            In(sora).moveVector = Vector3.zero;
            EngineDriver.Run(0.1f);
            Vector3 dashed = sora.transform.position;
            Assert.True(Until(() => Entered(sora, "Weapon").OfType<Lockout>().Any()) < 2f);

            // The dash should cover 1.5 to 5 m along x and stay on the z axis.
            Assert.InRange(dashed.x, 1.5f, 5f);
            Assert.InRange(dashed.z, -0.01f, 0.01f);
            Assert.Equal(new[] { RoR2Content.Buffs.HiddenInvincibility.buffIndex, RoR2Content.Buffs.Immune.buffIndex },
                buffs.Where(b => b.body == sora).Select(b => b.buff));
            // The dash is exactly one Dash between Idle and Lockout and costs no mana.
            Assert.Equal(new[] { typeof(Idle), typeof(Dash), typeof(Lockout) }, Entered(sora, "Weapon").Select(s => s.GetType()));
            Assert.Equal(100f, Game.Mana(sora).currentMana);
        }

        [Fact]
        public void FiragaSpendsFiftyAndItsFireballFliesToTheAimAndBurnsEveryMonsterInEighteenMetres()
        {
            // Slot 2 set to 1 puts Firaga on button 3. The aim is +x toward the monster at 6 m.
            // The others are 13 m and 20 m from that point, inside and outside the 18 m radius.
            CharacterBody sora = Game.Stage(new[] { 0, 0, 1, 0 }, 0, new Vector3(6f, 0f, 0f), new Vector3(6f, 0f, 13f), new Vector3(6f, 0f, -20f));
            List<HealthComponent> monsters = Monsters();
            In(sora).aimDirection = Vector3.right;
            Game.Hold(sora, 3, 0.1f);
            EngineDriver.Run(0.5f);

            Assert.Equal(50f, Game.Mana(sora).currentMana);
            var fired = Assert.Single(projectiles);
            Assert.Same(NorleNex.Assets.FiragaProjectile, fired.info.projectilePrefab);
            Assert.Same(sora.gameObject, fired.info.owner);
            // 550 % at the centre of the blast, half of it past its sweet spot, none beyond its 18 m.
            float full = 5.5f * sora.damage;
            Assert.Equal(new[] { full, full / 2f, 0f }, monsters.Select(m => damage.Where(d => d.victim == m && d.info.attacker == sora.gameObject).Sum(d => d.info.damage)));
            // Every damage event in the test is checked, so any hit that does not ignite fails it.
            Assert.All(damage, d => Assert.Equal(DamageType.IgniteOnHit, d.info.damageType.damageType));
            Assert.Equal(DamageType.IgniteOnHit, NorleNex.Assets.FiragaProjectile.GetComponent<ProjectileDamage>().damageType.damageType);
        }

        [Fact]
        public void MagnegaSpendsSixtyFiveAndItsOrbPullsAndStunsPlainMonstersInTwentyFiveMetres()
        {
            CharacterBody sora = Game.Stage();
            // These monsters are spawned after the stage: a plain one at 10 m, a boss, an elite,
            // and a plain one at 26 m, which lies past twenty-five metres.
            GameSession.SpawnMonster(new Vector3(10f, 0f, 0f));
            GameSession.SpawnMonster(new Vector3(-10f, 0f, 0f), boss: true);
            GameSession.SpawnMonster(new Vector3(0f, 0f, -10f), elite: true);
            GameSession.SpawnMonster(new Vector3(0f, 0f, 26f));
            List<HealthComponent> monsters = Monsters();
            Game.Hold(sora, 4, 0.1f);
            EngineDriver.Run(1f);

            Assert.Equal(35f, Game.Mana(sora).currentMana);
            // Matches the instance name as the prefab name followed by "(", and expects the orb at
            // 5.5 m above the origin.
            Assert.Contains(EngineDriver.Scene(), g => g.name.StartsWith(NorleNex.Assets.MagnetPrefabName + "(") && Near(g.transform.position, new Vector3(0f, 5.5f, 0f)));
            Assert.Equal(new[] { true, false, false, false }, monsters.Select(m => m.GetComponent<SetStateOnHurt>().targetStateMachine.state is StunState));
            // Only the plain monster in range is pulled from 10 m to within 9 m of the origin, and
            // only it is stunned.
            Assert.Equal(new[] { true, false, false, false }, monsters.Select(m => Flat(m.transform.position).magnitude < 9f));
        }

        [Fact]
        public void CuragaOnItsOwnMachineSpendsFiftyAndHealsThePlayerTeamByHalf()
        {
            // Slot 3 set to 1 equips Curaga on button 4. It runs on its own "Curaga" machine,
            // which is why Entered reads that machine here.
            CharacterBody sora = Game.Stage(new[] { 0, 0, 0, 1 }, 0, new Vector3(5f, 0f, 0f), new Vector3(0f, 0f, 5f));
            List<HealthComponent> others = Monsters();
            // Moves the first monster onto the player team. The second stays an enemy and must not
            // be healed.
            others[0].GetComponent<TeamComponent>().teamIndex = TeamIndex.Player;
            foreach (HealthComponent h in new[] { sora.healthComponent, others[0], others[1] })
            {
                // Each target drops to 20 % health, so a heal of half its maximum only brings it
                // to 70 % and is never capped.
                h.TakeDamage(new DamageInfo { damage = h.fullHealth * 0.8f });
            }
            Game.Hold(sora, 4, 0.1f);

            Assert.Equal(50f, Game.Mana(sora).currentMana);
            Assert.IsType<Curaga>(Entered(sora, "Curaga")[1]);
            Assert.Equal(new[] { (sora.healthComponent, sora.healthComponent.fullHealth / 2f), (others[0], others[0].fullHealth / 2f) }, heals);
        }

        [Fact]
        public void GlideHoldsHeightAtOnePointTwoTimesMoveSpeedWhileJumpIsHeldFalling()
        {
            CharacterBody sora = Game.Stage();
            In(sora).moveVector = Vector3.right;
            In(sora).SetButton(0, true);
            EngineDriver.Run(1.5f);
            Vector3 velocity = sora.GetComponent<CharacterMotor>().velocity;
            In(sora).SetButton(0, false);

            Assert.True(sora.transform.position.y > 3f, sora.transform.position.ToString());
            // The horizontal speed must be no more than 1.2 times move speed and at most 0.45
            // below it.
            Assert.InRange(velocity.x, 1.2f * sora.moveSpeed - 0.45f, 1.2f * sora.moveSpeed);
            Assert.True(sora.GetComponent<CharacterDirection>().modelAnimator.GetBool("isGliding"));
            // Once the jump button is released, the glide stops holding height and Sora lands
            // within a second.
            EngineDriver.Run(1f);
            Assert.True(sora.GetComponent<CharacterMotor>().isGrounded);
        }

        [Fact]
        public void ManaScalesWithLevelEmptiesOnALowCastAndBlocksSecondaryAndSpecialForFifteenSeconds()
        {
            CharacterBody sora = Game.Stage(new[] { 0, 1, 0, 0 });
            NorleNex.SoraComponent mana = Game.Mana(sora);
            Assert.Equal((100f, 100f), (mana.maxMana, mana.currentMana));
            sora.level = 99f;
            EngineDriver.Tick();
            // At level 99 the maximum is 300 instead of 100. Because the bar is not recharging,
            // the current mana rises along with it.
            Assert.Equal((300f, 300f), (mana.maxMana, mana.currentMana));
            sora.level = 1f;
            EngineDriver.Tick();
            // 30 mana is below Blizzaga's cost of 50 shown in the Blizzaga test. The cast still
            // goes off but empties the bar and starts the recharge.
            mana.currentMana = 30f;

            Game.Hold(sora, 2, 0.04f);
            float red = Time.time;
            Assert.True(mana.isManaRecharging);
            Assert.Equal(0f, mana.currentMana);
            EngineDriver.Run(1f);
            // The state count is taken before trying buttons 2 and 4, and it must stay unchanged
            // after both attempts.
            int casts = Entered(sora, "Weapon").Count;
            Game.Hold(sora, 2, 0.1f);
            Game.Hold(sora, 4, 0.1f);
            EngineDriver.Run(1f);
            Assert.Equal(casts, Entered(sora, "Weapon").Count);

            // Roughly 14.7 s have passed since the bar emptied, so it is still recharging. It must
            // then finish between 14.9 and 15.1 s after emptying, refilled to the full 100.
            EngineDriver.Run(12.5f);
            Assert.True(mana.isManaRecharging);
            Assert.True(Until(() => !mana.isManaRecharging) < 2f);
            Assert.InRange(Time.time - red, 14.9f, 15.1f);
            Assert.Equal(100f, mana.currentMana);
            Game.Hold(sora, 2, 0.04f);
            Assert.IsType<Blizzaga>(Entered(sora, "Weapon").Last());
        }

        [Fact]
        public void GlideStartsAQuarterSecondAfterItEndsInTheAirOrAfterASwing()
        {
            CharacterBody sora = Game.Stage();
            Animator animator = sora.GetComponent<CharacterDirection>().modelAnimator;
            // Starting 30 m up keeps landing from cutting the glide windows short.
            sora.transform.position = new Vector3(0f, 30f, 0f);
            EngineDriver.Tick();
            In(sora).SetButton(0, true);
            Assert.True(Until(() => animator.GetBool("isGliding")) < 2f);
            In(sora).SetButton(0, false);
            EngineDriver.Tick();
            In(sora).SetButton(0, true);
            // After the glide ends in the air, holding jump again takes between 0.25 and 0.3 s to
            // start another glide.
            Assert.InRange(Until(() => animator.GetBool("isGliding")), 0.25f, 0.3f);
            Game.Hold(sora, 1, 0.04f);
            Assert.True(Until(() => Entered(sora, "Weapon").Last() is Idle) < 2f);
            // After a swing returns to Idle, the glide starts after a slightly wider window of
            // 0.22 to 0.3 s.
            Assert.InRange(Until(() => animator.GetBool("isGliding")), 0.22f, 0.3f);
            In(sora).SetButton(0, false);
        }

        [Fact]
        public void LevelingWhileRechargingRaisesTheMaximumButNotTheMana()
        {
            CharacterBody sora = Game.Stage();
            NorleNex.SoraComponent mana = Game.Mana(sora);
            // Emptying the bar before levelling shows that recharging keeps the current mana at 0
            // while the maximum rises to 300.
            mana.SetManaToRed();
            sora.level = 99f;
            EngineDriver.Tick();
            Assert.Equal((300f, 0f), (mana.maxMana, mana.currentMana));
        }

        [Theory]
        [InlineData(new[] { 0, 1, 0, 0 }, 4, 2, 100f, typeof(Blizzaga))]
        [InlineData(new[] { 0, 0, 0, 0 }, 4, 2, 100f, typeof(Secondary))]
        [InlineData(new[] { 0, 0, 0, 0 }, 2, 4, 100f, typeof(Special))]
        [InlineData(new[] { 0, 0, 0, 1 }, 2, 4, 100f, typeof(Idle))]
        [InlineData(new[] { 0, 1, 1, 0 }, 2, 3, 100f, typeof(Firaga))]
        [InlineData(new[] { 0, 1, 0, 1 }, 2, 4, 100f, typeof(Idle))]
        [InlineData(new[] { 0, 1, 0, 0 }, 2, 2, 50f, typeof(Idle))]
        [InlineData(new[] { 0, 1, 1, 0 }, 3, 2, 100f, typeof(Blizzaga))]
        [InlineData(new[] { 0, 0, 1, 1 }, 3, 4, 100f, typeof(Idle))]
        [InlineData(new[] { 0, 0, 1, 0 }, 3, 3, 50f, typeof(Idle))]
        [InlineData(new[] { 0, 1, 0, 0 }, 1, 2, 100f, typeof(Blizzaga))]
        [InlineData(new[] { 0, 0, 1, 0 }, 1, 3, 100f, typeof(Firaga))]
        [InlineData(new[] { 0, 0, 0, 1 }, 1, 4, 100f, typeof(Lockout))]
        [InlineData(new[] { 0, 0, 0, 0 }, 1, 2, 0f, typeof(Lockout))]
        public void CastsChainIntoTheEquippedVariantOfTheButtonHeldUnlessTheBarIsRecharging(int[] variants, int first, int held, float mana, Type next)
        {
            CharacterBody sora = Game.Stage(variants);
            if (mana > 0f)
            {
                Game.Mana(sora).currentMana = mana;
            }
            else
            {
                // A starting mana of 0 means a bar that is already recharging, not just an empty
                // one.
                Game.Mana(sora).SetManaToRed();
            }
            EntityStateMachine weapon = Machine(sora, "Weapon");
            Game.Hold(sora, first, 0.04f);
            EntityState cast = weapon.state;
            In(sora).SetButton(held, true);
            // Stops once the cast has left its state or can be interrupted by a skill, which is
            // when a held button may chain.
            Assert.True(Until(() => weapon.state != cast || weapon.CanInterruptState(InterruptPriority.Skill)) < 2f);
            In(sora).SetButton(held, false);
            EngineDriver.Run(0.5f);

            // Leading Idle entries are skipped, so element 0 is the first cast and element 1 is
            // the state that followed it.
            Assert.IsType(next, Entered(sora, "Weapon").SkipWhile(s => s is Idle).ElementAt(1));
        }

        [Theory]
        [InlineData(typeof(Secondary), "Weapon")]
        [InlineData(typeof(Blizzaga), "Weapon")]
        [InlineData(typeof(Firaga), "Weapon")]
        [InlineData(typeof(Special), "Weapon")]
        [InlineData(typeof(Curaga), "Curaga")]
        public void EveryCastRefusedWhileTheBarRechargesDoesNothing(Type cast, string machine)
        {
            CharacterBody sora = Game.Stage();
            // Sora takes 50 damage so that a Curaga heal, if it happened, would appear in the heal
            // log.
            sora.healthComponent.TakeDamage(new DamageInfo { damage = 50f });
            Game.Mana(sora).SetManaToRed();
            EntityStateMachine esm = Machine(sora, machine);
            // The state is set directly instead of through a button, so only the cast's own
            // recharge check can refuse it. The two ticks let it enter and then fall back to Idle.
            esm.SetNextState((EntityState)Activator.CreateInstance(cast));
            EngineDriver.Tick();
            EngineDriver.Tick();

            Assert.IsType<Idle>(esm.state);
            if (cast == typeof(Curaga))
            {
                Assert.Empty(heals);
            }
        }

        /// <summary>
        /// Monsters are the Lemurian bodies, found by name token, in the scene's order; the tests
        /// rely on that order matching the spawn order.
        /// </summary>
        private List<HealthComponent> Monsters() => EngineDriver.Scene().Select(g => g.GetComponent<HealthComponent>())
            .Where(h => h != null && h.body.baseNameToken == "LEMURIAN_BODY_NAME").ToList();

        /// <summary>
        /// Allows 5 cm of error on positions.
        /// </summary>
        private static bool Near(Vector3 a, Vector3 b) => (a - b).magnitude < 0.05f;
    }
}
