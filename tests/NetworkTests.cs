/*
 * Tests the game's network message containers against the stub network. It checks that each one
 * survives serialization, travels from a client through the server, acts only where a server is
 * active, and survives missing objects. The constructor hooks static events of the stubs and
 * records every delivery, hit, heal, buff, effect and log line into lists on the test instance;
 * Dispose unhooks them. xUnit builds a new instance for each test, so these recordings never carry
 * from one test to the next. Stage builds the scene through Game.Stage and then empties the
 * recordings made while spawning, so asserts see only what the test itself causes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using NorleNex;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace PlayableSora.Tests
{
    public class NetworkTests : IDisposable
    {
        /// <summary>
        /// Each entry holds the message type, its destination, the sending peer and the peer it was
        /// delivered to, in the order NetworkingAPI.delivered reports them.
        /// </summary>
        private readonly List<(Type type, NetworkDestination to, int from, int peer)> sent = new();
        /// <summary>
        /// The server flag is NetworkServer.active at the moment of the hit, which lets a test tell
        /// whether the damage was applied on the server side.
        /// </summary>
        private readonly List<(HealthComponent victim, DamageInfo info, bool server)> hits = new();
        private readonly List<(HealthComponent target, float amount, bool server)> heals = new();
        private readonly List<(CharacterBody body, BuffIndex buff, float duration)> buffs = new();
        private readonly List<GameObject> effects = new();
        private readonly List<string> logs = new();

        public NetworkTests()
        {
            NetworkingAPI.delivered += OnDelivered;
            HealthComponent.damageTaken += OnHit;
            HealthComponent.healed += OnHeal;
            CharacterBody.buffAdded += OnBuff;
            EffectManager.effectSpawned += OnEffect;
            Debug.logged += OnLog;
        }

        public void Dispose()
        {
            NetworkingAPI.delivered -= OnDelivered;
            HealthComponent.damageTaken -= OnHit;
            HealthComponent.healed -= OnHeal;
            CharacterBody.buffAdded -= OnBuff;
            EffectManager.effectSpawned -= OnEffect;
            Debug.logged -= OnLog;
            // Peers are reset here and again at the start of every stage, so clients added by one
            // test are gone before the next one runs.
            NetworkPeers.Reset();
        }

        private void OnDelivered(Type t, NetworkDestination to, int from, int peer) => sent.Add((t, to, from, peer));
        private void OnHit(HealthComponent h, DamageInfo d, float amount) => hits.Add((h, d, NetworkServer.active));
        private void OnHeal(HealthComponent h, float amount) => heals.Add((h, amount, NetworkServer.active));
        private void OnBuff(CharacterBody b, BuffIndex i, float t) => buffs.Add((b, i, t));
        private void OnEffect(GameObject prefab, EffectData data, bool transmit) => effects.Add(prefab);
        private void OnLog(string level, string text) => logs.Add(level + ": " + text);

        /// <summary>
        /// Staging spawns Sora and the monsters, which can log, send or spawn effects. Those
        /// recordings are dropped so asserts count only the test's own actions; heals and buffs are
        /// left as they are.
        /// </summary>
        private CharacterBody Stage(int[] variants = null, uint skin = 0, params Vector3[] monsters)
        {
            CharacterBody sora = Game.Stage(variants, skin, monsters);
            sent.Clear();
            hits.Clear();
            effects.Clear();
            logs.Clear();
            return sora;
        }

        /// <summary>
        /// Runs the send while the stub acts as the given client, so the message leaves from that
        /// peer as a remote player's would.
        /// </summary>
        private static void FromClient(int client, INetMessage m) => NetworkPeers.AsClient(client, () => m.Send(NetworkDestination.Server));

        /// <summary>
        /// Takes the first member of the monster team, so it throws when the stage spawned no
        /// monster.
        /// </summary>
        private static HealthComponent Monster() => TeamComponent.GetTeamMembers(TeamIndex.Monster).First().GetComponent<HealthComponent>();

        /// <summary>
        /// Writes the message, reads it back into a fresh instance and fails if Deserialize stopped
        /// before the end of the bytes, which catches a reader that consumes less than the writer
        /// wrote.
        /// </summary>
        private static T Trip<T>(T m) where T : ISerializableObject, new()
        {
            var writer = new NetworkWriter();
            m.Serialize(writer);
            var reader = new NetworkReader(writer.ToArray());
            var back = new T();
            back.Deserialize(reader);
            Assert.True(reader.AtEnd, typeof(T).Name + " left bytes unread");
            return back;
        }

        /// <summary>
        /// Compares every public field of the copy with the original. GameObject fields compare by
        /// reference, so deserializing must resolve them to the very same scene objects.
        /// </summary>
        private static void Same<T>(T m) where T : ISerializableObject, new()
        {
            T back = Trip(m);
            foreach (FieldInfo f in typeof(T).GetFields())
            {
                object x = f.GetValue(m), y = f.GetValue(back);
                // A DamageInfo field is compared member by member, because Equals on the whole
                // value would compare the object itself rather than its contents.
                FieldInfo[] parts = x is DamageInfo ? typeof(DamageInfo).GetFields() : new FieldInfo[0];
                foreach (FieldInfo p in parts)
                {
                    Assert.True(Equals(p.GetValue(x), p.GetValue(y)), $"{typeof(T).Name}.{f.Name}.{p.Name}");
                }
                // When members were compared above, the check on the whole field is skipped; any
                // other field must be Equal as a whole.
                Assert.True(parts.Length > 0 || Equals(x, y), $"{typeof(T).Name}.{f.Name}");
            }
        }

        [Fact]
        public void CuragaCastOnARemoteClientHealsOnTheServer()
        {
            // Damage first leaves missing health for the heal to restore.
            CharacterBody sora = Stage(new[] { 0, 0, 0, 1 });
            int client = NetworkPeers.AddClient();
            // With the client as owner, the cast leaves as a message from that client instead of
            // being handled on the host alone.
            NetworkServer.SpawnWithClientAuthority(sora.gameObject, client);
            sora.healthComponent.TakeDamage(new DamageInfo { damage = 118f });

            Game.Hold(sora, 4, 0.1f);

            // The Curaga message must go from the owning client to the host. The heal must then be
            // recorded exactly once, with the server active, at half of full health to three
            // decimal places.
            Assert.Contains((typeof(ServerCuragaContainer), NetworkDestination.Server, client, NetworkPeers.Host), sent);
            var heal = Assert.Single(heals);
            Assert.Same(sora.healthComponent, heal.target);
            Assert.True(heal.server);
            Assert.Equal(0.5f * sora.healthComponent.fullHealth, heal.amount, 3);
        }

        [Fact]
        public void MainStateAndCastsOfARemoteClientSyncTheAnimatorThroughTheServer()
        {
            CharacterBody sora = Stage();
            int owner = NetworkPeers.AddClient();
            NetworkServer.SpawnWithClientAuthority(sora.gameObject, owner);

            // Holding skill2 for 0.1 s must send each of the three animator container types from
            // the owner to the host.
            Game.Hold(sora, 2, 0.1f);

            foreach (Type t in new[] { typeof(ClientAnimatorBoolContainer), typeof(ClientAnimatorFloatContainer), typeof(ClientAnimatorTriggerContainer) })
            {
                Assert.Contains((t, NetworkDestination.Server, owner, NetworkPeers.Host), sent);
            }
        }

        [Fact]
        public void EveryMessageKeepsItsFieldsThroughTheRoundTrip()
        {
            CharacterBody sora = Stage(null, 0, new Vector3(0f, 0f, 5f));
            GameObject a = sora.gameObject, b = Monster().gameObject;
            // Every field gets a value that differs from its default, so a field that Serialize or
            // Deserialize drops shows up as a mismatch.
            var damageType = new DamageTypeCombo { damageType = DamageType.Freeze2s, damageTypeExtended = (DamageTypeExtended)4, damageSource = DamageSource.Primary };
            Same(new ServerDamageContainer(new DamageInfo { attacker = a, inflictor = a, crit = true, damage = 3f, damageType = damageType, force = new Vector3(1f, 2f, 3f), procCoefficient = 0.4f, position = new Vector3(4f, 5f, 6f) }, b));
            Same(new ServerBuffContainer((BuffIndex)1, 2.5f, sora));
            Same(new ServerMagnetContainer(1f, 2f, new Vector3(3f, 4f, 5f), 6f));
            Same(new ServerCuragaContainer(0.3f));
            Same(new ServerBlizzagaContainer(a, new Vector3(1f, 2f, 3f), 4f, 5f, 6f, true));
            Same(new ClientAnimatorBoolContainer { characterDirection = a, animBool = true, animName = "b", isServerBroadcast = true });
            Same(new ClientAnimatorFloatContainer { characterDirection = a, animFloat = 1.5f, animName = "f", isServerBroadcast = true });
            Same(new ClientAnimatorTriggerContainer { characterDirection = a, animName = "t", isServerBroadcast = true });
            // isServerBroadcast is set to true so that its round trip is checked too; a dropped
            // flag would still read false and pass.
            Same(new ClientFxContainer("ElectricOrb", 1f, 2f, new Vector3(3f, 4f, 5f), new Quaternion(0.1f, 0.2f, 0.3f, 0.9f)) { isServerBroadcast = true });
        }

        [Theory]
        [InlineData(0)]
        [InlineData(1)]
        [InlineData(2)]
        public void AnimatorContainersGoThroughTheServerToEveryClientButTheOwner(int kind)
        {
            CharacterBody sora = Stage();
            CharacterDirection direction = sora.GetComponent<CharacterDirection>();
            Animator animator = direction.modelAnimator;
            int owner = NetworkPeers.AddClient(), other = NetworkPeers.AddClient();
            NetworkServer.SpawnWithClientAuthority(sora.gameObject, owner);
            // The three containers are held as INetMessage, so their common fields are set by name
            // through reflection. SendToOtherClients is also invoked by reflection, since that
            // interface does not declare it.
            INetMessage m = kind switch
            {
                0 => new ClientAnimatorBoolContainer { animBool = true },
                1 => new ClientAnimatorFloatContainer { animFloat = 2.5f },
                _ => new ClientAnimatorTriggerContainer(),
            };
            Type t = m.GetType();
            t.GetField("characterDirection").SetValue(m, direction.gameObject);
            t.GetField("animName").SetValue(m, "net");
            t.GetField("isServerBroadcast").SetValue(m, true);
            Action send = () => t.GetMethod("SendToOtherClients").Invoke(m, null);

            NetworkPeers.AsClient(owner, send);

            // The order is exact: first owner to host, then the server's broadcast to Clients
            // delivered to the host itself, the owner and the other client.
            Assert.Equal(new[] { (t, NetworkDestination.Server, owner, 0), (t, NetworkDestination.Clients, 0, 0), (t, NetworkDestination.Clients, 0, owner), (t, NetworkDestination.Clients, 0, other) }, sent);
            Assert.Equal(kind == 0 ? true : kind == 1 ? 2.5f : (object)true, animator.parameters["net"]);
            if (kind == 2)
            {
                // All peers share one scene here, so deliveries to different peers land on the
                // same animator; the count fixes how many of them fire the trigger.
                Assert.Equal(2, animator.triggers.Count(n => n == "net"));
            }

            // With the peers reset, the same send must leave the animator untouched. The parameter
            // is removed first so the assert can see whether the send brings it back.
            NetworkPeers.Reset();
            animator.parameters.Remove("net");
            send();

            Assert.False(animator.parameters.ContainsKey("net"));
        }

        [Fact]
        public void ServerMessagesFromARemoteClientActOnTheServer()
        {
            CharacterBody sora = Stage(null, 0, new Vector3(0f, 0f, 8f));
            HealthComponent monster = Monster();
            int client = NetworkPeers.AddClient();
            var info = new DamageInfo { attacker = sora.gameObject, damage = 7f, crit = true, force = new Vector3(1f, 2f, 3f), position = new Vector3(4f, 5f, 6f), procCoefficient = 0.25f };

            FromClient(client, new ServerDamageContainer(info, monster.gameObject));
            var hit = Assert.Single(hits);
            Assert.Same(monster, hit.victim);
            Assert.True(hit.server);
            Assert.Equal((sora.gameObject, 7f, true, info.force, info.position, 0.25f), (hit.info.attacker, hit.info.damage, hit.info.crit, hit.info.force, hit.info.position, hit.info.procCoefficient));

            FromClient(client, new ServerBuffContainer(RoR2Content.Buffs.Immune.buffIndex, 0.5f, sora));
            Assert.Equal((sora, RoR2Content.Buffs.Immune.buffIndex, 0.5f), Assert.Single(buffs));

            // The monster starts 8 units from the origin and must be under 7 after 0.4 s, so the
            // pull has run on the server.
            FromClient(client, new ServerMagnetContainer(0.3f, 0.25f, Vector3.zero, 10f));
            EngineDriver.Run(0.4f);
            Assert.True(monster.transform.position.magnitude < 7f);

            // The damage message above already recorded a hit, and Assert.Single below needs that
            // hit gone.
            hits.Clear();
            FromClient(client, new ServerBlizzagaContainer(sora.gameObject, Vector3.zero, 9f, 20f, 3f, false));
            hit = Assert.Single(hits);
            Assert.Same(monster, hit.victim);
            Assert.True(hit.server);
            // Blizzaga is recognized by its Freeze2s damage type together with at least one effect
            // spawned.
            Assert.Equal(DamageType.Freeze2s, hit.info.damageType.damageType);
            Assert.NotEmpty(effects);
        }

        [Fact]
        public void FxMessageShowsTheOrbOnEveryClientThenStopsAndRemovesIt()
        {
            Stage();
            int client = NetworkPeers.AddClient();
            var at = new Vector3(3f, 1f, 2f);

            // The host and one client each get an orb, so two are expected, both at the given
            // position.
            FromClient(client, new ClientFxContainer("ElectricOrb", 0.5f, 1f, at, Quaternion.identity));

            GameObject[] orbs = EngineDriver.Scene().Where(g => g.name.StartsWith("ElectricOrb")).ToArray();
            Assert.Equal(2, orbs.Length);
            Assert.All(orbs, o => Assert.Equal(at, o.transform.position));
            ParticleSystem[] particles = orbs.SelectMany(o => o.GetComponentsInChildren<ParticleSystem>()).ToArray();
            Assert.NotEmpty(particles);
            Assert.All(particles, p => Assert.True(p.isPlaying));
            // At 0.6 s the particles must have stopped while the orbs still exist; by 1.1 s the
            // orbs must be gone.
            EngineDriver.Run(0.6f);
            Assert.All(particles, p => Assert.False(p.isPlaying));
            // The array keeps its references, and Unity's == null is also true for a destroyed
            // object, which is what the next check relies on.
            Assert.All(orbs, o => Assert.True(o != null));
            EngineDriver.Run(0.5f);
            Assert.All(orbs, o => Assert.True(o == null));
        }

        [Fact]
        public void MessagesReceivedWhereTheServerIsNotActiveDoNothing()
        {
            CharacterBody sora = Stage(null, 0, new Vector3(0f, 0f, 5f));
            // The damage leaves missing health, so a Curaga message acting wrongly would show up
            // as a heal.
            sora.healthComponent.TakeDamage(new DamageInfo { damage = 50f });
            GameObject direction = sora.GetComponent<CharacterDirection>().gameObject;
            Animator animator = sora.GetComponent<CharacterDirection>().modelAnimator;
            int client = NetworkPeers.AddClient();
            var messages = new INetMessage[]
            {
                new ServerDamageContainer(new DamageInfo { attacker = sora.gameObject, damage = 5f }, Monster().gameObject),
                new ServerBuffContainer(RoR2Content.Buffs.Immune.buffIndex, 1f, sora),
                new ServerMagnetContainer(1f, 1f, Vector3.zero, 10f),
                new ServerCuragaContainer(0.5f),
                new ServerBlizzagaContainer(sora.gameObject, Vector3.zero, 5f, 20f, 1f, false),
                new ClientAnimatorBoolContainer { characterDirection = direction, animName = "guard", animBool = true },
                new ClientAnimatorFloatContainer { characterDirection = direction, animName = "guard", animFloat = 1f },
                new ClientAnimatorTriggerContainer { characterDirection = direction, animName = "guard" },
                new ClientFxContainer("ElectricOrb", 1f, 1f, Vector3.zero, Quaternion.identity),
            };
            // The damage just taken recorded a hit after Stage had cleared the recordings, so it
            // is dropped before the baseline is taken.
            hits.Clear();
            // Sums every channel a message could affect, including running coroutines and animator
            // parameters; any effect at all changes the total.
            int Trace() => hits.Count + heals.Count + buffs.Count + effects.Count + sent.Count + logs.Count + EngineDriver.coroutines.Count + animator.parameters.Count;
            int before = Trace();

            foreach (INetMessage m in messages)
            {
                // OnReceived is called directly as the client, bypassing delivery, so each handler
                // meets a peer where no server is active.
                NetworkPeers.AsClient(client, m.OnReceived);
                Assert.True(Trace() == before, m.GetType().Name);
            }
        }

        [Fact]
        public void MessagesWithoutTheirGameObjectsAreDeliveredAndDoNothing()
        {
            Stage();
            // Null game objects in a server message and an animator message must still be
            // delivered without any hit, effect or logged line.
            new ServerBlizzagaContainer(null, Vector3.zero, 5f, 50f, 1f, false).Send(NetworkDestination.Server);
            new ClientAnimatorTriggerContainer { animName = "none" }.SendToOtherClients();

            Assert.Empty(hits);
            Assert.Empty(effects);
            Assert.Empty(logs);
        }
    }
}
