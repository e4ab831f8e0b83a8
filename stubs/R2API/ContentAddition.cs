// Stand-in for R2API's ContentAddition: content handed to the game's catalogs, kept in the lists the catalogs read.
using System;
using System.Collections.Generic;
using EntityStates;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace R2API
{
    public static class ContentAddition
    {
        internal static readonly List<GameObject> bodies = new List<GameObject>();
        internal static readonly List<GameObject> projectiles = new List<GameObject>();
        internal static readonly List<SurvivorDef> survivorDefs = new List<SurvivorDef>();
        internal static readonly List<Type> entityStates = new List<Type>();
        internal static readonly List<SkillDef> skillDefs = new List<SkillDef>();
        internal static readonly List<SkillFamily> skillFamilies = new List<SkillFamily>();

        public static bool AddBody(GameObject bodyPrefab)
        {
            if (bodyPrefab != null && bodyPrefab.GetComponent<CharacterBody>() == null)
            {
                UnityEngine.Debug.LogError($"ContentAddition: {bodyPrefab.name} has no CharacterBody and is not added.");
                return false;
            }
            return AddOnce(bodies, bodyPrefab);
        }

        public static bool AddProjectile(GameObject projectilePrefab) => AddOnce(projectiles, projectilePrefab);

        public static bool AddSurvivorDef(SurvivorDef survivorDef) => AddOnce(survivorDefs, survivorDef);

        public static bool AddSkillDef(SkillDef skillDef) => AddOnce(skillDefs, skillDef);

        public static bool AddSkillFamily(SkillFamily skillFamily) => AddOnce(skillFamilies, skillFamily);

        public static void AddEntityState<T>(out bool wasAdded) where T : EntityState
        {
            wasAdded = AddOnce(entityStates, typeof(T));
        }

        /// <summary>
        /// This stub accepts content at any time, while R2API's ContentAddition refuses additions
        /// and logs an error once the game's catalogs have been built.
        /// </summary>
        private static bool AddOnce<T>(List<T> list, T item) where T : class
        {
            if (item == null || list.Contains(item))
            {
                return false;
            }
            list.Add(item);
            return true;
        }
    }
}
