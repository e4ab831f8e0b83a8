/*
 * Runs the Sora survivor through a simulated game loop. Each test stages a body with Game.Stage or
 * Game.Start and advances time with EngineDriver.Tick or Run. It then inspects the HUD mana bar,
 * the models built for each skin, the character-select display and its sound, the language and
 * catalog hooks, and the AntiSora texture swap. The static helpers find a body's live model, read
 * a child renderer's texture and count clones of a prefab. Tests that replace global state, such
 * as the asset bundle or the manager, put it back in finally blocks.
 */
using System.IO;
using System.Linq;
using System.Text;
using Assets.RoR2.Scripts.Platform;
using NorleNex;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Survivor = Assets.RoR2.Scripts.Platform.BaseActivity.ActivitySurvivor;

namespace PlayableSora.Tests
{
    public class PlayTests
    {
        /// <summary>
        /// Recharging tint of the mana text. Tests compare only its green channel and check alpha
        /// separately, expecting it below 1.
        /// </summary>
        private static readonly Color RechargingText = new Color(1f, 0.72f, 0.72f, 1f);

        /// <summary>
        /// Goes through CharacterDirection.modelAnimator on every call, so after a skin change it
        /// returns the new model and not one captured earlier.
        /// </summary>
        private static GameObject Model(CharacterBody body) => body.GetComponent<CharacterDirection>().modelAnimator.gameObject;

        /// <summary>
        /// Reads _MainTex from the first shared material of the SkinnedMeshRenderer on the named
        /// direct child. Transform.Find returns null for a missing child, so a wrong name fails
        /// with a NullReferenceException rather than an assertion message.
        /// </summary>
        private static Texture MainTex(GameObject model, string child) =>
            model.transform.Find(child).GetComponent<SkinnedMeshRenderer>().sharedMaterials[0].GetTexture("_MainTex");

        /// <summary>
        /// Collects the root and its active descendants whose name is the prefab name plus the
        /// "(Clone)" suffix Unity adds on instantiation. The array length tells how many copies of
        /// that model are shown.
        /// </summary>
        private static string[] Shown(GameObject root, string model) =>
            root.GetComponentsInChildren<Transform>().Where(t => t.name == model + "(Clone)").Select(t => t.name).ToArray();

        [Fact]
        public void HudShowsTheManaBarOfTheTargetSurvivor()
        {
            CharacterBody sora = Game.Stage(null, 0, new Vector3(40f, 0f, 0f));
            HUD hud = GameSession.Hud;
            Assert.NotNull(hud.GetComponent<SoraManaHUD>());
            Transform bar = hud.skillIcons[0].transform.Find("SoraManaBar");
            Assert.True(bar.gameObject.activeSelf);
            TextMeshProUGUI text = bar.GetComponentInChildren<TextMeshProUGUI>(true);
            Assert.Equal("100 / 100", text.text);

            // The hold is expected to spend 20 mana, taking the text from 100 / 100 to 80 / 100.
            Game.Hold(sora, 2, 0.1f);
            Assert.Equal("80 / 100", text.text);
            // After 2.5 s mana is forced to 20, so the same 20-mana cast empties it exactly. That
            // switches the text to the recharging tint with faded alpha.
            EngineDriver.Run(2.5f);
            Game.Mana(sora).currentMana = 20f;
            Game.Hold(sora, 2, 0.1f);
            Assert.Equal("0 / 100", text.text);
            Assert.Equal(RechargingText.g, text.color.g);
            Assert.True(text.color.a < 1f);

            // After 16 more seconds the bar is full again and the text is back to opaque white.
            EngineDriver.Run(16f);
            Assert.Equal("100 / 100", text.text);
            Assert.Equal(Color.white, text.color);

            // Retargeting the HUD to a Monster team body only hides the bar after a tick, so the
            // check runs on update and not when the field is assigned.
            hud.targetBodyObject = TeamComponent.GetTeamMembers(TeamIndex.Monster)[0].gameObject;
            EngineDriver.Tick();
            Assert.False(bar.gameObject.activeSelf);
        }

