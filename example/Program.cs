// The start: does the game's and BepInEx's part of loading the plug-in, then prints what a player sees.
using System;
using System.Linq;
using System.Text.RegularExpressions;
using RoR2;
using UnityEngine;

namespace Example
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            // BepInEx puts the plug-in component on its manager object; Awake registers everything.
            var manager = new GameObject("BepInEx_Manager");
            manager.AddComponent<NorleNex.PlayableSora>();
            // The game's catalog start, which runs BodyCatalog.Init through the plug-in's hook.
            GameSession.RunCatalogStart();

            SurvivorDef survivor = GameSession.Survivors.First(s => s.cachedName == "SORA_BODY");
            PrintCharacterSelect(survivor);
            return 0;
        }

        private static void PrintCharacterSelect(SurvivorDef survivor)
        {
            Console.WriteLine();
            Console.WriteLine("== Character select ==");
            Console.WriteLine("Survivor: " + Text(survivor.displayNameToken));
            Console.WriteLine("  " + Text(survivor.descriptionToken));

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
                foreach (var variant in slot.skillFamily.variants)
                {
                    Console.WriteLine($"{slotName}: {Text(variant.skillDef.skillNameToken)}: {Text(variant.skillDef.skillDescriptionToken)}");
                }
            }

            ModelSkinController skinController = bodyPrefab.GetComponentInChildren<ModelSkinController>(true);
            Console.WriteLine("Skins: " + string.Join(", ", skinController.skins.Select(s => Text(s.nameToken))));
        }

        // The game's Language lookup (so through the plug-in's hooks), with the rich-text tags left out.
        private static string Text(string token)
        {
            return Regex.Replace(Language.GetString(token), "<[^>]+>", "");
        }
    }
}
