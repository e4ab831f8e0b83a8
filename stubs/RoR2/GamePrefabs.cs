// Stand-in for the game's own prefabs, built in code once each and looked up by Addressables key or legacy resource path.
using System;
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using KinematicCharacterController;
using RoR2.Projectile;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    internal static class GamePrefabs
    {
        internal const string CommandoBodyKey = "RoR2/Base/Commando/CommandoBody.prefab";
        internal const string MonsterBodyKey = "RoR2/Base/Lemurian/LemurianBody.prefab";
        private const string GhostKey = "RoR2/Base/LemurianBruiser/MegaFireballGhost.prefab";
        private const string FireballImpactKey = "RoR2/Base/LemurianBruiser/OmniExplosionVFXLemurianBruiserFireballImpact.prefab";

        private static readonly Dictionary<string, GameObject> built = new Dictionary<string, GameObject>();

        private static readonly (string[] keys, Func<GameObject> build)[] catalog =
        {
            (new[] { CommandoBodyKey, "Prefabs/CharacterBodies/CommandoBody" },
                () => Body("CommandoBody", "mdlCommandoDualies", TeamIndex.Player, 110f, 33f, 12f, new[] { "FirePistol", "FireFMJ", "Roll", "Barrage" })),
            (new[] { MonsterBodyKey },
                () => Body("LemurianBody", "mdlLemurian", TeamIndex.Monster, 80f, 24f, 11f, new[] { "Bite", "Fireball", "Dodge", "Roar" })),
            (new[] { "RoR2/Base/Commando/CommandoDisplay.prefab", "Prefabs/CharacterDisplays/CommandoDisplay" }, Display),
            (new[] { "RoR2/Base/LemurianBruiser/LemurianBigFireball.prefab", "Prefabs/Projectiles/LemurianBigFireball" }, Fireball),
            (new[] { GhostKey }, () => Effect("MegaFireballGhost", 2)),
            (new[] { FireballImpactKey }, () => Effect("OmniExplosionVFXLemurianBruiserFireballImpact", 1)),
            (new[] { "RoR2/Base/ElectricWorm/ElectricOrbProjectile.prefab", "Prefabs/Projectiles/ElectricOrbProjectile" }, LightningOrb),
            (new[] { "RoR2/Base/UI/SimpleDotCrosshair.prefab", "Prefabs/Crosshair/SimpleDotCrosshair" }, Crosshair),
            (new[] { "RoR2/Base/Medkit/MedkitHealEffect.prefab" }, () => Effect("MedkitHealEffect", 1)),
            (new[] { "RoR2/Base/Fruit/FruitHealEffect.prefab" }, () => Effect("FruitHealEffect", 1)),
            (new[] { "RoR2/Base/ElementalRings/IceRingExplosion.prefab" }, () => Effect("IceRingExplosion", 1)),
            (new[] { "RoR2/Base/Mage/MageIceExplosion.prefab" }, () => Effect("MageIceExplosion", 1)),
            (new[] { "RoR2/Base/Common/VFX/OmniImpactVFXFrozen.prefab" }, () => Effect("OmniImpactVFXFrozen", 1))
        };

        internal static IEnumerable<GameObject> Bodies => new[] { Load(CommandoBodyKey), Load(MonsterBodyKey) };

        // Keys and paths match without regard to case; null for anything the stand-in game does not have.
        internal static GameObject Load(string keyOrPath)
        {
            for (int i = 0; keyOrPath != null && i < catalog.Length; i++)
            {
                if (catalog[i].keys.Any(k => string.Equals(k, keyOrPath, StringComparison.OrdinalIgnoreCase)))
                {
                    string key = catalog[i].keys[0];
                    if (!built.TryGetValue(key, out GameObject prefab) || prefab == null)
                    {
                        built[key] = prefab = catalog[i].build();
                    }
                    return prefab;
                }
            }
            return null;
        }

        private static GameObject Prefab(string name) => new GameObject(name) { isPrefab = true };

        private static GameObject Child(GameObject parent, string name, float height = 0f)
        {
            var child = new GameObject(name);
            child.transform.SetParent(parent.transform, false);
            child.transform.localPosition = new Vector3(0f, height, 0f);
            return child;
        }

        // A character: body, health, team, inputs, four one-skill slots, "Body" and "Weapon" machines, motor, and a
        // model (animator, CharacterModel, skins, two skinned meshes) holding the hurtbox on layer entityPrecise.
        private static GameObject Body(string name, string modelName, TeamIndex team, float maxHealth, float levelHealth, float damage, string[] skills)
        {
            GameObject root = Prefab(name);
            root.AddComponent<NetworkIdentity>();
            var body = root.AddComponent<CharacterBody>();
            body.baseNameToken = name.Replace("Body", "").ToUpperInvariant() + "_BODY_NAME";
            body.baseMaxHealth = maxHealth;
            body.levelMaxHealth = levelHealth;
            body.baseDamage = damage;
            body.levelDamage = damage * 0.2f;
            var health = root.AddComponent<HealthComponent>();
            root.AddComponent<TeamComponent>().teamIndex = team;
            root.AddComponent<InputBankTest>();
            var direction = root.AddComponent<CharacterDirection>();
            var locator = root.AddComponent<SkillLocator>();
            locator.primary = Slot(root, skills[0], "Weapon", 0f);
            locator.secondary = Slot(root, skills[1], "Weapon", 4f);
            locator.utility = Slot(root, skills[2], "Body", 5f);
            locator.special = Slot(root, skills[3], "Weapon", 9f);
            EntityStateMachine bodyMachine = Machine(root, "Body", typeof(GenericCharacterMain));
            EntityStateMachine weaponMachine = Machine(root, "Weapon", typeof(Idle));
            root.AddComponent<NetworkStateMachine>().stateMachines = new[] { bodyMachine, weaponMachine };
            var stateOnHurt = root.AddComponent<SetStateOnHurt>();
            stateOnHurt.targetStateMachine = bodyMachine;
            stateOnHurt.idleStateMachine = new[] { weaponMachine };
            root.AddComponent<CharacterMotor>();
            root.AddComponent<KinematicCharacterMotor>();
            root.AddComponent<Rigidbody>();

            GameObject modelBase = Child(root, "ModelBase");
            GameObject model = Child(modelBase, modelName);
            direction.modelAnimator = model.AddComponent<Animator>();
            direction.targetTransform = modelBase.transform;
            model.AddComponent<CharacterModel>().body = body;
            model.AddComponent<ModelSkinController>();
            model.AddComponent<FootstepHandler>();
            var group = model.AddComponent<HurtBoxGroup>();
            Child(model, modelName + "Mesh").AddComponent<SkinnedMeshRenderer>();
            Child(model, modelName + "Accessory").AddComponent<SkinnedMeshRenderer>();
            GameObject hurtBoxObject = Child(model, "MainHurtBox", 1f);
            hurtBoxObject.layer = LayerIndex.entityPrecise.intVal;
            hurtBoxObject.AddComponent<CapsuleCollider>();
            var hurtBox = hurtBoxObject.AddComponent<HurtBox>();
            hurtBox.healthComponent = health;
            hurtBox.hurtBoxGroup = group;
            return root;
        }

        // A stock skill: one variant whose activation state is Idle on the named machine.
        private static GenericSkill Slot(GameObject root, string skillName, string machine, float recharge)
        {
            var def = ScriptableObject.CreateInstance<SkillDef>();
            def.name = def.skillName = skillName;
            def.skillNameToken = skillName.ToUpperInvariant() + "_NAME";
            def.activationState = new SerializableEntityStateType(typeof(Idle));
            def.activationStateMachineName = machine;
            def.baseRechargeInterval = recharge;
            def.baseMaxStock = def.rechargeStock = def.requiredStock = def.stockToConsume = 1;
            def.interruptPriority = InterruptPriority.Skill;
            var family = ScriptableObject.CreateInstance<SkillFamily>();
            family.name = skillName + "Family";
            family.variants = new[] { new SkillFamily.Variant { skillDef = def } };
            var slot = root.AddComponent<GenericSkill>();
            slot.SetFamily(family);
            return slot;
        }

        private static EntityStateMachine Machine(GameObject root, string name, Type mainState)
        {
            var machine = root.AddComponent<EntityStateMachine>();
            machine.customName = name;
            machine.mainStateType = new SerializableEntityStateType(mainState);
            return machine;
        }

        // The character select model, with the sound and animation parts the survivor's display strips.
        private static GameObject Display()
        {
            GameObject root = Prefab("CommandoDisplay");
            root.AddComponent<CharacterSelectSurvivorPreviewDisplayController>();
            root.AddComponent<AkEvent>();
            GameObject model = Child(root, "mdlCommandoDualies");
            model.AddComponent<Animator>();
            model.AddComponent<ModelSkinController>();
            model.AddComponent<AnimationEvents>();
            model.AddComponent<FootstepHandler>();
            Child(model, "mdlCommandoDualiesMesh").AddComponent<SkinnedMeshRenderer>();
            Child(model, "mdlCommandoDualiesAccessory").AddComponent<SkinnedMeshRenderer>();
            return root;
        }

        private static GameObject Projectile(string name, GameObject ghost, float speed, float lifetime, float radius)
        {
            GameObject root = Prefab(name);
            root.AddComponent<NetworkIdentity>();
            root.AddComponent<ProjectileController>().ghostPrefab = ghost;
            root.AddComponent<ProjectileDamage>();
            var simple = root.AddComponent<ProjectileSimple>();
            simple.desiredForwardSpeed = speed;
            simple.lifetime = lifetime;
            root.AddComponent<SphereCollider>().radius = radius;
            root.AddComponent<Rigidbody>();
            return root;
        }

        // Flies straight and damages the first enemy it touches.
        private static GameObject Fireball()
        {
            GameObject root = Projectile("LemurianBigFireball", Load(GhostKey), 40f, 5f, 1f);
            root.AddComponent<ProjectileSingleTargetImpact>().impactEffect = Load(FireballImpactKey);
            root.AddComponent<AntiGravityForce>().antiGravityCoefficient = 0.5f;
            return root;
        }

        // Falls along its rotation and explodes in a small blast where it lands.
        private static GameObject LightningOrb()
        {
            GameObject root = Projectile("ElectricOrbProjectile", Effect("ElectricOrbGhost", 1), 30f, 3f, 0.5f);
            var explosion = root.AddComponent<ProjectileImpactExplosion>();
            explosion.lifetime = 3f;
            explosion.blastRadius = 6f;
            explosion.falloffModel = BlastAttack.FalloffModel.None;
            explosion.blastAttackerFiltering = AttackerFiltering.NeverHitSelf;
            explosion.explosionEffect = Effect("ElectricOrbImpact", 1);
            return root;
        }

        private static GameObject Crosshair()
        {
            GameObject root = Prefab("SimpleDotCrosshair");
            root.AddComponent<RectTransform>();
            return root;
        }

        private static GameObject Effect(string name, int particleSystems)
        {
            GameObject root = Prefab(name);
            for (int i = 0; i < particleSystems; i++)
            {
                Child(root, "Particles" + i).AddComponent<ParticleSystem>();
            }
            return root;
        }
    }
}