        [Fact]
        public void BodyWearsTheModelOfItsSkinAndRebuildsItOnChange()
        {
            CharacterBody sora = Game.Stage();
            GameObject first = Model(sora);
            Assert.Equal("model(Clone)", first.name);
            CharacterModel characterModel = first.transform.parent.GetComponent<CharacterModel>();
            // The CharacterModel sits on the model's parent and must point MainSkinnedMeshRenderer
            // at mesh0 of the current instance.
            Assert.Same(first.transform.Find("mesh0").GetComponent<SkinnedMeshRenderer>(), characterModel.MainSkinnedMeshRenderer);

            // The skin change applies on the next tick. The old model is destroyed, which Unity's
            // overloaded == reports as null. Skin 2 rebuilds from the same prefab name with
            // AntiSora textures on mesh0 and mesh3, a shadow aura of three particle systems, and
            // the main renderer re-pointed.
            sora.skinIndex = 2;
            EngineDriver.Tick();
            GameObject anti = Model(sora);
            Assert.True(first == null);
            Assert.Equal("model(Clone)", anti.name);
            Assert.Same(NorleNex.Assets.AntiSoraBody0Tex, MainTex(anti, "mesh0"));
            Assert.Same(NorleNex.Assets.AntiSoraFaceTex, MainTex(anti, "mesh3"));
            Assert.Equal(3, anti.transform.Find("AntiSoraShadowAura").GetComponentsInChildren<ParticleSystem>().Length);
            Assert.Same(anti.transform.Find("mesh0").GetComponent<SkinnedMeshRenderer>(), characterModel.MainSkinnedMeshRenderer);

            // Skin 1 uses a different prefab, ultf_xm_skin, and again destroys the previous
            // instance.
            sora.skinIndex = 1;
            EngineDriver.Tick();
            Assert.True(anti == null);
            Assert.Equal("ultf_xm_skin(Clone)", Model(sora).name);
        }

        [Fact]
        public void CharacterSelectShowsTheSkinAndPlaysTheLobbySound()
        {
            Game.Stage();
            GameObject display = GameSession.ShowCharacterSelect(Game.Sora, 0);
            // No sound may be posted within the first 0.04 s. Only the following tick posts
            // LIGHT_ATTACK_RANDOM, and it is posted on the display object itself.
            int posted = AkSoundEngine.posted.Count;
            EngineDriver.Run(0.04f);
            Assert.Equal(posted, AkSoundEngine.posted.Count);
            EngineDriver.Tick();
            AkSoundEngine.PlayingSound sound = AkSoundEngine.posted.Last();
            Assert.Equal(global::PlayableSora.Sounds.LIGHT_ATTACK_RANDOM, sound.eventId);
            Assert.Same(display, sound.gameObject);
            Assert.Single(Shown(display, "model"));

            // Each display skin change replaces the clone after one tick. Skin 2 returns to
            // model(Clone), and Single also proves there is exactly one copy.
            GameSession.SetDisplaySkin(1);
            EngineDriver.Tick();
            Assert.Empty(Shown(display, "model"));
            Assert.Single(Shown(display, "ultf_xm_skin"));

            GameSession.SetDisplaySkin(2);
            EngineDriver.Tick();
            Assert.Empty(Shown(display, "ultf_xm_skin"));
            GameObject anti = display.GetComponentsInChildren<Transform>().Single(t => t.name == "model(Clone)").gameObject;
            Assert.Same(NorleNex.Assets.AntiSoraBody0Tex, MainTex(anti, "mesh0"));
            Assert.NotNull(anti.transform.Find("AntiSoraShadowAura"));

            // Deactivating the display must stop the lobby sound it started, removing its playing
            // id from AkSoundEngine.playing.
            display.SetActive(false);
            Assert.False(AkSoundEngine.playing.ContainsKey(sound.playingId));
            Object.Destroy(display);
        }

