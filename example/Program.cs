// The start: does the game's and BepInEx's part of loading the plug-in and running it, and prints what happens.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using EntityStates;
using R2API.Networking;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace Example
{
    /// <summary>
    /// Runs everything on one thread: parses the arguments, registers the plug-in, goes through
    /// character select, builds the stage, plays each step through EngineDriver ticks, then
    /// destroys the plug-in and counts the hooks still registered.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Used only when no step arguments are given. Each space-separated token goes to RunStep.
        /// For example, "primary:2.4" holds primary for 2.4 s, "move:1,0" sets the move vector to
        /// (1, 0, 0), and "wait:14" steps the game 14 s.
        /// </summary>
        private const string DefaultSteps = "primary:2.4 wait:1 move:1,0 utility wait:1 move:0,0 secondary wait:2 special wait:6 secondary wait:2 special wait:1 jump:1.5 wait:14";
        private static readonly string[] Usage =
        {
            "usage: dotnet run --project example -- [--variants S,U,X] [--skin N] [--level N] [--client] [step ...]",
            "  --variants S,U,X  secondary, utility and special variant (0 or 1 each: Thundaga/Blizzaga, Quick Run/Firaga, Magnega/Curaga)",
            "  --skin N          0 Final Sora, 1 Christmas Sora, 2 Anti sora",
            "  --level N         the body's level",
            "  --client          the player joins as a remote client (peer 1), not as the host",
            "  steps: primary|secondary|utility|special|jump[:seconds held], move:x,z, aim:x,y,z, skin:N, hit:damage, wait:seconds",
            "  default steps: " + DefaultSteps,
        };

        /// <summary>
        /// Assigned inside the AsClient callback in Main. RunStep, Run, PrintStatus and Loadout
        /// assume it is set. Watch's handlers are subscribed before the spawn, so the state handler
        /// reads it with ?.
        /// </summary>
        private static CharacterBody player;
        /// <summary>
        /// Number of deliveries per key of message type, destination and peers, filled by the
        /// delivered handler in Watch and printed sorted at the end.
        /// </summary>
        private static readonly Dictionary<string, int> messages = new Dictionary<string, int>();

        private static int Main(string[] args)
        {
            // One entry per skill slot, in primary, secondary, utility, special order; every slot
            // starts on its first variant.
            int[] variants = { 0, 0, 0, 0 };
            uint skin = 0;
            float level = 1f;
            bool client = false;
            var steps = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    // The argument after the flag is consumed with ++i so it is not taken as a
                    // step. A primary 0 is put in front, so "1,0,1" becomes {0, 1, 0, 1}. A
                    // missing value throws IndexOutOfRangeException and a non-number throws
                    // FormatException.
                    case "--variants": variants = new[] { 0 }.Concat(args[++i].Split(',').Select(int.Parse)).ToArray(); break;
                    case "--skin": skin = uint.Parse(args[++i]); break;
                    case "--level": level = Num(args[++i]); break;
                    case "--client": client = true; break;
                    // Returns before the plug-in or the game is touched.
                    case "--help": Console.WriteLine(string.Join(Environment.NewLine, Usage)); return 0;
                    // Anything else, unknown flags included, becomes a step; RunStep prints the
                    // usage and exits with code 2 on a name it does not know.
                    default: steps.Add(args[i]); break;
                }
            }
            if (steps.Count == 0)
            {
                steps.AddRange(DefaultSteps.Split(' '));
            }

            // BepInEx puts the plug-in component on its manager object; Awake registers everything.
            var manager = new GameObject("BepInEx_Manager");
            manager.AddComponent<NorleNex.PlayableSora>();
            // The game's catalog start, which runs BodyCatalog.Init through the plug-in's hook.
            GameSession.RunCatalogStart();

            // First throws InvalidOperationException if no survivor with that cachedName reached
            // GameSession.Survivors.
            SurvivorDef survivor = GameSession.Survivors.First(s => s.cachedName == "SORA_BODY");
            PrintCharacterSelect(survivor);
            ShowDisplay(survivor, (int)skin);
            PrintHooks(survivor);

            // Subscribed before the stage is built, so spawning and the first tick are already
            // logged.
            Watch();
            Console.WriteLine();
            Console.WriteLine("== Stage ==");
            GameSession.CreateStage();
            // A remote client owns its body, so the body's states run on that peer and its messages go through the host.
            int peer = client ? NetworkPeers.AddClient() : NetworkPeers.Host;
            // AsClient takes an Action, so the spawned body is stored into the field from inside
            // the lambda, while that peer is current.
            NetworkPeers.AsClient(peer, () => player = GameSession.SpawnPlayer(survivor, variants, skin, Vector3.zero));
            player.level = level;
            // Monster1 stands within the combo's reach, at a level that lets it take a whole combo.
            var monsters = new[] { (new Vector3(0f, 0f, 3f), false, 14f), (new Vector3(3f, 0f, 8f), false, 1f), (new Vector3(-6f, 0f, 12f), false, 1f), (new Vector3(6f, 0f, -6f), true, 1f) };
            // Each tuple is (position, boss flag, level). The flag goes to SpawnMonster and makes
            // the name "Boss"; the others get "Monster" plus their 1-based index, so index 0 is
            // Monster1.
            for (int i = 0; i < monsters.Length; i++)
            {
                CharacterBody monster = GameSession.SpawnMonster(monsters[i].Item1, monsters[i].Item2);
                monster.level = monsters[i].Item3;
                monster.gameObject.name = monsters[i].Item2 ? "Boss" : "Monster" + (i + 1);
            }
            // One tick before the first status line so the spawned objects have run a frame.
            EngineDriver.Tick();
            Console.WriteLine($"Spawned {player.name} for peer {peer} (loadout {string.Join("/", Loadout())}, skin {skin}, level {level}) and 4 monsters");
            PrintStatus();

            foreach (string step in steps)
            {
                Console.WriteLine($"> {step}");
                RunStep(step);
                PrintStatus();
            }

            // The HUD spectating a monster hides the mana bar; back on the player it shows again.
            CharacterBody other = UnityEngine.Object.FindObjectsOfType<CharacterBody>().FirstOrDefault(b => b != player);
            // When every monster died during the steps, only the player is targeted below, so just
            // the "shown" case is printed.
            if (other == null)
            {
                Console.WriteLine("HUD: no monster is left to point it at, so the bar can't be shown hiding");
            }
            // The ?. and the Where drop a missing monster. The player comes last, so the HUD is
            // left targeting the player.
            foreach (GameObject target in new[] { other?.gameObject, player.gameObject }.Where(t => t != null))
            {
                GameSession.Hud.targetBodyObject = target;
                EngineDriver.Tick();
                // The first Slider under the HUD, inactive ones included, is taken as the mana
                // bar; activeInHierarchy decides shown or hidden.
                Slider bar = GameSession.Hud.GetComponentsInChildren<Slider>(true).FirstOrDefault();
                Console.WriteLine($"HUD targets {target.name}: mana bar {(bar != null && bar.gameObject.activeInHierarchy ? "shown" : "hidden")} under {bar?.transform.parent?.name}");
            }

            PrintItemDisplays();
            Console.WriteLine();
            Console.WriteLine("== Messages delivered ==");
            foreach (var pair in messages.OrderBy(p => p.Key))
            {
                Console.WriteLine($"  {pair.Key} x{pair.Value}");
            }

            // Unloading the plug-in removes its hooks.
            UnityEngine.Object.Destroy(manager);
            // Unity defers Destroy to the end of the frame, so one tick must pass before the hook
            // counts are read.
            EngineDriver.Tick();
            // Sums the handlers still held by each of these On hook chains; together with the
            // detour count it shows what the plug-in left behind.
            int hooks = On.RoR2.UI.HUD.awake.Count + On.RoR2.CharacterModel.updateItemDisplay.Count + On.RoR2.CharacterModel.setEquipmentDisplay.Count
                + On.RoR2.CharacterModel.setKeyItemDisplay.Count + On.RoR2.Language.getLocalizedStringByToken.Count
                + On.RoR2.Language.tokenIsRegistered.Count + On.RoR2.BodyCatalog.init.Count;
            Console.WriteLine();
            Console.WriteLine($"Plug-in destroyed: {hooks} hooks and {MonoMod.RuntimeDetour.Hook.ActiveCount} detours left");
            return 0;
        }

        /// <summary>
        /// Every string goes through Text, so names and descriptions come through Language and any
        /// language hook the plug-in added.
        /// </summary>
        private static void PrintCharacterSelect(SurvivorDef survivor)
        {
            Console.WriteLine();
            Console.WriteLine("== Character select ==");
            Console.WriteLine("Survivor: " + Text(survivor.displayNameToken));
            Console.WriteLine("  " + Text(survivor.descriptionToken));

            // The prefab is fetched back from BodyCatalog by name, so what is printed is what the
            // catalog holds for that body.
            GameObject bodyPrefab = BodyCatalog.GetBodyPrefab(BodyCatalog.FindBodyIndex(survivor.bodyPrefab.name));
            CharacterBody body = bodyPrefab.GetComponent<CharacterBody>();
            Console.WriteLine($"Body: {bodyPrefab.name}, named \"{Text(body.baseNameToken)}\" ({Text(body.subtitleNameToken)})");
            Console.WriteLine($"  health {body.baseMaxHealth} (+{body.levelMaxHealth}/level), regen {body.baseRegen} (+{body.levelRegen}/level), "
                + $"armor {body.baseArmor}, damage {body.baseDamage}, move speed {body.baseMoveSpeed}, jump power {body.baseJumpPower}, jumps {body.baseJumpCount}");

            SkillLocator skills = bodyPrefab.GetComponent<SkillLocator>();
            Console.WriteLine($"Passive: {Text(skills.passiveSkill.skillNameToken)}: {Text(skills.passiveSkill.skillDescriptionToken)}");
            var slots = new[] { ("Primary", skills.primary), ("Secondary", skills.secondary), ("Utility", skills.utility), ("Special", skills.special) };
            foreach (var (slotName, slot) in slots)
            {
                // Lists every variant of each family, not only the one the loadout picks.
                foreach (var variant in slot.skillFamily.variants)
                {
                    Console.WriteLine($"{slotName}: {Text(variant.skillDef.skillNameToken)}: {Text(variant.skillDef.skillDescriptionToken)}");
                }
            }

            // true also searches inactive children, where the skin controller may sit.
            ModelSkinController skinController = bodyPrefab.GetComponentInChildren<ModelSkinController>(true);
            Console.WriteLine("Skins: " + string.Join(", ", skinController.skins.Select(s => Text(s.nameToken))));
        }

        // The display with the chosen skin, a skin change, and leaving character select.
        private static void ShowDisplay(SurvivorDef survivor, int skin)
        {
            GameObject display = GameSession.ShowCharacterSelect(survivor, skin);
            // 0.1 s of game time so the display's model and lobby sound have started before they
            // are read.
            EngineDriver.Run(0.1f);
            Console.WriteLine($"Display: skin {skin} shows {Model(display)}, lobby sound {Playing(display)}");
            // Picks a different skin to switch to: skin 1 goes to 0, any other skin goes to 1 (0 →
            // 1, 2 → 1).
            int other = skin == 1 ? 0 : 1;
            GameSession.SetDisplaySkin(other);
            EngineDriver.Run(0.1f);
            Console.WriteLine($"Display: skin {other} shows {Model(display)}");
            // The ids are collected before the display is hidden. The check below then asks
            // whether those same ids are still in AkSoundEngine.playing.
            uint[] ids = AkSoundEngine.playing.Values.Where(p => p.gameObject == display).Select(p => p.playingId).ToArray();
            display.SetActive(false);
            Console.WriteLine($"Display hidden: lobby sound {string.Join(", ", ids)} {(ids.Any(AkSoundEngine.playing.ContainsKey) ? "still playing" : "stopped")}");
            UnityEngine.Object.Destroy(display);
            EngineDriver.Tick();
        }

        private static void PrintHooks(SurvivorDef survivor)
        {
            Console.WriteLine($"Language: SORA_SPECIAL_NAME = \"{Language.GetString("SORA_SPECIAL_NAME")}\", COMMANDO_BODY_NAME = \"{Language.GetString("COMMANDO_BODY_NAME")}\"");
            Console.WriteLine($"Catalog name of {survivor.bodyPrefab.name}: {survivor.bodyPrefab.GetComponent<CharacterBody>().baseNameToken}");
            // CurrentSurvivor is read right after each preference change. The preference is left
            // on the survivor afterwards.
            var activity = new Assets.RoR2.Scripts.Platform.ActivityManager();
            GameSession.LocalUser.userProfile.SetSurvivorPreference(GameSession.Commando);
            string commando = activity.CurrentSurvivor.ToString();
            GameSession.LocalUser.userProfile.SetSurvivorPreference(survivor);
            Console.WriteLine($"Platform activity survivor: {commando} with Commando chosen, {activity.CurrentSurvivor} with Sora chosen");
        }

        // Prints what the game does while the player acts.
        private static void Watch()
        {
            // Logs every state entered on the player's machines, plus any StunState on any body,
            // so stuns on monsters show too.
            EntityStateMachine.stateEntered += (machine, state) =>
            {
                if (machine.gameObject == player?.gameObject || state is StunState)
                {
                    Log($"{machine.gameObject.name} {machine.customName}: {state.GetType().Name}" + (state is StunState stun ? $" for {stun.duration:0.##} s" : ""));
                }
            };
            HealthComponent.damageTaken += (victim, info, dealt) =>
                Log($"{victim.name} took {dealt:0.#} damage from {(info.attacker != null ? info.attacker.name : "?")} ({victim.health:0}/{victim.fullHealth:0}{(victim.alive ? "" : ", dead")})");
            HealthComponent.healed += (target, amount) => Log($"{target.name} healed {amount:0.#} ({target.health:0}/{target.fullHealth:0})");
            CharacterBody.buffAdded += (body, buff, duration) => Log($"{body.name} got buff {RoR2Content.Buffs.NameOf(buff)} for {duration:0.##} s");
            ProjectileManager.projectileFired += (go, info) => Log($"projectile {info.projectilePrefab.name} fired at {Vec(info.position)}");
            EffectManager.effectSpawned += (prefab, data, transmit) => Log($"effect {prefab.name} at {Vec(data.origin)}");
            AkSoundEngine.eventPosted += sound => Log($"sound {SoundName(sound.eventId)} -> playing id {sound.playingId}");
            // Deliveries are only counted here; Main prints the totals once, sorted by key.
            NetworkingAPI.delivered += (type, destination, from, to) =>
            {
                string key = $"{type.Name} to {destination}: peer {from} -> peer {to}";
                // The first delivery with a key stores 1, each later one adds 1.
                messages[key] = messages.TryGetValue(key, out int n) ? n + 1 : 1;
            };
        }

        private static void RunStep(string step)
        {
            // A step is name[:v1,v2,...]. "move:1,0" gives parts {"move", "1,0"} and values {"1",
            // "0"}; "utility" gives no values.
            string[] parts = step.Split(':');
            string[] values = parts.Length > 1 ? parts[1].Split(',') : new string[0];
            InputBankTest input = player.GetComponent<InputBankTest>();
            // The position in this array is the number passed to SetButton: jump 0, primary 1,
            // secondary 2, utility 3, special 4.
            int button = Array.IndexOf(new[] { "jump", "primary", "secondary", "utility", "special" }, parts[0]);
            if (button >= 0)
            {
                input.SetButton(button, true);
                // The button is held for the given seconds, or 0.1 s when no time is given, then
                // released. So "special" is a short press and "primary:2.4" holds through 2.4 s of
                // ticks.
                Run(values.Length > 0 ? Num(values[0]) : 0.1f);
                input.SetButton(button, false);
                return;
            }
            switch (parts[0])
            {
                // y is always 0. Fewer than two values throws IndexOutOfRangeException.
                case "move": input.moveVector = new Vector3(Num(values[0]), 0f, Num(values[1])); break;
                case "aim": input.aimDirection = new Vector3(Num(values[0]), Num(values[1]), Num(values[2])); break;
                // One tick so the new skin is applied before the status line.
                case "skin": player.skinIndex = uint.Parse(values[0]); EngineDriver.Tick(); break;
                case "hit":
                    // A monster's blow, so that a heal has something to restore.
                    CharacterBody monster = UnityEngine.Object.FindObjectsOfType<CharacterBody>().FirstOrDefault(b => b != player);
                    if (monster == null)
                    {
                        Console.WriteLine("  no monster is left to strike the player");
                        break;
                    }
                    // Only damage and attacker are set; the attacker is the first other body
                    // FindObjectsOfType returns.
                    player.healthComponent.TakeDamage(new DamageInfo { damage = Num(values[0]), attacker = monster.gameObject });
                    break;
                case "wait": Run(Num(values[0])); break;
                // Exits the process with code 2, skipping the rest of the run.
                default: Console.WriteLine(string.Join(Environment.NewLine, Usage)); Environment.Exit(2); break;
            }
        }

        // Steps the game for the given time, telling when a glide starts and ends.
        private static void Run(float seconds)
        {
            Animator animator = player.GetComponent<CharacterDirection>().modelAnimator;
            // The 0.001 s margin keeps float error in Time.time from adding one more tick. With
            // Time.time at 2.4 and one second asked, ticks run while Time.time is under 3.399.
            float end = Time.time + seconds - 0.001f;
            while (Time.time < end)
            {
                // isGliding is compared before and after each tick, so only changes are logged,
                // not every gliding tick.
                bool wasGliding = animator.GetBool("isGliding");
                EngineDriver.Tick();
                if (animator.GetBool("isGliding") != wasGliding)
                {
                    Vector3 v = player.GetComponent<CharacterMotor>().velocity;
                    // Only the horizontal speed is shown; the vertical velocity is dropped.
                    Log((wasGliding ? "glide ends" : "glide starts") + $" at height {player.transform.position.y:0.0}, speed {new Vector3(v.x, 0f, v.z).magnitude:0.0}");
                }
            }
        }

        private static void PrintStatus()
        {
            // mana may be null on a body without the component. The ?. and the null checks then
            // print empty values instead of throwing.
            NorleNex.SoraComponent mana = player.GetComponent<NorleNex.SoraComponent>();
            CharacterMotor motor = player.GetComponent<CharacterMotor>();
            // Found by name, inactive objects included, so the text is shown even while the bar is
            // hidden.
            TMPro.TextMeshProUGUI text = GameSession.Hud.GetComponentsInChildren<TMPro.TextMeshProUGUI>(true).FirstOrDefault(t => t.name == "SoraManaValueText");
            string speed = new Vector3(motor.velocity.x, 0f, motor.velocity.z).magnitude.ToString("0.0", CultureInfo.InvariantCulture);
            Console.WriteLine($"  [{Time.time:0.00}s] at {Vec(player.transform.position)} {(motor.isGrounded ? "grounded" : "airborne")}, speed {speed}, "
                + $"mana {mana?.currentMana:0}/{mana?.maxMana:0}{(mana != null && mana.isManaRecharging ? " (recharging)" : "")}, "
                + $"HUD \"{text?.text}\" {(text != null ? Colour(text.color) : "")}, model {Model(player.gameObject)}"
                + (player.GetComponentsInChildren<Transform>(true).Any(t => t.name == "AntiSoraShadowAura") ? " with shadow aura" : ""));
            // Spawned copies of the magnet prefab carry Unity's "(Clone)" suffix, so they are
            // matched by that name. Each orb is listed with its distance to every living monster.
            foreach (GameObject orb in EngineDriver.Scene().Where(g => g.name == NorleNex.Assets.MagnetPrefabName + "(Clone)"))
            {
                var near = UnityEngine.Object.FindObjectsOfType<CharacterBody>().Where(b => b != player && b.healthComponent.alive)
                    .Select(b => $"{b.name} {Vector3.Distance(b.transform.position, orb.transform.position):0.0} m");
                Console.WriteLine($"  orb {orb.name} at {Vec(orb.transform.position)}, monsters from it: {string.Join(", ", near)}");
            }
        }

        private static void PrintItemDisplays()
        {
            Console.WriteLine();
            Console.WriteLine("== Item displays ==");
            foreach (CharacterModel model in UnityEngine.Object.FindObjectsOfType<CharacterModel>())
            {
                // A body without an Inventory gets one added, so every model in the scene can be
                // given the item.
                Inventory inventory = model.body.GetComponent<Inventory>() ?? model.body.gameObject.AddComponent<Inventory>();
                inventory.GiveItem("Syringe");
                model.UpdateItemDisplay(inventory);
                // Only non-null entries of shownDisplays count as shown.
                Console.WriteLine($"  {model.body.name}: {model.shownDisplays.Count(d => d != null)} displays shown");
            }
        }

        /// <summary>
        /// Prefixes the game time in seconds, matching the status lines.
        /// </summary>
        private static void Log(string line) => Console.WriteLine($"  [{Time.time:0.00}s] {line}");

        private static IEnumerable<string> Loadout()
        {
            SkillLocator skills = player.GetComponent<SkillLocator>();
            // The skillName of the def each slot currently holds, in slot order.
            return new[] { skills.primary, skills.secondary, skills.utility, skills.special }.Select(s => s.skillDef.skillName);
        }

        // The Sora model under a body or display: the first child with an Animator that is not the game's own model.
        private static string Model(GameObject root)
        {
            // Matched by the name prefixes "model" or "ultf". GetComponentsInChildren without true
            // skips inactive objects, so a hidden model gives "none".
            Animator animator = root.GetComponentsInChildren<Animator>().FirstOrDefault(a => a.name.StartsWith("model") || a.name.StartsWith("ultf"));
            return animator != null ? animator.name : "none";
        }

        private static string Playing(GameObject go)
        {
            // The first playing sound bound to that object, if any.
            var sound = AkSoundEngine.playing.Values.FirstOrDefault(p => p.gameObject == go);
            return sound != null ? $"{SoundName(sound.eventId)} playing (id {sound.playingId})" : "not playing";
        }

        /// <summary>
        /// Reflection finds the public static field of PlayableSora.Sounds whose value equals the
        /// id and uses its name, else the number itself. Unboxing with (uint) throws
        /// InvalidCastException if such a field is not a uint.
        /// </summary>
        private static string SoundName(uint id) =>
            typeof(global::PlayableSora.Sounds).GetFields(BindingFlags.Public | BindingFlags.Static).FirstOrDefault(f => (uint)f.GetValue(null) == id)?.Name ?? id.ToString();

        private static string Colour(Color c) => $"rgb({c.r:0.##},{c.g:0.##},{c.b:0.##})";

        private static string Vec(Vector3 v) => string.Format(CultureInfo.InvariantCulture, "({0:0.0}, {1:0.0}, {2:0.0})", v.x, v.y, v.z);

        /// <summary>
        /// Invariant culture, so "2.4" parses with a dot whatever the machine's locale; bad text
        /// throws FormatException.
        /// </summary>
        private static float Num(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        // The game's Language lookup (so through the plug-in's hooks), with the rich-text tags left out.
        private static string Text(string token) => Regex.Replace(Language.GetString(token), "<[^>]+>", "");
    }
}
