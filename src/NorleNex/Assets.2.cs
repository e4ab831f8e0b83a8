/*
 * Holds the character's shared assets in static fields and fills them from resources embedded in
 * the assembly. PopulateAssets loads the asset bundle once, registers it with a resources provider
 * under the "@Sora" prefix, adds the embedded sound bank, then loads each prefab and sprite by
 * name; every field stays null until it runs. MagnetPrefabName is also the name Special sends to
 * spawn the orb effect.
 */
using EntityStates;
using UnityEngine;
using UnityEngine.Networking;
using RoR2;
using R2API;
using System.Reflection;
using System.IO;
using R2API.Networking.Interfaces;
using R2API.Networking;
using NorleNex;
using UnityEngine.AddressableAssets;
using EntityStates.Sora;
using System.Runtime.CompilerServices;
using R2API.Utils;

namespace NorleNex
{
    public static class Assets
    {
		public static AssetBundle MainAssetBundle = null;

		public static GameObject UltimaHitFx = null;
		public static GameObject MagnetFx = null;
		/// <summary>
		/// Used both to load the prefab here and as the effect name sent over the network.
		/// </summary>
		public static readonly string MagnetPrefabName = "ElectricOrb";

		public static Sprite ThundagaIcon = null;
		public static Sprite AttackIcon = null;
		public static Sprite DashIcon = null;
		public static Sprite MagnetIcon = null;
		public static Sprite SoraIcon = null;
		public static Sprite GlideIcon = null;

		public static Sprite S_XM_ICON = null;

		public static GameObject ManaBarCanvas = null;
		public static Sprite ManaFillBlue = null;
		public static Sprite ManaFillRed = null;


		public static AssetBundleResourcesProvider Provider;

		public static void PopulateAssets() 
		{
			// Only the bundle load is guarded; the sound bank and asset loads below run on every
			// call.
			if (MainAssetBundle == null)
				using (var assetStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("PlayableSora.ffsora"))
				{
					MainAssetBundle = AssetBundle.LoadFromStream(assetStream);
					Provider = new AssetBundleResourcesProvider("@Sora", MainAssetBundle);
				}

			using (Stream manifestResourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("PlayableSora.Sora.bnk"))
			{
				// The array is sized to the full stream length and filled with one Read call.
				byte[] array = new byte[manifestResourceStream.Length];
				manifestResourceStream.Read(array, 0, array.Length);
				R2API.AssetPlus.SoundBanks.Add(array);
			}

			// LoadAsset returns null for a name not in the bundle.
			UltimaHitFx = MainAssetBundle.LoadAsset<GameObject>("UltimaHitFx");
			MagnetFx = MainAssetBundle.LoadAsset<GameObject>(MagnetPrefabName);

			ThundagaIcon = MainAssetBundle.LoadAsset<Sprite>("ThunderIcon");
			DashIcon = MainAssetBundle.LoadAsset<Sprite>("DashIcon");
			MagnetIcon = MainAssetBundle.LoadAsset<Sprite>("MagnetIcon");
			AttackIcon = MainAssetBundle.LoadAsset<Sprite>("AttackIcon");
			SoraIcon = MainAssetBundle.LoadAsset<Sprite>("SoraIcon");
			GlideIcon = MainAssetBundle.LoadAsset<Sprite>("GlideIcon");
			S_XM_ICON = MainAssetBundle.LoadAsset<Sprite>("xm_icon");

			ManaBarCanvas = MainAssetBundle.LoadAsset<GameObject>("ManaBar");
			ManaFillBlue = MainAssetBundle.LoadAsset<Sprite>("manaFill");
			ManaFillRed = MainAssetBundle.LoadAsset<Sprite>("manaFillEmpty");
		}
    }
}
