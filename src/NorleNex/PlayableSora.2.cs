/*
 * Registers a playable survivor by cloning the commando body and display prefabs and reconfiguring
 * the clone's skills, stats, skins and main entity state. It also sets up MiniRpcLib actions
 * through which clients ask the server to deal damage, give buffs, pull enemies into a magnet
 * vortex, and relay animator changes and particle effects to other users. Awake fixes the call
 * order: assets load first because registration reads icons from Assets, then the survivor is
 * registered, then the RPC actions are created. Server-side handlers pass animator and effect
 * containers back out through matching client-targeted actions, which run them locally. The static
 * action fields are the shared handles the rest of the mod uses to send these requests.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Linq;
using BepInEx;
using EntityStates;
using EntityStates.Mage.Weapon;
using KinematicCharacterController;
using MiniRpcLib;
using MiniRpcLib.Action;
using R2API;
using R2API.Utils;
using RoR2;
using RoR2.Networking;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;
using SerializableEntityStateType = EntityStates.SerializableEntityStateType;

namespace NorleNex
{
    /// <summary>
    /// Both R2API and MiniRpcLib are hard dependencies, so BepInEx loads them first and skips this
    /// plugin if either is absent. The submodule list requests the R2API parts the registration
    /// code calls.
    /// </summary>
    [BepInDependency("com.bepis.r2api", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("dev.wildbook.libminirpc", BepInDependency.DependencyFlags.HardDependency)]
    [R2APISubmoduleDependency(nameof(SurvivorAPI), nameof(LoadoutAPI), nameof(EffectAPI), nameof(AssetPlus), nameof(PrefabAPI))]
    [BepInPlugin(MODUID, "PlayableSora", "1.0.7")]
    
    public class PlayableSora : BaseUnityPlugin
    {
        /// <summary>
        /// The same identifier keys both the BepInEx plugin and the MiniRpc instance created in
        /// RegisterNetworking.
        /// </summary>
        public const string MODUID = "com.Selvinia.PlayableSora";
        #region Network Declarations
        /// <summary>
        /// These handles stay null until RegisterNetworking has run, so invoking one before Awake
        /// finishes would throw. The Target passed at registration decides which side runs each
        /// handler, not the field name: NetRequestSpawnFx runs on clients, while
        /// NetServerRequestSpawnFx runs on the server.
        /// </summary>
        public static IRpcAction<ServerDamageContainer> NetRequestDoDamage = null;
        public static IRpcAction<ServerBuffContainer> NetRequestGiveBuff = null;
        public static IRpcAction<ClientFxContainer> NetRequestSpawnFx = null;
        public static IRpcAction<ClientFxContainer> NetServerRequestSpawnFx = null;
        public static IRpcAction<ServerMagnetContainer>  NetServerRequestMagnetLogic = null;
        /// <summary>
        /// Animator changes travel in pairs. The Server action receives a container from one
        /// client, and its handler re-sends the container through the Client action to every other
        /// user.
        /// </summary>
        public static IRpcAction<ClientAnimatorBoolContainer> NetServerRequestAnimBool = null;
        public static IRpcAction<ClientAnimatorBoolContainer> NetClientRequestAnimBool = null;
        public static IRpcAction<ClientAnimatorFloatContainer> NetServerRequestAnimFloat = null;
        public static IRpcAction<ClientAnimatorFloatContainer> NetClientRequestAnimFloat = null;
        public static IRpcAction<ClientAnimatorTriggerContainer> NetServerRequestAnimTrigger = null;
        public static IRpcAction<ClientAnimatorTriggerContainer> NetClientRequestAnimTrigger = null;
        #endregion
        
        /// <summary>
        /// Assets must be populated before RegisterSora, because the skins, portrait and skill
        /// icons read Assets fields while the survivor is built.
        /// </summary>
        private void Awake()
        {
            Assets.PopulateAssets();
            RegisterSora();
            RegisterNetworking();
        }

        private void RegisterNetworking()
        {
            // Because the fields are static, the null checks keep each action from being
            // registered a second time if Awake runs again.
            var instance = MiniRpcLib.MiniRpc.CreateInstance(MODUID);
            // Each RegisterAction pairs a target side with the handler that runs there. The
            // returned handle is what senders call Invoke on.
            if(NetRequestDoDamage == null) NetRequestDoDamage = instance.RegisterAction<ServerDamageContainer>(Target.Server, RPCHandleServerDamage);
            if(NetRequestGiveBuff == null) NetRequestGiveBuff = instance.RegisterAction<ServerBuffContainer>(Target.Server, RPCHandleServerBuff);
            if(NetRequestSpawnFx == null) NetRequestSpawnFx = instance.RegisterAction<ClientFxContainer>(Target.Client, RPCHandleClientFx);
            if (NetServerRequestSpawnFx == null) NetServerRequestSpawnFx = instance.RegisterAction<ClientFxContainer>(Target.Server, RPCHandleServerToClientFx); 
            if (NetServerRequestMagnetLogic == null) NetServerRequestMagnetLogic = instance.RegisterAction<ServerMagnetContainer>(Target.Server, RPCHandleMagnetVelocity);
            if (NetServerRequestAnimBool == null) NetServerRequestAnimBool = instance.RegisterAction<ClientAnimatorBoolContainer>(Target.Server, RPCHandleServerAnimBool);
            if (NetClientRequestAnimBool == null) NetClientRequestAnimBool = instance.RegisterAction<ClientAnimatorBoolContainer>(Target.Client, RPCHandleClientAnimBool);
            if (NetServerRequestAnimFloat == null) NetServerRequestAnimFloat = instance.RegisterAction<ClientAnimatorFloatContainer>(Target.Server, RPCHandleServerAnimFloat);
            if (NetClientRequestAnimFloat == null) NetClientRequestAnimFloat = instance.RegisterAction<ClientAnimatorFloatContainer>(Target.Client, RPCHandleClientAnimFloat);
            if (NetServerRequestAnimTrigger == null) NetServerRequestAnimTrigger = instance.RegisterAction<ClientAnimatorTriggerContainer>(Target.Server, RPCHandleServerAnimTrigger);
            if (NetClientRequestAnimTrigger == null) NetClientRequestAnimTrigger = instance.RegisterAction<ClientAnimatorTriggerContainer>(Target.Client, RPCHandleClientAnimTrigger);
        }

        private void RegisterSora()
        {
            // Cloning commando supplies every component the code below reconfigures: skill
            // locator, state machine, skin controller and character body. The untouched original
            // is loaded separately so the clone can fall back on its values.
            GameObject soraPrefab = PrefabAPI.InstantiateClone(Resources.Load<GameObject>("prefabs/characterbodies/commandobody"), "SoraBody");
            GameObject oldSoraPrefab = Resources.Load<GameObject>("prefabs/characterbodies/commandobody");
            GameObject display = PrefabAPI.InstantiateClone(Resources.Load<GameObject>("prefabs/characterdisplays/commandodisplay"), "SoraDisplay");
            soraPrefab.AddComponent<SoraComponent>();
            display.AddComponent<SoraDisplayComponent>();
            // GetComponentInChildren returns null when the clone has no FootstepHandler, so the
            // handler is only destroyed if it exists.
            var footstep = soraPrefab.GetComponentInChildren<FootstepHandler>();
            if(footstep != null) Destroy(footstep);

            // Skills are rebuilt on the clone's SkillLocator before the body is configured.
            // RegisterSkills must read commando's original secondary state-machine name before it
            // replaces the families.
            RegisterSkills(soraPrefab);
            CharacterBody soraBody = soraPrefab.GetComponentInChildren<CharacterBody>();
            // The lambda adds the clone when BodyCatalog builds its list. Because this runs in
            // Awake, the clone exists before the catalog initialises.
            BodyCatalog.getAdditionalEntries += list => list.Add(soraPrefab);
            soraBody.baseNameToken = "Sora";
            RegisterStats(soraBody);
            if (soraBody.preferredPodPrefab == null)
                soraBody.preferredPodPrefab = oldSoraPrefab.GetComponentInChildren<CharacterBody>().preferredPodPrefab; //set pod from fresh template
            // The main state type is the state the body's machine enters at start and returns to
            // when it goes back to main, so the body idles in EntityStates.Sora.Sora instead of
            // commando's state.
            var stateMachine = soraBody.GetComponent<EntityStateMachine>();
            stateMachine.mainStateType = new SerializableEntityStateType(typeof(EntityStates.Sora.Sora));
            soraBody.portraitIcon = Assets.SoraIcon.texture;

            var controller = soraPrefab.GetComponentInChildren<ModelSkinController>();
            // Resizing to 2 keeps element 0, commando's default skin, and adds an empty slot at
            // index 1. Both new SkinDefs copy renderers, root object, base skins, meshes and
            // activations from element 0.
            Array.Resize(ref controller.skins, 2);
            var baseSkin = LoadoutAPI.CreateNewSkinDef(new LoadoutAPI.SkinDefInfo
            {
                NameToken = "Base Sora",
                RendererInfos = controller.skins.First().rendererInfos,
                RootObject = controller.skins.First().rootObject,
                UnlockableName = "",
                BaseSkins = controller.skins.First().baseSkins,
                Icon = Assets.SoraIcon
            });
            // SkinDefInfo does not carry mesh replacements or object activations here, so they are
            // copied onto the created def afterwards.
            baseSkin.meshReplacements = controller.skins.First().meshReplacements;
            baseSkin.gameObjectActivations = controller.skins.First().gameObjectActivations;
            controller.skins[0] = baseSkin;
            // By this point First() returns baseSkin, which holds the values copied from the
            // original. The second skin therefore shares renderers and meshes and differs only in
            // name token and icon.
            var christmasSkin = LoadoutAPI.CreateNewSkinDef(new LoadoutAPI.SkinDefInfo
            {
                NameToken = "Christmas",
                RendererInfos = controller.skins.First().rendererInfos,
                RootObject = controller.skins.First().rootObject,
                UnlockableName = "",
                BaseSkins = controller.skins.First().baseSkins,
                Icon = Assets.S_XM_ICON
            });
            christmasSkin.meshReplacements = controller.skins.First().meshReplacements;
            christmasSkin.gameObjectActivations = controller.skins.First().gameObjectActivations;
            controller.skins[1] = christmasSkin;

            // The SurvivorDef links the body prefab with the display prefab shown on character
            // select. The survivor index is set by a fixed cast rather than taken from the
            // catalog.
            var soraSurvivor = new SurvivorDef
            {
                name = "SORA_BODY",
                bodyPrefab = soraPrefab,
                descriptionToken = "Kingdom Hearts, is light...",
                displayPrefab = display,
                primaryColor = new Color(1, 1, 1),
                unlockableName = "Sora",
                survivorIndex = (SurvivorIndex) 10
            };
            SurvivorAPI.AddSurvivor(soraSurvivor);
            // The hook calls the original Init first, so the clone has been indexed through
            // getAdditionalEntries. It then finds the clone by the "SoraBody" name given to
            // InstantiateClone and sets the name token again on the catalog's copy.
            On.RoR2.BodyCatalog.Init += (orig) =>
            {
                orig();
                int bodyIndex = BodyCatalog.FindBodyIndex("SoraBody");
                GameObject bodyPrefab = BodyCatalog.GetBodyPrefab(bodyIndex);
                bodyPrefab.GetComponent<CharacterBody>().baseNameToken = "Sora";
            };
        }
        
        /// <summary>
        /// Values marked level grow per level above the first. For example, at level 3 max health
        /// is 145 + 45 × 2 = 235 and regen is 4 + 0.7 × 2 = 5.4. A jump count of 2 allows one extra
        /// jump in midair.
        /// </summary>
        private void RegisterStats(CharacterBody soraBody)
        {
            soraBody.baseJumpPower  = 20;
            soraBody.baseJumpCount = 2;
            soraBody.baseMaxHealth = 145;
            soraBody.levelMaxHealth = 45;

            soraBody.baseRegen = 4;
            soraBody.levelRegen = 0.7f;
            
            soraBody.baseArmor = 18;
        }

        private void RegisterSkills(GameObject soraPrefab)
        {
            // Each region below builds one SkillDef and wraps it in a single-variant SkillFamily.
            // The families are registered and swapped into the locator at the end.
            SkillLocator skill = soraPrefab.GetComponentInChildren<SkillLocator>();
            #region Passive
                // The passive only supplies the name, description and icon shown for the skill.
                // Nothing in this method makes gliding happen.
                skill.passiveSkill.enabled = true;
                skill.passiveSkill.skillDescriptionToken = "Hold Jump while in midair to glide at high speed.";
                skill.passiveSkill.skillNameToken = "Superglide";
                skill.passiveSkill.icon = Assets.GlideIcon;
            #endregion
            #region MainSkill
                SkillDef swipe = ScriptableObject.CreateInstance<SkillDef>();
                swipe.activationState = new SerializableEntityStateType(typeof(EntityStates.Sora.Primary));
                // The SerializableEntityStateType keeps its state as a type name string in the
                // private _typeName field. This reflection write stores the assembly-qualified
                // name so the type can resolve from this plugin's assembly. If the field is not
                // found, the null-conditional calls skip the write silently.
                var fieldInfo = typeof(SerializableEntityStateType)?.GetField("_typeName", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                fieldInfo?.SetValue(swipe.activationState, typeof(EntityStates.Sora.Primary)?.AssemblyQualifiedName);
                swipe.baseRechargeInterval = 1f;
                swipe.baseMaxStock = 1;
                swipe.rechargeStock = 1;
                swipe.skillName = "SoraSwipe";
                swipe.skillNameToken = "Final Arts";
                swipe.skillDescriptionToken = "Sora attacks with both his keyblades, unleashing an attack depending on whether he is aerial or not.";
                // All four skills borrow commando's secondary state-machine name, read before the
                // secondary family is replaced. They therefore share one state machine, and
                // interruptPriority decides which skill may cut off another.
                swipe.activationStateMachineName = skill.secondary.skillFamily.variants[0].skillDef.activationStateMachineName;
                swipe.isBullets = false;
                swipe.beginSkillCooldownOnSkillEnd = true;
                // Any lets every other skill interrupt the primary, while the secondary and
                // special use PrioritySkill and the dash uses Pain.
                swipe.interruptPriority = InterruptPriority.Any;
                swipe.isCombatSkill = true;
                swipe.noSprint = false;
                swipe.canceledFromSprinting = false;
                swipe.mustKeyPress = true;
                // One stock is required but none is consumed, so the stock stays at its maximum of
                // one for this skill. The same holds for the secondary and special.
                swipe.requiredStock = 1;
                swipe.stockToConsume = 0;
                swipe.icon = Assets.AttackIcon;

                var swipeSkillFamily = ScriptableObject.CreateInstance<SkillFamily>();
                swipeSkillFamily.defaultVariantIndex = 0;
                swipeSkillFamily.variants = new[]{new SkillFamily.Variant() {skillDef = swipe, unlockableName = "", viewableNode = new ViewablesCatalog.Node("M1", false, null)}};
                swipeSkillFamily.name = "soraPrimary";
            #endregion
            #region Beta
            
                SkillDef thundaga = ScriptableObject.CreateInstance<SkillDef>();
                thundaga.activationState = new SerializableEntityStateType(typeof(EntityStates.Sora.Secondary));
                fieldInfo = typeof(SerializableEntityStateType)?.GetField("_typeName", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                fieldInfo?.SetValue(thundaga.activationState, typeof(EntityStates.Sora.Secondary)?.AssemblyQualifiedName);
                // The secondary is marked noSprint, so using it ends sprinting, unlike the
                // primary.
                thundaga.baseRechargeInterval = 1;
                thundaga.baseMaxStock = 1;
                thundaga.rechargeStock = 1;
                thundaga.skillName = "Thundaga";
                thundaga.skillNameToken = "Thundaga"; 
                thundaga.skillDescriptionToken = "Sora calls down 7 bolts of lightning to strike nearby enemies.";
                thundaga.activationStateMachineName = skill.secondary.skillFamily.variants[0].skillDef.activationStateMachineName;
                thundaga.isBullets = false;
                thundaga.beginSkillCooldownOnSkillEnd = true;
                thundaga.interruptPriority = InterruptPriority.PrioritySkill;
                thundaga.isCombatSkill = true;
                thundaga.noSprint = true;
                thundaga.canceledFromSprinting = false;
                thundaga.mustKeyPress = true;
                thundaga.requiredStock = 1;
                thundaga.stockToConsume = 0;
                thundaga.icon = Assets.ThundagaIcon;
                var thundagaSkillFamily = ScriptableObject.CreateInstance<SkillFamily>();
                thundagaSkillFamily.defaultVariantIndex = 0;
                thundagaSkillFamily.variants = new[]{new SkillFamily.Variant() {skillDef = thundaga, unlockableName = "", viewableNode = new ViewablesCatalog.Node("M1", false, null)}};
                thundagaSkillFamily.name = "thundaga";
            #endregion
            #region Utility
            
                SkillDef dash = ScriptableObject.CreateInstance<SkillDef>();
                dash.activationState = new SerializableEntityStateType(typeof(EntityStates.Sora.Dash));
                fieldInfo = typeof(SerializableEntityStateType)?.GetField("_typeName", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                fieldInfo?.SetValue(dash.activationState, typeof(EntityStates.Sora.Dash)?.AssemblyQualifiedName);
                dash.baseRechargeInterval = 1;
                dash.baseMaxStock = 1;
                dash.rechargeStock = 1;
                dash.skillName = "quickrun";
                dash.skillNameToken = "Quick Run"; 
                dash.skillDescriptionToken = "Perform a quick dash in given direction. Grants invincibility.";
                dash.activationStateMachineName = skill.secondary.skillFamily.variants[0].skillDef.activationStateMachineName;
                dash.isBullets = false;
                dash.beginSkillCooldownOnSkillEnd = true;
                dash.interruptPriority = InterruptPriority.Pain;
                // Marking the dash as a non-combat skill means using it does not count as a combat
                // action for the body.
                dash.isCombatSkill = false;
                dash.noSprint = true;
                dash.canceledFromSprinting = false;
                dash.mustKeyPress = true;
                dash.requiredStock = 1;
                // The dash is the only skill that spends its stock. After it runs, the charge
                // returns one second after the dash state ends, because the cooldown starts on
                // skill end.
                dash.stockToConsume = 1;
                dash.icon = Assets.DashIcon;
                var dashSkillFamily = ScriptableObject.CreateInstance<SkillFamily>();
                dashSkillFamily.defaultVariantIndex = 0;
                dashSkillFamily.variants = new[]{new SkillFamily.Variant() {skillDef = dash, unlockableName = "", viewableNode = new ViewablesCatalog.Node("M1", false, null)}};
                dashSkillFamily.name = "quick run";
            #endregion
            #region Special
                SkillDef magnet = ScriptableObject.CreateInstance<SkillDef>();
                magnet.activationState = new SerializableEntityStateType(typeof(EntityStates.Sora.Special));
                fieldInfo = typeof(SerializableEntityStateType)?.GetField("_typeName", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                fieldInfo?.SetValue(magnet.activationState, typeof(EntityStates.Sora.Special)?.AssemblyQualifiedName);
                magnet.baseRechargeInterval = 1;
                magnet.baseMaxStock = 1;
                magnet.rechargeStock = 1;
                magnet.skillName = "magnet";
                magnet.skillNameToken = "Magnega"; 
                magnet.skillDescriptionToken = "Sora creates a vortex of magnetic force which draws in nearby enemies, stunning them.";
                magnet.activationStateMachineName = skill.secondary.skillFamily.variants[0].skillDef.activationStateMachineName;
                magnet.isBullets = false;
                magnet.beginSkillCooldownOnSkillEnd = true;
                magnet.interruptPriority = InterruptPriority.PrioritySkill;
                magnet.isCombatSkill = false;
                magnet.noSprint = true;
                magnet.canceledFromSprinting = false;
                magnet.mustKeyPress = true;
                magnet.requiredStock = 1;
                magnet.stockToConsume = 0;
                magnet.icon = Assets.MagnetIcon;
                var magnetSkillFamily = ScriptableObject.CreateInstance<SkillFamily>();
                magnetSkillFamily.defaultVariantIndex = 0;
                magnetSkillFamily.variants = new[]{new SkillFamily.Variant() {skillDef = magnet, unlockableName = "", viewableNode = new ViewablesCatalog.Node("M1", false, null)}};
                magnetSkillFamily.name = "magnet";
            #endregion
            // Each entity state type, SkillDef and SkillFamily is registered with LoadoutAPI so
            // the game's catalogs contain them before the locator points at the new families.
            LoadoutAPI.AddSkill(typeof(EntityStates.Sora.Primary));
            LoadoutAPI.AddSkillDef(swipe);
            LoadoutAPI.AddSkillFamily(swipeSkillFamily);
            LoadoutAPI.AddSkill(typeof(EntityStates.Sora.Secondary));
            LoadoutAPI.AddSkillDef(thundaga);
            LoadoutAPI.AddSkillFamily(thundagaSkillFamily);
            LoadoutAPI.AddSkill(typeof(EntityStates.Sora.Dash));
            LoadoutAPI.AddSkillDef(dash);
            LoadoutAPI.AddSkillFamily(dashSkillFamily);
            LoadoutAPI.AddSkill(typeof(EntityStates.Sora.Special));
            LoadoutAPI.AddSkillDef(magnet);
            LoadoutAPI.AddSkillFamily(magnetSkillFamily);
            //setting field value ensures these new skills/skillfamilies are applied
            Reflection.SetFieldValue(skill.primary, "_skillFamily", swipeSkillFamily);
            // The same private-field write is repeated for each remaining slot, so all four slots
            // use the new families rather than commando's.
            Reflection.SetFieldValue(skill.secondary, "_skillFamily", thundagaSkillFamily);
            Reflection.SetFieldValue(skill.utility, "_skillFamily", dashSkillFamily);
            Reflection.SetFieldValue(skill.special, "_skillFamily", magnetSkillFamily);
        }

        private void GameNetworkManager_OnClientConnect(On.RoR2.Networking.GameNetworkManager.orig_OnClientConnect orig, RoR2.Networking.GameNetworkManager self, UnityEngine.Networking.NetworkConnection conn)
        {
        }

        #region Utility Methods 
        /// <summary>
        /// Only spawns the effect on the calling machine, with no network traffic. The instance is
        /// destroyed after duration seconds.
        /// </summary>
        public static void PlayFx(GameObject fx, Vector3 pos, Quaternion rotation, float duration)
        {
            var obj = UnityEngine.Object.Instantiate(fx, pos, rotation);
            UnityEngine.Object.Destroy(obj, duration);
        }
        #endregion
        #region Animations
        //Bool Anim
        [Server]
        private void RPCHandleServerAnimBool(RoR2.NetworkUser sender, ClientAnimatorBoolContainer container)
        {
            try
            {
                // Every connected user except the sender receives the container, so the client
                // that made the change is not sent it back. When sender is null, no one is
                // skipped.
                foreach (var user in NetworkUser.readOnlyInstancesList)
                {
                    if (sender != null)
                        if (sender.netId == user.netId)
                        {
                            continue;
                        }
                    NetClientRequestAnimBool.Invoke(container, user);
                }
                
            }
            catch (Exception)
            {
            }
        }
        [Client]
        private void RPCHandleClientAnimBool(RoR2.NetworkUser sender, ClientAnimatorBoolContainer container)
        {
            try
            {
                // The client applies the received animator change through the container's own
                // Execute.
                container.Execute();
            }
            catch (Exception)
            {
            }
        }
        
        //Float Anim
        
        [Server]
        private void RPCHandleServerAnimFloat(RoR2.NetworkUser sender, ClientAnimatorFloatContainer container)
        {
            try
            {
                // The relay uses the same sender-exclusion rule as the bool relay.
                foreach (var user in NetworkUser.readOnlyInstancesList)
                {
                    if (sender != null)
                        if (sender.netId == user.netId)
                        {
                            continue;
                        }
                    NetClientRequestAnimFloat.Invoke(container, user);
                }
                
            }
            catch (Exception)
            {
            }
        }
        [Client]
        private void RPCHandleClientAnimFloat(RoR2.NetworkUser sender, ClientAnimatorFloatContainer container)
        {
            try
            {
                container.Execute();
            }
            catch (Exception)
            {
            }
        }
        //Triggers
        
        [Server]
        private void RPCHandleServerAnimTrigger(RoR2.NetworkUser sender, ClientAnimatorTriggerContainer container)
        {
            try
            {
                // The relay uses the same sender-exclusion rule as the other animator relays.
                foreach (var user in NetworkUser.readOnlyInstancesList)
                {
                    if (sender != null)
                    {
                        if(sender.netId == user.netId)
                        {
                            continue;
                        }
                    }
                    
                    NetClientRequestAnimTrigger.Invoke(container, user);
                }
                
            }
            catch (Exception)
            {
            }
        }
        [Client]
        private void RPCHandleClientAnimTrigger(RoR2.NetworkUser sender, ClientAnimatorTriggerContainer container)
        {
            try
            {
                container.Execute();
            }
            catch (Exception)
            {
            }
        }
        #endregion
        #region RPCS
        [Server]
        private void RPCHandleServerDamage(NetworkUser sender, ServerDamageContainer container)
        {
            try
            {
                // The container applies the damage itself on the server. A failure is logged
                // rather than thrown back into the RPC layer.
                container.DealDamage();
            }
            catch (Exception e)
            {
                Debug.LogError("[PlayableSora] The server could not apply damage: " + e);
            }
        }
        
        [Server]
        private void RPCHandleMagnetVelocity(NetworkUser sender, ServerMagnetContainer container)
        {
            // The vortex runs as a coroutine on this plugin object, so it spans many physics steps
            // without blocking the RPC handler.
            StartCoroutine(RPCMagnetSpin(container));
        }

        /// <summary>
        /// Each physics step, the coroutine pulls and stuns nearby monsters while the elapsed time
        /// is within orbDuration. It then idles until 95% of killTime and finally releases every
        /// body it touched. For example, with orbDuration 3 and killTime 4, enemies are pulled for
        /// about 3 s, released at about 3.8 s, and left alone in between.
        /// </summary>
        private IEnumerator RPCMagnetSpin(ServerMagnetContainer magnet)
        {
            // The lists record each touched component once, so the cleanup after the loop can undo
            // flight, ungrounding and velocity.
            List<TeamComponent> closeList = new List<TeamComponent>();
            List<KinematicCharacterMotor> kineList = new List<KinematicCharacterMotor>();
            List<CharacterMotor> motorList = new List<CharacterMotor>();
            List<Rigidbody> rbList = new List<Rigidbody>();
            // Only the Monster team is gathered, once before the loop. The distance filter below
            // is then re-run on that collection every step.
            var teamMembers = TeamComponent.GetTeamMembers(TeamIndex.Monster);
            float stopWatch = 0f;
            while (stopWatch < magnet.killTime*0.95f)
            {
                if(stopWatch <= magnet.orbDuration)
                {
                    // Recomputing the in-range set each step means enemies walking into range are
                    // pulled later. Enemies leaving range stop being driven but stay in the
                    // restore lists.
                    closeList = teamMembers.Where(x => Vector3.Distance(magnet.spawnPoint,x.transform.position) < magnet.maxDistanceFromOrb).ToList();
                    foreach (var enemy in closeList)
                    {
                        if (enemy == null)
                        {
                            continue;
                        }
                        var rb = enemy.GetComponentInChildren<Rigidbody>();
                        var motor = enemy.GetComponentInChildren<CharacterMotor>();
                        var kinematic = enemy.GetComponentInChildren<KinematicCharacterMotor>();
                        if (rb == null)
                        {
                            continue;
                        }
                        var body = enemy.GetComponentInChildren<CharacterBody>();
                        if (body == null)
                        {
                            continue;                           
                        }
                        // Bosses and elites are never pulled or stunned. Bodies without a
                        // rigidbody, a body, a health component, or that are dead are also
                        // skipped.
                        if (body.isBoss)
                        {
                            continue;
                        }
                        if (body.isElite)
                        {
                            continue;
                        }
                        if (body.healthComponent == null)
                        {
                            continue;
                        }
                        if (body.healthComponent.alive == false)
                        {
                            continue;
                        }
                        // The pull points from the enemy toward the orb. Crossing it with world up
                        // gives a horizontal tangent that makes the enemy circle the orb.
                        Vector3 directionVec = (magnet.spawnPoint - enemy.transform.position).normalized;
                        Vector3 tangentVec = Vector3.Cross(directionVec, Vector3.up);
                        float dist = Vector3.Distance(magnet.spawnPoint, enemy.transform.position);
                        if(!rbList.Contains(rb)) rbList.Add(rb);
                        // Inward speed is twice the distance, capped at 16: 5 units away gives 10,
                        // and 10 units gives 16. A sideways 10 is added along the tangent. An
                        // enemy straight above or below the orb gets a zero tangent and no spin.
                        rb.velocity = directionVec.normalized * Mathf.Min(dist*2,16) + tangentVec*(-10);
                        if(kinematic != null)
                        {
                            if (!kineList.Contains(kinematic))
                            {
                                kineList.Add(kinematic);
                            }
                            // Forcing the kinematic motor to unground stops it from snapping back
                            // to the floor while being pulled.
                            kinematic.MustUnground = true;
                        }
                        if (motor != null)
                        {
                            if (!motorList.Contains(motor))
                            {
                                motorList.Add(motor);
                            }
                            // The CharacterMotor is switched to flying and given the rigidbody's
                            // velocity so both movement paths agree.
                            motor.isFlying = true;
                            motor.velocity = rb.velocity;
                        }
                        var stateMachine = body.GetComponent<EntityStateMachine>();
                        if (stateMachine)
                        {
                            // A stun is only set when the enemy is not already stunned, so each
                            // step does not restart it. Its length is 95% of the orb time left:
                            // with orbDuration 3 and 1 s elapsed, the stun lasts 1.9 s.
                            if ((stateMachine.state.GetType() != typeof(EntityStates.StunState)))
                            {
                                float remainingTime = magnet.orbDuration-stopWatch;
                                EntityStates.StunState stunState = new StunState();
                                Reflection.SetFieldValue(stunState, "stunDuration", remainingTime*0.95f);
                                stateMachine.SetNextState(stunState);
                            }
                        }
                    }
                }
                // Advancing by fixedDeltaTime in step with WaitForFixedUpdate makes the timer
                // count physics steps rather than rendered frames.
                stopWatch+=Time.fixedDeltaTime;
                yield return new WaitForFixedUpdate();
            }

            // Enemies may be destroyed during the spin, so each stored component is null-checked
            // before it is restored. Velocities keep 10% of their last value instead of stopping
            // dead.
            foreach (var resMotor in motorList)
            {
                if(resMotor == null)
                {
                    continue;
                }
                resMotor.isFlying         = false;
                resMotor.velocity *= 0.1f;
            }
            foreach (var resKine in kineList)
            {
                if(resKine == null)
                {
                    continue;
                }
                resKine.MustUnground      = false;
            }

            foreach (var rigid in rbList)
            {
                if(rigid == null)
                {
                    continue;
                }

                rigid.velocity *= 0.1f;
            }
        }
        
        [Server]
        private void RPCHandleServerBuff(NetworkUser sender, ServerBuffContainer container)
        {
            try
            {
                // The container applies the buff itself. Errors are logged with the plugin prefix.
                container.Execute();
            }
            catch (Exception e)
            {
                Debug.LogError("[PlayableSora] The server could not apply a buff: " + e);
            }
        }
        #endregion
        
        #region ParticleEffects

        [Server]
        private void RPCHandleServerToClientFx(NetworkUser sender, ClientFxContainer container)
        {
            // Unlike the animator relays, effects go to every user, sender included. Each send has
            // its own try so one failing user does not stop the rest.
            foreach (var user in NetworkUser.readOnlyInstancesList)
            {
                try
                {
                    NetRequestSpawnFx.Invoke(container, user);
                }
                catch (Exception)
                {
                }
            }
        }
        [Client]
        private void RPCHandleClientFx(NetworkUser sender, ClientFxContainer container)
        {
            try
            {
                // The prefab is looked up by name in the main asset bundle on each client, so the
                // name must match an asset in that bundle.
                StartCoroutine(RPCPlayFx(Assets.MainAssetBundle.LoadAsset<GameObject>(container.prefabName), container.position, container.rotation, container.emissionLife, container.destroyLife));
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Emission stops after emissionLife while the object lives until destroyLife, so existing
        /// particles can fade out. With emissionLife 1 and destroyLife 3, the effect emits for 1 s
        /// and is removed at 3 s. If emissionLife is not shorter, the object is already gone, and
        /// the null check skips the stopped systems.
        /// </summary>
        private IEnumerator RPCPlayFx(GameObject particle, Vector3 pos, Quaternion rot, float emissionLife, float destroyLife)
        {
            var obj = UnityEngine.Object.Instantiate(particle, pos, rot);
            var particles = obj.GetComponentsInChildren<ParticleSystem>();
            UnityEngine.Object.Destroy(obj, destroyLife);
            yield return new WaitForSeconds(emissionLife);
            foreach (var ps in particles)
            {
                if(ps != null) ps.Stop();
            }
        }
        
        #endregion
    }
            
}
