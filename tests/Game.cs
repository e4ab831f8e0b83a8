// Test helper: the host's start, done once per test run, and a fresh stage per test.
using System.Linq;
using RoR2;
using UnityEngine;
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
    }
}
