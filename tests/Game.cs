// Test helper: the host's start, done once per test run, and a fresh stage per test.
using System.Linq;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PlayableSora.Tests
{
    internal static class Game
    {
        internal static GameObject Manager;

        // As BepInEx and the game do: the plug-in's Awake, then the catalog start.
        internal static void Start()
        {
            if (Manager != null)
            {
                return;
            }
            Manager = new GameObject("BepInEx_Manager");
            Manager.AddComponent<NorleNex.PlayableSora>();
            GameSession.RunCatalogStart();
        }

        internal static SurvivorDef Sora => GameSession.Survivors.Single(s => s.cachedName == "SORA_BODY");

        // Clears the scene but the plug-in, then spawns Sora (loadout variant per slot, skin) on a floor at the origin
        // and a monster at each given position.
        internal static CharacterBody Stage(int[] variants = null, uint skin = 0, params Vector3[] monsters)
        {
            Start();
            foreach (GameObject go in EngineDriver.Scene().Where(g => g != Manager && g.transform.parent == null))
            {
                Object.DestroyImmediate(go);
            }
            NetworkPeers.Reset();
            GameSession.CreateStage();
            CharacterBody sora = GameSession.SpawnPlayer(Sora, variants ?? new[] { 0, 0, 0, 0 }, skin, Vector3.zero);
            foreach (Vector3 position in monsters)
            {
                GameSession.SpawnMonster(position);
            }
            EngineDriver.Tick();
            return sora;
        }

        // Holds a button (0 = jump, 1..4 = skill1..skill4) for the given time, then lets it go.
        internal static void Hold(CharacterBody body, int button, float seconds)
        {
            InputBankTest input = body.GetComponent<InputBankTest>();
            input.SetButton(button, true);
            EngineDriver.Run(seconds);
            input.SetButton(button, false);
        }

        internal static NorleNex.SoraComponent Mana(CharacterBody body) => body.GetComponent<NorleNex.SoraComponent>();
    }
}