        [Fact]
        public void HooksServeTokensNameTheBodySkipDisplaysAndHideTheActivity()
        {
            CharacterBody sora = Game.Stage();
            // Mod tokens resolve through the language hooks, while a vanilla token such as
            // COMMANDO_BODY_NAME still returns its usual text.
            Assert.Equal("Thundaga", Language.GetString("SORA_SECONDARY_NAME"));
            Assert.True(Language.IsTokenRegistered("SORA_SKIN_ANTISORA_NAME"));
            Assert.Equal("Commando", Language.GetString("COMMANDO_BODY_NAME"));

            // The token is put back to SORA_BODY_NAME and the catalog start is rerun. This shows
            // the hook rewrites baseNameToken to Sora every time it runs.
            Game.Sora.bodyPrefab.GetComponent<CharacterBody>().baseNameToken = "SORA_BODY_NAME";
            GameSession.RunCatalogStart();
            Assert.Equal("Sora", Game.Sora.bodyPrefab.GetComponent<CharacterBody>().baseNameToken);

            Inventory inventory = sora.GetComponent<Inventory>();
            // An item, an equipment and a key item are given, yet after a tick the display hooks
            // must leave shownDisplays empty.
            inventory.GiveItem("Syringe");
            inventory.SetEquipmentIndex((EquipmentIndex)3);
            inventory.SetKeyItem((KeyItemIndex)1);
            EngineDriver.Tick();
            Assert.Empty(sora.GetComponentInChildren<CharacterModel>().shownDisplays);

            // The activity manager reports NONE while Sora is the preferred survivor and COMMANDO
            // once Commando is chosen. The preference is set back to Sora so the profile ends as
            // it began.
            var activity = new ActivityManager();
            Assert.Equal(Survivor.NONE, activity.CurrentSurvivor);
            GameSession.LocalUser.userProfile.SetSurvivorPreference(GameSession.Commando);
            Assert.Equal(Survivor.COMMANDO, activity.CurrentSurvivor);
            GameSession.LocalUser.userProfile.SetSurvivorPreference(Game.Sora);
        }

        [Fact]
        public void DestroyRemovesEveryHookAndUndoesTheDetour()
        {
            Game.Stage();
            // Exactly one runtime detour is active while the manager exists.
            Assert.Equal(1, MonoMod.RuntimeDetour.Hook.ActiveCount);
            try
            {
                // Destroying the manager must unsubscribe all seven On. hooks and undo the detour.
                // The activity manager then stops reporting NONE.
                Object.DestroyImmediate(Game.Manager);
                Assert.Equal(new[] { 0, 0, 0, 0, 0, 0, 0, 0 }, new[]
                {
                    On.RoR2.UI.HUD.awake.Count, On.RoR2.CharacterModel.updateItemDisplay.Count,
                    On.RoR2.CharacterModel.setEquipmentDisplay.Count, On.RoR2.CharacterModel.setKeyItemDisplay.Count,
                    On.RoR2.Language.getLocalizedStringByToken.Count, On.RoR2.Language.tokenIsRegistered.Count,
                    On.RoR2.BodyCatalog.init.Count, MonoMod.RuntimeDetour.Hook.ActiveCount,
                });
                Assert.Equal(Survivor.COMMANDO, new ActivityManager().CurrentSurvivor);
            }
            finally
            {
                // The session is rebuilt and the manager restarted, so later tests that stage a
                // body get their hooks again.
                GameSession.Reset();
                Game.Manager = null;
                Game.Start();
            }
        }

        /// <summary>
        /// In row one, 42.6 mana shows as 43 / 100 with a fill of 0.426. In row two, recharging
        /// shows 0 / 100 with a fill of 0.5 that does not follow the 55 mana.
        /// </summary>
        [Theory]
        [InlineData(1f, 42.6f, false, "43 / 100", 0.426f)]
        [InlineData(1f, 55f, true, "0 / 100", 0.5f)]
        public void HudTextAndColoursFollowTheManaState(float level, float mana, bool recharging, string shown, float fill)
        {
            CharacterBody sora = Game.Stage();
            SoraComponent sc = Game.Mana(sora);
            sora.level = level;
            EngineDriver.Tick();
            sc.currentMana = mana;
            sc.isManaRecharging = recharging;
            sc.manaRechargeTimer = 7.52f;
            EngineDriver.Tick();

            Transform bar = GameSession.Hud.skillIcons[0].transform.Find("SoraManaBar");
            Image Part(string sprite) => bar.GetComponentsInChildren<Image>(true).Single(i => i.name == sprite);
            Assert.Equal(shown, bar.GetComponentInChildren<TextMeshProUGUI>(true).text);
            // The slider maps fill onto 0.19..1, checked to two decimals. Row one: 0.19 + 0.426 ×
            // 0.81 ≈ 0.535. Row two: 0.19 + 0.5 × 0.81 = 0.595.
            Assert.Equal(0.19f + fill * 0.81f, bar.GetComponentInChildren<Slider>().value, 2);
            // The fill sprite and the text, background and label colours all switch together on
            // isManaRecharging. Only green channels are compared.
            Assert.Same(recharging ? NorleNex.Assets.ManaFillRed : NorleNex.Assets.ManaFillBlue, Part("Fill").sprite);
            Color text = bar.GetComponentInChildren<TextMeshProUGUI>(true).color;
            Assert.Equal(recharging ? RechargingText.g : 1f, text.g);
            Assert.Equal(recharging ? new Color(1f, 0.19215687f, 0.16470589f, 1f).g : 0.011764706f, Part("Background").color.g);
            Assert.Equal(recharging ? 0f : 1f, Part("Label").color.g);
        }

