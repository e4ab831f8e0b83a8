// Plumbing for the start and the tests, not a game type: runs the catalog start, character select, a stage and its spawns
// as the game would around a plug-in.
using System.Collections;
using System.Collections.Generic;
using R2API;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    internal static class GameSession
    {
        internal const string CommandoDisplayKey = "RoR2/Base/Commando/CommandoDisplay.prefab";

        private static SurvivorDef commando;

        internal static IReadOnlyList<SurvivorDef> Survivors => ContentAddition.survivorDefs;
        internal static GameObject CharacterSelectDisplay { get; private set; }
        internal static HUD Hud { get; private set; }
        internal static LocalUser LocalUser => LocalUserManager.GetFirstLocalUser() ?? LocalUserManager.AddLocalUser();

        // The game's own survivor, for character select and the platform activity.
        internal static SurvivorDef Commando
        {
            get
            {
                if (commando == null)
                {
                    commando = ScriptableObject.CreateInstance<SurvivorDef>();
                    commando.name = commando.cachedName = "Commando";
                    commando.displayNameToken = "COMMANDO_BODY_NAME";
                    commando.bodyPrefab = GamePrefabs.Load(GamePrefabs.CommandoBodyKey);
                    commando.displayPrefab = GamePrefabs.Load(CommandoDisplayKey);
                }
                return commando;
            }
        }

        // Forgets the added content, the local users and the session's objects (the scene itself is EngineDriver's).
        internal static void Reset()
        {
            ContentAddition.bodies.Clear();
            ContentAddition.projectiles.Clear();
            ContentAddition.survivorDefs.Clear();
            ContentAddition.entityStates.Clear();
            ContentAddition.skillDefs.Clear();
            ContentAddition.skillFamilies.Clear();
            PrefabAPI.networkedPrefabs.Clear();
            LocalUserManager.ClearLocalUsers();
            CharacterSelectDisplay = null;
            Hud = null;
        }

        // Runs BodyCatalog.Init (through its hooks) to its end, nested routines first, as the game does at start.
        internal static void RunCatalogStart()
        {
            var stack = new Stack<IEnumerator>();
            stack.Push(BodyCatalog.Init());
            while (stack.Count > 0)
            {
                IEnumerator top = stack.Peek();
                if (!top.MoveNext())
                {
                    stack.Pop();
                }
                else if (top.Current is IEnumerator nested)
                {
                    stack.Push(nested);
                }
            }
        }

        // Shows the survivor's display with the given skin and makes it the local user's choice.
        internal static GameObject ShowCharacterSelect(SurvivorDef survivor, int skinIndex)
        {
            LocalUser.userProfile.SetSurvivorPreference(survivor);
            if (CharacterSelectDisplay != null)
            {
                Object.Destroy(CharacterSelectDisplay);
            }
            CharacterSelectDisplay = survivor.displayPrefab != null ? Object.Instantiate(survivor.displayPrefab) : null;
            SetDisplaySkin(skinIndex);
            return CharacterSelectDisplay;
        }

        internal static void SetDisplaySkin(int skinIndex)
        {
            ModelSkinController skins = CharacterSelectDisplay != null ? CharacterSelectDisplay.GetComponentInChildren<ModelSkinController>(true) : null;
            if (skins != null)
            {
                skins.ApplySkin(skinIndex);
            }
        }

        // A world floor: a box on the world layer whose top is at y = 0.
        internal static GameObject CreateStage()
        {
            var floor = new GameObject("StageFloor") { layer = 11 };
            floor.transform.position = new Vector3(0f, -0.5f, 0f);
            floor.AddComponent<BoxCollider>().size = new Vector3(1000f, 1f, 1000f);
            return floor;
        }

        // The local player's body with its loadout (variant per skill slot) and skin, owned by the host, with its HUD.
        internal static CharacterBody SpawnPlayer(SurvivorDef survivor, int[] variantPerSlot, uint skin, Vector3 position)
        {
            LocalUser user = LocalUser;
            user.userProfile.SetSurvivorPreference(survivor);
            GameObject bodyObject = Object.Instantiate(survivor.bodyPrefab, position, Quaternion.identity);
            CharacterBody body = bodyObject.GetComponent<CharacterBody>();
            body.skinIndex = skin;
            body.level = 1f;
            SkillLocator locator = bodyObject.GetComponent<SkillLocator>();
            GenericSkill[] slots = locator != null ? new[] { locator.primary, locator.secondary, locator.utility, locator.special } : new GenericSkill[0];
            for (int i = 0; variantPerSlot != null && i < slots.Length && i < variantPerSlot.Length; i++)
            {
                if (slots[i] != null)
                {
                    slots[i].SelectVariant(variantPerSlot[i]);
                }
            }
            bodyObject.AddComponent<Inventory>();
            NetworkServer.SpawnWithLocalAuthority(bodyObject);

            if (user.currentNetworkUser == null)
            {
                var userObject = new GameObject("NetworkUser");
                userObject.AddComponent<NetworkIdentity>();
                user.currentNetworkUser = userObject.AddComponent<NetworkUser>();
                NetworkServer.Spawn(userObject);
            }
            user.currentNetworkUser.bodyObject = bodyObject;

            if (Hud == null)
            {
                var hudObject = new GameObject("HUD");
                hudObject.AddComponent<RectTransform>();
                Hud = hudObject.AddComponent<HUD>();
            }
            Hud.targetBodyObject = bodyObject;
            return body;
        }

        // A monster from the game's monster prefab, owned by the server.
        internal static CharacterBody SpawnMonster(Vector3 position, bool boss = false, bool elite = false)
        {
            GameObject monster = Object.Instantiate(GamePrefabs.Load(GamePrefabs.MonsterBodyKey), position, Quaternion.identity);
            CharacterBody body = monster.GetComponent<CharacterBody>();
            body.level = 1f;
            body.isBoss = boss;
            body.isElite = elite;
            TeamComponent team = monster.GetComponent<TeamComponent>();
            if (team != null)
            {
                team.teamIndex = TeamIndex.Monster;
            }
            NetworkServer.Spawn(monster);
            return body;
        }
    }
}
