/*
 * Registers a playable Sora survivor by cloning Commando's body and character-select display
 * prefabs, attaching Sora components, skills, skins and stats, then handing them to R2API's
 * ContentAddition. Awake runs asset loading, survivor registration, network message registration
 * and hook installation in that order. OnDestroy removes the same hooks. The hooks serve Sora's
 * text from a static token table, suppress item, equipment and key-item displays on Sora models,
 * add a mana HUD to every HUD, and make the platform activity report no survivor while the local
 * profile prefers Sora. The class also offers static helpers for one-shot effects and hostile
 * lookup, and coroutines that run the magnetic pull and timed particle effects.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using R2API.Networking;
using R2API.Networking.Interfaces;
using R2API;
using R2API.Utils;
using RoR2;
using RoR2.Navigation;
using RoR2.Projectile;
using KinematicCharacterController;
using BepInEx;
using UnityEngine.Events;
using UnityEngine.UI;
using EntityStates;
using EntityStates.Sora;
using System.Reflection;
using R2API.ContentManagement;
using TMPro;

namespace NorleNex
{
	/// <summary>
	/// Each listed R2API module must load before this plugin. The network attribute requires every
	/// player in a session to have the mod, but lets their mod versions differ.
	/// </summary>
	[BepInDependency("com.bepis.r2api", "5.3.0")]
	[BepInDependency("com.bepis.r2api.content_management", "1.1.0")]
	[BepInDependency("com.bepis.r2api.networking", "1.0.4")]
	[BepInDependency("com.bepis.r2api.prefab", "1.1.1")]
	[BepInDependency("com.bepis.r2api.skins", "1.4.14")]
	[BepInDependency("com.bepis.r2api.sound", "1.0.3")]
	[BepInPlugin(MODUID, "PlayableSoraRevitalized", "2.1.1")]
	[NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.DifferentModVersionsAreOk)]
	public class PlayableSora : BaseUnityPlugin
	{
		/// <summary>
		/// Language keys and strings served through the Language hooks.
		/// </summary>
		private static readonly Dictionary<string, string> LanguageTokens = new Dictionary<string, string>
		{
			{ PassiveNameToken,
				"Superglide & MP" },
			{ PassiveDescToken,
				"Hold <style=cIsUtility>Jump</style> in midair to <style=cIsUtility>sprint-glide</style> at <style=cIsUtility>120% movement speed</style>. Magic skills draw from a <style=cIsUtility>100 Base MP</style> pool that scales linearly with level up to <style=cIsUtility>300 MP (3x)</style> at Level 99. Casting at low MP depletes the bar and triggers a <style=cIsUtility>15s MP Recharge</style> before restoring full MP." },
			{ PrimaryNameToken,
				"Final Arts" },
			{ PrimaryDescToken,
				"<style=cIsUtility>Agile.</style> Hold to continuously unleash a 4-hit Keyblade combo that seamlessly adapts between grounded and aerial attacks. Deals <style=cIsDamage>450%</style>, <style=cIsDamage>1050%</style>, and <style=cIsDamage>450%</style> (ground) / <style=cIsDamage>1020%</style> (air) damage, finishing with a <style=cIsDamage>1200% damage</style> AoE burst that grants <style=cIsUtility>invincibility frames</style>. Aerial attacks home toward enemies within <style=cIsUtility>10m</style>." },
			{ SecondaryNameToken,
				"Thundaga" },
			{ SecondaryDescToken,
				"Call down <style=cIsDamage>6 lightning bolts</style> on enemies within <style=cIsUtility>30m</style> (prioritizing closest targets), each dealing <style=cIsDamage>100% AoE damage</style>. Costs <style=cIsUtility>20 MP</style>; casts even below 20 MP, entering <style=cIsUtility>15s MP Recharge</style> when depleted." },
			{ BlizzagaNameToken,
				"Blizzaga" },
			{ BlizzagaDescToken,
				"<style=cIsUtility>Freezing.</style> Unleash a <style=cIsUtility>45m</style> flash-freeze eruption of giant ice crystals around Sora for <style=cIsDamage>280% AoE damage</style>, <style=cIsUtility>freezing enemies solid for 10s</style>. Costs <style=cIsUtility>50 MP</style>; enters <style=cIsUtility>15s MP Recharge</style> when depleted." },
			{ DashNameToken,
				"Quick Run" },
			{ DashDescToken,
				"<style=cIsUtility>Invincible.</style> Rapidly dash in your movement direction at high speed (scales with <style=cIsUtility>120% movement speed</style>), granting <style=cIsUtility>invincibility</style> for the duration of the dash. Costs <style=cIsUtility>0 MP</style> (<style=cIsUtility>1s cooldown</style>; usable during MP Recharge)." },
			{ FiragaNameToken,
				"Firaga" },
			{ FiragaDescToken,
				"<style=cIsDamage>Ignite.</style> Launch a giant overhead fireball straight toward your aim that explodes on enemy or terrain impact for <style=cIsDamage>550% damage</style> in an <style=cIsUtility>18m</style> radius, burning all enemies hit. Costs <style=cIsUtility>50 MP</style>; enters <style=cIsUtility>15s MP Recharge</style> when depleted." },
			{ SpecialNameToken,
				"Magnega" },
			{ SpecialDescToken,
				"<style=cIsUtility>Stunning.</style> Conjure an overhead magnetic vortex for <style=cIsUtility>4s</style> that pulls non-boss, non-elite enemies within <style=cIsUtility>25m</style> into a swirl and <style=cIsUtility>Stuns</style> them for the duration. Costs <style=cIsUtility>65 MP</style>; enters <style=cIsUtility>15s MP Recharge</style> when depleted." },
			{ CuragaNameToken,
				"Curaga" },
			{ CuragaDescToken,
				"<style=cIsHealing>Healing.</style> Instantly heal yourself and all allies for <style=cIsHealing>50% of maximum health</style> with <style=cIsUtility>no animation lock</style>—usable seamlessly while running, gliding, or attacking. Costs <style=cIsUtility>50 MP</style>; enters <style=cIsUtility>15s MP Recharge</style> when depleted." },
			{ FinalSoraSkinNameToken, "Final Sora" },
			{ ChristmasSoraSkinNameToken, "Christmas Sora" },
			{ AntiSoraSkinNameToken, "Anti sora" },
		};

		/// <summary>
		/// Plugin GUID passed to BepInPlugin; kept public so other code can refer to it.
		/// </summary>
		public const string MODUID = "com.revitalization.PlayableSoraRevitalized";

		/// <summary>
		/// Token keys used by the skill defs and skins; the language hooks resolve them through
		/// LanguageTokens, so any new key needs an entry in both places.
		/// </summary>
		private const string PassiveNameToken = "SORA_PASSIVE_NAME";
		private const string PassiveDescToken = "SORA_PASSIVE_DESC";
		private const string PrimaryNameToken = "SORA_PRIMARY_NAME";
		private const string PrimaryDescToken = "SORA_PRIMARY_DESC";
		private const string SecondaryNameToken = "SORA_SECONDARY_NAME";
		private const string SecondaryDescToken = "SORA_SECONDARY_DESC";
		private const string BlizzagaNameToken = "SORA_SECONDARY_BLIZZAGA_NAME";
		private const string BlizzagaDescToken = "SORA_SECONDARY_BLIZZAGA_DESC";
		private const string DashNameToken = "SORA_UTILITY_DASH_NAME";
		private const string DashDescToken = "SORA_UTILITY_DASH_DESC";
		private const string FiragaNameToken = "SORA_UTILITY_FIRAGA_NAME";
		private const string FiragaDescToken = "SORA_UTILITY_FIRAGA_DESC";
		private const string SpecialNameToken = "SORA_SPECIAL_NAME";
		private const string SpecialDescToken = "SORA_SPECIAL_DESC";
		private const string CuragaNameToken = "SORA_SPECIAL_CURAGA_NAME";
		private const string CuragaDescToken = "SORA_SPECIAL_CURAGA_DESC";
		private const string FinalSoraSkinNameToken = "SORA_SKIN_FINAL_NAME";
		private const string ChristmasSoraSkinNameToken = "SORA_SKIN_CHRISTMAS_NAME";
		private const string AntiSoraSkinNameToken = "SORA_SKIN_ANTISORA_NAME";

		/// <summary>
		/// Set in Awake to the plugin object, so static code can reach the instance coroutines
		/// below.
		/// </summary>
		public static PlayableSora instance;

		// Detour on ActivityManager.CurrentSurvivor (looked up by name, getter may
		// be non-public) so Sora reports no platform activity survivor.
		private MonoMod.RuntimeDetour.Hook activitySurvivorHook;
		/// <summary>
		/// Matches the signature of the original CurrentSurvivor getter, so MonoMod can pass the
		/// original to the replacement as its first argument.
		/// </summary>
		private delegate global::Assets.RoR2.Scripts.Platform.BaseActivity.ActivitySurvivor OrigGetCurrentSurvivor(global::Assets.RoR2.Scripts.Platform.ActivityManager self);

		/// <summary>
		/// PopulateAssets must come first because RegisterSora and RegisterSkills read icons and
		/// the Firaga projectile from Assets.
		/// </summary>
		private void Awake()
		{
			instance = this;

			Assets.PopulateAssets();

			RegisterSora();
			RegisterNetworking();
			RegisterHooks();
		}
		/// <summary>
		/// Undoes every On hook added in RegisterHooks and the BodyCatalog hook added in
		/// RegisterSora. The detour exists only if the getter was found, hence the null-conditional
		/// dispose.
		/// </summary>
		private void OnDestroy()
		{
			On.RoR2.UI.HUD.Awake -= HUD_Awake;
			On.RoR2.CharacterModel.UpdateItemDisplay -= CharacterModel_UpdateItemDisplay;
			On.RoR2.CharacterModel.SetEquipmentDisplay -= CharacterModel_SetEquipmentDisplay;
			On.RoR2.CharacterModel.SetKeyItemDisplay -= CharacterModel_SetKeyItemDisplay;
			On.RoR2.Language.GetLocalizedStringByToken -= Language_GetLocalizedStringByToken;
			On.RoR2.Language.TokenIsRegistered -= Language_TokenIsRegistered;
			On.RoR2.BodyCatalog.Init -= BodyCatalog_Init;
			activitySurvivorHook?.Dispose();
			activitySurvivorHook = null;
		}
		private void RegisterHooks()
		{
			On.RoR2.UI.HUD.Awake += HUD_Awake;
			On.RoR2.CharacterModel.UpdateItemDisplay += CharacterModel_UpdateItemDisplay;
			On.RoR2.CharacterModel.SetEquipmentDisplay += CharacterModel_SetEquipmentDisplay;
			On.RoR2.CharacterModel.SetKeyItemDisplay += CharacterModel_SetKeyItemDisplay;
			On.RoR2.Language.GetLocalizedStringByToken += Language_GetLocalizedStringByToken;
			On.RoR2.Language.TokenIsRegistered += Language_TokenIsRegistered;
			// Looks up the property by name with both public and non-public binding. If it is
			// missing, no detour is made and the activity override simply does not apply.
			var currentSurvivorProp = typeof(global::Assets.RoR2.Scripts.Platform.ActivityManager)
				.GetProperty(
					"CurrentSurvivor",
					BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
			// nonPublic: true returns the getter even when it is not public.
			var currentSurvivorGetter = currentSurvivorProp?.GetGetMethod(nonPublic: true);
			if (currentSurvivorGetter != null)
			{
				activitySurvivorHook = new MonoMod.RuntimeDetour.Hook(
					currentSurvivorGetter,
					new Func<OrigGetCurrentSurvivor, global::Assets.RoR2.Scripts.Platform.ActivityManager, global::Assets.RoR2.Scripts.Platform.BaseActivity.ActivitySurvivor>(ActivityManager_get_CurrentSurvivor));
			}
		}

		/// <summary>
		/// Checks this mod's table first and falls back to the game's lookup for any other token.
		/// The null check is needed because Dictionary.TryGetValue throws on a null key.
		/// </summary>
		private static string Language_GetLocalizedStringByToken(On.RoR2.Language.orig_GetLocalizedStringByToken orig, RoR2.Language self, string token)
		{
			string value;
			if (token != null && LanguageTokens.TryGetValue(token, out value))
			{
				return value;
			}
			return orig(self, token);
		}
		/// <summary>
		/// Mirrors the lookup hook so the game treats every key in LanguageTokens as registered.
		/// Without it, tokens the lookup can serve could still be reported as missing.
		/// </summary>
		private static bool Language_TokenIsRegistered(On.RoR2.Language.orig_TokenIsRegistered orig, RoR2.Language self, string token)
		{
			if (token != null && LanguageTokens.ContainsKey(token))
			{
				return true;
			}
			return orig(self, token);
		}

		/// <summary>
		/// Reads the first local user's preferred survivor through a null-safe chain. When it is
		/// Sora, returns NONE instead of calling the original. The string must equal the cachedName
		/// given to the SurvivorDef in RegisterSora.
		/// </summary>
		private static global::Assets.RoR2.Scripts.Platform.BaseActivity.ActivitySurvivor ActivityManager_get_CurrentSurvivor(
			OrigGetCurrentSurvivor orig,
			global::Assets.RoR2.Scripts.Platform.ActivityManager self)
		{
			var survivorDef = RoR2.LocalUserManager.GetFirstLocalUser()?.userProfile?.GetSurvivorPreference();
			if (survivorDef != null && survivorDef.cachedName == "SORA_BODY")
			{
				return global::Assets.RoR2.Scripts.Platform.BaseActivity.ActivitySurvivor.NONE;
			}
			return orig(self);
		}

		/// <summary>
		/// The original Awake runs first so the HUD is set up before the mana display is attached.
		/// The GetComponent check keeps a HUD from getting a second SoraManaHUD.
		/// </summary>
		private static void HUD_Awake(On.RoR2.UI.HUD.orig_Awake orig, RoR2.UI.HUD self)
		{
			orig(self);
			if (self != null && self.GetComponent<SoraManaHUD>() == null)
			{
				self.gameObject.AddComponent<SoraManaHUD>();
			}
		}
		/// <summary>
		/// A model counts as Sora's only when its body has the SoraComponent that RegisterSora adds
		/// to the body prefab. A null model or body yields false, so the display hooks fall through
		/// to the original.
		/// </summary>
		private static bool IsSoraModel(RoR2.CharacterModel model)
		{
			return model != null && model.body != null && model.body.GetComponent<SoraComponent>() != null;
		}
		/// <summary>
		/// Returning before orig means Sora's model never builds item displays; every other model
		/// behaves as normal.
		/// </summary>
		private static void CharacterModel_UpdateItemDisplay(On.RoR2.CharacterModel.orig_UpdateItemDisplay orig, RoR2.CharacterModel self, RoR2.Inventory inventory)
		{
			if (IsSoraModel(self)) return;
			orig(self, inventory);
		}

		private static void CharacterModel_SetEquipmentDisplay(On.RoR2.CharacterModel.orig_SetEquipmentDisplay orig, RoR2.CharacterModel self, RoR2.EquipmentIndex newEquipmentIndex)
		{
			if (IsSoraModel(self)) return;
			orig(self, newEquipmentIndex);
		}

		private static void CharacterModel_SetKeyItemDisplay(On.RoR2.CharacterModel.orig_SetKeyItemDisplay orig, RoR2.CharacterModel self, RoR2.KeyItemIndex newKeyItemIndex)
		{
			if (IsSoraModel(self)) return;
			orig(self, newKeyItemIndex);
		}

		/// <summary>
		/// Registers every custom message type with R2API's NetworkingAPI. Every peer runs Awake,
		/// so all peers register the same set. A container type that is not registered here cannot
		/// be sent or received.
		/// </summary>
		private void RegisterNetworking()
		{
			NetworkingAPI.RegisterMessageType<ServerDamageContainer>();
			NetworkingAPI.RegisterMessageType<ServerBuffContainer>();
			NetworkingAPI.RegisterMessageType<ClientFxContainer>();
			NetworkingAPI.RegisterMessageType<ServerMagnetContainer>();
			NetworkingAPI.RegisterMessageType<ServerCuragaContainer>();
			NetworkingAPI.RegisterMessageType<ServerBlizzagaContainer>();
			// Animator state mirrors.
			NetworkingAPI.RegisterMessageType<ClientAnimatorBoolContainer>();
			NetworkingAPI.RegisterMessageType<ClientAnimatorFloatContainer>();
			NetworkingAPI.RegisterMessageType<ClientAnimatorTriggerContainer>();
		}

		private void RegisterSora()
		{
			// Loads synchronously through Addressables and falls back to the legacy resource path
			// if the result is null.
			GameObject commandoPrefab = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Commando/CommandoBody.prefab")
				.WaitForCompletion() ?? LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/CommandoBody");
			GameObject commandoDisplayPrefab = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Commando/CommandoDisplay.prefab")
				.WaitForCompletion();
			// Plain reference null check, giving the same fallback as the ?? used for the body
			// prefab.
			if ((object)commandoDisplayPrefab == null)
			{
				commandoDisplayPrefab = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterDisplays/CommandoDisplay");
			}

			// Everything Sora needs is added to the prefab itself so that it is
			// present on every client when the networked prefab is spawned.
			GameObject soraBody = PrefabAPI.InstantiateClone(commandoPrefab, "SoraBody", true);
			// localPlayerAuthority lets the client that owns a Sora body act with authority over
			// its networked object.
			var soraNetworkIdentity = soraBody.GetComponent<NetworkIdentity>();
			if (soraNetworkIdentity != null)
			{
				soraNetworkIdentity.localPlayerAuthority = true;
			}
			// The display clone is registered without networking, since it is only shown on
			// character select; its Commando audio and animation components are stripped next.
			GameObject soraDisplayPrefab = PrefabAPI.InstantiateClone(commandoDisplayPrefab, "SoraDisplay", false);
			StripCommandoDisplayAudio(soraDisplayPrefab);
			// IsSoraModel relies on this component being on the body prefab.
			soraBody.AddComponent<SoraComponent>();
			soraDisplayPrefab.AddComponent<SoraDisplayComponent>();

			// Destroying at once removes the cloned Commando footstep handler before the prefab is
			// registered.
			FootstepHandler soraFootstepHandler = soraBody.GetComponentInChildren<FootstepHandler>();
			if (soraFootstepHandler != null) GameObject.DestroyImmediate(soraFootstepHandler);

			//Item Display Rule Set

			ItemDisplayRuleSet idrs = ScriptableObject.CreateInstance<ItemDisplayRuleSet>();
			// An empty rule set gives Sora's models no item display rules, on top of the display
			// hooks that skip item updates.
			idrs.name = "idrsSora";
			idrs.keyAssetRuleGroups = Array.Empty<ItemDisplayRuleSet.KeyAssetRuleGroup>();
			// Passing true includes inactive children, so every CharacterModel on the prefab gets
			// the rule set.
			foreach (var characterModel in soraBody.GetComponentsInChildren<RoR2.CharacterModel>(true))
			{
				characterModel.itemDisplayRuleSet = idrs;
			}

			// Skills are written into the prefab's SkillLocator before the body is added. The
			// Firaga projectile is registered only if its asset loaded.
			RegisterSkills(soraBody);
			if (Assets.FiragaProjectile != null)
			{
				ContentAddition.AddProjectile(Assets.FiragaProjectile);
			}

			//Body
			CharacterBody soraBodyComponent = soraBody.GetComponentInChildren<CharacterBody>();

			ContentAddition.AddBody(soraBody);

			soraBodyComponent.baseNameToken = "Sora";
			soraBodyComponent.subtitleNameToken = "Final Form";

			// Stats are written after AddBody, directly onto the body component of the prefab.
			RegisterStats(soraBodyComponent);

			// fall back to Commando's drop pod
			if (soraBodyComponent.preferredPodPrefab == null)
			{
				// Borrows the pod from Commando's body whenever the clone has none.
				soraBodyComponent.preferredPodPrefab = commandoPrefab.GetComponentInChildren<CharacterBody>().preferredPodPrefab;
			}

			(soraBody.GetComponents<EntityStateMachine>()
				.FirstOrDefault(esm => esm.customName == "Body") ?? soraBodyComponent.GetComponent<EntityStateMachine>()).mainStateType = new SerializableEntityStateType(typeof(EntityStates.Sora.Sora));

			// Curaga runs on its own "Curaga" state machine so it never interrupts
			// Sora's Body state. Create it if the prefab doesn't have one yet.
			EntityStateMachine curagaStateMachine = soraBody.GetComponents<EntityStateMachine>()
				.FirstOrDefault(esm => esm.customName == "Curaga");
			// Both the initial and main states are Idle, so the machine waits idle until Curaga is
			// activated on it.
			if (curagaStateMachine == null)
			{
				curagaStateMachine = soraBody.AddComponent<EntityStateMachine>();
				curagaStateMachine.customName = "Curaga";
				curagaStateMachine.initialStateType = new SerializableEntityStateType(typeof(EntityStates.Idle));
				curagaStateMachine.mainStateType = new SerializableEntityStateType(typeof(EntityStates.Idle));

				// Append the new machine to the NetworkStateMachine's stateMachines
				// array so it is networked alongside the others.
				NetworkStateMachine soraNetworkStateMachine = soraBody.GetComponent<NetworkStateMachine>();
				// The new machine is appended to the private stateMachines array through
				// reflection. A null array is treated as empty, and the Contains check prevents a
				// duplicate entry. For example, two existing machines give a new array of length
				// three with Curaga at index 2.
				if (soraNetworkStateMachine != null)
				{
					EntityStateMachine[] existing = Reflection.GetFieldValue<EntityStateMachine[]>(soraNetworkStateMachine, "stateMachines")
						?? Array.Empty<EntityStateMachine>();
					if (!existing.Contains(curagaStateMachine))
					{
						EntityStateMachine[] combined = new EntityStateMachine[existing.Length + 1];
						Array.Copy(existing, combined, existing.Length);
						combined[existing.Length] = curagaStateMachine;
						Reflection.SetFieldValue(soraNetworkStateMachine, "stateMachines", combined);
					}
				}
			}

			//set portrait
			if (Assets.SoraIcon != null)
			{
				// The portrait uses the sprite's whole texture.
				soraBodyComponent.portraitIcon = Assets.SoraIcon.texture;
			}

			// Each skin icon falls back to another sprite when its own asset is missing; the final
			// fallback can still be null.
			Sprite finalSoraSkinIconSprite = Assets.FinalSoraSkinIcon ?? Assets.SoraIcon;
			Sprite christmasSoraSkinIconSprite = Assets.ChristmasSoraSkinIcon ?? Assets.S_XM_ICON;
			Sprite antiSoraSkinIconSprite = Assets.AntiSoraSkinIcon ?? Assets.SoraIcon;

			// Builds the three skins on the body's skin controller. The same order is used for the
			// display controller, so a skin index picks the same-named skin on both.
			ModelSkinController soraSkinController = soraBody.GetComponentInChildren<ModelSkinController>();
			if (soraSkinController != null)
			{
				SkinDef finalSoraSkin = CreateSoraSkinDef("FinalSora", FinalSoraSkinNameToken, soraSkinController.gameObject, finalSoraSkinIconSprite);
				SkinDef christmasSoraSkin = CreateSoraSkinDef("ChristmasSora", ChristmasSoraSkinNameToken, soraSkinController.gameObject, christmasSoraSkinIconSprite);
				SkinDef antiSoraSkin = CreateSoraSkinDef("AntiSora", AntiSoraSkinNameToken, soraSkinController.gameObject, antiSoraSkinIconSprite);
				soraSkinController.skins = new SkinDef[]
				{
					finalSoraSkin,
					christmasSoraSkin,
					antiSoraSkin
				};

				// Logs which icon each skin ended up with, or "null" when both the icon and its
				// fallback are missing.
				Debug.Log("[PlayableSora] Registered Sora skins: Final Sora ("
					+ (finalSoraSkinIconSprite != null ? finalSoraSkinIconSprite.name : "null")
					+ "), Christmas Sora ("
					+ (christmasSoraSkinIconSprite != null ? christmasSoraSkinIconSprite.name : "null")
					+ "), Anti sora ("
					+ (antiSoraSkinIconSprite != null ? antiSoraSkinIconSprite.name : "null")
					+ ")");
			}

			// The character-select display model gets the same three skins.
			ModelSkinController soraDisplaySkinController = soraDisplayPrefab.GetComponentInChildren<ModelSkinController>();
			// Without a skin controller on the display, the display gets no skins and the rest of
			// the setup still runs.
			if (soraDisplaySkinController != null)
			{
				SkinDef finalSoraDisplaySkin = CreateSoraSkinDef("FinalSoraDisplay", FinalSoraSkinNameToken, soraDisplaySkinController.gameObject, finalSoraSkinIconSprite);
				SkinDef christmasSoraDisplaySkin = CreateSoraSkinDef("ChristmasSoraDisplay", ChristmasSoraSkinNameToken, soraDisplaySkinController.gameObject, christmasSoraSkinIconSprite);
				SkinDef antiSoraDisplaySkin = CreateSoraSkinDef("AntiSoraDisplay", AntiSoraSkinNameToken, soraDisplaySkinController.gameObject, antiSoraSkinIconSprite);
				soraDisplaySkinController.skins = new SkinDef[]
				{
					finalSoraDisplaySkin,
					christmasSoraDisplaySkin,
					antiSoraDisplaySkin
				};
			}

			// The cachedName must stay "SORA_BODY" for the activity hook to recognise Sora. A null
			// unlockableDef leaves the survivor unlocked, and SurvivorIndex.None leaves the index
			// for the catalog to assign.
			SurvivorDef soraSurvivorDef = ScriptableObject.CreateInstance<SurvivorDef>();
			soraSurvivorDef.name = "SORA_BODY";
			soraSurvivorDef.cachedName = "SORA_BODY";
			soraSurvivorDef.displayNameToken = "Sora";
			soraSurvivorDef.bodyPrefab = soraBody;
			soraSurvivorDef.descriptionToken = "Kingdom Hearts, is light...";
			soraSurvivorDef.outroFlavorToken = "...and so he left, light in his heart.";
			soraSurvivorDef.mainEndingEscapeFailureFlavorToken = "...and so he vanished, consumed by darkness.";
			soraSurvivorDef.displayPrefab = soraDisplayPrefab;
			soraSurvivorDef.primaryColor = new Color(1f, 1f, 1f);
			soraSurvivorDef.desiredSortPosition = 100f;
			soraSurvivorDef.unlockableDef = null;
			soraSurvivorDef.survivorIndex = SurvivorIndex.None;
			ContentAddition.AddSurvivorDef(soraSurvivorDef);

			// Installed here, after the body is added, and removed in OnDestroy.
			On.RoR2.BodyCatalog.Init += BodyCatalog_Init;
		}

		/// <summary>
		/// Removes the audio and animation-event components the cloned Commando
		/// display prefab carries, so it plays no stock Commando sounds.
		/// </summary>
		private static void StripCommandoDisplayAudio(GameObject displayPrefab)
		{
			// Each call clears one component type from the whole display hierarchy, the Animator
			// included.
			DestroyAllComponents<RoR2.AnimationEvents>(displayPrefab);
			DestroyAllComponents<RoR2.EventFunctions>(displayPrefab);
			DestroyAllComponents<RoR2.OnEnableEvent>(displayPrefab);
			DestroyAllComponents<RoR2.PlaySoundOnEvent>(displayPrefab);
			DestroyAllComponents<RoR2.FootstepHandler>(displayPrefab);
			DestroyAllComponents<RoR2.SfxLocator>(displayPrefab);
			DestroyAllComponents<RoR2.CharacterSelectSurvivorPreviewDisplayController>(displayPrefab);
			DestroyAllComponents<AkEvent>(displayPrefab);
			DestroyAllComponents<AkAmbient>(displayPrefab);
			DestroyAllComponents<Animator>(displayPrefab);
		}

		/// <summary>
		/// Destroy every component of type <typeparamref name="T"/> on the prefab and
		/// its children.
		/// </summary>
		private static void DestroyAllComponents<T>(GameObject root) where T : Component
		{
			// Passing true includes inactive children. The returned array is a snapshot, so
			// destroying components during the loop does not disturb it.
			foreach (T component in root.GetComponentsInChildren<T>(true))
			{
				if (component != null) GameObject.DestroyImmediate(component);
			}
		}

		/// <summary>
		/// Build an empty <see cref="SkinDef"/> for the given root object so it can be
		/// assigned to the Sora <c>ModelSkinController.skins</c> array.
		/// </summary>
		private static SkinDef CreateSoraSkinDef(string name, string nameToken, GameObject rootObject, Sprite icon)
		{
			// Every replacement list is empty, so a skin changes only the name and icon shown, not
			// renderers, meshes or objects.
			var skin = Skins.CreateNewSkinDef(new SkinDefParamsInfo
			{
				Name = name,
				NameToken = nameToken,
				RootObject = rootObject,
				UnlockableDef = null,
				BaseSkins = Array.Empty<SkinDef>(),
				Icon = icon,
				RendererInfos = Array.Empty<CharacterModel.RendererInfo>(),
				MeshReplacements = Array.Empty<SkinDefParams.MeshReplacement>(),
				GameObjectActivations = Array.Empty<SkinDefParams.GameObjectActivation>(),
				ProjectileGhostReplacements = Array.Empty<SkinDefParams.ProjectileGhostReplacement>(),
				MinionSkinReplacements = Array.Empty<SkinDefParams.MinionSkinReplacement>()
			});

			// A null lightReplacements array is replaced with an empty one, so code that walks the
			// skin's lights finds an empty list instead of null.
			if (skin.skinDefParams != null && skin.skinDefParams.lightReplacements == null)
			{
				skin.skinDefParams.lightReplacements = Array.Empty<CharacterModel.LightInfo>();
			}

			return skin;
		}

		/// <summary>
		/// Yields the original init first so the catalog is filled. It then finds the body by its
		/// clone name "SoraBody" and sets its name token again. A missing body or CharacterBody
		/// leaves everything unchanged.
		/// </summary>
		private static System.Collections.IEnumerator BodyCatalog_Init(On.RoR2.BodyCatalog.orig_Init orig)
		{
			yield return orig();

			BodyIndex soraBodyIndex = BodyCatalog.FindBodyIndex("SoraBody");
			if (soraBodyIndex != BodyIndex.None)
			{
				GameObject bodyPrefab = BodyCatalog.GetBodyPrefab(soraBodyIndex);
				CharacterBody soraBody = bodyPrefab != null ? bodyPrefab.GetComponent<CharacterBody>() : null;
				if (soraBody != null)
				{
					soraBody.baseNameToken = "Sora";
				}
			}
		}

		/// <summary>
		/// The per-level values add once for each level past the first. For example, at level 10
		/// max health is 145 + 45 × 9 = 550, and base regen is 4 + 0.7 × 9 = 10.3.
		/// </summary>
		private void RegisterStats(CharacterBody soraBody)
		{
			// Sora body stats
			soraBody.baseJumpPower = 20.0f;
			// Two jumps: one from the ground and one in midair.
			soraBody.baseJumpCount = 2;

			soraBody.baseMaxHealth = 145f;
			soraBody.levelMaxHealth = 45f;
			soraBody.baseRegen = 4f;
			soraBody.levelRegen = 0.7f;
			soraBody.baseArmor = 18f;
		}

		private static RoR2.Skills.SkillFamily CreateSingleSkillFamily(RoR2.Skills.SkillDef skillDef, string familyName)
		{
			return CreateSkillFamily(new[] { skillDef }, familyName);
		}

		/// <summary>
		/// Makes one variant per skill def, in array order. Index 0 is the default, so the first
		/// def passed is the one selected out of the box. Each variant's viewable node is named
		/// after its skill's skillName.
		/// </summary>
		private static RoR2.Skills.SkillFamily CreateSkillFamily(RoR2.Skills.SkillDef[] skillDefs, string familyName)
		{
			var family = ScriptableObject.CreateInstance<RoR2.Skills.SkillFamily>();
			family.defaultVariantIndex = 0;
			family.variants = new RoR2.Skills.SkillFamily.Variant[skillDefs.Length];
			for (int i = 0; i < skillDefs.Length; i++)
			{
				family.variants[i] = new RoR2.Skills.SkillFamily.Variant
				{
					skillDef = skillDefs[i],
					unlockableDef = null,
					viewableNode = new ViewablesCatalog.Node(skillDefs[i].skillName, false, null)
				};
			}
			family.name = familyName;
			return family;
		}

		/// <summary>
		/// Skill slots: Passive (superglide) · Primary Keyblade combo ·
		/// Thundaga/Blizzaga (secondary) · Quick Run/Firaga (utility) ·
		/// Magnega/Curaga (special).
		/// </summary>
		private void RegisterSkills(GameObject soraPrefab)
		{
			// The rest of this method assumes the cloned prefab has a SkillLocator.
			SkillLocator soraSkillLocator = soraPrefab.GetComponentInChildren<SkillLocator>();

			// --- Passive: Superglide ---
			soraSkillLocator.passiveSkill.enabled = true;
			soraSkillLocator.passiveSkill.skillNameToken = PassiveNameToken;
			soraSkillLocator.passiveSkill.skillDescriptionToken = PassiveDescToken;
			soraSkillLocator.passiveSkill.icon = Assets.GlideIcon;

			// Use the activation state machine of Commando's secondary, falling
			// back to "Weapon".
			string secondaryActivationMachine = soraSkillLocator.secondary?.skillFamily?.variants?[0].skillDef
				?.activationStateMachineName;
			// A null or empty machine name falls back to "Weapon". Every skill here except Curaga
			// runs on this machine, so they interrupt one another according to their interrupt
			// priorities.
			if (string.IsNullOrEmpty(secondaryActivationMachine))
			{
				secondaryActivationMachine = "Weapon";
			}

			// --- Primary: Final Arts (4-hit combo) ---
			RoR2.Skills.SkillDef soraPrimarySkillDef = ScriptableObject.CreateInstance<RoR2.Skills.SkillDef>();
			// No recharge, and stockToConsume 0, so the combo never spends stock. mustKeyPress
			// false lets a held button keep starting it again.
			soraPrimarySkillDef.activationState = new SerializableEntityStateType(typeof(EntityStates.Sora.Primary));
			soraPrimarySkillDef.baseRechargeInterval = 0f;
			soraPrimarySkillDef.baseMaxStock = 1;
			soraPrimarySkillDef.rechargeStock = 1;
			soraPrimarySkillDef.skillName = "SoraSwipe";
			soraPrimarySkillDef.name = soraPrimarySkillDef.skillName;
			soraPrimarySkillDef.skillNameToken = PrimaryNameToken;
			soraPrimarySkillDef.skillDescriptionToken = PrimaryDescToken;
			soraPrimarySkillDef.activationStateMachineName = secondaryActivationMachine;
			soraPrimarySkillDef.resetCooldownTimerOnUse = false;
			soraPrimarySkillDef.beginSkillCooldownOnSkillEnd = false;
			// Any lets other skills on the same machine cut into the combo.
			soraPrimarySkillDef.interruptPriority = EntityStates.InterruptPriority.Any;
			soraPrimarySkillDef.isCombatSkill = true;
			soraPrimarySkillDef.cancelSprintingOnActivation = false;
			soraPrimarySkillDef.canceledFromSprinting = false;
			soraPrimarySkillDef.mustKeyPress = false;
			soraPrimarySkillDef.requiredStock = 1;
			// Zero means activation never uses up the single stock.
			soraPrimarySkillDef.stockToConsume = 0;
			soraPrimarySkillDef.icon = Assets.AttackIcon;
			RoR2.Skills.SkillFamily soraPrimarySkillFamily = CreateSingleSkillFamily(soraPrimarySkillDef, "soraPrimary");

			// --- Secondary: Thundaga + Blizzaga ---
			RoR2.Skills.SkillDef thundagaSkillDef = ScriptableObject.CreateInstance<RoR2.Skills.SkillDef>();
			// Thundaga is the first variant, so it is the default secondary.
			thundagaSkillDef.activationState = new SerializableEntityStateType(typeof(EntityStates.Sora.Secondary));
			thundagaSkillDef.baseRechargeInterval = 1f;
			thundagaSkillDef.baseMaxStock = 1;
			thundagaSkillDef.rechargeStock = 1;
			thundagaSkillDef.skillName = "Thundaga";
			thundagaSkillDef.name = thundagaSkillDef.skillName;
			thundagaSkillDef.skillNameToken = SecondaryNameToken;
			thundagaSkillDef.skillDescriptionToken = SecondaryDescToken;
			thundagaSkillDef.activationStateMachineName = secondaryActivationMachine;
			thundagaSkillDef.resetCooldownTimerOnUse = false;
			// The one-second recharge starts only when the skill's state ends.
			thundagaSkillDef.beginSkillCooldownOnSkillEnd = true;
			thundagaSkillDef.interruptPriority = EntityStates.InterruptPriority.Skill;
			thundagaSkillDef.isCombatSkill = true;
			thundagaSkillDef.cancelSprintingOnActivation = true;
			thundagaSkillDef.canceledFromSprinting = false;
			// Each cast needs a fresh press; holding the button does not recast.
			thundagaSkillDef.mustKeyPress = true;
			thundagaSkillDef.requiredStock = 1;
			thundagaSkillDef.stockToConsume = 0;
			thundagaSkillDef.icon = Assets.ThundagaIcon;

			RoR2.Skills.SkillDef blizzagaSkillDef = ScriptableObject.CreateInstance<RoR2.Skills.SkillDef>();
			blizzagaSkillDef.activationState = new SerializableEntityStateType(typeof(EntityStates.Sora.Blizzaga));
			blizzagaSkillDef.baseRechargeInterval = 1f;
			blizzagaSkillDef.baseMaxStock = 1;
			blizzagaSkillDef.rechargeStock = 1;
			blizzagaSkillDef.skillName = "Blizzaga";
			blizzagaSkillDef.name = blizzagaSkillDef.skillName;
			blizzagaSkillDef.skillNameToken = BlizzagaNameToken;
			blizzagaSkillDef.skillDescriptionToken = BlizzagaDescToken;
			blizzagaSkillDef.activationStateMachineName = secondaryActivationMachine;
			blizzagaSkillDef.resetCooldownTimerOnUse = false;
			blizzagaSkillDef.beginSkillCooldownOnSkillEnd = true;
			blizzagaSkillDef.interruptPriority = EntityStates.InterruptPriority.Skill;
			blizzagaSkillDef.isCombatSkill = true;
			blizzagaSkillDef.cancelSprintingOnActivation = true;
			blizzagaSkillDef.canceledFromSprinting = false;
			blizzagaSkillDef.mustKeyPress = true;
			blizzagaSkillDef.requiredStock = 1;
			blizzagaSkillDef.stockToConsume = 0;
			// Uses the Thundaga icon when the Blizzaga icon did not load.
			blizzagaSkillDef.icon = Assets.BlizzagaIcon ?? Assets.ThundagaIcon;
			Debug.Log("[PlayableSora] Assigned Blizzaga SkillDef icon: " + (blizzagaSkillDef.icon != null ? blizzagaSkillDef.icon.name : "null"));
			// Thundaga is listed first and becomes the default; Blizzaga is the alternate.
			RoR2.Skills.SkillFamily soraSecondarySkillFamily = CreateSkillFamily(new[] { thundagaSkillDef, blizzagaSkillDef }, "thundaga");

			// --- Utility: Quick Run + Firaga ---
			RoR2.Skills.SkillDef quickRunSkillDef = ScriptableObject.CreateInstance<RoR2.Skills.SkillDef>();
			// Quick Run is the only skill here with stockToConsume 1. With one stock and a
			// one-second recharge, each dash must wait for the stock to refill.
			quickRunSkillDef.activationState = new SerializableEntityStateType(typeof(EntityStates.Sora.Dash));
			quickRunSkillDef.baseRechargeInterval = 1f;
			quickRunSkillDef.baseMaxStock = 1;
			quickRunSkillDef.rechargeStock = 1;
			quickRunSkillDef.skillName = "quickrun";
			quickRunSkillDef.name = quickRunSkillDef.skillName;
			quickRunSkillDef.skillNameToken = DashNameToken;
			quickRunSkillDef.skillDescriptionToken = DashDescToken;
			quickRunSkillDef.activationStateMachineName = secondaryActivationMachine;
			quickRunSkillDef.resetCooldownTimerOnUse = false;
			quickRunSkillDef.beginSkillCooldownOnSkillEnd = true;
			// PrioritySkill lets the dash interrupt states on the shared machine that have a lower
			// priority.
			quickRunSkillDef.interruptPriority = EntityStates.InterruptPriority.PrioritySkill;
			// Marked as a non-combat skill.
			quickRunSkillDef.isCombatSkill = false;
			quickRunSkillDef.cancelSprintingOnActivation = true;
			quickRunSkillDef.canceledFromSprinting = false;
			quickRunSkillDef.mustKeyPress = true;
			quickRunSkillDef.requiredStock = 1;
			quickRunSkillDef.stockToConsume = 1;
			quickRunSkillDef.icon = Assets.DashIcon;

			RoR2.Skills.SkillDef firagaSkillDef = ScriptableObject.CreateInstance<RoR2.Skills.SkillDef>();
			firagaSkillDef.activationState = new SerializableEntityStateType(typeof(EntityStates.Sora.Firaga));
			firagaSkillDef.baseRechargeInterval = 1f;
			firagaSkillDef.baseMaxStock = 1;
			firagaSkillDef.rechargeStock = 1;
			firagaSkillDef.skillName = "Firaga";
			firagaSkillDef.name = firagaSkillDef.skillName;
			firagaSkillDef.skillNameToken = FiragaNameToken;
			firagaSkillDef.skillDescriptionToken = FiragaDescToken;
			firagaSkillDef.activationStateMachineName = secondaryActivationMachine;
			firagaSkillDef.resetCooldownTimerOnUse = false;
			firagaSkillDef.beginSkillCooldownOnSkillEnd = true;
			firagaSkillDef.interruptPriority = EntityStates.InterruptPriority.Skill;
			firagaSkillDef.isCombatSkill = true;
			firagaSkillDef.cancelSprintingOnActivation = true;
			firagaSkillDef.canceledFromSprinting = false;
			firagaSkillDef.mustKeyPress = true;
			firagaSkillDef.requiredStock = 1;
			firagaSkillDef.stockToConsume = 0;
			// Uses the Thundaga icon when the Firaga icon did not load.
			firagaSkillDef.icon = Assets.FiragaIcon ?? Assets.ThundagaIcon;
			Debug.Log("[PlayableSora] Assigned Firaga SkillDef icon: " + (firagaSkillDef.icon != null ? firagaSkillDef.icon.name : "null"));
			RoR2.Skills.SkillFamily soraUtilitySkillFamily = CreateSkillFamily(new[] { quickRunSkillDef, firagaSkillDef }, "quick run");

			// --- Special: Magnega + Curaga ---
			RoR2.Skills.SkillDef magnegaSkillDef = ScriptableObject.CreateInstance<RoR2.Skills.SkillDef>();
			magnegaSkillDef.activationState = new SerializableEntityStateType(typeof(EntityStates.Sora.Special));
			magnegaSkillDef.baseRechargeInterval = 1f;
			magnegaSkillDef.baseMaxStock = 1;
			magnegaSkillDef.rechargeStock = 1;
			magnegaSkillDef.skillName = "magnet";
			magnegaSkillDef.name = magnegaSkillDef.skillName;
			magnegaSkillDef.skillNameToken = SpecialNameToken;
			magnegaSkillDef.skillDescriptionToken = SpecialDescToken;
			magnegaSkillDef.activationStateMachineName = secondaryActivationMachine;
			magnegaSkillDef.resetCooldownTimerOnUse = false;
			magnegaSkillDef.beginSkillCooldownOnSkillEnd = true;
			magnegaSkillDef.interruptPriority = EntityStates.InterruptPriority.Skill;
			magnegaSkillDef.isCombatSkill = false;
			magnegaSkillDef.cancelSprintingOnActivation = true;
			magnegaSkillDef.canceledFromSprinting = false;
			magnegaSkillDef.mustKeyPress = true;
			magnegaSkillDef.requiredStock = 1;
			magnegaSkillDef.stockToConsume = 0;
			// Magnega is the first variant, so it is the default special.
			magnegaSkillDef.icon = Assets.MagnetIcon;

			RoR2.Skills.SkillDef curagaSkillDef = ScriptableObject.CreateInstance<RoR2.Skills.SkillDef>();
			curagaSkillDef.activationState = new SerializableEntityStateType(typeof(EntityStates.Sora.Curaga));
			curagaSkillDef.baseRechargeInterval = 1f;
			curagaSkillDef.baseMaxStock = 1;
			curagaSkillDef.rechargeStock = 1;
			curagaSkillDef.skillName = "Curaga";
			curagaSkillDef.name = curagaSkillDef.skillName;
			curagaSkillDef.skillNameToken = CuragaNameToken;
			curagaSkillDef.skillDescriptionToken = CuragaDescToken;
			// Runs on the separate "Curaga" machine that RegisterSora adds to the body, not on the
			// shared machine. This keeps Curaga from interrupting the body's other skill states.
			curagaSkillDef.activationStateMachineName = "Curaga";
			curagaSkillDef.resetCooldownTimerOnUse = false;
			curagaSkillDef.beginSkillCooldownOnSkillEnd = true;
			curagaSkillDef.interruptPriority = EntityStates.InterruptPriority.Any;
			curagaSkillDef.isCombatSkill = false;
			// Casting Curaga does not stop sprinting.
			curagaSkillDef.cancelSprintingOnActivation = false;
			curagaSkillDef.canceledFromSprinting = false;
			curagaSkillDef.mustKeyPress = true;
			curagaSkillDef.requiredStock = 1;
			curagaSkillDef.stockToConsume = 0;
			// Uses the Magnega icon when the Curaga icon did not load.
			curagaSkillDef.icon = Assets.CuragaIcon ?? Assets.MagnetIcon;
			Debug.Log("[PlayableSora] Assigned Curaga SkillDef icon: " + (curagaSkillDef.icon != null ? curagaSkillDef.icon.name : "null"));
			RoR2.Skills.SkillFamily soraSpecialSkillFamily = CreateSkillFamily(new[] { magnegaSkillDef, curagaSkillDef }, "magnet");

			// Add the skill families to the content pack
			ContentAddition.AddEntityState<EntityStates.Sora.Sora>(out _);
			ContentAddition.AddEntityState<EntityStates.Sora.Lockout>(out _);

			ContentAddition.AddEntityState<EntityStates.Sora.Primary>(out _);
			ContentAddition.AddSkillDef(soraPrimarySkillDef);
			ContentAddition.AddSkillFamily(soraPrimarySkillFamily);

			ContentAddition.AddEntityState<EntityStates.Sora.Secondary>(out _);
			ContentAddition.AddEntityState<EntityStates.Sora.Blizzaga>(out _);
			ContentAddition.AddSkillDef(thundagaSkillDef);
			ContentAddition.AddSkillDef(blizzagaSkillDef);
			ContentAddition.AddSkillFamily(soraSecondarySkillFamily);

			ContentAddition.AddEntityState<EntityStates.Sora.Dash>(out _);
			ContentAddition.AddEntityState<EntityStates.Sora.Firaga>(out _);
			ContentAddition.AddSkillDef(quickRunSkillDef);
			ContentAddition.AddSkillDef(firagaSkillDef);
			ContentAddition.AddSkillFamily(soraUtilitySkillFamily);

			ContentAddition.AddEntityState<EntityStates.Sora.Special>(out _);
			ContentAddition.AddEntityState<EntityStates.Sora.Curaga>(out _);
			ContentAddition.AddSkillDef(magnegaSkillDef);
			ContentAddition.AddSkillDef(curagaSkillDef);
			ContentAddition.AddSkillFamily(soraSpecialSkillFamily);

			// Now we need to assign the families to the slots
			Reflection.SetFieldValue(soraSkillLocator.primary, "_skillFamily", soraPrimarySkillFamily);
			Reflection.SetFieldValue(soraSkillLocator.secondary, "_skillFamily", soraSecondarySkillFamily);
			Reflection.SetFieldValue(soraSkillLocator.utility, "_skillFamily", soraUtilitySkillFamily);
			Reflection.SetFieldValue(soraSkillLocator.special, "_skillFamily", soraSpecialSkillFamily);
		}

		/// <summary>
		/// A null prefab does nothing. Otherwise the effect is spawned at the given pose and
		/// destroyed after duration seconds.
		/// </summary>
		public static void PlayFx(GameObject fx, Vector3 pos, Quaternion rotation, float duration)
		{
			if (fx == null)
				return;

			UnityEngine.GameObject gameObject = UnityEngine.Object.Instantiate(fx, pos, rotation);
			UnityEngine.Object.Destroy(gameObject, duration);
		}

		/// <summary>
		/// Collects living registered members of the Monster, Lunar and Void teams, skipping myTeam
		/// and null entries. With the default Player team all three are included; with Monster only
		/// Lunar and Void are.
		/// </summary>
		public static List<TeamComponent> GetHostileTeamMembers(TeamIndex myTeam = TeamIndex.Player)
		{
			List<TeamComponent> list = new List<TeamComponent>();
			TeamIndex[] teams = new[] { TeamIndex.Monster, TeamIndex.Lunar, TeamIndex.Void };
			foreach (TeamIndex teamIndex in teams)
			{
				if (teamIndex != myTeam)
				{
					ReadOnlyCollection<TeamComponent> teamMembers = TeamComponent.GetTeamMembers(teamIndex);
					if (teamMembers != null)
					{
						for (int j = 0; j < teamMembers.Count; j++)
						{
							if (teamMembers[j] != null)
							{
								list.Add(teamMembers[j]);
							}
						}
					}
				}
			}
			return list;
		}
		/// <summary>
		/// Magnetic pull and stun for the vortex, paced by FixedUpdate. While the
		/// orb lasts, living non-boss, non-elite hostiles within range are pulled
		/// into a swirl around the spawn point and stunned for the remaining orb
		/// time; afterwards every affected body's velocity is damped.
		/// </summary>
		internal IEnumerator RPCMagnetSpin(ServerMagnetContainer magnet)
		{
			// These lists remember every body the pull touched, so each one can be slowed once the
			// loop ends. The Contains checks keep each entry to one.
			List<KinematicCharacterMotor> kineList = new List<KinematicCharacterMotor>();
			List<CharacterMotor> motorList = new List<CharacterMotor>();
			List<Rigidbody> rbList = new List<Rigidbody>();

			float stopWatch = 0f;
			// The loop runs until 95% of killTime, but pulls only while stopWatch is at most
			// orbDuration. For example, with orbDuration 4 and killTime 5 it pulls for 4s, idles
			// until about 4.75s, then damps.
			while (stopWatch < magnet.killTime * 0.95f)
			{
				if (stopWatch <= magnet.orbDuration)
				{
					// ToList takes a snapshot of hostiles strictly inside maxDistanceFromOrb of
					// the spawn point for this step.
					foreach (TeamComponent teamComponent in PlayableSora.GetHostileTeamMembers().Where(
						(TeamComponent x) => x != null
							&& Vector3.Distance(magnet.spawnPoint, x.transform.position) < magnet.maxDistanceFromOrb).ToList())
					{
						if (teamComponent == null) continue;

						Rigidbody rb = teamComponent.GetComponentInChildren<Rigidbody>();
						CharacterMotor characterMotor = teamComponent.GetComponentInChildren<CharacterMotor>();
						KinematicCharacterMotor kineMotor = teamComponent.GetComponentInChildren<KinematicCharacterMotor>();

						// Bodies without a Rigidbody are skipped because the pull velocity is
						// written to the Rigidbody first.
						if (rb == null) continue;

						CharacterBody characterBody = teamComponent.GetComponentInChildren<CharacterBody>();
						// Bosses, elites and dead bodies are never pulled or stunned.
						if (characterBody == null || characterBody.isBoss || characterBody.isElite) continue;
						if (characterBody.healthComponent == null || !characterBody.healthComponent.alive) continue;

						Vector3 directionToOrb = (magnet.spawnPoint - teamComponent.transform.position).normalized;
						// The cross product with up gives a horizontal vector at right angles to
						// the inward direction, which makes the swirl.
						Vector3 tangent = Vector3.Cross(directionToOrb, Vector3.up);
						float distanceToOrb = Vector3.Distance(magnet.spawnPoint, teamComponent.transform.position);

						if (!rbList.Contains(rb))
						{
							rbList.Add(rb);
						}

						// The inward speed is twice the distance, capped at 16, plus a sideways
						// push of up to 10. At 5m the inward part is 10; at 12m it is capped at
						// 16.
						rb.velocity = directionToOrb.normalized * Mathf.Min(distanceToOrb * 2f, 16f) + tangent * (-10f);

						if (kineMotor != null)
						{
							if (!kineList.Contains(kineMotor))
							{
								kineList.Add(kineMotor);
							}

							// Briefly forcing the kinematic motor off the ground lets the velocity
							// move the body instead of it staying snapped to the floor. It is
							// renewed every physics step during the pull.
							kineMotor.ForceUnground(0.1f);
						}

						if (characterMotor != null)
						{
							if (!motorList.Contains(characterMotor))
							{
								motorList.Add(characterMotor);
							}

							// The CharacterMotor gets the same velocity as the Rigidbody so both
							// movement paths agree.
							characterMotor.velocity = rb.velocity;
						}

						SetStateOnHurt stateOnHurt = characterBody.GetComponent<SetStateOnHurt>();
						// Stuns only bodies that can be stunned, have a current state and are not
						// already in StunState. This keeps the stun from being restarted every
						// physics step.
						if (stateOnHurt != null && stateOnHurt.canBeStunned && stateOnHurt.targetStateMachine != null
							&& stateOnHurt.targetStateMachine.state != null
							&& stateOnHurt.targetStateMachine.state.GetType() != typeof(EntityStates.StunState))
						{
							// The stun lasts 95% of the orb time left. For example, at stopWatch 1
							// with orbDuration 4 it is 3 × 0.95 = 2.85s. Nothing is applied when
							// 0.05s or less remains.
							float remaining = magnet.orbDuration - stopWatch;
							if (remaining > 0.05f) stateOnHurt.SetStun(remaining * 0.95f);
						}
					}
				}

				stopWatch += Time.fixedDeltaTime;
				// Waiting for FixedUpdate keeps each step in line with the fixedDeltaTime added to
				// stopWatch.
				yield return new WaitForFixedUpdate();
			}

			// After the loop, tracked motors and rigidbodies drop to 10% of their speed, and
			// ForceUnground(0) ends the forced airtime. Bodies destroyed in the meantime compare
			// equal to null and are skipped.
			foreach (CharacterMotor characterMotor in motorList)
			{
				if (characterMotor != null) characterMotor.velocity *= 0.1f;
			}
			foreach (KinematicCharacterMotor kineMotor in kineList)
			{
				if (kineMotor != null) kineMotor.ForceUnground(0f);
			}
			foreach (Rigidbody rb in rbList)
			{
				if (rb != null) rb.velocity *= 0.1f;
			}
		}

		/// <summary>
		/// Instantiate a transient VFX, stop its particle emission after
		/// <paramref name="emissionLife"/> and destroy it after
		/// <paramref name="destroyLife"/>.
		/// </summary>
		internal IEnumerator RPCPlayFx(GameObject particle, Vector3 pos, Quaternion rot, float emissionLife, float destroyLife)
		{
			// A null prefab ends the coroutine with nothing spawned.
			if (particle == null) yield break;

			GameObject fxInstance = UnityEngine.Object.Instantiate<GameObject>(particle, pos, rot);
			// The particle systems are gathered once, before waiting, so they can be stopped
			// later.
			var particles = fxInstance.GetComponentsInChildren<ParticleSystem>();
			// Destruction is scheduled right away, independent of the emission wait.
			UnityEngine.Object.Destroy(fxInstance, destroyLife);

			// Emission runs for emissionLife seconds before the systems stop; particles already
			// emitted can finish until the object is destroyed.
			yield return new WaitForSeconds(emissionLife);

			foreach (var ps in particles)
			{
				// If destroyLife is shorter than emissionLife, the systems are already destroyed;
				// they compare equal to null and are skipped.
				if (ps != null) ps.Stop();
			}
		}
	}
}
