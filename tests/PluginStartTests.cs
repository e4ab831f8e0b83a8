/*
 * Checks what plugin start leaves registered. SoraBody is in BodyCatalog with its stats, item
 * display rule set, skill families, skins and state machines. The survivor def refers to that same
 * prefab and to SoraDisplay, and SORA language tokens resolve.
 */
using System.Linq;
using R2API.Utils;
using RoR2;
using UnityEngine;
using Xunit;

namespace PlayableSora.Tests
{
    public class PluginStartTests
    {
        [Fact]
        public void AwakeAndCatalogStartRegisterTheSurvivor()
        {
            Game.Start();

            BodyIndex index = BodyCatalog.FindBodyIndex("SoraBody");
            Assert.NotEqual(BodyIndex.None, index);
            GameObject body = BodyCatalog.GetBodyPrefab(index);
            Assert.Equal("Sora", body.GetComponent<CharacterBody>().baseNameToken);
            Assert.Same(body, Game.Sora.bodyPrefab);
            Assert.Equal("SoraDisplay", Game.Sora.displayPrefab.name);
            CharacterBody stats = body.GetComponent<CharacterBody>();
            // Comparing one tuple reports every stat value at once when any of them differs.
            Assert.Equal((145f, 45f, 4f, 0.7f, 18f, 20f, 2), (stats.baseMaxHealth, stats.levelMaxHealth, stats.baseRegen, stats.levelRegen, stats.baseArmor, stats.baseJumpPower, stats.baseJumpCount));
            CharacterModel[] models = body.GetComponentsInChildren<CharacterModel>(true);
            Assert.NotEmpty(models);
            // Every CharacterModel, inactive ones included, must use idrsSora with no key-asset
            // rule groups.
            Assert.All(models, m => Assert.Equal(("idrsSora", 0), (m.itemDisplayRuleSet.name, m.itemDisplayRuleSet.keyAssetRuleGroups.Length)));

            SkillLocator skills = body.GetComponent<SkillLocator>();
            var names = new[] { skills.primary, skills.secondary, skills.utility, skills.special }
                .Select(slot => slot.skillFamily.variants.Select(v => v.skillDef.skillName).ToArray());
            // Skill variants are listed per slot in primary, secondary, utility, special order,
            // and order within a family matters.
            Assert.Equal(new[] { new[] { "SoraSwipe" }, new[] { "Thundaga", "Blizzaga" }, new[] { "quickrun", "Firaga" }, new[] { "magnet", "Curaga" } }, names);
            Assert.Equal(new[] { "FinalSora", "ChristmasSora", "AntiSora" }, body.GetComponentInChildren<ModelSkinController>(true).skins.Select(s => s.name));

            // stateMachines is private and read by reflection. Its last entry must be the Curaga
            // machine.
            var machines = Reflection.GetFieldValue<EntityStateMachine[]>(body.GetComponent<NetworkStateMachine>(), "stateMachines");
            Assert.Equal("Curaga", machines.Last().customName);
            Assert.Equal("Final Arts", Language.GetString("SORA_PRIMARY_NAME"));
        }
    }
}