        [Fact]
        public void MissingChristmasSkinFallsBackToTheFinalModel()
        {
            Game.Start();
            AssetBundle full = NorleNex.Assets.MainAssetBundle;
            // Builds a lean bundle by cutting the embedded ffsora text at the ultf_xm_skin prefab
            // entry and renaming the bundle, so that model cannot be loaded.
            string text = new StreamReader(typeof(NorleNex.PlayableSora).Assembly.GetManifestResourceStream("PlayableSora.ffsora")).ReadToEnd();
            text = text.Substring(0, text.IndexOf("GameObject assets/Sora/Model/ultf_xm_skin.prefab")).Replace("bundle ffsora", "bundle ffsora_lean");
            // The lean bundle replaces MainAssetBundle for every caller. Unload(false) then drops
            // the bundle but leaves objects already loaded from it.
            AssetBundle lean = NorleNex.Assets.MainAssetBundle = AssetBundle.LoadFromStream(new MemoryStream(Encoding.UTF8.GetBytes(text)));
            try
            {
                // Staging with skin 1 must fall back to the default model(Clone) and must not add
                // an AntiSora aura.
                GameObject model = Model(Game.Stage(null, 1));
                Assert.Equal("model(Clone)", model.name);
                Assert.Null(model.transform.Find("AntiSoraShadowAura"));
            }
            finally
            {
                NorleNex.Assets.MainAssetBundle = full;
                lean.Unload(false);
            }
        }

        /// <summary>
        /// Each row pairs a renderer name and a material name with the Assets field expected
        /// afterwards. Null means the original texture must remain. Keyblade rows use a
        /// MeshRenderer instead of a SkinnedMeshRenderer.
        /// </summary>
        [Theory]
        [InlineData("mesh3", "texture000", false, "AntiSoraFaceTex")]
        [InlineData("mesh1", "Texture003_Face", false, "AntiSoraFaceTex")]
        [InlineData("mesh7", "texture000", false, "AntiSoraBody0Tex")]
        [InlineData("mesh0", "texture001", false, "AntiSoraBody0Tex")]
        [InlineData("mesh6", "cloth", false, "AntiSoraBody1Tex")]
        [InlineData("mesh2", "cloth", false, "AntiSoraBody2Tex")]
        [InlineData("mesh9", "TEXTURE004", false, "AntiSoraBody4Tex")]
        [InlineData("mesh9", "cloth", false, null)]
        [InlineData("mesh0", "texture003", true, null)]
        [InlineData("polySurface481", "Oblivion", true, "AntiSoraOathTex")]
        [InlineData("KeyOblivion", "blade", true, "AntiSoraOblivionTex")]
        public void AntiSoraPicksTheShadowTextureByRendererAndMaterial(string renderer, string material, bool keyblade, string expected)
        {
            Game.Start();
            var root = new GameObject("AntiSoraTest");
            var part = new GameObject(renderer);
            part.transform.SetParent(root.transform, false);
            Renderer r = keyblade ? part.AddComponent<MeshRenderer>() : (Renderer)part.AddComponent<SkinnedMeshRenderer>();
            var original = new Texture2D(4, 4, TextureFormat.RGBA32, false);
            var mat = new Material(Shader.Find("Standard")) { name = material };
            mat.SetTexture("_MainTex", original);
            r.sharedMaterials = new[] { mat };

            AntiSoraSkinHelper.ApplyAntiSoraSkin(root);
            Material shadow = r.sharedMaterials[0];
            // The expected texture is fetched by field name with GetValue(null), so each row name
            // must be a public static field of NorleNex.Assets.
            object tex = expected == null ? original : typeof(NorleNex.Assets).GetField(expected).GetValue(null);
            Assert.Same(tex, shadow.GetTexture("_MainTex"));
            // Expects _Color to be white exactly when a texture was swapped in.
            Assert.Equal(expected != null, shadow.GetColor("_Color").Equals(Color.white));
            Object.DestroyImmediate(root);
        }
    }
}
